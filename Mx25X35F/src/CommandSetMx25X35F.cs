namespace Mx25X35F
{
    /// <summary>
    /// Array read and program opcodes of the Mx25 parts, as the drivers send them: the 3-byte address
    /// forms, and the 4-byte address forms the parts above 128 Mbit take.
    /// </summary>
    public enum CommandSetMx25X35F : uint
    {
        FastReadDual = 0x3B,
        FastReadQuad = 0x6B,
        QuadPageprogram = 0x38,
        ReadDual = 0x3C,
        ReadQuad = 0x6C,
        QuadPageprogram4byteAddress = 0x3E,
    }
}
