/*
 * Adds a channel-2 reference voltage, held in a field rather than device memory, with change
 * notification.
 */
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Bode100.Calibrator.MemoryMapping;

internal sealed class Bode100R2MemoryMapping : Bode100MemoryMappingBase
{
    private double _referenceVoltageCh2;

    public Bode100R2MemoryMapping(IEngine engine)
        : base(engine)
    {
        // The field starts at 0, so this stores 10 and raises a change notification.
        ReferenceVoltageCh2 = 10.000;
    }

    public double ReferenceVoltageCh2
    {
        get => _referenceVoltageCh2;
        set
        {
            if (_referenceVoltageCh2 == value)
            {
                return;
            }

            _referenceVoltageCh2 = value;
            OnPropertyChanged();
        }
    }
}
