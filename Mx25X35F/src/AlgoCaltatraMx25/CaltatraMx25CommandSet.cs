namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Opcodes of the Mx25 family's register, address mode and erase commands, named with their
    /// hex value.
    /// </summary>
    public static class CaltatraMx25CommandSet
    {
        public enum Commands : byte
        {
            WRRRS_01H = 0x01,       // write status register 1
            RDSR1_05H = 0x05,       // read status register 1
            WRRSR2_31H = 0x31,      // write status register 2
            RDSR2_35H = 0x35,       // read status register 2
            WRRSR3_11H = 0x11,      // write status register 3
            RDSR3_15H = 0x15,       // read status register 3
            WRRSR4_BFH = 0xBF,      // write status register 4
            RDSR4_BEH = 0xBE,       // read status register 4
            EN4B_B7H = 0xB7,        // enter 4-byte address mode
            EX4B_E9H = 0xE9,        // exit 4-byte address mode
            Block_Erase_D8H = 0xD8, // 64 KB block erase
            SEC_Erase_44H = 0x44,   // security area erase
            RDLR_2DH = 0x2D,        // read lock register
            WRLR_2CH = 0x2C,        // write lock register
        }
    }
}
