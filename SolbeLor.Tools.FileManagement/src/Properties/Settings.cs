/*
 * Application settings holding one user-scoped string, RecentFiles, with each read, write, save
 * and value-clear run through a shared retry policy.
 */
using System.ComponentModel;
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace SolbeLor.Tools.FileManagement.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("SolbeLor.SettingsFileGenerator", "1.0.19.2000")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Every exception counts as transient, so a failing action is retried up to 25 times, with
        /// 100 ticks (10 microseconds) as both the initial interval and the increment.
        /// </summary>
        private static Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.RetryPolicy retry =
            new(ErrorDetectionStrategy.On(), 25, new TimeSpan(100), new TimeSpan(100));

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public class ErrorDetectionStrategy
        {
            public static ITransientErrorDetectionStrategy On()
            {
                return new ExceptionTypeErrorDetectionStrategy();
            }
        }

        public class ExceptionTypeErrorDetectionStrategy : ITransientErrorDetectionStrategy
        {
            public bool IsTransient(Exception ex)
            {
                return true;
            }
        }
        public static Settings Default {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentFiles {
            get { return retry.ExecuteAction(() => ((string)(this["RecentFiles"]))); }
            set { retry.ExecuteAction(() => this["RecentFiles"] = value); }
        }

        public override void Save()
        {
            // A SettingsSaving listener can set Cancel to skip the write.
            var e = new CancelEventArgs(false);
            OnSettingsSaving(this, e);
            if (!e.Cancel)
            {
                retry.ExecuteAction(base.Save);
            }
        }

        public void Reload()
        {
            // Clearing the cached values makes the next read of each setting load it again from
            // the provider.
            if (PropertyValues != null)
            {
                retry.ExecuteAction(PropertyValues.Clear);
            }

            // Raises PropertyChanged for every setting so bindings refresh after the cache is
            // cleared.
            foreach (SettingsProperty prop in Properties)
            {
                var propertyEvent = new PropertyChangedEventArgs(prop.Name);
                retry.ExecuteAction(() => OnPropertyChanged(this, propertyEvent));
            }
        }
    }
}
