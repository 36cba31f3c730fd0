/*
 * Application settings exposing the log folder, where each read, save and reload step runs through
 * one shared retry policy. Callers use the synchronized Default instance. The policy treats any
 * exception as transient, so a failing step is retried before its last exception surfaces.
 */
namespace SolbeLor.Tools.Common.Properties {
    using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
    using System;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("SolbeLor.SettingsFileGenerator", "1.0.19.2000")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Allows up to 25 retries, waiting 100 ticks (10 microseconds) at first and 100 ticks
        /// longer on each retry.
        /// </summary>
        private static RetryPolicy retry = new RetryPolicy(Settings.ErrorDetectionStrategy.On(), 25, TimeSpan.FromTicks(100), TimeSpan.FromTicks(100));
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%ALLUSERSPROFILE%\\SolbeLor\\Logs\\")]
        public string LogPath 
        {
            get
            {
                // An unset value gives the all-users profile Logs folder, returned with
                // %ALLUSERSPROFILE% unexpanded.
                return retry.ExecuteAction<string>(delegate() { return ((string)(this["LogPath"])); });
            }
        }
        
        public override void Save()
        {
            global::System.ComponentModel.CancelEventArgs e = new global::System.ComponentModel.CancelEventArgs();
            // SettingsSaving is raised first, so a handler that sets Cancel skips the write to the
            // store.
            this.OnSettingsSaving(this, e);
            if ((!e.Cancel)) {
                retry.ExecuteAction(base.Save);
            }
        }
        
        public void Reload()
        {
            if ((this.PropertyValues != null)) {
                // Clearing the cached values makes the next property read load from the store
                // again.
                retry.ExecuteAction(this.PropertyValues.Clear);
            }
            // Raises PropertyChanged for each defined property, each raise under the retry policy.
            foreach (global::System.Configuration.SettingsProperty property in this.Properties) {
                var propertyEvent = new global::System.ComponentModel.PropertyChangedEventArgs(property.Name);
                retry.ExecuteAction(delegate() { this.OnPropertyChanged(this, propertyEvent); });
            }
        }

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
                // Every exception counts as transient.
                return true;
            }
        }
    }
}
