/*
 * Turns each raw auxiliary block from the engine's buffer listener into an event. The block is
 * copied into an array and wrapped in an AuxiliaryMeasurementSampleMask, which reads big-endian
 * fields at fixed offsets. Those fields are copied once into an AuxiliaryMeasurementSample and
 * again into AuxiliaryMeasurementReadyEventArgs. Events are raised only from
 * TransformAuxMeasurement, which CreateSubPipeline registers as the listener's callback.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Buffers;

namespace SolbeLor.BaseEngine.Engine;

internal class AuxiliaryMeasurementDataCollector<TDevice> : DataCollectorBase<TDevice>
    where TDevice : class, IDevice<TDevice>, new()
{
    public AuxiliaryMeasurementDataCollector(IEngine<TDevice> engine) : base(engine)
    {
    }

    public event EventHandler<AuxiliaryMeasurementReadyEventArgs>? AuxiliaryMeasurementReady;

    /// <summary>
    /// Wires the listener to this collector's engine, with TransformAuxMeasurement as the handler
    /// it is initialized with.
    /// </summary>
    protected override void CreateSubPipeline()
    {
        BufferListener.Initialize(Engine, TransformAuxMeasurement);
    }

    protected void TransformAuxMeasurement(in ReadOnlySequence<byte> samplesData)
    {
        // The log entry is written before the cancellation check, so a cancelled engine still logs
        // each block but raises no event.
        Log.Write(() => LogMessages.AuxiliaryBufferBlockReceived, source: "Data-Collector", sender: this);
        //abort collector if commanded
        if (Engine.CancellationToken.IsCancellationRequested)
        {
            return;
        }

        // ToArray flattens a possibly multi-segment sequence into the single array the mask needs.
        // The mask throws ArgumentException unless the array is exactly 64 bytes, and that
        // exception leaves this method before any event is raised.
        var arrayData = samplesData.ToArray();

        var mask = new AuxiliaryMeasurementSampleMask(arrayData);

        // The arguments of a null-conditional call are evaluated only when there is a subscriber,
        // so with none only the mask is built. Otherwise the sample decodes all five fields at
        // once, and subscribers get fixed values.
        AuxiliaryMeasurementReady?.Invoke(this, new AuxiliaryMeasurementReadyEventArgs(new AuxiliaryMeasurementSample(mask)));
    }
}

/// <summary>
/// A settable carrier for the five auxiliary readings. The public parameterless constructor leaves
/// them all zero; the internal ones copy the same five values from raw arguments, a mask or a
/// sample.
/// </summary>
public class AuxiliaryMeasurementReadyEventArgs : EventArgs
{
    #region Properties
    public ushort AdcGroundLoop1 { get; set; }

    public ushort AdcGroundLoop2 { get; set; }

    public ushort AdcVoltageIn { get; set; }

    public ushort MaxCommandFiFo { get; set; }

    public long MaxAdcFiFo { get; set; }
    #endregion

    public AuxiliaryMeasurementReadyEventArgs() { }

    internal AuxiliaryMeasurementReadyEventArgs(ushort adcGroundLoop1, ushort adcGroundLoop2, ushort adcVoltageIn, ushort maxCommandFiFo, long maxAdcFiFo)
    {
        AdcGroundLoop1 = adcGroundLoop1;
        AdcGroundLoop2 = adcGroundLoop2;
        AdcVoltageIn = adcVoltageIn;
        MaxAdcFiFo = maxAdcFiFo;
        MaxCommandFiFo = maxCommandFiFo;
    }

    internal AuxiliaryMeasurementReadyEventArgs(AuxiliaryMeasurementSampleMask mask)
    {
        AdcGroundLoop1 = mask.AdcGroundLoop1;
        AdcGroundLoop2 = mask.AdcGroundLoop2;
        AdcVoltageIn = mask.AdcVoltageIn;
        MaxAdcFiFo = mask.MaxAdcFiFo;
        MaxCommandFiFo = mask.MaxCommandFiFo;
    }

    internal AuxiliaryMeasurementReadyEventArgs(AuxiliaryMeasurementSample sample)
    {
        AdcGroundLoop1 = sample.AdcGroundLoop1;
        AdcGroundLoop2 = sample.AdcGroundLoop2;
        AdcVoltageIn = sample.AdcVoltageIn;
        MaxAdcFiFo = sample.MaxAdcFiFo;
        MaxCommandFiFo = sample.MaxCommandFiFo;
    }
}
