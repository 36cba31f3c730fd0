/*
 * Rebuilds averaged results for automation runs by resetting every task in the shared suite's
 * results and sending each one back through its task handler's post-processing pipeline. The suite
 * passed to the constructor is the only state, and it is read on every recalculation. Adding or
 * removing averaging trace commands does nothing here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;

// ReSharper disable UseCollectionExpression
namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors
{
	public class AveragingPostProcessorAutomationBase : AveragingPostProcessor
	{
		public readonly IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> MeasurementSuite;
		protected AveragingPostProcessorAutomationBase(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite)
		{
			MeasurementSuite = suite;
		}
		protected override void RecalculateAveraging(MeasurementType type)
		{
			// Results is assumed to be non-null, and tasks are handled one after another in the
			// order of the dictionary's values.
			foreach (MeasurementTask? task in MeasurementSuite.Results!.Values)
			{
				// A task with no suite ends the whole pass, so any tasks after it keep their old
				// data.
				if (task?.MeasurementSuite == null)
					return;

				//delete all applied post processors
				task.AppliedPostProcessors.Clear();

				//invalidate all datasets
				task.GainPhase.Reset();
				task.Impedance.Reset();
				task.Reflection.Reset();
				task.Admittance.Reset();

				//set to averaging job required, and trigger result processing
				task.UsageState |= ResultStates.RecalculationRequired;

				// The pipeline runs again only after this task's four datasets are empty, its
				// applied list is cleared and the recalculation flag is set.
				task.MeasurementSuite.MeasurementTaskHandler.Pipeline.ProcessTaskPostProcessing(task, t => t?.MeasurementSuite == null);
			}
		}
		protected override void RemoveAveragingTraceCommand()
		{

		}
		protected override void AddAveragingTraceCommand()
		{

		}
	}
}
