/*
 * Averages complex measurement results for each frequency point, with separate state maps for
 * gain-phase and impedance measurements. Under ValuesLock, Execute seeds a state from a point's
 * first non-Valid result and blends later non-Valid results into it. A result flagged Valid gets
 * the stored value instead, unless it has drifted from the last raw input, which resets that
 * measurement type. UpdateCommon adds the averaging trace command once and counts completed
 * sweeps. The reset methods clear state, and subclasses supply the recalculation and the
 * trace-command handling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;

public abstract class AveragingPostProcessor : ITaskProcessor, IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IOnPropertyChanged
  {
  	private bool isEnabled = true;

  	public int Position { get; } = 1000;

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

  	public bool IsCalibrationRelevant { get; }

  	public ImmutableList<string> CalibrationRelevantProperties { get; } = ImmutableList<string>.Empty;

  	private AveragingSettings settings = new AveragingSettings();

  	public virtual AveragingSettings Settings
  	{
  		get
  		{
  			return this.settings;
  		}

  		set
  		{
  			if (object.Equals(this.settings, value)) return;
  			this.settings = value;
  			this.OnPropertyChanged(nameof (Settings));
  		}
  	}

  	/// <summary>
  	/// Execute holds this around every read and write of the state maps and cycle counters,
  	/// including the resets it triggers.
  	/// </summary>
  	public object ValuesLock { get; } = new object();

  	/// <summary>
  	/// Keyed by measurement frequency; each entry holds the last raw input (PreAverageResult) and
  	/// the running average (PostAverageResult).
  	/// </summary>
  	public Dictionary<double, AveragingState> GainPhaseStates { get; } = new Dictionary<double, AveragingState>();

  	public Dictionary<double, AveragingState> ImpedanceStates { get; } = new Dictionary<double, AveragingState>();

  	/// <summary>
  	/// A reset with resetValues true calls this before the corresponding map is cleared, so the
  	/// states are still present during the call.
  	/// </summary>
  	protected abstract void RecalculateAveraging(MeasurementType type);

  	protected abstract void AddAveragingTraceCommand();

  	protected abstract void RemoveAveragingTraceCommand();

  	protected AveragingPostProcessor()
  	{
  		this.IsCalibrationRelevant = false;
  		// Must exist before any setter runs, because OnPropertyChanged raises through it.
  		this.PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, "PropertyChangedWithPriority");
  	}

  	public virtual bool Execute(IMeasurementTask task)
  	{
  		IReadOnlyDeviceConfiguration deviceConfiguration = task.DeviceConfiguration;
  		// Tasks without a device configuration, and calibration measurements, pass through
  		// unchanged.
  		if (deviceConfiguration == null || deviceConfiguration.CalibrationMeasurement != 0)
  		{
  			return true;
  		}

  		bool isImpedance = task.IsImpedanceMeasurement;
  		lock (this.ValuesLock)
  		{
  			bool isValid = task.UsageState.HasFlag(ResultStates.Valid);
  			bool isAveragingEnabled = isImpedance ? this.Settings.IsImpedanceEnabled : this.Settings.IsGainPhaseEnabled;

  			// A result that is neither Valid nor averaged ends averaging for its type: states are
  			// reset with recalculation and the processor removes itself from the suite.
  			if (!isValid && !isAveragingEnabled) return this.ResetAveraging(task, isImpedance);

  			Dictionary<double, AveragingState> states = isImpedance ? this.ImpedanceStates : this.GainPhaseStates;
  			if (states.ContainsKey(task.Frequency))
  			{
  				AveragingState averagingState = states[task.Frequency];
  				System.Numerics.Complex result = task.Result;
  				double realChange = System.Math.Abs(result.Real - averagingState.PreAverageResult.Real);
  				double imaginaryChange = System.Math.Abs(result.Imaginary - averagingState.PreAverageResult.Imaginary);
  				// Tolerance is 0.01% of each component's magnitude; e.g. a real part of 50 allows
  				// a drift of 0.005 from the stored raw input.
  				double realTolerance = System.Math.Abs(result.Real * 0.0001);
  				double imaginaryTolerance = System.Math.Abs(result.Imaginary * 0.0001);
  				if (isValid)
  				{
  					// A drifted Valid result means the measurement changed, so that type's state
  					// is dropped without recalculation, listeners learn the type via the bool, and
  					// the result stays as measured.
  					if (realChange > realTolerance || imaginaryChange > imaginaryTolerance)
  					{
  						if (isImpedance) this.ResetImpedanceAveraging(false); else this.ResetGainPhaseAveraging(false);
  						this.AveragingReset?.Invoke(this, new EventArgs<bool>(isImpedance));
  						return true;
  					}

  					// Within tolerance the stored value replaces the result; state and cycle
  					// counter stay untouched.
  					System.Numerics.Complex avgResult = isAveragingEnabled ? averagingState.PostAverageResult : averagingState.PreAverageResult;
  					Log.Write(() => $"AveragingPostProcessor.Execute @ {task.Frequency}: {task.Result} => {avgResult}", "Generic", LogLevel.Debug);
  					task.Result = avgResult;

  					return true;
  				}

  				averagingState.PreAverageResult = result;

  				int depth = isImpedance ? this.Settings.ImpedanceDepth : this.Settings.GainPhaseDepth;
  				// Running average weighted 1/depth toward the new value: with depth 4, a stored
  				// average of 1 and a new result of 5 give 5/4 + 1*3/4 = 2.
  				System.Numerics.Complex averagedResult = result / depth + averagingState.PostAverageResult * (depth - 1) / depth;
  				averagingState.PostAverageResult = averagedResult;

  				Log.Write(() => $"AveragingPostProcessor.Execute @ {task.Frequency}: {task.Result} => {averagedResult}", "Generic", LogLevel.Debug);
  				task.Result = averagedResult;
  			}
  			else if (!isValid)
  			{
  				// Only non-Valid results seed a state; a Valid result at an unknown frequency
  				// passes through unchanged. Seeding both values starts the average from this
  				// measurement rather than from zero.
  				states[task.Frequency] = new AveragingState
  				{
  					PreAverageResult = task.Result,
  					PostAverageResult = task.Result,
  				};
  			} else { return true; }

  			this.UpdateCommon(task, isImpedance);
  		}

  		return true;
  	}

  	/// <summary>
  	/// The trace command is removed only when impedance state is empty too, since one
  	/// IsCommandAdded flag covers both types.
  	/// </summary>
  	public void ResetGainPhaseAveraging(bool resetValues = true)
  	{
  		if (resetValues) RecalculateAveraging(MeasurementType.GainPhase);
  		GainPhaseStates.Clear();
  		Settings.GainPhaseCycles = 0;
  		if (ImpedanceStates.Count <= 0)
  		{
  			IsCommandAdded = false;
  			RemoveAveragingTraceCommand();
  		}
  	}

  	public void ResetImpedanceAveraging(bool resetValues = true)
  	{
  		if (resetValues) RecalculateAveraging(MeasurementType.Impedance);
  		ImpedanceStates.Clear();
  		Settings.ImpedanceCycles = 0;
  		if (GainPhaseStates.Count <= 0)
  		{
  			IsCommandAdded = false;
  			RemoveAveragingTraceCommand();
  		}
  	}

  	protected void UpdateCommon(IMeasurementResult task, bool isImpedance)
  	{
  		if (!IsCommandAdded)
  		{
  			IsCommandAdded = true;
  			AddAveragingTraceCommand();
  		}

  		// Only the suite's last measurement point advances the cycle counter, so it counts
  		// complete sweeps.
  		if (!task.Frequency.Equals(task.MeasurementSuite.MeasurementPoints.Last())) return;

  		if (isImpedance)
  		{
  			// Capped at depth + 1: with depth 4 the counter runs 1 to 5 and then stays at 5.
  			Settings.ImpedanceCycles = System.Math.Min(Settings.ImpedanceCycles + 1, Settings.ImpedanceDepth + 1);
  			Settings.OnPropertyChanged("ImpedanceCycles");
  		}
  		else
  		{
  			Settings.GainPhaseCycles = System.Math.Min(Settings.GainPhaseCycles + 1, Settings.GainPhaseDepth + 1);
  			Settings.OnPropertyChanged("GainPhaseCycles");
  		}
  	}

  	protected bool ResetAveraging(IMeasurementResult task, bool isImpedance)
  	{
  		if (isImpedance)
  		{
  			ResetImpedanceAveraging(true);
  		}
  		else
  		{
  			ResetGainPhaseAveraging(true);
  		}

  		task.MeasurementSuite.RemovePostProcessor(this);

  		return true;
  	}

  	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  	/// <summary>
  	/// The argument is true for an impedance reset and false for a gain-phase reset.
  	/// </summary>
  	public event EventHandler<EventArgs<bool>> AveragingReset;

  	public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

  	private bool isCommandAdded;

  	protected bool IsCommandAdded
  	{
  		get
  		{
  			return this.isCommandAdded;
  		}

  		set
  		{
  			if (this.isCommandAdded == value) return;
  			this.isCommandAdded = value;
  			this.OnPropertyChanged(nameof (IsCommandAdded));
  		}
  	}

  	public void OnPropertyChanged(string name)
  	{
  		PropertyChangedWithPriority.Raise(this, name, PropertyChanged);
  	}
  }
