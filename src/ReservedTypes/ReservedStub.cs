/*
 * Declares ReservedStub, a class with no fields, methods or constructors.
 */
namespace ReservedTypes
{
    class ReservedStub
    {
    }
}
