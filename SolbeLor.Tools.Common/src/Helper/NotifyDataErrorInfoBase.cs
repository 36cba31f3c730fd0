using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Helper
{
    /// <summary>
    /// Base class of serialisable content that announces its property changes, both as plain
    /// <see cref="INotifyPropertyChanged.PropertyChanged"/> and with priority.
    /// </summary>
    [Serializable]
    public abstract class NotifyDataErrorInfoBase : IGlobalNotifyPropertyChanged
    {
        private static readonly ConcurrentDictionary<Type, HashSet<string>> XmlIgnoredPropertiesOfType = new();

        [NonSerialized]
        private GlobalPropertyChangedEvent? propertyChangedWithPriority;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Priority-aware property change event, created on first use.
        /// </summary>
        [XmlIgnore]
        public GlobalPropertyChangedEvent PropertyChangedWithPriority =>
            propertyChangedWithPriority ??= new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));

        /// <summary>
        /// Names of the properties of this type that are not written to the XML (marked with <see cref="XmlIgnoreAttribute"/>).
        /// </summary>
        [XmlIgnore]
        public HashSet<string> XmlIgnoredProperties => XmlIgnoredPropertiesOfType.GetOrAdd(GetType(), type =>
            type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(property => property.IsDefined(typeof(XmlIgnoreAttribute), true))
                .Select(property => property.Name)
                .ToHashSet());

        /// <summary>
        /// Raises the property change of the given property with this object as sender.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            OnPropertyChanged(this, propertyName);
        }

        /// <summary>
        /// Raises the property change with priority first, then the plain event.
        /// </summary>
        public virtual void OnPropertyChanged(object sender, [CallerMemberName] string? propertyName = null)
        {
            PropertyChangedWithPriority.Raise(sender, propertyName, PropertyChanged);
        }

        /// <summary>
        /// Sets the field and raises the change of the calling property when the value differs.
        /// </summary>
        /// <returns>True when the value changed.</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
