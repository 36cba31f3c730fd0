/*
 * Measures and sets the source output level of a device reached through an engine, using a
 * per-device calibration. PerformDcCalibration runs a fixed chain of measurements that finds
 * offset corrections 3, 2 and 1 in that order, and solves a small linear model at each stage.
 * SetOutputLevel maps a requested output level to attenuator flags, a DAC level and offset
 * corrections, and GetOutputLevel maps such a configuration back to a level. The MeasureNOut
 * overloads take a single raw reading. The static interpolator is the only state shared between
 * calls: SetOutputLevel builds it from the fine-adjustment table, and it is kept until it is
 * reset.
 */
using System;
using System.Linq;
using System.Threading;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using SolbeLor.Bode500.Engine;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System.Runtime.CompilerServices;

namespace SolbeLor.Bode500.MidLayer.Calibration
{
    internal class Bode500CalibrationHelper
    {
        /// <summary>
        /// Scale factor that CalculateVOut applies to each count of difference from the zero
        /// reference nZ.
        /// </summary>
        public const double Gout = 0.0001566;
        /// <summary>
        /// Shared by all callers and all calls. It is built from the Offset3FineAdjustment table of
        /// whichever calibration reaches SetOutputLevel while it is null. It is then reused until
        /// resetFineAdjustment or ResetFineAdjustment clears it, so a later call with a different
        /// calibration keeps the old table unless it is cleared.
        /// </summary>
        private static IInterpolation fineAdjustInterpolator;
        public static (double n1, double n2, double n3, int offset2, int offset3) PerformDcCalibration(
            IEngine<IEmbeddedDevice> engine, ulong frequency, int nZ = 2048)
        {
            
            // Fits vOut = x0 + x1*n + x2*b exactly through three measurements. n is the offset
            // setting and b is a second stimulus term for each row, so -x0/x1 is the offset
            // setting at which the n part alone reaches zero.
            Vector<double> SolveLinearEquations(
                int nA, int nB, int nC, double bA, double bB, double bC, double vOutA, double vOutB,
                double vOutC)
            {
                var lhs = Matrix<double>.Build.DenseOfArray(
                    new double[,] { { 1, nA, bA }, { 1, nB, bB }, { 1, nC, bC } });
                var rhs = Vector<double>.Build.Dense(new double[] { vOutA, vOutB, vOutC });

                return lhs.Solve(rhs);
            }
            
            // This one definition is changed in place by every later step, so each measurement
            // sees all the offsets and attenuator settings set before it.
            var commandDefinition = CreateDcCalibrationDefaultCommandDefinition(frequency);
            
            // Sends the current definition, waits 10 ms, averages six level readings and converts
            // the result to a voltage relative to nZ.
            double MeasureVOut()
            {
                var measureDefinition = new Bode500MeasurementTask { Definition = commandDefinition };
                using var samplesHandle = measureDefinition.PrepareSamplesArrays(0, (int)commandDefinition.CommandTime);
                engine.SendMeasureCommand(commandDefinition, samplesHandle);
                engine.FlushMeasureCommands();
                Thread.Sleep(10);
                var nOut = ReadAveragedSourceLevel(engine, 6);
                return CalculateVOut(nOut, nZ);
            }

            var vOut2Lo = MeasureVOut();
            // Moves offset 3 to one end of its 12-bit range, 0 if the first reading was positive
            // and 0xFFF otherwise. The second row of the equation repeats the same choice, so the
            // two expressions must stay in step.
            commandDefinition.Offset3Correction = (ushort)(vOut2Lo > 0 ? 0 : 0xFFF);

            var vOut3Lo = MeasureVOut();
            commandDefinition.Offset3Correction = 0x0800;

            // The third point keeps only the bank-one stages. Its row uses b = 1.0, while the
            // first two rows, measured with both banks set, use 10^-1.5 (about 0.0316).
            commandDefinition.SourceAttenuator = Bode500SourceAttenuator.D60 | Bode500SourceAttenuator.D30 |
                                                 Bode500SourceAttenuator.D15 | Bode500SourceAttenuator.D7p5;
            var vOut3HiEs = MeasureVOut();

            var res3 = SolveLinearEquations(0x0800, vOut2Lo > 0 ? 0x0000 : 0x0FFF, 0x0800,
                Math.Pow(10, -1.5), Math.Pow(10, -1.5), 1.0,
                vOut2Lo, vOut3Lo, vOut3HiEs);
            // Example: x0 = 0.3 and x1 = -0.00015 give 2000. Convert.ToUInt16 throws an
            // OverflowException for a negative result or one above 65535.
            var offset3 = Convert.ToUInt16(Math.Round(-res3[0] / res3[1], 0));

            // A result above 0xFFF does not fit the 12-bit setting and raises
            // ArgumentOutOfRangeException, with parameter name engine and message n3.
            if ((offset3 & 0x0FFF) != offset3)
            {
                throw new ArgumentOutOfRangeException(nameof(engine), "n3");
            }

            commandDefinition.Offset3Correction = offset3;

            // Stage two starts with the attenuator still holding only the bank-one stages and with
            // the solved offset 3 already applied.
            var vOut2Hi = MeasureVOut();

            commandDefinition.Offset2Correction = (ushort)(vOut2Hi > 0 ? 0 : 0xFFF);

            var vOut2Lo2 = MeasureVOut();

            commandDefinition.Offset2Correction = 0x0800;

            // Clearing every attenuator flag gives the third point, which is paired with b = 1.0
            // in the equation below.
            commandDefinition.SourceAttenuator = 0;
            var vOut2Hi2Es = MeasureVOut();

            var res2 = SolveLinearEquations(0x0800, vOut2Hi > 0 ? 0x0000 : 0x0FFF, 0x0800,
                Math.Pow(10, -1.5), Math.Pow(10, -1.5), 1.0,
                vOut2Hi, vOut2Lo2, vOut2Hi2Es);
            var offset2 = Convert.ToUInt16(Math.Round(-res2[0] / res2[1], 0));

            if ((offset2 & 0x0FFF) != offset2)
            {
                throw new ArgumentOutOfRangeException(nameof(engine), "n2");
            }

            commandDefinition.Offset2Correction = offset2;

            // Stage three runs with the attenuator cleared, DAC level 0, and offsets 2 and 3 both
            // applied.
            var vOut1Lo = MeasureVOut();
            commandDefinition.Offset1Correction = (ushort)(vOut1Lo > 0 ? 0 : 0xFFF);

            var vOut1Hi = MeasureVOut();

            commandDefinition.Offset1Correction = 0x0800;

            // In this stage the second term is the DAC level itself: 0 for the first two rows and
            // 1023 for the third. res[2] is therefore the voltage change per DAC step.
            commandDefinition.SourceDdsDacSignalLevel = 0x03FF;
            var vOut1HiSatEs = MeasureVOut();

            var res = SolveLinearEquations(0x0800, vOut1Lo > 0 ? 0x0000 : 0x0FFF, 0x0800, 0, 0, 1023,
                vOut1Lo, vOut1Hi, vOut1HiSatEs);

            // The first three values are the fitted coefficients of the offset-1 stage: intercept,
            // slope per offset-1 step and slope per DAC step. They are not an offset-1 setting.
            return (res[0], res[1], res[2], offset2, offset3);
        }

