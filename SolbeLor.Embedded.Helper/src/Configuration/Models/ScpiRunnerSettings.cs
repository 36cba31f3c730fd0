/*
 * Holds the SCPI runner's auto-start choice and raises PropertyChanged when it changes. The
 * constructor loads the value from DefaultSettingsDefinition through the setter.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class ScpiRunnerSettings : INotifyPropertyChanged
    {
        private ScpiAutoStart _autoStart;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ScpiAutoStart AutoStart
        {
            get => _autoStart;
            set
            {
                // Enum values compare by their underlying number, so reassigning the current value
                // raises no event.
                if (_autoStart == value)
                {
                    return;
                }

                _autoStart = value;
                OnPropertyChanged();
            }
        }

        public ScpiRunnerSettings()
        {
            AutoStart = DefaultSettingsDefinition.ScpiRunnerSettingsAutoStart;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
