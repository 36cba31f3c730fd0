using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Extensions;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Embedded.Helper.Configuration.Models;

/// <summary>
/// This class represents a dictionary for log settings, containing the names of log settings as keys and log settings as values.
/// </summary>
public class LogSettingsDictionary : ObservableDictionary<string, LogSettings>, IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LogSettingsDictionary"/> class.
    /// </summary>
    public LogSettingsDictionary() : base(
        new Dictionary<string, LogSettings>
        {
            { CommonBodeDefinitions.LocalMeasurementLogName, new LogSettings(DefaultSettingsDefinition.LocalMeasurementHostLogger) },
            { CommonBodeDefinitions.SystemConfigurationLogName, new LogSettings(DefaultSettingsDefinition.SystemConfigurationLogger) },
        })
    {
        // Each dictionary holds its own copies of the defaults, so editing one never changes the
        // defaults or another dictionary; each holds a subscription until Dispose is called.
        this[CommonBodeDefinitions.LocalMeasurementLogName].PropertyChanged += Logger_PropertyChanged;
        this[CommonBodeDefinitions.SystemConfigurationLogName].PropertyChanged += Logger_PropertyChanged;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LogSettingsDictionary"/> class.
    /// </summary>
    /// <param name="logSettings">The log settings dictionary.</param>
    public LogSettingsDictionary(IDictionary<string, LogSettings> logSettings) : base(
        logSettings.ToDictionary(
            e => e.Key,
            e => new LogSettings(e.Value)))
    {
    }
    
    /// <summary>
    /// Populates the object with the data from the specified XML reader.
    /// </summary>
    /// <param name="reader">The XML reader from which to deserialize the object.</param>
    public override void ReadXml(XmlReader reader)
    {
        reader.Deserialize(this, DeserializeValue, DeserializeKey, null);
        // The read loggers replace the defaults; their changes are forwarded like those of the defaults.
        foreach (var logSettings in Values)
        {
            logSettings.PropertyChanged -= Logger_PropertyChanged;
            logSettings.PropertyChanged += Logger_PropertyChanged;
        }
    }
    
    /// <summary>
    /// Unsubscribes from the property change events of the default loggers.
    /// </summary>
    public void Dispose()
    {
        // The defaults and the read loggers are subscribed; instances made with the copying
        // constructor never subscribed.
        foreach (var logSettings in Values)
            logSettings.PropertyChanged -= Logger_PropertyChanged;
    }

    /// <summary>
    /// Event handler for the PropertyChanged event of the Logger object.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void Logger_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The inner property name is forwarded with this dictionary as the sender, so listeners
        // cannot tell which logger changed.
        OnPropertyChanged(this, new PropertyChangedEventArgs(e.PropertyName));
    }
}
