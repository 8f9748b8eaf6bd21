namespace ErrorLog
{
    /// <summary>
    /// Error codes kept by ErrorStore. A status word that the key answers in place of 0x9000 is
    /// recorded as it is, so it can stand here too.
    /// </summary>
    internal enum ErrorCode
    {
        // clears the list in ErrorStore.Record
        ERROR_NONE = 0,
        ERROR_PARAMETER = 1,
        // no key found by GetDevice
        ERROR_NO_KEY = 2,
        // the handle is not one of the keys found
        ERROR_INVALID_HANDLE = 3,
        // the handle's protect level is below the level asked
        ERROR_PROTECT_LEVEL = 4,
        // the instance mutex could not be taken
        ERROR_LOCK = 5,
        // the command frame could not be built or sent
        ERROR_SEND = 6,
        // the reply could not be received or read
        ERROR_RECEIVE = 7
    }
}
