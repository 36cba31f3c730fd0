namespace SolbeLor.Bode100.Engine
{
    /// <summary>
    /// One-byte commands of the revision 1 device on its command endpoint. Stopping the command
    /// and data streams (2, 6) comes before an EEPROM read (4) or write (5), see Bode100R1Programmer.
    /// </summary>
    internal enum BulkCommands : byte
    {
        CmdStartCmd = 1,
        CmdStopCmd = 2,
        CmdStartData = 3,
        CmdReadEeprom = 4,
        CmdWriteEeprom = 5,
        CmdStopData = 6,
        CmdStartRfDac = 7
    }
}
