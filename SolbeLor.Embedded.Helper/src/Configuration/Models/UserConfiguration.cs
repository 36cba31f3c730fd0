/*
 * Holds the login settings: a first-login flag, a user name, a password and whether login is
 * required. Each setter raises PropertyChanged with its property name only when the value actually
 * changes, comparing strings ordinally and case-sensitively. The parameterless constructor takes
 * every value from the default-settings definitions, and the other takes all four from the caller.
 * Settings does not forward events from this object, so listeners must subscribe here directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    #pragma warning disable CS8618 
    public class UserConfiguration : INotifyPropertyChanged
    {
        private bool _isFirstLogin;
        private string _username;
        private string _password;
        private bool _isLoginRequired;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsFirstLogin
        {
            get => _isFirstLogin;
            set
            {
                // Boolean equality: reassigning the current flag raises no event.
                if (_isFirstLogin == value)
                    return;
                _isFirstLogin = value;
                OnPropertyChanged(nameof(IsFirstLogin));
            }
        }

        public string Username
        {
            get => _username;
            set
            {
                if (string.Equals(_username, value, StringComparison.Ordinal))
                    return;
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                // A password that differs only in letter case counts as a change and notifies.
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsLoginRequired
        {
            get => _isLoginRequired;
            set
            {
                if (_isLoginRequired == value)
                    return;
                _isLoginRequired = value;
                OnPropertyChanged(nameof(IsLoginRequired));
            }
        }

        public UserConfiguration()
        {
            IsFirstLogin = DefaultSettingsDefinition.UserSettingsIsFirstLogin;
            Username = DefaultSettingsDefinition.UserSettingsUsername;
            Password = DefaultSettingsDefinition.UserSettingsPassword;
            IsLoginRequired = DefaultSettingsDefinition.UserSettingsIsLoginRequired;
        }

        /// <summary>
        /// Values are stored as given; nothing here checks them.
        /// </summary>
        public UserConfiguration(bool isFirstLogin, string username, string password, bool isLoginRequired)
        {
            IsFirstLogin = isFirstLogin;
            Username = username;
            Password = password;
            IsLoginRequired = isLoginRequired;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    #pragma warning restore CS8618
}
