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

/// <summary>
/// Averages repeated sweeps per frequency. Gain/phase and impedance results keep separate state.
/// Subclasses supply the recalculation and the trace command hooks.
/// </summary>
public abstract class AveragingPostProcessor : ITaskProcessor, IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IOnPropertyChanged
  {
  	private bool bh = true;

  	public int Position { get; } = 1000;

  	public bool IsEnabled
  	{
  		get
  		{
  			return this.bh;
  		}

  		set
  		{
  			if (this.bh == value) return;
  			this.bh = value;
  			this.OnPropertyChanged(nameof (IsEnabled));
  		}
  	}

  	public bool IsCalibrationRelevant { get; }

  	public ImmutableList<string> CalibrationRelevantProperties { get; } = ImmutableList<string>.Empty;

  	private AveragingSettings bi = new AveragingSettings();

  	public virtual AveragingSettings Settings
  	{
  		get
  		{
  			return this.bi;
  		}

  		set
  		{
  			if (object.Equals(this.bi, value)) return;
  			this.bi = value;
  			this.OnPropertyChanged(nameof (Settings));
  		}
  	}

  	/// <summary>
  	/// Guards both state dictionaries. Execute holds it for the whole update of one result.
  	/// </summary>
  	public object ValuesLock { get; } = new object();

  	public Dictionary<double, AveragingState> GainPhaseStates { get; } = new Dictionary<double, AveragingState>();

  	public Dictionary<double, AveragingState> ImpedanceStates { get; } = new Dictionary<double, AveragingState>();

  	protected abstract void RecalculateAveraging(MeasurementType type);

  	protected abstract void AddAveragingTraceCommand();

  	protected abstract void RemoveAveragingTraceCommand();

  	protected AveragingPostProcessor()
  	{
  		this.IsCalibrationRelevant = false;
  		this.PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, "PropertyChangedWithPriority", (GlobalEventManager) null);
  	}

  	public virtual bool Execute(IMeasurementTask task)
  	{
  		IReadOnlyDeviceConfiguration deviceConfiguration = task.DeviceConfiguration;
  		// Calibration measurements and tasks without a device configuration pass through
  		// unchanged.
  		if (deviceConfiguration == null || deviceConfiguration.CalibrationMeasurement != 0)
  		{
  			return true;
  		}

  		bool isImpedance = ((IMeasurementResult) task).IsImpedanceMeasurement;
  		lock (this.ValuesLock)
  		{
  			bool hasFlag = task.UsageState.HasFlag(ResultStates.Valid);
  			bool flag = isImpedance ? this.Settings.IsImpedanceEnabled : this.Settings.IsGainPhaseEnabled;

  			// A result that is not yet valid, with averaging off for its type, clears that type's
  			// state and removes this processor from the suite.
  			if (!hasFlag && !flag) return this.ResetAveraging(task, isImpedance);

  			Dictionary<double, AveragingState> dictionary = isImpedance ? this.ImpedanceStates : this.GainPhaseStates;
  			if (dictionary.ContainsKey(((IMeasurementResult) task).Frequency))
  			{
  				AveragingState averagingState = dictionary[((IMeasurementResult) task).Frequency];
  				System.Numerics.Complex result = ((IMeasurementResult) task).Result;
  				// The change test is relative and per component: 0.01 % of the new value. Example:
  				// a real part of 50 allows 0.005. A zero component allows no change at all.
  				double num = System.Math.Abs(result.Real - averagingState.PreAverageResult.Real);
  				double num2 = System.Math.Abs(result.Imaginary - averagingState.PreAverageResult.Imaginary);
  				double num3 = System.Math.Abs(result.Real * 0.0001);
  				double num4 = System.Math.Abs(result.Imaginary * 0.0001);
  				// Valid results are re-reads of a point already averaged. They are not added
  				// again, only replaced by the stored average, or by the raw value when averaging
  				// is off.
  				if (hasFlag)
  				{
  					if (num > num3 || num2 > num4)
  					{
  						// A value that moved no longer matches the stored averages. The states are
  						// dropped without recalculating, and listeners learn which kind was reset.
  						if (isImpedance) this.ResetImpedanceAveraging(false); else this.ResetGainPhaseAveraging(false);
  						EventHandler<EventArgs<bool>> averagingReset = this.AveragingReset;
  						averagingReset?.Invoke(this, new EventArgs<bool>(isImpedance));
  						return true;
  					}

  					System.Numerics.Complex avgResult = flag ? averagingState.PostAverageResult : averagingState.PreAverageResult;
  					Log.Write(delegate
  					{
  						string format = "{0}.{1} @ {2}: {3} => {4}";
  						object[] array = new object[5]
  						{
  							"AveragingPostProcessor",
  							"Execute",
  							null,
  							null,
  							null,
  						};
  						array[2] = ((IMeasurementResult) task).Frequency;
  						array[3] = ((IMeasurementResult) task).Result;
  						array[4] = avgResult;
  						return string.Format(format, array);
  					}, "Generic", LogLevel.Debug, null, null, "Execute", "/builds/main/oel/bode/build/bode_codebase/BAS/VectorNetworkAnalysis.MeasurementProcessors/PostProcessors/AveragingPostProcessor.cs", 110);
  					((IMeasurementResult) task).Result = avgResult;

  					return true;
  				}

  				// Keeps the latest raw value so the next valid re-read is compared against it.
  				averagingState.PreAverageResult = result;

  				int num5 = isImpedance ? this.Settings.ImpedanceDepth : this.Settings.GainPhaseDepth;
  				// Running average with weight 1/depth. Example: depth 4, average 1.0 and new value
  				// 2.0 give 0.5 + 0.75 = 1.25.
  				System.Numerics.Complex complex = result / num5 + averagingState.PostAverageResult * (num5 - 1) / num5;
  				averagingState.PostAverageResult = complex;

  				Log.Write(delegate
  				{
  					string format = "{0}.{1} @ {2}: {3} => {4}";
  					object[] array = new object[5]
  					{
  						"AveragingPostProcessor",
  						"Execute",
  						null,
  						null,
  						null,
  					};
  					array[2] = ((IMeasurementResult) task).Frequency;
  					array[3] = ((IMeasurementResult) task).Result;
  					array[4] = complex;
  					return string.Format(format, array);
  				}, "Generic", LogLevel.Debug, null, null, "Execute", "/builds/main/oel/bode/build/bode_codebase/BAS/VectorNetworkAnalysis.MeasurementProcessors/PostProcessors/AveragingPostProcessor.cs", 121);
  				((IMeasurementResult) task).Result = complex;
  			}
  			else if (!hasFlag)
  			{
  				// The first sweep at a frequency seeds both values with the raw result, so the
  				// first average equals the measurement.
  				dictionary[((IMeasurementResult) task).Frequency] = new AveragingState
  				{
  					PreAverageResult = ((IMeasurementResult) task).Result,
  					PostAverageResult = ((IMeasurementResult) task).Result,
  				};
  			} else { return true; }

  			this.UpdateCommon(task, isImpedance);
  		}

  		return true;
  	}

  	/// <summary>
  	/// With resetValues, the subclass recalculates before the states are cleared. The trace command
  	/// is removed only once the impedance states are empty too.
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
  		// The trace command is added once per run. The Reset methods clear the flag again.
  		if (!IsCommandAdded)
  		{
  			IsCommandAdded = true;
  			AddAveragingTraceCommand();
  		}

  		// Cycles count complete sweeps, so only the suite's last measurement point advances them.
  		if (!task.Frequency.Equals(task.MeasurementSuite.MeasurementPoints.Last())) return;

  		if (isImpedance)
  		{
  			// Capped at depth + 1, so with depth 4 the count stops at 5.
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
  	public event EventHandler<EventArgs<bool>> AveragingReset;

  	public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

  	private bool bj;

  	protected bool IsCommandAdded
  	{
  		get
  		{
  			return this.bj;
  		}

  		set
  		{
  			if (this.bj == value) return;
  			this.bj = value;
  			this.OnPropertyChanged(nameof (IsCommandAdded));
  		}
  	}

  	public void OnPropertyChanged(string name)
  	{
  		PropertyChangedWithPriority.Raise(this, name, PropertyChanged);
  	}
  }
