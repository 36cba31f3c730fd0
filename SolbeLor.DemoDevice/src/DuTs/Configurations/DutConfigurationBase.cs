/*
 * Holds the common settings of a simulated device under test. The id can be set only at
 * initialization. The name and description go through SetField, which raises PropertyChanged only
 * when a value really changes.
 */
namespace SolbeLor.DemoDevice.DuTs.Configurations
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using BaseEngine.Engine.Interfaces;
    using Enumerations;

    /// <summary>
    /// Settings of a simulated device under test, stored as XML in the DUTs folder under
    /// its id and <see cref="DutConfigurationFileExtension"/>.
    /// </summary>
    public abstract class DutConfigurationBase : IDutConfiguration
    {
        private string dutConfigurationName;
        private string dutDescription;

        public abstract string DutConfigurationFileExtension { get; }

        protected abstract DutType DutType { get; }

        public string DutConfigurationId { get; init; }

        public string DutConfigurationName
        {
            get => dutConfigurationName;
            set => SetField(ref dutConfigurationName, value);
        }

        public string DutDescription
        {
            get => dutDescription;
            set => SetField(ref dutDescription, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so the setters pass no name.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The static Equals also accepts nulls; assigning an equal value raises no event.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
