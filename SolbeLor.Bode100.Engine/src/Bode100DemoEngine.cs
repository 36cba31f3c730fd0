/*
 * Simulates a measurement engine on a demo device. Measure commands are validated, wrapped into
 * TestEngineTask objects and posted to the dataflow MeasurementQueue. SimulateMeasurement later
 * takes each task, asks the device to generate samples and copies them into the task's settling
 * and sample buffers. It raises SamplesReady after each batch it handles. The constructor opens
 * the device and prepares the queue and cancellation token, and that has to happen before commands
 * can run.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks.Dataflow;
using Mages.Core;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.DemoDevice.DemoDevices;
using SolbeLor.DemoDevice.DemoDevices.Configurations;

namespace SolbeLor.Bode100.Engine
{
    internal class Bode100DemoEngine : DemoDeviceEngineBase<Bode100DemoDevice, IUsbChipCommandDefinition, Bode100DemoDeviceConfiguration>
    {
        public Bode100DemoEngine(string serialNumber, IDemoDevice<Bode100DemoDeviceConfiguration> device, byte[] flash, bool isPowerOn = true) : base(serialNumber)
        {
            // The as-cast yields null for any device that is not a Bode100DemoDevice, so such a
            // device is rejected by the ArgumentNullException below just like a null argument.
            Device = device as Bode100DemoDevice;
            CommandPool = new CommandPool(null);
            CheckForPhaseShiftError = false;
            IsActive = true;
            Flash = flash;

            if (Device != null)
            {
                Device.IsPowerOn = isPowerOn;
                Device.Open(this);
            }
            else
            {
                throw new ArgumentNullException(nameof(device));
            }

            // Prepare testing
            DoNotProcessTasks = false; // Now we allow running test commands
            FailOnSendMeasureCommand = false;
            FailOnHardwareReset = false;
            // The queue and cancellation token are set up only after the device is open, so the
            // engine accepts test commands once construction returns.
            PrepareMeasurementQueue();
            ResetCancellationToken();
        }

        public override event EventHandler<IEngineTask> SamplesReady;

        public override void SendMeasureCommand(ICommandDefinition commandDefinition, IEngineTask task)
        {
            if (FailOnSendMeasureCommand)
            {
                throw new NotSupportedException("FailOnSendMeasureCommand");
            }
            if (!IsActive)
            {
                throw new EngineNotAvailableException(SolbeLor.BaseCommon.ResourceLibrary.Exceptions.TestEngineNotActive);
            }
            // A non-positive source frequency is reported as a corrupt sample block and nothing is
            // queued; a null definition skips this check and is rejected further down.
            if (commandDefinition != null && commandDefinition.SourceDeviceFrequency <= 0.0)
            {
                RaiseCorruptSamplesError(CorruptSampleBlockReason.InvalidTask, () => Exceptions.SourceFrequencyIsOutOfRange);
                return;
            }

            // This is recorded before the remaining validation, so a command rejected below still
            // becomes LastCommandQueued. The cast throws InvalidCastException for a definition
            // that is not an IUsbChipCommandDefinition.
            LastCommandQueued = (IUsbChipCommandDefinition)commandDefinition;

            // A zero DDS frequency is rejected only for regular command indexes. Indexes above
            // MaxCommandIndex pass here and are then dropped silently by SimulateMeasurement.
            if (commandDefinition == null || (commandDefinition.SourceDdsFrequency == 0 && commandDefinition.CommandIndex <= CommonDefinitions.MaxCommandIndex))
            {
                VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new ArgumentOutOfRangeException(nameof(commandDefinition), "SourceDdsFrequency")));
                return;
            }

            // The task keeps a reference to the queue it was posted to, which lets
            // SimulateMeasurement recognise tasks left over from an earlier queue.
            var queueTask = new TestEngineTask(commandDefinition, task, MeasurementQueue);
            MeasurementQueue.Post(queueTask);
        }

        public override void SimulateMeasurement(TestEngineTask task)
        {
            // Tasks that belong to another queue, or that arrive while processing is disabled or
            // cancelled, are dropped without raising SamplesReady.
            if (task.MeasurementQueue != MeasurementQueue || DoNotProcessTasks || CancellationToken.IsCancellationRequested)
                return;

            var cdf = task.CommandDefinition;
            if (cdf == null || cdf.CommandIndex > CommonDefinitions.MaxCommandIndex)
                return;

            Sample[] newSamples;
            try
            {
                newSamples = Device.GenerateSamples(task.CommandDefinition);
            }
            catch (ParseException ex)
            {
                // A ParseException from sample generation shuts the engine down first and is then
                // reported together with the device-under-test configuration id.
                ShutDown();
                VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new Exception(string.Format(SolbeLor.DemoDevice.DemoDeviceResources.InvalidDutFunction, Device.DeviceUnderTest.DutConfiguration.DutConfigurationId), ex)));
                return;
            }

            var t = task.Task;
            int available = newSamples.Length;
            int recSettling = t.ReceivedSettlingSamplesCount;
            int remainingSettling = t.RequestedSettlingSamplesCount - recSettling;
            // Counts how many of the new samples went to settling, which is also the offset where
            // copying into Samples starts.
            int processed = 0;

            // 1) Fill any remaining settling slots
            if (remainingSettling > 0)
            {
                // Example: 3 settling samples requested, 1 received, 5 generated gives take = 2,
                // so the settling count reaches 3 and processed is 2. Without a settling buffer
                // nothing is taken and every sample goes to Samples.
                var settlingBuf = t.SettlingSamples;
                if (settlingBuf != null)
                {
                    int take = Math.Min(available, remainingSettling);
                    for (int i = 0; i < take; i++)
                        settlingBuf[recSettling++] = newSamples[i];
                    t.ReceivedSettlingSamplesCount = recSettling;
                    processed = take;
                }
            }

            // 2) Append the rest to final Samples
            int recSamples = t.ReceivedSamplesCount;
            // When settling used up the whole batch, nothing is appended, yet SamplesReady is
            // still raised below.
            if (processed < available)
            {
                var samplesBuf = t.Samples;
                int remainingSamples = t.RequestedSamplesCount - recSamples;
                // Appending stops at the requested sample count. Continuing the example with 2
                // sample slots left, end = min(5, 2 + 2) = 4, so 2 samples are appended and the
                // fifth is discarded.
                int end = Math.Min(available, processed + remainingSamples);
                int count = end - processed;

                samplesBuf.AppendRange(newSamples.AsSpan(processed, count));

                recSamples += count;
                t.ReceivedSamplesCount = recSamples;
            }

            // 3) Notify anyone listening
            SamplesReady?.Invoke(this, t);
        }
    }
}
