using SolbeLor.EmbeddedDevice.Helper;

namespace SolbeLor.EmbeddedDevice.Data
{
    /// <summary>
    /// Represents the configuration of an output pin of the trigger
    /// </summary>
    public class TriggerOutputConfiguration : TriggerPinData
    {
        /// <summary>
        /// Defines the direction and connection of the pin
        /// </summary>
        public TriggerPinState PinState { get; set; }
    }
}
