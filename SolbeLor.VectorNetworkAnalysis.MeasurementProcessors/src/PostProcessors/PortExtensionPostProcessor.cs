/*
 * Applies a port extension to impedance results. Each result becomes a reflection coefficient
 * against the reference resistor, is shifted by PortExtensionCalculator using this instance, the
 * task frequency and the sweep mode, and is turned back into an impedance. The time delay is
 * derived from cable length and velocity factor, and cable loss counts only when enabled and
 * non-empty. Setters also raise notifications for the derived properties they affect.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.TaskProcessors;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;

public class PortExtensionPostProcessor : ITaskProcessor, IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IOnPropertyChanged
  {
  	private bool isEnabled;

  	public bool IsEnabled
  	{
  		get
  		{
  			return this.isEnabled;
  		}

  		set
  		{
  			if (this.isEnabled == value) return;
  			this.isEnabled = value;
  			this.OnPropertyChanged(nameof (IsEnabled));
  		}
  	}

  	public int Position
  	{
  		get
  		{
  			return 1000000;
  		}
  	}

  	public bool IsCalibrationRelevant { get; }

  	private bool considerCableLossInCalculation = true;

  	public bool ConsiderCableLossInCalculation
  	{
  		get
  		{
  			return this.considerCableLossInCalculation;
  		}

  		set
  		{
  			if (this.considerCableLossInCalculation == value) return;
  			this.considerCableLossInCalculation = value;
  			// IncludeCableLoss depends on this flag, so its listeners are notified as well.
  			this.OnPropertyChanged(nameof (IncludeCableLoss));
  			this.OnPropertyChanged(nameof (ConsiderCableLossInCalculation));
  		}
  	}

  	private double? velocityFactor;

  	public double? VelocityFactor
  	{
  		get
  		{
  			return this.velocityFactor;
  		}

  		set
  		{
  			if (Nullable.Equals(this.velocityFactor, value)) return;
  			this.velocityFactor = value;
  			// TimeDelay is computed from this value, so a change notifies TimeDelay listeners too.
  			this.OnPropertyChanged(nameof (TimeDelay));
  			this.OnPropertyChanged(nameof (VelocityFactor));
  		}
  	}

  	private double? physicalCableLength;

  	public double? PhysicalCableLength
  	{
  		get
  		{
  			return this.physicalCableLength;
  		}

  		set
  		{
  			if (Nullable.Equals(this.physicalCableLength, value)) return;
  			this.physicalCableLength = value;
  			this.OnPropertyChanged(nameof (TimeDelay));
  			this.OnPropertyChanged(nameof (PhysicalCableLength));
  		}
  	}

  	private IDictionary<double, double> cableLoss;

  	public IDictionary<double, double> CableLoss
  	{
  		get
  		{
  			return this.cableLoss;
  		}

  		set
  		{
  			// A changed table also changes IncludeCableLoss, which is notified alongside.
  			if (object.Equals(this.cableLoss, value)) return;
  			this.cableLoss = value;
  			this.OnPropertyChanged(nameof (IncludeCableLoss));
  			this.OnPropertyChanged(nameof (CableLoss));
  		}
  	}

  	public double? TimeDelay
  	{
  		get
  		{
  			// Computed on each read, so it always reflects the current length and velocity factor.
  			return PortExtensionCalculator.CalculateTimeDelay(PhysicalCableLength, VelocityFactor);
  		}
  	}

  	public bool IncludeCableLoss
  	{
  		get
  		{
  			// False when disabled, when no cable loss table is set, or when the table has no
  			// entries.
  			if (!ConsiderCableLossInCalculation)
  			{
  				return false;
  			}

  			IDictionary<double, double> cableLoss = CableLoss;
  			return cableLoss != null && cableLoss.Any();
  		}
  	}

  	public ImmutableList<string> CalibrationRelevantProperties
  	{
  		get
  		{
  			return ImmutableList<string>.Empty;
  		}
  	}

  	public bool Execute(IMeasurementTask task)
  	{
  		IReadOnlyDeviceConfiguration deviceConfiguration = task.DeviceConfiguration;
  		if (deviceConfiguration == null || deviceConfiguration.CalibrationMeasurement != 0)
  		{
  			return true;
  		}

  		// Without a time delay the result is left unchanged and false is returned.
  		if (!TimeDelay.HasValue)
  		{
  			return false;
  		}

  		// The shift acts on the reflection coefficient, not on the impedance, and the result is
  		// converted back before it is stored.
  		System.Numerics.Complex reflection = ImpedanceToReflection(task.Result);
  		reflection = PortExtensionCalculator.CalculatePortShift(this, reflection, task.Frequency, task.MeasurementSuite.SweepMode);
  		System.Numerics.Complex impedance = ReflectionToImpedance(reflection);

  		Log.Write(() => $"PortExtensionPostProcessor.Execute @ {task.Frequency}: {task.Result} => {impedance}", "Generic", LogLevel.Debug);
  		task.Result = impedance;

  		return true;
  	}

  	public PortExtensionPostProcessor(double? velocityFactor, double? physicalCableLength, IDictionary<double, double> cableLoss = default)
  	{
  		this.IsCalibrationRelevant = false;
  		// Must be created before the assignments below, since each setter notifies through it.
  		// Because the assignments go through the setters, values that differ from the defaults
  		// raise notifications during construction.
  		this.PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, "PropertyChangedWithPriority");
  		this.VelocityFactor = velocityFactor;
  		this.PhysicalCableLength = physicalCableLength;
  		this.CableLoss = cableLoss;
  	}

  	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

  	public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

  	private static System.Numerics.Complex ImpedanceToReflection(System.Numerics.Complex impedance)
  	{
  		// Gamma = (Z - R) / (Z + R) with R the reference resistor: Z = 3R gives 2R / 4R = 0.5, and
  		// Z = R gives 0.
  		return (impedance - ImpedancePostProcessor.ReferenceResistor) / (impedance + ImpedancePostProcessor.ReferenceResistor);
  	}

  	private static System.Numerics.Complex ReflectionToImpedance(System.Numerics.Complex reflection)
  	{
  		// Inverse of ImpedanceToReflection: a reflection of 0.5 gives R * 1.5 / 0.5 = 3R, and 0
  		// gives R.
  		return ImpedancePostProcessor.ReferenceResistor * (1.0 + reflection) / (1.0 - reflection);
  	}

  	public void OnPropertyChanged(string name)
  	{
  		// PropertyChangedWithPriority receives the PropertyChanged handlers and raises the change
  		// through them.
  		PropertyChangedWithPriority.Raise(this, name, PropertyChanged);
  	}
  }
