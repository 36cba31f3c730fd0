/*
 * Aggregates a device's whole configuration under one XML root: version and creation stamp strings
 * plus eight child objects. Seven of those children have PropertyChanged forwarded. Each child
 * setter detaches the shared handler from the old object and attaches it to the new one, and every
 * constructor ends with SetUpEventListener. Repeating the subscription is harmless because
 * Subscribe removes before adding. The forwarded event keeps the child's property name but names
 * Settings as the sender, so listeners learn what changed, not in which child. Dispose detaches
 * the handler from those seven children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SolbeLor.Embedded.Helper.Configuration.Helper;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
#pragma warning disable CS8618

    /// <summary>
    /// Sets the root element name that XmlSerializer uses for this type.
    /// </summary>
    [XmlRoot("Bode500-Settings")]
    public class Settings : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stamped into Version by every constructor except the copy constructor, which keeps the
        /// source's version.
        /// </summary>
        private const string CurrentVersion = "2";

        private string? _version;
        private string? _creationDate;
        private string? _creationTime;
        private SystemSettings _systemSettingsConfiguration;
        private WebInterfaceSettings _webInterfaceSettings;
        private ScpiRunnerSettings _scpiRunnerSettings;
        private InterfaceSettings _ethernetConfiguration;
        private InterfaceSettings _usbConfiguration;
        private LogSettingsDictionary _logConfiguration;
        private LedSettings _ledConfiguration;
        private UserConfiguration _userConfiguration;

        public string? Version
        {
            get => _version;
            set
            {
                if (string.Equals(_version, value, StringComparison.Ordinal))
                    return;
                _version = value;
                OnPropertyChanged(nameof(Version));
            }
        }

        public string? CreationDate
        {
            get => _creationDate;
            set
            {
                if (string.Equals(_creationDate, value, StringComparison.Ordinal))
                    return;
                _creationDate = value;
                OnPropertyChanged(nameof(CreationDate));
            }
        }

        public string? CreationTime
        {
            get => _creationTime;
            set
            {
                if (string.Equals(_creationTime, value, StringComparison.Ordinal))
                    return;
                _creationTime = value;
                OnPropertyChanged(nameof(CreationTime));
            }
        }

        public SystemSettings SystemSettingsConfiguration
        {
            get => _systemSettingsConfiguration;
            set
            {
                // object.Equals treats the same reference, or a type's own Equals override, as no
                // change. In that case there is no handler churn and no event.
                if (Equals(_systemSettingsConfiguration, value))
                    return;
                // Detach before replacing so the old child, if still referenced elsewhere, stops
                // raising events here. Subscribe and UnSubscribe skip null, so assigning null
                // leaves nothing attached.
                UnSubscribe(_systemSettingsConfiguration, Configuration_PropertyChanged);
                _systemSettingsConfiguration = value;
                Subscribe(_systemSettingsConfiguration, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(SystemSettingsConfiguration));
            }
        }

        public WebInterfaceSettings WebInterfaceSettings
        {
            get => _webInterfaceSettings;
            set
            {
                if (Equals(_webInterfaceSettings, value))
                    return;
                UnSubscribe(_webInterfaceSettings, Configuration_PropertyChanged);
                _webInterfaceSettings = value;
                Subscribe(_webInterfaceSettings, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(WebInterfaceSettings));
            }
        }
        
        public ScpiRunnerSettings ScpiRunnerSettings
        {
            get => _scpiRunnerSettings;
            set
            {
                if (Equals(_scpiRunnerSettings, value))
                    return;
                UnSubscribe(_scpiRunnerSettings, Configuration_PropertyChanged);
                _scpiRunnerSettings = value;
                Subscribe(_scpiRunnerSettings, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(ScpiRunnerSettings));
            }
        }

        public InterfaceSettings EthernetConfiguration
        {
            get => _ethernetConfiguration;
            set
            {
                if (Equals(_ethernetConfiguration, value))
                    return;
                UnSubscribe(_ethernetConfiguration, Configuration_PropertyChanged);
                _ethernetConfiguration = value;
                Subscribe(_ethernetConfiguration, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(EthernetConfiguration));
            }
        }

        public InterfaceSettings UsbConfiguration
        {
            get => _usbConfiguration;
            set
            {
                if (Equals(_usbConfiguration, value))
                    return;
                UnSubscribe(_usbConfiguration, Configuration_PropertyChanged);
                _usbConfiguration = value;
                Subscribe(_usbConfiguration, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(UsbConfiguration));
            }
        }

        public LogSettingsDictionary LogConfiguration
        {
            get => _logConfiguration;
            set
            {
                if (Equals(_logConfiguration, value))
                    return;
                UnSubscribe(_logConfiguration, Configuration_PropertyChanged);
                _logConfiguration = value;
                Subscribe(_logConfiguration, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(LogConfiguration));
            }
        }

        public LedSettings LedConfiguration
        {
            get => _ledConfiguration;
            set
            {
                if (Equals(_ledConfiguration, value))
                    return;
                UnSubscribe(_ledConfiguration, Configuration_PropertyChanged);
                _ledConfiguration = value;
                Subscribe(_ledConfiguration, Configuration_PropertyChanged);
                OnPropertyChanged(nameof(LedConfiguration));
            }
        }

        public UserConfiguration UserConfiguration
        {
            get => _userConfiguration;
            set
            {
                // There is no Subscribe here, and UserConfiguration is absent from
                // SetUpEventListener and Dispose. Edits inside it therefore raise nothing on
                // Settings; only replacing the whole object does.
                if (Equals(_userConfiguration, value))
                    return;
                _userConfiguration = value;
                OnPropertyChanged(nameof(UserConfiguration));
            }
        }

        /// <summary>
        /// Keeps the caller's creation date and time strings as given, but Version is still set to
        /// CurrentVersion.
        /// </summary>
        public Settings(string creationDate, string creationTime,
            SystemSettings systemSettingsModelConfiguration,
            InterfaceSettings ethernetConfiguration, InterfaceSettings usbConfiguration,
            LogSettingsDictionary logConfiguration, LedSettings ledConfiguration, UserConfiguration userConfiguration, WebInterfaceSettings webInterfaceSettings, ScpiRunnerSettings scpiRunnerSettings)
        {
            Version = CurrentVersion;
            CreationDate = creationDate;
            CreationTime = creationTime;
            SystemSettingsConfiguration = systemSettingsModelConfiguration;
            EthernetConfiguration = ethernetConfiguration;
            UsbConfiguration = usbConfiguration;
            LogConfiguration = logConfiguration;
            LedConfiguration = ledConfiguration;
            UserConfiguration = userConfiguration;
            WebInterfaceSettings = webInterfaceSettings;
            ScpiRunnerSettings = scpiRunnerSettings;
            // The setters above have already subscribed, so this pass leaves the state unchanged.
            // Subscribe's remove-then-add keeps exactly one handler per child.
            SetUpEventListener();
        }

        public Settings(SystemSettings systemSettingsModelConfiguration,
            InterfaceSettings ethernetConfiguration, InterfaceSettings usbConfiguration, LogSettingsDictionary logConfiguration, LedSettings ledConfiguration, UserConfiguration userConfiguration, WebInterfaceSettings webInterfaceSettings, ScpiRunnerSettings scpiRunnerSettings)
        {
            Version = CurrentVersion;
            // Local time formatted as four-digit year, month and day. The time line below uses
            // 24-hour hours, minutes and seconds.
            CreationDate = DateTime.Now.ToString("yyyy-MM-dd");
            CreationTime = DateTime.Now.ToString("HH:mm:ss");
            SystemSettingsConfiguration = systemSettingsModelConfiguration;
            EthernetConfiguration = ethernetConfiguration;
            UsbConfiguration = usbConfiguration;
            LogConfiguration = logConfiguration;
            LedConfiguration = ledConfiguration;
            UserConfiguration = userConfiguration;
            WebInterfaceSettings = webInterfaceSettings;
            ScpiRunnerSettings = scpiRunnerSettings;
            SetUpEventListener();
        }

        /// <summary>
        /// Shallow copy: the children are shared with the source, so both Settings instances
        /// forward a change in the same child. Disposing one removes only its own handler, because
        /// each delegate is bound to its own instance. The argument must not be null.
        /// </summary>
        public Settings(Settings settings)
        {
            Version = settings.Version;
            CreationDate = settings.CreationDate;
            CreationTime = settings.CreationTime;
            SystemSettingsConfiguration = settings.SystemSettingsConfiguration;
            EthernetConfiguration = settings.EthernetConfiguration;
            UsbConfiguration = settings.UsbConfiguration;
            LogConfiguration = settings.LogConfiguration;
            LedConfiguration = settings.LedConfiguration;
            UserConfiguration = settings.UserConfiguration;
            WebInterfaceSettings = settings.WebInterfaceSettings;
            ScpiRunnerSettings = settings.ScpiRunnerSettings;
            SetUpEventListener();
        }

        public Settings()
        {
            Version = CurrentVersion;
            CreationDate = DateTime.Now.ToString("yyyy-MM-dd");
            CreationTime = DateTime.Now.ToString("HH:mm:ss");
            SystemSettingsConfiguration = new SystemSettings();
            EthernetConfiguration = new InterfaceSettings();
            // USB uses the InterfaceSettings constructor with true, while Ethernet uses the
            // parameterless one.
            UsbConfiguration = new InterfaceSettings(true);
            LogConfiguration = new LogSettingsDictionary();
            LedConfiguration = new LedSettings();
            UserConfiguration = new UserConfiguration();
            WebInterfaceSettings = new WebInterfaceSettings();
            ScpiRunnerSettings = new ScpiRunnerSettings();
            SetUpEventListener();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work. A second call is harmless because removing a handler
        /// that is no longer attached does nothing. Children stay assigned, so a later setter call
        /// would subscribe again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
        
            UnSubscribe(SystemSettingsConfiguration, Configuration_PropertyChanged);
            UnSubscribe(LedConfiguration,Configuration_PropertyChanged);
            UnSubscribe(EthernetConfiguration, Configuration_PropertyChanged);
            UnSubscribe(UsbConfiguration, Configuration_PropertyChanged);
            UnSubscribe(LogConfiguration, Configuration_PropertyChanged);
            UnSubscribe(WebInterfaceSettings, Configuration_PropertyChanged);
            UnSubscribe(ScpiRunnerSettings, Configuration_PropertyChanged);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Generic change-and-notify helper. When EqualityComparer&lt;T&gt;.Default finds the
        /// values equal, it returns false and raises nothing. Otherwise it stores the value, raises
        /// with the caller's member name and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Removing first makes this idempotent: for example, three calls still leave one copy of
        /// the handler, so one child change produces one forwarded event.
        /// </summary>
        private static void Subscribe(INotifyPropertyChanged sender, PropertyChangedEventHandler eventHandler)
        {
            if (sender is not null) {
                sender.PropertyChanged -= eventHandler;
                sender.PropertyChanged += eventHandler;
            }
        }
        /// <summary>
        /// Null-tolerant detach, used both for a replaced child and in Dispose.
        /// </summary>
        private static void UnSubscribe(INotifyPropertyChanged sender, PropertyChangedEventHandler eventHandler)
        {
            if (sender is not null) {
                sender.PropertyChanged -= eventHandler;
            }
        }

        private void SetUpEventListener()
        {
            Subscribe(SystemSettingsConfiguration, Configuration_PropertyChanged);
            Subscribe(LedConfiguration, Configuration_PropertyChanged);
            Subscribe(EthernetConfiguration, Configuration_PropertyChanged);
            Subscribe(UsbConfiguration, Configuration_PropertyChanged);
            Subscribe(LogConfiguration, Configuration_PropertyChanged);
            Subscribe(WebInterfaceSettings, Configuration_PropertyChanged);
            Subscribe(ScpiRunnerSettings, Configuration_PropertyChanged);
        }

        /// <summary>
        /// Re-raises with this as sender and the child's property name. For example, a DeviceName
        /// change in SystemSettingsConfiguration arrives as "DeviceName", and the child sender is
        /// dropped.
        /// </summary>
        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }
    }

#pragma warning restore CS8618
}
