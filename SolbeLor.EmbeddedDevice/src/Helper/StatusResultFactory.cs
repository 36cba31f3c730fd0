/*
 * Turns a raw device response into its typed result, picking the parser from the command type that
 * the device echoes at index 1. Each case builds a throwaway command with its parameterless
 * constructor only to reach ParseResult. For the parsers here, ParseResult reads only the
 * response, so command settings do not affect parsing.
 */
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;

namespace SolbeLor.EmbeddedDevice.Helper
{
    public static class StatusResultFactory
    {
        public static IStatusResult CreateResult(byte[] rawData)
        {
            // Arrays shorter than two bytes throw here; index 0 is not inspected.
            switch (rawData[1])
            {
                // Each parser rechecks the exact length, the echoed type and a trailing 0x01, and
                // throws StatusInterfaceException otherwise.
                case SetLedCommand.CommandType:
                    return new SetLedCommand().ParseResult(rawData);
                case GetStatusCommand.CommandType:
                    return new GetStatusCommand().ParseResult(rawData);
                case SetHardwareResetStateCommand.CommandType:
                    return new SetHardwareResetStateCommand().ParseResult(rawData);
                case SetSourceOffsetCommand.CommandType:
                    return new SetSourceOffsetCommand().ParseResult(rawData);
                // Example: a 9-byte reply with 0x15 at index 1 and 0x01 last yields three 16-bit
                // levels from bytes 2 to 7.
                case GetLevelsCommand.CommandType:
                    return new GetLevelsCommand().ParseResult(rawData);
                case ReadErrorRegisterCommand.CommandType:
                    return new ReadErrorRegisterCommand().ParseResult(rawData);
                case GetFrequencyCorrectionCommand.CommandType:
                    return new GetFrequencyCorrectionCommand().ParseResult(rawData);
                case GetVersionCommand.CommandType:
                    return new GetVersionCommand().ParseResult(rawData);

                case SetTriggerOutConfigurationCommand.CommandType:
                    return new SetTriggerOutConfigurationCommand().ParseResult(rawData);
                case SetTriggerInputConfigurationCommand.CommandType:
                    return new SetTriggerInputConfigurationCommand().ParseResult(rawData);
                case GetTriggerInputStateCommand.CommandType:
                    return new GetTriggerInputStateCommand().ParseResult(rawData);
                default:
                    throw new StatusInterfaceException($"Command type value {rawData[1]} does not exist!");
            }
        }
    }
}
