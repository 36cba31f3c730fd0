/*
 * Builds and decodes the 11-byte trigger-output configuration command, whose first byte is the
 * command type 0x20. A command can be created empty, from a TriggerOutputConfiguration, or parsed
 * from raw bytes. GetWritableData serializes the held configuration, and ParseResult checks the
 * device reply.
 */
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;

namespace SolbeLor.EmbeddedDevice.Commands
{
    public class SetTriggerOutConfigurationCommand:IStatusCommand<SetTriggerOutConfigurationResult>
    {
        internal const byte CommandType = 0x20;
        internal const int CommandLength = 11;
        public SetTriggerOutConfigurationCommand()
        {
        }
        public SetTriggerOutConfigurationCommand(TriggerOutputConfiguration triggerOutputConfiguration)
        {
            // Puts the given instance in the get-only property in place of the default one.
            TriggerOutputConfiguration = triggerOutputConfiguration;
        }
        public SetTriggerOutConfigurationCommand(ReadOnlySpan<byte> rawData)
        {
            // The length is tested before any indexing, so an empty span throws this exception
            // rather than an index error.
            if (rawData.Length != CommandLength || rawData[0] != CommandType)
            {
                throw new StatusInterfaceException(nameof(SetTriggerOutConfigurationCommand));
            }
            unsafe
            {
                // Byte 1 is the pin state, bytes 2–5 the period and 6–9 the on count. They are
                // read unaligned in machine byte order, and byte 10 is ignored.
                fixed (byte* pData = &rawData[1])
                {
                    TriggerOutputConfiguration.PinState = (Helper.TriggerPinState) (*pData);
                    TriggerOutputConfiguration.CountPeriod = *(uint*)(pData + 1);
                    TriggerOutputConfiguration.CountOn = *(uint*)(pData + 1+4);
                }
            }
        }
        public TriggerOutputConfiguration TriggerOutputConfiguration { get; } = new TriggerOutputConfiguration();
        public byte[] GetWritableData()
        {
            var data = new byte[CommandLength];
            data[0] = CommandType;
            unsafe
            {
                fixed (byte* pTargetData = &data[1])
                {
                    *((int*)pTargetData) = (int)TriggerOutputConfiguration.PinState;
                    *((int*)(pTargetData+1)) = (int)TriggerOutputConfiguration.CountPeriod;
                    *((int*)(pTargetData+5)) = (int)TriggerOutputConfiguration.CountOn;
                }
            }

            return data;
        }

        public SetTriggerOutConfigurationResult ParseResult(ReadOnlySpan<byte> response)
        {
            // The reply must be 11 bytes long, carry the command type at index 1 rather than 0,
            // and end with 1.
            if (response.Length != CommandLength||response[1]!=CommandType ||response[response.Length-1]!=1)
            {
                throw new StatusInterfaceException(nameof(SetTriggerOutConfigurationCommand));
            }

            // A returned result always reports success, because a failed reply throws instead.
            return new SetTriggerOutConfigurationResult()
            {
                OperationOk = true
            };
        }
    }
}
