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

/// <summary>
/// Shifts impedance results through a cable or port extension. Each result becomes a reflection
/// coefficient, is shifted by the cable delay and optional loss, and is converted back.
/// </summary>
public class PortExtensionPostProcessor : ITaskProcessor, IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IOnPropertyChanged
  {
  	private bool bw;

  	public bool IsEnabled
  	{
  		get
  		{
  			return this.bw;
  		}

  		set
  		{
  			if (this.bw == value) return;
  			this.bw = value;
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

  	private bool bx = true;

  	public bool ConsiderCableLossInCalculation
  	{
  		get
  		{
  			return this.bx;
  		}

  		set
  		{
  			if (this.bx == value) return;
  			this.bx = value;
  			// IncludeCableLoss depends on this switch, so its change is announced too.
  			this.OnPropertyChanged(nameof (IncludeCableLoss));
  			this.OnPropertyChanged(nameof (ConsiderCableLossInCalculation));
  		}
  	}

  	private double? bz;

  	public double? VelocityFactor
  	{
  		get
  		{
  			return this.bz;
  		}

  		set
  		{
  			if (Nullable.Equals(this.bz, value)) return;
  			this.bz = value;
  			// TimeDelay is derived from velocity factor and length, so it is announced when either
  			// changes.
  			this.OnPropertyChanged(nameof (TimeDelay));
  			this.OnPropertyChanged(nameof (VelocityFactor));
  		}
  	}

  	private double? ca;

  	public double? PhysicalCableLength
  	{
  		get
  		{
  			return this.ca;
  		}

  		set
  		{
  			if (Nullable.Equals(this.ca, value)) return;
  			this.ca = value;
  			this.OnPropertyChanged(nameof (TimeDelay));
  			this.OnPropertyChanged(nameof (PhysicalCableLength));
  		}
  	}

  	private IDictionary<double, double> cb;

  	public IDictionary<double, double> CableLoss
  	{
  		get
  		{
  			return this.cb;
  		}

  		set
  		{
  			if (object.Equals(this.cb, value)) return;
  			this.cb = value;
  			this.OnPropertyChanged(nameof (IncludeCableLoss));
  			this.OnPropertyChanged(nameof (CableLoss));
  		}
  	}

  	public double? TimeDelay
  	{
  		get
  		{
  			return PortExtensionCalculator.CalculateTimeDelay(PhysicalCableLength, VelocityFactor);
  		}
  	}

  	public bool IncludeCableLoss
  	{
  		get
  		{
  			// Loss applies only when switched on and the table has at least one entry. A null or
  			// empty table means delay only.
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
  		// Calibration measurements and tasks without a device configuration pass through
  		// unchanged.
  		if (deviceConfiguration == null || deviceConfiguration.CalibrationMeasurement != 0)
  		{
  			return true;
  		}

  		// When no delay can be derived, the result is left as it is and false is returned.
  		if (!TimeDelay.HasValue)
  		{
  			return false;
  		}

  		System.Numerics.Complex reflection = ImpedanceToReflection(((IMeasurementResult) task).Result);
  		reflection = PortExtensionCalculator.CalculatePortShift(this, reflection, ((IMeasurementResult) task).Frequency, ((IMeasurementResult) task).MeasurementSuite.SweepMode);
  		System.Numerics.Complex impedance = ReflectionToImpedance(reflection);

  		Log.Write(delegate
  		{
  			string format = "{0}.{1} @ {2}: {3} => {4}";
  			object[] array = new object[5]
  			{
  				"PortExtensionPostProcessor",
  				"Execute",
  				null,
  				null,
  				null,
  			};
  			array[2] = ((IMeasurementResult) task).Frequency;
  			array[3] = ((IMeasurementResult) task).Result;
  			array[4] = impedance;
  			return string.Format(format, array);
  		}, "Generic", LogLevel.Debug, null, null, "Execute", "/builds/main/oel/bode/build/bode_codebase/BAS/VectorNetworkAnalysis.MeasurementProcessors/PostProcessors/PortExtensionPostProcessor.cs", 78);
  		((IMeasurementResult) task).Result = impedance;

  		return true;
  	}

  	public PortExtensionPostProcessor(double? velocityFactor, double? physicalCableLength, IDictionary<double, double> cableLoss = default)
  	{
  		this.IsCalibrationRelevant = false;
  		// Must exist before the setters below run, since each setter raises through it.
  		this.PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, "PropertyChangedWithPriority", (GlobalEventManager) null);
  		this.VelocityFactor = velocityFactor;
  		this.PhysicalCableLength = physicalCableLength;
  		this.CableLoss = cableLoss;
  	}

  	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

  	public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

  	private static System.Numerics.Complex ImpedanceToReflection(System.Numerics.Complex impedance)
  	{
  		// Γ = (Z − R) / (Z + R) against the reference resistor. Z = R gives Γ = 0, and Z = 3R
  		// gives Γ = 0.5.
  		return (impedance - ImpedancePostProcessor.ReferenceResistor) / (impedance + ImpedancePostProcessor.ReferenceResistor);
  	}

  	private static System.Numerics.Complex ReflectionToImpedance(System.Numerics.Complex reflection)
  	{
  		// Inverse of ImpedanceToReflection: Γ = 0.5 gives Z = R · 1.5 / 0.5 = 3R. Γ = 1 has no
  		// finite impedance.
  		return ImpedancePostProcessor.ReferenceResistor * (1.0 + reflection) / (1.0 - reflection);
  	}

  	public void OnPropertyChanged(string name)
  	{
  		PropertyChangedWithPriority.Raise(this, name, PropertyChanged);
  	}
  }
