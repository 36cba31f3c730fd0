/*
 * Holds the web interface's transport security choice as one observable enum property, initialised
 * from the default-settings definitions.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class WebInterfaceSettings : INotifyPropertyChanged
    {
        private TransportSecurity _transportSecurity;
        
        public TransportSecurity TransportSecurity
        {
            get => _transportSecurity;
            set
            {
                // Reassigning the current value raises nothing. A real change is forwarded by
                // Settings under the name TransportSecurity.
                if (_transportSecurity == value)
                    return;
                _transportSecurity = value;
                OnPropertyChanged(nameof(TransportSecurity));
            }
        }

        public WebInterfaceSettings()
        {
            // No handler can be attached yet, so this initial assignment is not observed.
            TransportSecurity = DefaultSettingsDefinition.TransportSecurity;
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
