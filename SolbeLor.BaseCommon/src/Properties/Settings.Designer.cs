using System;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace SolbeLor.BaseCommon.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("SolbeLor.SettingsFileGenerator", "1.0.19.2000")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static global::Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.RetryPolicy retry = new global::Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.RetryPolicy(ErrorDetectionStrategy.On(),
                25 /*retries*/,
                new TimeSpan(100) /*initial time between retries*/,
 new TimeSpan(100)/*increment of time between retries*/);
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3000")]
        public int RemoteDeviceStatusTimeout {
            get {
                return retry.ExecuteAction(() => {return ((int)(this["RemoteDeviceStatusTimeout"]));});
            }
            set {
                retry.ExecuteAction(() => {return this["RemoteDeviceStatusTimeout"] = value;});
            }
        }
        
        public override void Save() {
            System.ComponentModel.CancelEventArgs cancelEvent = new System.ComponentModel.CancelEventArgs(false);
            this.OnSettingsSaving(this, cancelEvent);
            if ((cancelEvent.Cancel == false)) {
                retry.ExecuteAction(() => { base.Save(); });
            }
        }
        
        public void Reload() {
            if ((this.PropertyValues != null)) {
                retry.ExecuteAction(() => { this.PropertyValues.Clear(); });
            }
            System.Collections.IEnumerator enumerator = this.Properties.GetEnumerator();
            while (enumerator.MoveNext()) {
                System.Configuration.SettingsProperty p = ((System.Configuration.SettingsProperty)(enumerator.Current));
                System.ComponentModel.PropertyChangedEventArgs propertyEvent = new System.ComponentModel.PropertyChangedEventArgs(p.Name);
                retry.ExecuteAction(() => { this.OnPropertyChanged(this, propertyEvent); });
            }
        }

        /// <summary>
        /// Provides the error detection strategy for the methods that handle the
        /// retry policy.
        /// </summary>
        public class ErrorDetectionStrategy
        {
            /// <summary>
            /// Calls <see cref="ExceptionTypeErrorDetectionStrategy"/> constructor. Normally this would be called if the return type
            /// of the method was the ErrorDetectionStrategy subtype and not the base interface type.
            /// </summary>
            /// <returns>The ExceptionTypeErrorDetectionStrategy instance.</returns>
            public static ITransientErrorDetectionStrategy On()
            {
                return new ExceptionTypeErrorDetectionStrategy();
            }
        }

        /// <summary>
        /// Retry policy strategy class.
        /// </summary>
        public class ExceptionTypeErrorDetectionStrategy : ITransientErrorDetectionStrategy
        {
            /// <summary>
            /// Determines whether the specified exception represents a transient failure that can be
            /// compensated by a retry.
            /// </summary>
            /// <param name="ex">The exception object to be verified.</param>
            /// <returns>True if the specified exception is considered as transient, otherwise false.</returns>
            public bool IsTransient(Exception ex)
            {
                return true;
            }
        }
    }
}
