namespace KeyStatus
{
    /// <summary>
    /// Communication protect levels of a key handle. A key found starts at level 2; a
    /// successful Smart1000Verify raises it to 4, which the data commands need.
    /// </summary>
    internal enum KeyMode
    {
        CMD_PROTECT_LEVEL2 = 2,
        CMD_PROTECT_LEVEL4 = 4
    }
}