        public static ushort MeasureNOut(IEngine<IEmbeddedDevice> engine, ulong frequency)
        {
            return MeasureNOut(engine, CreateDcCalibrationDefaultCommandDefinition(frequency));
        }

        public static ushort MeasureNOut(IEngine<IEmbeddedDevice> engine, ulong frequency, ushort offset1,
            ushort offset2, ushort offset3)
        {
            return MeasureNOut(engine,
                CreateDcCalibrationDefaultCommandDefinition(frequency, offset1, offset2, offset3));
        }

        /// <summary>
        /// Runs the same send, wait and average sequence as MeasureVOut, but returns the raw
        /// averaged count without converting it to a voltage.
        /// </summary>
        public static ushort MeasureNOut(IEngine<IEmbeddedDevice> engine, Bode500CommandDefinition commandDefinition)
        {
            var measureDefinition = new Bode500MeasurementTask { Definition = commandDefinition };
            using var samplesHandle =
                measureDefinition.PrepareSamplesArrays(0, (int)commandDefinition.CommandTime);
            engine.SendMeasureCommand(commandDefinition, samplesHandle);
            engine.FlushMeasureCommands();
            Thread.Sleep(10);
            var nOut = ReadAveragedSourceLevel(engine, 6);
            return nOut;
        }


