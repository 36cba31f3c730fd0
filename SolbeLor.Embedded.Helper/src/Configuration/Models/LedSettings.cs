/*
 * Holds the LED configuration as percent values and converts it to and from LedData, the
 * device-side form. Scalar settings raise PropertyChanged when they change. Events from the two
 * InputChannelLedSettings children are forwarded through InputChannel_PropertyChanged; the
 * Channel1 and Channel2 setters wire this up and Dispose removes it. Reading from LedData divides
 * each byte brightness by 2.55. UpdateLedData scales the percent values down to fractions for
 * DoubleToByte and dims the status colour by BrightnessPowerStatus.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.EmbeddedDevice.Data;
using Color = System.Drawing.Color;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class LedSettings : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// One converter is shared by all instances; UpdateLedData uses it to parse StatusLedColor.
        /// </summary>
        private static readonly ColorConverter ColorConverter = new ColorConverter();

        private string _statusLedColor;
        private double _brightnessSourceOn;
        private bool _useColoredButtons;
        private double _brightnessPowerStatus;

        public string StatusLedColor
        {
            get => _statusLedColor;
            set
            {
                if (string.Equals(_statusLedColor, value, StringComparison.Ordinal))
                {
                    return;
                }

                _statusLedColor = value;
                OnPropertyChanged();
            }
        }

        public double BrightnessSourceOn
        {
            get => _brightnessSourceOn;
            set
            {
                if (_brightnessSourceOn == value)
                {
                    return;
                }

                _brightnessSourceOn = value;
                OnPropertyChanged();
            }
        }

        public bool UseColoredButtons
        {
            get => _useColoredButtons;
            set
            {
                if (_useColoredButtons == value)
                {
                    return;
                }

                _useColoredButtons = value;
                OnPropertyChanged();
            }
        }

        public double BrightnessPowerStatus
        {
            get => _brightnessPowerStatus;
            set
            {
                if (_brightnessPowerStatus == value)
                {
                    return;
                }

                _brightnessPowerStatus = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// These initial instances are never subscribed. Every constructor replaces them through
        /// the setters, and the setters subscribe the new instance.
        /// </summary>
        private InputChannelLedSettings channel1 = new InputChannelLedSettings();
        private InputChannelLedSettings channel2 = new InputChannelLedSettings();

        public InputChannelLedSettings Channel1
        {
            get => channel1;
            // The value must be non-null, since the setter subscribes to it. The event raised here
            // carries the name Channel1, while later edits inside the channel arrive under the
            // channel's own property names.
            set
            {
                if (channel1 == value)
                {
                    return;
                }

                channel1.PropertyChanged -= InputChannel_PropertyChanged;
                channel1 = value;
                OnPropertyChanged();
                channel1.PropertyChanged += InputChannel_PropertyChanged;
            }
        }

        public InputChannelLedSettings Channel2
        {
            get => channel2;
            set
            {
                if (channel2 == value)
                {
                    return;
                }

                channel2.PropertyChanged -= InputChannel_PropertyChanged;
                channel2 = value;
                OnPropertyChanged();
                channel2.PropertyChanged += InputChannel_PropertyChanged;
            }
        }

        /// <summary>
        /// Each channel gets a fresh instance, and that instance starts at the channel defaults.
        /// </summary>
        public LedSettings()
        {
            StatusLedColor = DefaultSettingsDefinition.LedSettingsStatusLedColor;
            Channel1 = new InputChannelLedSettings();
            Channel2 = new InputChannelLedSettings();
            BrightnessSourceOn = DefaultSettingsDefinition.LedSettingsBrightnessSourceOn;
            UseColoredButtons = DefaultSettingsDefinition.LedSettingsUseColoredButtons;
            BrightnessPowerStatus = DefaultSettingsDefinition.LedSettingsBrightnessPowerStatus;
        }

        /// <summary>
        /// Channel1 and Channel2 are copied, so editing a channel here leaves the source's channel
        /// as it is.
        /// </summary>
        public LedSettings(LedSettings ledSettings)
        {
            StatusLedColor = ledSettings.StatusLedColor;
            Channel1 = new InputChannelLedSettings
            {
                Brightness1MegaOhm = ledSettings.Channel1.Brightness1MegaOhm,
                Brightness50Ohm = ledSettings.Channel1.Brightness50Ohm
            };
            Channel2 = new InputChannelLedSettings
            {
                Brightness1MegaOhm = ledSettings.Channel2.Brightness1MegaOhm,
                Brightness50Ohm = ledSettings.Channel2.Brightness50Ohm
            };
            BrightnessSourceOn = ledSettings.BrightnessSourceOn;
            UseColoredButtons = ledSettings.UseColoredButtons;
            BrightnessPowerStatus = ledSettings.BrightnessPowerStatus;
        }

        public LedSettings(LedData ledData)
        {
            // Device brightness bytes map onto percent by dividing by 2.55, so 255 gives 100 and
            // 128 gives about 50.2.
            StatusLedColor = ledData.PowerLedColor.ToHtml();
            Channel1 = new InputChannelLedSettings
            {
                Brightness1MegaOhm = ledData.Brightness1MCh1 / 2.55,
                Brightness50Ohm = ledData.Brightness50OhmCh1 / 2.55
            };
            Channel2 = new InputChannelLedSettings
            {
                Brightness1MegaOhm = ledData.Brightness1MCh2 / 2.55,
                Brightness50Ohm = ledData.Brightness50OhmCh2 / 2.55
            };
            BrightnessSourceOn = ledData.BrightnessSourceOn / 2.55;
            UseColoredButtons = DefaultSettingsDefinition.LedSettingsUseColoredButtons;
            // The device colour already carries the power LED brightness.
            BrightnessPowerStatus = DefaultSettingsDefinition.LedSettingsBrightnessPowerStatus;
        }

        /// <summary>
        /// The channel objects passed in are kept as they are, not copied. Later edits through the
        /// caller's references therefore change these settings and raise events here.
        /// </summary>
        public LedSettings(string statusLedColor, InputChannelLedSettings channel1, InputChannelLedSettings channel2, double source, bool useColoredButtons)
        {
            StatusLedColor = statusLedColor;
            Channel1 = channel1;
            Channel2 = channel2;
            BrightnessSourceOn = source;
            UseColoredButtons = useColoredButtons;
            BrightnessPowerStatus = DefaultSettingsDefinition.LedSettingsBrightnessPowerStatus;
        }

        public void UpdateLedData(LedData data)
        {
            // StatusLedColor must be a string that ColorConverter can parse. The Debug.Assert
            // checks the result only in debug builds.
            var powerLedColor = (Color?)ColorConverter.ConvertFromString(StatusLedColor);
            Debug.Assert(powerLedColor != null, nameof(powerLedColor) + " != null");
            // Each colour component is scaled by BrightnessPowerStatus as a percent, so red 200 at
            // 50 becomes 100. Color.FromArgb with three components sets alpha to 255 and rejects
            // any component outside 0 to 255, so the brightness needs to stay within 0 to 100.
            data.PowerLedColor = Color.FromArgb((int)(powerLedColor.Value.R * (BrightnessPowerStatus / 100d)),
                (int)(powerLedColor.Value.G * (BrightnessPowerStatus / 100d)),
                (int)(powerLedColor.Value.B * (BrightnessPowerStatus / 100d)));


            // Percent values become fractions before DoubleToByte; for example, 50 becomes 0.5.
            data.BrightnessSourceOn = (BrightnessSourceOn / 100).DoubleToByte();
            data.Brightness1MCh1 = (Channel1.Brightness1MegaOhm / 100).DoubleToByte();
            data.Brightness1MCh2 = (Channel2.Brightness1MegaOhm / 100).DoubleToByte();
            data.Brightness50OhmCh1 = (Channel1.Brightness50Ohm / 100).DoubleToByte();
            data.Brightness50OhmCh2 = (Channel2.Brightness50Ohm / 100).DoubleToByte();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only unsubscribes from the current channels; when called with false it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            Channel1.PropertyChanged -= InputChannel_PropertyChanged;
            Channel2.PropertyChanged -= InputChannel_PropertyChanged;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Both channels share this handler and the name is forwarded unchanged. A listener
        /// therefore sees Brightness50Ohm or Brightness1MegaOhm without knowing which channel
        /// changed.
        /// </summary>
        private void InputChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }
    }
}
