/*
 * Holds the logger configuration: logger name, log file name, a UDP flag with its address and
 * port, and the log level. Each setter raises PropertyChanged only when the value actually
 * changes. All three constructors fill every property through those setters, taking the values
 * from DefaultSettingsDefinition, from another instance, or from explicit arguments.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Validation;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class LogSettings : INotifyPropertyChanged
    {
        private string _loggerName;
        private string _logFilename;
        private bool _logSaveUdp;
        private string _udpAddress;
        private int _udpPort;
        private LogLevel _logLevel;

        public string LoggerName
        {
            get => _loggerName;
            set
            {
                // The comparison is ordinal, so names that differ only in case count as a change
                // and raise the event.
                if (string.Equals(_loggerName, value, StringComparison.Ordinal))
                {
                    return;
                }

                _loggerName = value;
                OnPropertyChanged();
            }
        }

        public string LogFilename
        {
            get => _logFilename;
            set
            {
                if (string.Equals(_logFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                _logFilename = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Neither this setter nor the UdpAddress setter checks its value; the attributes take no
        /// part in assignment.
        /// </summary>
        [UdpRequiredValidation]
        public bool LogSaveUdp
        {
            get => _logSaveUdp;
            set
            {
                if (_logSaveUdp == value)
                {
                    return;
                }

                _logSaveUdp = value;
                OnPropertyChanged();
            }
        }

        [UdpIpValidation]
        public string UdpAddress
        {
            get => _udpAddress;
            set
            {
                if (string.Equals(_udpAddress, value, StringComparison.Ordinal))
                {
                    return;
                }

                _udpAddress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Accepts any int, but the argument constructor takes a ushort, so a port set that way
        /// lies between 0 and 65535.
        /// </summary>
        public int UdpPort
        {
            get => _udpPort;
            set
            {
                if (_udpPort == value)
                {
                    return;
                }

                _udpPort = value;
                OnPropertyChanged();
            }
        }

        public LogLevel LogLevel
        {
            get => _logLevel;
            set
            {
                if (_logLevel == value)
                {
                    return;
                }

                _logLevel = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// No listener can be attached yet, so the events raised by these assignments reach nobody.
        /// </summary>
        public LogSettings()
        {
            LoggerName = DefaultSettingsDefinition.LogSettingsLoggerName;
            LogFilename = DefaultSettingsDefinition.LogSettingsLogFileName;
            LogSaveUdp = DefaultSettingsDefinition.LogSettingsLogSaveUpd;
            UdpAddress = DefaultSettingsDefinition.LogSettingsIpAddress;
            UdpPort = DefaultSettingsDefinition.LogSettingsUdpPort;
            LogLevel = DefaultSettingsDefinition.LogSettingsLogLevel;
        }

        /// <summary>
        /// Copies every property of logSettings, which must not be null. Strings are immutable, so
        /// the copy shares no editable state with the source.
        /// </summary>
        public LogSettings(LogSettings logSettings)
        {
            LoggerName = logSettings.LoggerName;
            LogFilename = logSettings.LogFilename;
            LogSaveUdp = logSettings.LogSaveUdp;
            UdpAddress = logSettings.UdpAddress;
            UdpPort = logSettings.UdpPort;
            LogLevel = logSettings.LogLevel;
        }

        /// <summary>
        /// The arguments follow the property order, and the ushort port widens to int without loss.
        /// </summary>
        public LogSettings(string loggerName, string logFilename, bool logSaveUdp, string udpAddress, ushort udpPort, LogLevel logLevel)
        {
            LoggerName = loggerName;
            LogFilename = logFilename;
            LogSaveUdp = logSaveUdp;
            UdpAddress = udpAddress;
            UdpPort = udpPort;
            LogLevel = logLevel;
        }

        /// <summary>
        /// CallerMemberName supplies the setter's property name, so each setter raises the event
        /// under its own name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
