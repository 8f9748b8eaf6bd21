namespace KeyCommands
{
    /// <summary>
    /// Instruction byte (INS) of each command frame sent to the key.
    /// </summary>
    internal enum CommandCode : byte
    {
        // key identity, at any level
        CMD_READ_UID = 0x10,
        CMD_READ_NAME = 0x11,

        // open, verify and close
        CMD_READ_COUNTER = 0x20,
        CMD_WRITE_COUNTER = 0x21,
        CMD_CLOSE = 0x22,

        // file storage by address, P1 P2 the address
        CMD_READ_FILE_STORAGE = 0x30,
        CMD_WRITE_FILE_STORAGE = 0x31,

        // one 256-byte page, P1 the page number
        CMD_READ_PAGE = 0x32,
        CMD_WRITE_PAGE = 0x33,

        // the 16-byte memory
        CMD_READ_MEMORY = 0x34,
        CMD_WRITE_MEMORY = 0x35,

        // 3DES-CBC: set the IV, encrypt, decrypt
        CMD_WRITE_IV = 0x40,
        CMD_ENCRYPT = 0x41,
        CMD_DECRYPT = 0x42
    }
}
