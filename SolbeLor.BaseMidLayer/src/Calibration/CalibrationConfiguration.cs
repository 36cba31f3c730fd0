/*
 * Holds two calibration settings, a short delay time and a load value, both defaulting to 50, and
 * reports each change through a GlobalPropertyChangedEvent rather than calling subscribers
 * directly. Each setter ignores an unchanged value, then calls OnPropertyChanged, which passes the
 * property name and the private handler chain to PropertyChangedWithPriority.Raise. Clone copies
 * both values onto an instance from the overridable CreateNewInstance, so a subclass gets a clone
 * of its own type.
 */
using System.ComponentModel;
using System.Linq;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.Tools.Common.EventManagement;

namespace SolbeLor.BaseMidLayer.Calibration
{
    public class CalibrationConfiguration : IOnPropertyChanged
    {
        private PropertyChangedEventHandler? propertyChanged;
        private double shortDelayTime = 50;
        private double rLoad = 50;
        #region UI Hidden
        public double ShortDelayTime
        {
            get => shortDelayTime;
            set
            {
                // Exact equality check: assigning the current value returns early and raises no
                // notification.
                if(shortDelayTime == value)
                {
                    return;
                }
                else
                {
                    this.shortDelayTime = value;
                }
                OnPropertyChanged(nameof(ShortDelayTime));
            }
        }
        public double RLoad
        {
            get => rLoad;
            set
            {
                if(rLoad == value)
                {
                    return;
                }
                else
                {
                    this.rLoad = value;
                }
                OnPropertyChanged(nameof(RLoad));
            }
        }
        #endregion
        public CalibrationConfiguration()
        {
            // Created in the constructor so it is set before any setter can call
            // OnPropertyChanged.
            PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority), null);
        }
        public virtual CalibrationConfiguration Clone(double? frequency = null)
        {
            var newItem = CreateNewInstance();
            // Copying through the setters raises change notifications on the new instance for each
            // value that differs from its default of 50.
            newItem.RLoad = RLoad;
            newItem.ShortDelayTime = ShortDelayTime;
            return newItem;
        }
        public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }
        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                // A handler already subscribed is not added again, so a single raise calls it only
                // once.
                if (propertyChanged == null || !propertyChanged.GetInvocationList().Contains(value))
                {
                    propertyChanged += value;
                }
            }
            remove
            {
                propertyChanged -= value;
            }
        }
        public virtual void OnPropertyChanged(string name)
        {
            PropertyChangedWithPriority.Raise(this, name, propertyChanged);
        }
        protected virtual CalibrationConfiguration CreateNewInstance()
        {
            return new CalibrationConfiguration();
        }
    }
}
