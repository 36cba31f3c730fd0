/*
 * Rebuilds a command object from the raw bytes of a command frame, chosen by its leading type
 * byte, so the returned command can parse the device's reply.
 */
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;

namespace SolbeLor.EmbeddedDevice.Helper
{
    public static class StatusCommandFactory
    {
        public static IStatusCommand<IStatusResult> Create(byte[] data)
        {
            // Index 0 holds the type byte as GetWritableData writes it; an empty array throws
            // before any case is tried.
            switch (data[0])
            {

                // SetLed, SetHardwareResetState, SetSourceOffset and SetTriggerInputConfiguration
                // go through raw-data constructors that check the length and type byte and throw
                // StatusInterfaceException on a mismatch. Query commands need only the type.
                case SetLedCommand.CommandType:
                    return new SetLedCommand(data);
                case GetStatusCommand.CommandType:
                    return new GetStatusCommand();
                case SetHardwareResetStateCommand.CommandType:
                    return new SetHardwareResetStateCommand(data);
                case SetSourceOffsetCommand.CommandType:
                    return new SetSourceOffsetCommand(data);
                case GetLevelsCommand.CommandType:
                    return new GetLevelsCommand();
                case ReadErrorRegisterCommand.CommandType:
                    return new ReadErrorRegisterCommand();
                case GetFrequencyCorrectionCommand.CommandType:
                    return new GetFrequencyCorrectionCommand();
                case GetVersionCommand.CommandType:
                    return new GetVersionCommand();

                case SetTriggerOutConfigurationCommand.CommandType:
                    return new SetTriggerOutConfigurationCommand(data);
                case SetTriggerInputConfigurationCommand.CommandType:
                    return new SetTriggerInputConfigurationCommand(data);
                case GetTriggerInputStateCommand.CommandType:
                    return new GetTriggerInputStateCommand();
                // The value is printed in decimal, so type 0x30 reads as 48.
                default:
                    throw new StatusInterfaceException($"Command type value {data[0]} does not exist!");
            }
        }
    }
}
