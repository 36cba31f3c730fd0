using SolbeLor.EmbeddedDevice.Helper;

namespace SolbeLor.EmbeddedDevice.Data
{
    /// <summary>
    /// Represents the configuration of an input pin of the trigger
    /// </summary>
    public class TriggerInputConfiguration
    {
        /// <summary>
        /// Defines the direction and connection of the pin
        /// </summary>
        public TriggerPinState PinState { get; set; }
    }
}