        /// <summary>
        /// Default state: every stage of both attenuator banks is set, the DAC level is 0, all
        /// three offsets sit at mid-scale 0x800, and the source is on.
        /// </summary>
        public static Bode500CommandDefinition CreateDcCalibrationDefaultCommandDefinition(ulong frequency)
        {
            var commandDefinition = new Bode500CommandDefinition
            {
                CommandIndex = 1,
                CommandTime = CommonBode500Definitions.MinCommandTime,
                Channel1Resistor50Ohm = false,
                Channel1Attenuator20dB = false,
                Channel2Resistor50Ohm = false,
                Channel2Attenuator20dB = false,
                SourceDdsFrequency = frequency,
                SourceDdsDacSignalLevel = 0,
                SourceDdsPhase = 0,
                MeasureRFSignals = false,
                LocalOscillatorDdsFrequency = frequency,
                LocalOscillatorDdsDacSignalLevel = 0,
                LocalOscillatorDdsPhase = 0,
                SourceDeviceFrequency = 100.kHz(),
                IntermediateFrequency = 225.kHz(),
                Channel1DC = false,
                Channel2DC = false,
                Channel1ImpedanceBridge = false,
                Channel2ImpedanceBridge = false,
                SourceAttenuator = Bode500SourceAttenuator.D60 | Bode500SourceAttenuator.D30 |
                                   Bode500SourceAttenuator.D15 | Bode500SourceAttenuator.D7p5 |
                                   Bode500SourceAttenuator.D60R2 | Bode500SourceAttenuator.D30R2 |
                                   Bode500SourceAttenuator.D15R2 | Bode500SourceAttenuator.D7p5R2,
                Offset1Correction = 0x0800,
                Offset2Correction = 0x0800,
                Offset3Correction = 0x0800,
                Channel1Linear = false,
                Channel2Linear = false,
                SourceOn = true
            };

            // 100 MHz / (2 * 850 MHz) is about 0.059, which rounds to 0, so this always stores
            // 0x80.
            commandDefinition.PowerSupplyFrequency =
                Convert.ToByte(Convert.ToByte(Math.Round((100.MHz()) / (2.0 * 850.MHz()), 0)) | 0x80);

            return commandDefinition;
        }

        public static Bode500CommandDefinition CreateDcCalibrationDefaultCommandDefinition(ulong frequency,
            ushort offset1, ushort offset2, ushort offset3)
        {
            var commandDefinition = CreateDcCalibrationDefaultCommandDefinition(frequency);
            commandDefinition.Offset1Correction = offset1;
            commandDefinition.Offset2Correction = offset2;
            commandDefinition.Offset3Correction = offset3;
            return commandDefinition;
        }

