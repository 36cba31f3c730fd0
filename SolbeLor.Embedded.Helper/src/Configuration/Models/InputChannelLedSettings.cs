/*
 * Holds the two brightness values for one input channel's LED, one for each input impedance. It
 * raises PropertyChanged with the property's name whenever either value actually changes. The
 * constructor loads both values from DefaultSettingsDefinition through the setters, before any
 * listener can be attached.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class InputChannelLedSettings : INotifyPropertyChanged
    {
        private double _brightness50Ohm;
        private double _brightness1MegaOhm;

        public event PropertyChangedEventHandler? PropertyChanged;

        public double Brightness50Ohm
        {
            get => _brightness50Ohm;
            set
            {
                // This is an exact double comparison, so assigning the same value raises nothing.
                // NaN never equals itself, so assigning NaN raises the event on every assignment.
                if (_brightness50Ohm == value)
                {
                    return;
                }

                _brightness50Ohm = value;
                OnPropertyChanged();
            }
        }

        public double Brightness1MegaOhm
        {
            get => _brightness1MegaOhm;
            set
            {
                if (_brightness1MegaOhm == value)
                {
                    return;
                }

                _brightness1MegaOhm = value;
                OnPropertyChanged();
            }
        }

        public InputChannelLedSettings()
        {
            Brightness50Ohm = DefaultSettingsDefinition.LedSettingsInputChannelBrightness50Ohm;
            Brightness1MegaOhm = DefaultSettingsDefinition.LedSettingsInputChannelBrightness1MegaOhm;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
