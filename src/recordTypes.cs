namespace MisaRel
{
    /// <summary>
    /// The ISP record types that the GPIB Slave's boot loader takes. Each value stays below 16,
    /// since intelHexRecord prints the type as one hex digit after a fixed zero.
    /// </summary>
    public enum recordTypes
    {
        MiscellaneousWrite = 0x03,
        DisplayDeviceData = 0x04
    }

    /// <summary>
    /// The subfunctions that a MiscellaneousWrite record carries before its data.
    /// </summary>
    public enum miscellaneousWriteSubfunctions
    {
        DoubleClock,
        EraseBlock0,
        EraseSector,
        ProgramSecurityBit
    }
}