        /// <summary>
        /// Inverse of SetOutputLevel. It adds the DAC term to the calibrated value of each set
        /// stage in both banks, then returns PNom - att + pRel.
        /// </summary>
        public static double GetOutputLevel(Bode500CommandDefinition configuration,
            Bode500DeviceCalibration deviceCalibration, double pRel)
        {
            var nDds = (double)configuration.SourceDdsDacSignalLevel;
            // The DAC term is 0 dB at nDds = 511, since (511 + 384) / 895 = 1. It is about 7.35 dB
            // at 0 and -3.93 dB at 1023.
            var amp = -20 * Math.Log10((nDds + 384) / 895d);

            var sa1 = 0.0;

            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D60))
                sa1 += deviceCalibration.D16_1;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D30))
                sa1 += deviceCalibration.D8_1;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D15))
                sa1 += deviceCalibration.D4_1;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D7p5))
                sa1 += deviceCalibration.D2_1;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D3p75))
                sa1 += deviceCalibration.D1_1;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D1p86))
                sa1 += deviceCalibration.D0p5_1;

            var sa2 = 0.0;

            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D60R2))
                sa2 += deviceCalibration.D16_2;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D30R2))
                sa2 += deviceCalibration.D8_2;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D15R2))
                sa2 += deviceCalibration.D4_2;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D7p5R2))
                sa2 += deviceCalibration.D2_2;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D3p75R2))
                sa2 += deviceCalibration.D1_2;
            if (configuration.SourceAttenuator.HasFlag(Bode500SourceAttenuator.D1p86R2))
                sa2 += deviceCalibration.D0p5_2;

            var att = amp + sa1 + sa2;
            var pOut = deviceCalibration.PNom - att + pRel;

            return pOut;
        }

        /// <summary>
        /// Clears the attenuator, picks stages for both banks, lets the DAC level cover what
        /// remains, and sets the three offsets. The optional callback runs last and sees the
        /// finished configuration.
        /// </summary>
        public static void SetOutputLevel(Bode500CommandDefinition configuration,
            Bode500DeviceCalibration deviceCalibration, double pOut, double pRel, bool resetFineAdjustment = false,
            Action<Bode500CommandDefinition, double> configurationPostProcessing = null)
        {
            if (resetFineAdjustment)
            {
                fineAdjustInterpolator = null;
            }

            configuration.SourceAttenuator = 0;
            // Required total attenuation: the relation in GetOutputLevel solved for att.
            var att = deviceCalibration.PNom - pOut + pRel;
            var req1 = 0.0;

            // Bank one aims at half the total plus 0.25 and works down from the largest stage. A
            // stage is set only when the remainder still exceeds its calibrated value. The last
            // stage does not reduce rem because nothing reads it afterwards.
            var rem = att / 2.0 + 0.25;

            if (rem > deviceCalibration.D16_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D60;
                req1 += deviceCalibration.D16_1;
                rem -= deviceCalibration.D16_1;
            }

            if (rem > deviceCalibration.D8_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D30;
                req1 += deviceCalibration.D8_1;
                rem -= deviceCalibration.D8_1;
            }

            if (rem > deviceCalibration.D4_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D15;
                req1 += deviceCalibration.D4_1;
                rem -= deviceCalibration.D4_1;
            }

            if (rem > deviceCalibration.D2_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D7p5;
                req1 += deviceCalibration.D2_1;
                rem -= deviceCalibration.D2_1;
            }

            if (rem > deviceCalibration.D1_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D3p75;
                req1 += deviceCalibration.D1_1;
                rem -= deviceCalibration.D1_1;
            }

            if (rem > deviceCalibration.D0p5_1)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D1p86;
                req1 += deviceCalibration.D0p5_1;
            }

            var req2 = 0.0;

            // Bank two takes whatever bank one did not cover, again adding 0.25 before the same
            // largest-first pass.
            rem = att - req1 + 0.25;

            if (rem > deviceCalibration.D16_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D60R2;
                req2 += deviceCalibration.D16_2;
                rem -= deviceCalibration.D16_2;
            }

            if (rem > deviceCalibration.D8_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D30R2;
                req2 += deviceCalibration.D8_2;
                rem -= deviceCalibration.D8_2;
            }

            if (rem > deviceCalibration.D4_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D15R2;
                req2 += deviceCalibration.D4_2;
                rem -= deviceCalibration.D4_2;
            }

            if (rem > deviceCalibration.D2_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D7p5R2;
                req2 += deviceCalibration.D2_2;
                rem -= deviceCalibration.D2_2;
            }

            if (rem > deviceCalibration.D1_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D3p75R2;
                req2 += deviceCalibration.D1_2;
                rem -= deviceCalibration.D1_2;
            }

            if (rem > deviceCalibration.D0p5_2)
            {
                configuration.SourceAttenuator |= Bode500SourceAttenuator.D1p86R2;
                req2 += deviceCalibration.D0p5_2;
            }

            // The part left for the DAC term. It is negative when the chosen stages attenuate more
            // than required.
            var preAtten = att - req1 - req2;

            // Inverse of the DAC term in GetOutputLevel. A preAtten of 0 gives 511, and a preAtten
            // of 3 gives 10^-0.15 * 895 - 384, about 249.6, which is stored as 250.
            var FSC = Math.Pow(10, -preAtten / 20) * 895 - 384;

            // A level outside the allowed DAC range is logged as a warning and clamped to the
            // nearest limit.
            if (FSC is < CommonDefinitions.MinFSC or > CommonDefinitions.MaxFSC)
            {
                Log.Write(() => $"{nameof(pOut)}={pOut}; {nameof(FSC)}={FSC}", LogTags.Engine, LogLevel.Warning);
                FSC = Math.Min(Math.Max(FSC, CommonDefinitions.MinFSC), CommonDefinitions.MaxFSC);
            }

            configuration.SourceDdsDacSignalLevel = (ushort)Math.Round(FSC, 0);
            // Offset 1 follows the DAC level linearly and uses the clamped, unrounded FSC.
            configuration.Offset1Correction =
                (ushort)Math.Round(deviceCalibration.Offset1Base + FSC * deviceCalibration.Offset1DdsCoeff, 0);
            configuration.Offset2Correction = deviceCalibration.Offset2;
            configuration.Offset3Correction = deviceCalibration.Offset3;

            // Built only when null, so the table from the calibration passed on this call is kept
            // for every later call until it is reset.
            if (fineAdjustInterpolator is null)
            {
                fineAdjustInterpolator = Interpolate.Linear(deviceCalibration.Offset3FineAdjustment.Keys,
                    deviceCalibration.Offset3FineAdjustment.Values);
            }

            // Adds the fine adjustment interpolated at the requested pOut to the calibrated offset
            // 3.
            configuration.Offset3Correction += GetInterpolatedOffset3Compensation(pOut);

            // The callback receives the clamped FSC before rounding, not the stored DAC level.
            configurationPostProcessing?.Invoke(configuration, FSC);
        }

        public static double CalculateVOut(ushort nOut, int nZ)
        {
            // Example: nOut 2148 with nZ 2048 gives 100 * 0.0001566 = 0.01566. Readings below nZ
            // give a negative result.
            return (nOut - nZ) * Gout;
        }

        internal static void ResetFineAdjustment()
        {
            fineAdjustInterpolator = null;
        }

        private static ushort GetInterpolatedOffset3Compensation(double pOut)
        {
            // Requires fineAdjustInterpolator to be built. SetOutputLevel builds it just before
            // its own call.
            return (ushort)Math.Round(fineAdjustInterpolator.Interpolate(pOut), 0);
        }

        private static ushort ReadAveragedSourceLevel(IEngine<IEmbeddedDevice> engine, int avgCount)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(avgCount, 1);

            // Each of the avgCount readings waits 1 ms and then sends a GetLevelsCommand. The
            // readings run one after another as Average enumerates them.
            var average = Enumerable.Repeat<Func<ushort>>(() =>
            {
                Thread.Sleep(1);
                return engine.Device.WriteCommand(new GetLevelsCommand()).SourceLevel;
            }, avgCount).AsQueryable().Average(x => x());

            // The cast truncates the mean, so readings alternating 2048 and 2049 average to 2048.5
            // and return 2048.
            return (ushort)average;
        }
    }
}
