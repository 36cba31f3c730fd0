/*
 * Flat, settable copy of a MeasurementTask's outcome, so the result can travel without the task
 * itself. The task constructor copies each value once, and the parameterless constructor leaves
 * every property at its default for callers that fill it afterwards.
 */
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

public class RemoteMeasurementResult
{
    public RemoteMeasurementResult()
    {
    }

    public RemoteMeasurementResult(MeasurementTask task)
    {
        Frequency = task.Frequency;
        InputLevel = task.InputLevel;
        // The remote processing pipeline leaves the result to the client, which processes the
        // measured value.
        Result = task.MeasuredResult;
        MeasurementSuiteId = task.MeasurementSuiteId;
        SequenceNumber = task.SequenceNumber;
        ReceivedSamplesCount = task.ReceivedSamplesCount;
        ReceivedSettlingSamplesCount = task.ReceivedSettlingSamplesCount;
        // Algorithm is read from the task's frequency configuration rather than the task, so a
        // task whose FrequencyConfiguration is null throws here.
        Algorithm = task.FrequencyConfiguration.Algorithm;
    }

    public Guid MeasurementSuiteId { get; set; }
    public int SequenceNumber { get; set; }
    public double Frequency { get; set; }
    public MeasurementInputLevel InputLevel { get; set; }
    public MeasurementAlgorithm Algorithm { get; set; }
    public Complex Result { get; set; }
    public int ReceivedSamplesCount { get; set; }
    public int ReceivedSettlingSamplesCount { get; set; }
}
