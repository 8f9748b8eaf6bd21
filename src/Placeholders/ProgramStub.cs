/*
 * Declares ProgramStub, a class with no fields, methods or constructors.
 */
namespace Placeholders
{
    class ProgramStub
    {
    }
}
