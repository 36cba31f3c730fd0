/*
 * Holds one device's calibration data as settable properties. These are text entries, single
 * values given with a unit, two bounds and a description, and tables keyed by attenuator step,
 * frequency, DC value kind or MeasurementAlgorithm; some tables nest a per-frequency table inside
 * each algorithm entry. DefaultInitialization is the only code here that fills the properties: it
 * builds fixed frequency grids, fills tables with default points and then assigns every property.
 * The XmlIgnore frequency-list properties rebuild sorted lists from those tables on every read.
 * Several of them require parallel tables to use exactly the same keys and throw
 * InvalidOperationException when they differ.
 */
#region Using directives
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer.Calibration.Enumerations;
using SolbeLor.Tools.Common.Collections;
using Math = System.Math;
#endregion

namespace SolbeLor.Bode500.MidLayer.Calibration
{
	/// <summary>
	/// There is no constructor logic, so on a new instance every reference-typed property stays
	/// null until DefaultInitialization runs or a caller assigns it. The computed frequency lists
	/// at the end of the class read these properties, so they cannot be used before then. The
	/// settable properties are what XML serialization sees, because the computed lists are marked
	/// XmlIgnore.
	/// </summary>
	public class Bode500DeviceCalibrationValues
	{
		/// <summary>
		/// Free-text entries. DefaultInitialization gives company and operator fixed sample texts.
		/// The date gets an empty text plus a pattern for the ISO 8601 UTC form named in its
		/// description.
		/// </summary>
		public CalibrationInformationValue CalibrationCompany { get; set; }
		public CalibrationInformationValue CalibrationOperatorName { get; set; }
		public CalibrationInformationValue CalibrationDateTime { get; set; }

		/// <summary>
		/// Temperatures recorded at the time the calibration was stored. Their defaults are the
		/// static NaN values declared further down, not newly built objects.
		/// </summary>
		public CalibrationValue CalibrationCpuTemperature { get; set; }
		public CalibrationValue CalibrationSourceTemperature { get; set; }
		public CalibrationValue CalibrationLocalOscillatorTemperature { get; set; }

		/// <summary>
		/// Quartz deviation in ppm. The default is 0, with -1000 and 1000 passed after the unit.
		/// </summary>
		public CalibrationValue QuartzFrequencyDeviation { get; set; }

		/// <summary>
		/// Output level at low frequency in dBm, with a default of 14.5.
		/// </summary>
		public CalibrationValue OutputPowerNominal { get; set; }
		/// <summary>
		/// Keyed by attenuator step rather than by frequency, which is why DefaultInitialization
		/// passes an empty key unit for it.
		/// </summary>
		public CalibrationValuesDictionary<Bode500SourceAttenuator, DoubleCalibrationPoint, double> OutputAttenuator { get; set; }

		/// <summary>
		/// Output power deviation in dB, keyed by frequency in Hz, with defaults falling from 0
		/// toward -2.5 at the top of the grid.
		/// </summary>
		public CalibrationValuesDictionary<double, DoubleCalibrationPoint, double> OutputPowerFrequencyResponse { get; set; }

		/// <summary>
		/// ADC overload values per channel. Both channels default to the rounded result computed in
		/// DefaultInitialization before they are assigned.
		/// </summary>
		public CalibrationValue AdcOverloadCH1 { get; set; }
		public CalibrationValue AdcOverloadCH2 { get; set; }

		/// <summary>
		/// Detector offset per channel, with a default of 930 between 10 and 2000.
		/// </summary>
		public CalibrationValue DetectorOffsetCH1 { get; set; }
		public CalibrationValue DetectorOffsetCH2 { get; set; }

		/// <summary>
		/// Detector overload per channel, with a default of 2000 between 10 and 4094.
		/// </summary>
		public CalibrationValue DetectorOverloadCH1 { get; set; }
		public CalibrationValue DetectorOverloadCH2 { get; set; }

		/// <summary>
		/// AC coupling time constant per channel in seconds, with a default of 0.22.
		/// </summary>
		public CalibrationValue AcInputTimeCH1 { get; set; }
		public CalibrationValue AcInputTimeCH2 { get; set; }

		/// <summary>
		/// Gain/phase tables keyed by frequency. InputAttenuatorCalibrationFrequencies reads both
		/// channels and throws unless their sorted key lists are identical, so edits that add or
		/// remove a frequency must be made on both channels together.
		/// </summary>
		public CalibrationValuesDictionaryGainPhase InputAttenuatorCH1 { get; set; }
		public CalibrationValuesDictionaryGainPhase InputAttenuatorCH2 { get; set; }

		/// <summary>
		/// Keyed by frequency like the input attenuator tables. LinearPathCalibrationFrequencies
		/// throws unless CH1 and CH2 hold exactly the same frequencies.
		/// </summary>
		public CalibrationValuesDictionaryGainPhase LinearPathCH1 { get; set; }
		public CalibrationValuesDictionaryGainPhase LinearPathCH2 { get; set; }

		/// <summary>
		/// Internal-reference delay plus one gain/phase table per MeasurementAlgorithm.
		/// GainPhaseInternalCalibrationFrequencies merges the keys of all inner tables without
		/// cross-checking them.
		/// </summary>
		public CalibrationValue GainPhaseInternalDelay { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits> GainPhaseInternal { get; set; }

		/// <summary>
		/// External-reference counterpart of the internal pair above, read by
		/// GainPhaseExternalCalibrationFrequencies in the same merged way.
		/// </summary>
		public CalibrationValue GainPhaseExternalDelay { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits> GainPhaseExternal { get; set; }

		/// <summary>
		/// One V/digit factor per MeasurementAlgorithm, with no frequency dimension, so no
		/// frequency-list property reads these.
		/// </summary>
		public CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double> ConversionFactorCH1External { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double> ConversionFactorCH2External { get; set; }

		/// <summary>
		/// Outer key is MeasurementAlgorithm and inner key is frequency.
		/// ChannelGainCalibrationFrequencies merges each of the four FrequencyResponse tables and
		/// throws unless all four merged lists are identical.
		/// </summary>
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double> FrequencyResponseCH1External { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double> FrequencyResponseCH2External { get; set; }

		/// <summary>
		/// Internal-reference conversion factors. Their defaults differ from the external ones and
		/// also between CH1 and CH2.
		/// </summary>
		public CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double> ConversionFactorCH1Internal { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double> ConversionFactorCH2Internal { get; set; }

		/// <summary>
		/// Must stay key-for-key identical to the external pair above, because
		/// ChannelGainCalibrationFrequencies compares all four tables.
		/// </summary>
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double> FrequencyResponseCH1Internal { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double> FrequencyResponseCH2Internal { get; set; }

		/// <summary>
		/// Complex-valued tables, nested per algorithm and per frequency.
		/// ImpedanceCalibrationFrequencies throws unless alpha, rR and rF merge to the same sorted
		/// frequency list.
		/// </summary>
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex> ImpedanceCalibrationAlpha { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex> ImpedanceCalibrationRR { get; set; }
		public CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex> ImpedanceCalibrationRF { get; set; }

		/// <summary>
		/// DC compensation data: one ADC offset value, a small table keyed by DcCalibrationValue,
		/// and a fine-adjustment table keyed by output level in dBm.
		/// </summary>
		public CalibrationValue DcCalibrationOffset { get; set; }
		public CalibrationValuesDictionary<Enumerations.DcCalibrationValue, DoubleCalibrationPoint, double> DcCalibration { get; set; }
		public CalibrationValuesDictionary<double, DoubleCalibrationPoint, double> DcCalibrationOffset3FineAdjustment { get; set; }

#pragma warning disable 1522
		/// <summary>
		/// Shared static defaults with NaN for both values and 0 and 100 after the unit.
		/// DefaultInitialization assigns these same objects to the temperature properties instead
		/// of creating new ones.
		/// </summary>
		public static readonly CalibrationValue DefaultCalibrationCpuTemperature		 = new CalibrationValue(Double.NaN, Double.NaN, "°C", 0, 100, "CPU temperature when storing this calibration file");
		public static readonly CalibrationValue DefaultCalibrationSourceTemperature		 = new CalibrationValue(Double.NaN, Double.NaN, "°C", 0, 100, "Source temperature when storing this calibration file");
		public static readonly CalibrationValue DefaultCalibrationLocalOscillatorTemperature = new CalibrationValue(Double.NaN, Double.NaN, "°C", 0, 100, "Local Oscillator temperature when storing this calibration file");
#pragma warning restore 1522

		/// <summary>
		/// Replaces the whole calibration with defaults. It first builds local frequency grids and
		/// tables, then assigns every property from them. Calling it again discards earlier values;
		/// it creates new objects for all properties except the three temperatures. The grids
		/// decide which keys each table gets, so they also decide what the frequency-list
		/// properties later return and whether their consistency checks pass.
		/// </summary>
		public void DefaultInitialization()
		{
            // Despite its name, this grid feeds only gainPhasePoints, and so both input-attenuator
            // tables, not the impedance tables. It ascends from 0, and the literal 210000.000001
            // sits just after kHz(210) as a key of its own. Every value must stay distinct because
            // each becomes a dictionary key.
            var impedanceCalibrationFrequencies = new double[]
            {
                0,
                70,
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(3),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(10),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(16),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(25),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(35),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(46),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(60),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(78),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(128),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(164),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(210),
                210000.000001,
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(380),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(500),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(700),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1.8),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(6),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(20),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(40),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(45),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(60),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(70),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(80),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(90),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(110),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(120),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(130),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(140),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(160),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(170),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(180),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(190),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(210),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(220),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(230),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(240),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(260),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(270),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(290),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(310),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(320),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(330),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(340),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(350),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(360),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(370),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(390),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(410),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(430),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(445),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
            };

            // Grid for both linear-path tables: 64 points from MHz(1) to MHz(450), fine below
            // MHz(11) and in MHz(10) steps from MHz(60) upward.
            var linearPathFrequencies = new double[]
            {
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(2),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(4),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(5),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(6),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(7),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(8),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(9),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(11),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(12.1),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(13.3),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(14.6),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(16.2),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(18),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(20),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(23),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(26),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(35),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(40),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(45),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(60),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(70),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(80),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(90),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(110),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(120),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(130),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(140),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(160),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(170),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(180),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(190),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(210),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(220),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(230),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(240),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(260),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(270),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(290),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(310),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(320),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(330),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(340),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(350),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(360),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(370),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(390),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(410),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(430),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
            };

		    // Grid for the internal SwappedLowAccuracy table: 23 points from 0 to kHz(210). Its
		    // values match gainPhaseExternalFrequencies, but it is a separate array, so changing
		    // one does not change the other.
		    var gainPhaseCalibrationAFFrequencies = new double[]
		    {
		        0,
		        10,
		        30,
		        60,
		        100,
		        160,
		        250,
		        400,
		        630,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1.0),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1.6),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(2.5),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(4.0),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(6.3),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(15),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(22),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(30),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(45),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(68),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(100),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(150),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(210),
		    };

		    // Grid for the internal DualAccuracy table: 104 points starting at the literal
		    // 210000.000001 and continuing in MHz(5) steps from MHz(50) to MHz(450). Together with
		    // the 23 AF points, GainPhaseInternalCalibrationFrequencies returns 127 values by
		    // default.
		    var gainPhaseInternalFrequencies = new double[]
		    {
		        210000.000001,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(300),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(600),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(2),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(4),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(6),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(8),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(12),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(14),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(17),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(20),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(23),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(26),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(29),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(32),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(35),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(38),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(41),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(44),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(47),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(55),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(60),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(65),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(70),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(75),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(80),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(85),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(90),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(95),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(105),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(110),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(115),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(120),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(125),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(130),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(135),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(140),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(145),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(155),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(160),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(165),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(170),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(175),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(180),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(185),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(190),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(195),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(205),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(210),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(215),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(220),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(225),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(230),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(235),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(240),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(245),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(255),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(260),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(265),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(270),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(275),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(285),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(290),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(295),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(305),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(310),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(315),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(320),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(325),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(330),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(335),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(340),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(345),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(350),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(355),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(360),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(365),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(370),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(375),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(385),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(390),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(395),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(405),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(410),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(415),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(425),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(430),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(435),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(445),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
            };

		    // External SwappedLowAccuracy grid, holding the same 23 values as the internal AF
		    // grid.
		    var gainPhaseExternalFrequencies = new double[]
		    {
		        0,
		        10,
		        30,
		        60,
		        100,
		        160,
		        250,
		        400,
		        630,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1.0),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1.6),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(2.5),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(4.0),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(6.3),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(15),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(22),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(30),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(45),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(68),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(100),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(150),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(210),
            };

		    // External DualAccuracy grid with 38 points, coarser than the internal one. With the
		    // 23 AF points, GainPhaseExternalCalibrationFrequencies returns 61 values by default.
		    var gainPhaseExternalRFFrequencies = new double[]
		    {
		        210000.000001,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(280),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(380),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(500),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(700),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1.8),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(6),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(20),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(40),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(60),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(70),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(80),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(90),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(110),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(120),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(135),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(170),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(220),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(240),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(260),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(280),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(320),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(340),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(360),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
		    };

		    // Despite its name, this grid spans 0 to kHz(210) in 9 points and feeds the
		    // SwappedLowAccuracy entry of the channel-gain table.
		    var gainPhaseRFFrequencies = new double[]
		    {
		        0,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(2),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(5),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(20),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(50),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(210),
		    };

		    // Grid of 15 points from the literal 210000.000001 to MHz(450), feeding the
		    // DualAccuracy entry of the channel-gain table. Merged with the 9 points above, it
		    // gives the 24 values of ChannelGainCalibrationFrequencies by default.
		    var channelGainRFFrequencies = new double[]
		    {
		        210000.000001,
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(500),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(386),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(417),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
		    };

		    // Impedance grid for SwappedLowAccuracy: 31 points from 0 to kHz(210). The three
		    // impedance tables for this band are built from it in a single loop.
		    var impedanceCalibrationAFFrequencies = new double[]
		    {
		        0  ,
		        10 ,
                30 ,
                60 ,
                100,
                180,
                320,
                570,
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(2),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(5),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(10),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(12),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(15),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(17),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(20),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(25),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(30),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(35),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(40),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(50),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(60),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(70),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(80),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(90),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(100),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(120),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(150),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(180),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(200),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(210),
		    };

		    // Impedance grid for DualAccuracy: 121 points from the literal 210000.000001 to
		    // MHz(450). With the 31 AF points, ImpedanceCalibrationFrequencies returns 152 values
		    // by default.
		    var impedanceCalibrationRFHighFrequencies = new double[]
		    {
		        210000.000001,
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(225),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(240),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(260),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(300),
                SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(400),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(500),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(600),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(800),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1.5),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(2),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(4),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(5),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(6),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(7),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(8),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(9),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(12),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(14),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(16),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(18),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(20),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(22),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(24),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(26),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(28),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(33),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(36),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(39),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(42),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(45),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(48),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(51),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(54),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(57),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(60),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(64),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(68),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(72),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(76),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(80),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(84),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(88),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(92),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(96),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(105),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(110),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(115),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(120),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(125),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(130),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(135),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(140),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(145),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(155),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(160),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(165),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(170),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(175),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(180),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(185),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(190),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(195),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(205),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(210),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(215),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(220),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(225),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(230),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(235),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(240),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(245),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(255),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(260),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(265),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(270),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(275),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(280),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(285),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(290),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(295),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(305),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(310),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(315),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(320),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(325),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(330),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(335),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(340),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(345),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(350),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(355),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(360),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(365),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(370),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(375),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(385),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(390),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(395),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(405),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(410),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(415),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(425),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(430),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(435),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440),
                SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(445),
		        SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450),
            };

		    // One default point per attenuator step, with both constructor arguments equal. The
		    // values fall inside the 0 to 40 dB pair passed with this table when OutputAttenuator
		    // is assigned.
		    var outputAttenuatorValues = new ObservableDictionary<Bode500SourceAttenuator, DoubleCalibrationPoint>
			{
                {Bode500SourceAttenuator.Attenuator0DB, new DoubleCalibrationPoint( 0.0, 0.0 )},
                {Bode500SourceAttenuator.Attenuator1DB, new DoubleCalibrationPoint( 0.5, 0.5 )},
                {Bode500SourceAttenuator.Attenuator2DB, new DoubleCalibrationPoint( 1.0, 1.0 )},
                {Bode500SourceAttenuator.Attenuator4DB, new DoubleCalibrationPoint( 2.0, 2.0 )},
                {Bode500SourceAttenuator.Attenuator8DB, new DoubleCalibrationPoint( 4.0, 4.0 )},
                {Bode500SourceAttenuator.Attenuator16DB, new DoubleCalibrationPoint( 8.0, 8.0 )},
                {Bode500SourceAttenuator.Attenuator32DB, new DoubleCalibrationPoint( 16.0, 16.0 )},
                {Bode500SourceAttenuator.Attenuator64DB, new DoubleCalibrationPoint( 0.5, 0.5 )},
                {Bode500SourceAttenuator.Attenuator128DB, new DoubleCalibrationPoint( 1.0, 1.0 )},
                {Bode500SourceAttenuator.Attenuator256DB, new DoubleCalibrationPoint( 2.0, 2.0 )},
                {Bode500SourceAttenuator.Attenuator512DB, new DoubleCalibrationPoint( 4.0, 4.0 )},
                {Bode500SourceAttenuator.Attenuator1024DB, new DoubleCalibrationPoint( 8.0, 8.0 )},
                {Bode500SourceAttenuator.Attenuator2048DB, new DoubleCalibrationPoint( 16.0, 16.0 )},
			};

            // Default output power deviation per frequency, from 0 at the bottom down to -2.5 dB
            // at MHz(450), inside the -10 to 10 pair given on assignment.
            var outputPowerFrequencyResponse = new ObservableDictionary<double, DoubleCalibrationPoint>
			{
                { 0			                , new DoubleCalibrationPoint(-0	 	,-0	)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(1)  , new DoubleCalibrationPoint(-0	 	,-0	)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.kHz(300), new DoubleCalibrationPoint(-0.02	,-0.02)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(1)  , new DoubleCalibrationPoint(-0.06	,-0.06)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(3)  , new DoubleCalibrationPoint(-0.09	,-0.09)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(10) , new DoubleCalibrationPoint(-0.16	,-0.16)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(30) , new DoubleCalibrationPoint(-0.28	,-0.28)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(50) , new DoubleCalibrationPoint(-0.37	,-0.37)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(100), new DoubleCalibrationPoint(-0.44	,-0.44)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(150), new DoubleCalibrationPoint(-0.38	,-0.38)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(200), new DoubleCalibrationPoint(-0.27	,-0.27)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(250), new DoubleCalibrationPoint(-0.17	,-0.17)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(300), new DoubleCalibrationPoint(-0.18	,-0.18)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(350), new DoubleCalibrationPoint(-0.35	,-0.35)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(380), new DoubleCalibrationPoint(-0.5	, -0.5)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(400), new DoubleCalibrationPoint(-0.8	, -0.8)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(420), new DoubleCalibrationPoint(-1.2, -1.2)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(430), new DoubleCalibrationPoint(-1.5, -1.5)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(440), new DoubleCalibrationPoint(-1.9, -1.9)},
				{ SolbeLor.Tools.Common.Helper.CommonExtensions.MHz(450), new DoubleCalibrationPoint(-2.5, -2.5)},
			};

            // Built once and passed to both input-attenuator properties, which therefore start
            // with the same 20/0/20/0 point at every key of impedanceCalibrationFrequencies. The
            // gain of 20 lies inside the 10 to 30 pair given to those constructors.
            var gainPhasePoints = new ObservableDictionary<double, GainPhasePoint>();
			foreach (var frequency in impedanceCalibrationFrequencies)
			{
				gainPhasePoints.Add(frequency, new GainPhasePoint(20, 0, 20, 0));
			}

            // Internal AF table with the same 5.7/0 point at each of the 23 AF frequencies.
            var gainPhaseInternalCalibrationAF = new CalibrationValuesDictionaryGainPhase();
			foreach (var frequency in gainPhaseCalibrationAFFrequencies)
			{
				gainPhaseInternalCalibrationAF.Add(frequency, new GainPhasePoint(5.7, 0.0, 5.7, 0.0));
			}

            // Internal RF table with the same 5.7/0 point at each of the 104 RF frequencies.
            var gainPhaseInternalCalibrationRF = new CalibrationValuesDictionaryGainPhase();
			foreach (var frequency in gainPhaseInternalFrequencies)
			{
				gainPhaseInternalCalibrationRF.Add(frequency, new GainPhasePoint(5.7, 0.0, 5.7, 0.0));
			}

            // Maps SwappedLowAccuracy to the AF table and DualAccuracy to the RF table. Any other
            // MeasurementAlgorithm has no entry here, and GainPhaseInternal is built from this
            // map.
            var gainPhaseInternalValues = new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase>
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, gainPhaseInternalCalibrationAF },
                { MeasurementAlgorithm.DualAccuracy, gainPhaseInternalCalibrationRF },
            };

            // All-zero points at each linear-path frequency. The same object is later passed to
            // both channels, so both channels start with equal keys.
            var linearPathPoints = new ObservableDictionary<double, GainPhasePoint>();
			foreach (var frequency in linearPathFrequencies)
			{
				linearPathPoints.Add(frequency, new GainPhasePoint(0.0, 0.0, 0.0, 0.0));
			}

            // External AF table filled with zeros.
            var gainPhaseExternalCalibrationAF = new CalibrationValuesDictionaryGainPhase();
			foreach (var frequency in gainPhaseExternalFrequencies)
			{
				gainPhaseExternalCalibrationAF.Add(frequency, new GainPhasePoint(0.0, 0.0, 0.0, 0.0));
			}

            // External RF table filled with zeros.
            var gainPhaseExternalCalibrationRF = new CalibrationValuesDictionaryGainPhase();
			foreach (var frequency in gainPhaseExternalRFFrequencies)
			{
				gainPhaseExternalCalibrationRF.Add(frequency, new GainPhasePoint(0.0, 0.0, 0.0, 0.0));
			}

            // Same algorithm-to-band mapping as the internal map, used for GainPhaseExternal.
            var gainPhaseExternalValues = new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase>
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, gainPhaseExternalCalibrationAF },
                { MeasurementAlgorithm.DualAccuracy, gainPhaseExternalCalibrationRF },
            };

            // Despite the CH1 and CH2 in the names, these two tables split by band, not by
            // channel. This one holds the 9-point low grid and is used under SwappedLowAccuracy.
            var channelGainCalibrationInternalCH1 = new CalibrationValuesDictionary();
			foreach (var frequency in gainPhaseRFFrequencies)
			{
                channelGainCalibrationInternalCH1.Add(frequency, new DoubleCalibrationPoint(0, 0));
			}

            // Holds the 15-point grid and is used under DualAccuracy, with zero points throughout.
            var channelGainCalibrationInternalCH2 = new CalibrationValuesDictionary();
			foreach (var frequency in channelGainRFFrequencies)
			{
				channelGainCalibrationInternalCH2.Add(frequency, new DoubleCalibrationPoint(0, 0));
			}

            // This single map object is passed to all four FrequencyResponse properties, so at the
            // defaults their merged frequency lists are identical and
            // ChannelGainCalibrationFrequencies does not throw.
            var channelGainCalibration = new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionary>()
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, channelGainCalibrationInternalCH1 },
                { MeasurementAlgorithm.DualAccuracy, channelGainCalibrationInternalCH2 },
            };

            // Alpha, rR and rF for the low band are filled in the same loop. They therefore get
            // identical keys, which is what ExtractImpedanceCalibrationFrequencies requires.
            var impedanceCalibrationAlphaFrequenciesAF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
            var impedanceCalibrationRRFrequenciesAF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
            var impedanceCalibrationRFFrequenciesAF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
			foreach (var frequency in impedanceCalibrationAFFrequencies)
			{
                // Defaults per frequency: alpha 0.395, rR -1 and rF 0, all purely real, with both
                // constructor arguments equal.
                impedanceCalibrationAlphaFrequenciesAF.Add(frequency, new ComplexCalibrationPoint(new Complex(0.395, 0), new Complex(0.395, 0)));
                impedanceCalibrationRRFrequenciesAF.Add(frequency, new ComplexCalibrationPoint(new Complex(-1, 0), new Complex(-1, 0)));
                impedanceCalibrationRFFrequenciesAF.Add(frequency, new ComplexCalibrationPoint(new Complex(0, 0), new Complex(0, 0)));
			}

            // High-band counterparts, also filled together from
            // impedanceCalibrationRFHighFrequencies so that the three tables keep matching keys.
            var impedanceCalibrationAlphaFrequenciesHF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
            var impedanceCalibrationRRFrequenciesHF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
            var impedanceCalibrationRFFrequenciesHF = new CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>();
			foreach (var frequency in impedanceCalibrationRFHighFrequencies)
			{
                // Same default values as the low band, so only the key grid distinguishes the two
                // bands at first.
                impedanceCalibrationAlphaFrequenciesHF.Add(frequency, new ComplexCalibrationPoint(new Complex(0.395, 0), new Complex(0.395, 0)));
                impedanceCalibrationRRFrequenciesHF.Add(frequency, new ComplexCalibrationPoint(new Complex(-1, 0), new Complex(-1, 0)));
                impedanceCalibrationRFFrequenciesHF.Add(frequency, new ComplexCalibrationPoint(new Complex(0, 0), new Complex(0, 0)));
			}

		    // The first two arguments repeat the same sample text, and the third, empty, argument
		    // is where the date entry passes its pattern.
		    CalibrationCompany = new CalibrationInformationValue("Sample Metrology Ltd", "Sample Metrology Ltd", string.Empty, "Company where the device adjustment took place");
		    CalibrationOperatorName = new CalibrationInformationValue("FirstName LastName", "FirstName LastName", string.Empty, "Name of the device adjustment operator or responsible person");
		    // The anchored pattern accepts only a 4-digit year starting with 20, month 01 to 12,
		    // day 01 to 31 without checking the month, a T, hour 00 to 23, and minutes and seconds
		    // 00 to 59. It accepts no fraction or zone suffix.
		    CalibrationDateTime = new CalibrationInformationValue(string.Empty, string.Empty, @"^20\d{2}-(0[1-9]|1[0-2])-(0[1-9]|[12][0-9]|3[01])T([01][0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9])$", "Date and time of the device adjustment in ISO 8601 format 'yyyy-MM-ddTHH:mm:ss', expressed in UTC format");

		    // These three lines reuse the static default objects, unlike every other assignment
		    // here.
		    CalibrationCpuTemperature = DefaultCalibrationCpuTemperature;
		    CalibrationSourceTemperature = DefaultCalibrationSourceTemperature;
		    CalibrationLocalOscillatorTemperature = DefaultCalibrationLocalOscillatorTemperature;

		    // Each CalibrationValue gets the default twice, then the unit, two bounds and a
		    // description, here 0 ppm with -1000 and 1000.
		    QuartzFrequencyDeviation = new CalibrationValue(0, 0, "ppm", -1000, 1000, "'dQ' Deviation of the quartz frequency");

		    // Default of 14.5 dBm with -30 and 30 after the unit.
		    OutputPowerNominal = new CalibrationValue(14.5, 14.5, "dBm", -30, 30, "'Pnom' Output power at low frequency (1kHz) with both attenuators at 0dB and DDS FSC word = 511");
		    // Empty key unit because the keys are attenuator steps, with dB values between 0 and
		    // 40.
		    OutputAttenuator = new CalibrationValuesDictionary<Bode500SourceAttenuator, DoubleCalibrationPoint, double>(outputAttenuatorValues, string.Empty, "dB", 0, 40, "Attenuation of the attenuation steps of both output attenuators at low frequencies.");
		    // Keys are frequencies in Hz and values are dB between -10 and 10.
		    OutputPowerFrequencyResponse = new CalibrationValuesDictionary<double, DoubleCalibrationPoint, double>(outputPowerFrequencyResponse, "Hz", "dB", -10, 10, "'Prel_f' Output power deviation over frequency (both attenuators 7 dB, DDS FSC word = 511)");

		    // Worked value: 2^31 − 2^16 = 2147418112, and 2147418112 × 0.95 = 2040047206.4, which
		    // rounds to 2040047206. AwayFromZero only changes a result whose fraction is exactly
		    // .5, so here it simply drops .4.
		    var adcOverloadDefault = Math.Round((Math.Pow(2, 31) - Math.Pow(2, 16)) * 0.95, MidpointRounding.AwayFromZero);
		    // Both channels get 2040047206, which lies between 6553600 and 2147352576. The unit is
		    // empty.
		    AdcOverloadCH1 = new CalibrationValue(adcOverloadDefault, adcOverloadDefault, string.Empty, 6553600, 2147352576, "'Novl_adc_ch1' Calibration value for the ADC overload of CH1 in the flash");
		    AdcOverloadCH2 = new CalibrationValue(adcOverloadDefault, adcOverloadDefault, string.Empty, 6553600, 2147352576, "'Novl_adc_ch2' Calibration value for the ADC overload of CH2 in the flash");

		    // Both channels default to 930, with 10 and 2000 after the empty unit.
		    DetectorOffsetCH1 = new CalibrationValue(930, 930, string.Empty, 10, 2000, "'Noffs_det_ch1' Calibration value for the offset of the mixer detector of CH1 (value without input signal)");
		    DetectorOffsetCH2 = new CalibrationValue(930, 930, string.Empty, 10, 2000, "'Noffs_det_ch2' Calibration value for the offset of the mixer detector of CH2 (value without input signal)");

		    // Both channels default to 2000, with 10 and 4094 after the empty unit.
		    DetectorOverloadCH1 = new CalibrationValue(2000, 2000, string.Empty, 10, 4094, "'Novl_det_ch1' Calibration value for the overload definition of mixer detector of CH1");
		    DetectorOverloadCH2 = new CalibrationValue(2000, 2000, string.Empty, 10, 4094, "'Novl_det_ch2' Calibration value for the overload definition of mixer detector of CH2");

		    // 0.22 s for both channels, with 0 and 10 after the unit.
		    AcInputTimeCH1 = new CalibrationValue(0.22, 0.22, "s", 0, 10, "Time constant of AC coupling capacitor at CH1");
		    AcInputTimeCH2 = new CalibrationValue(0.22, 0.22, "s", 0, 10, "Time constant of AC coupling capacitor at CH2");

		    // Both channels receive the very same gainPhasePoints instance, with gain bounds 10
		    // and 30 and phase bounds -180 and 180. Equal keys at the start keep
		    // InputAttenuatorCalibrationFrequencies from throwing.
		    InputAttenuatorCH1 = new CalibrationValuesDictionaryGainPhase(gainPhasePoints, "Hz", 10, 30, -180, 180, "CH1 20dB input attenuator calibration values");
			InputAttenuatorCH2 = new CalibrationValuesDictionaryGainPhase(gainPhasePoints, "Hz", 10, 30, -180, 180, "CH2 20dB input attenuator calibration values");

		    // Both channels receive the same linearPathPoints instance. Gain bounds -30 and 30
		    // contain the default 0.
		    LinearPathCH1 = new CalibrationValuesDictionaryGainPhase(linearPathPoints, "Hz", -30, 30, -180, 180, "CH1 linear path attenuation calibration values");
		    LinearPathCH2 = new CalibrationValuesDictionaryGainPhase(linearPathPoints, "Hz", -30, 30, -180, 180, "CH2 linear path attenuation calibration values");

		    // Default internal delay of 6.6e-9 s, with -1e-6 and 1e-6 after the unit.
		    GainPhaseInternalDelay = new CalibrationValue(6.6e-9, 6.6e-9, "s", -1e-6, 1e-6, "'Tint' Delay for the gain/phase correction using internal reference");
		    // The GainPhaseLimits pairs combine gain and phase bounds, from -30 dB / -180° up to
		    // 30 dB / 180°. The unit text covers both parts.
		    GainPhaseInternal = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits>(gainPhaseInternalValues, "Hz", "(Gain: dB, Phase: °)", new GainPhaseLimits(-30, -180), new GainPhaseLimits(30, 180), "Calibration results of Internal-Gain-Phase-Calibration using default cables for connecting OUT to CH2, Att=0dB");

		    // Default external delay of 0 s, with the same bounds as the internal delay.
		    GainPhaseExternalDelay = new CalibrationValue(0, 0, "s", -1e-6, 1e-6, "'Text' Delay for the gain/phase correction using external reference");
		    // Built from gainPhaseExternalValues with the same limits as GainPhaseInternal.
		    GainPhaseExternal = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits>(gainPhaseExternalValues, "Hz", "(Gain: dB, Phase: °)", new GainPhaseLimits(-30, -180), new GainPhaseLimits(30, 180), "Calibration results of External-Gain-Phase-Calibration with equal signals on CH1 and CH2, Att=0dB");

			// Keyed by algorithm, so the key unit is empty. The two algorithms get different
			// defaults of 1e-9 and 2.6e-9 V/digit.
			ConversionFactorCH1External = new CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double>(new ObservableDictionary<MeasurementAlgorithm, DoubleCalibrationPoint>()
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, new DoubleCalibrationPoint(1e-9, 1e-9) },
                { MeasurementAlgorithm.DualAccuracy, new DoubleCalibrationPoint(2.6e-9, 2.6e-9) },
			},
				string.Empty, "V/digit", 1e-11, 1e-8, "Conversion factor from digits to absolute voltage for CH1 at 1kHz, 0dB attenuator");

			// Same defaults and bounds as CH1 external.
			ConversionFactorCH2External = new CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double>(new ObservableDictionary<MeasurementAlgorithm, DoubleCalibrationPoint>()
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, new DoubleCalibrationPoint(1e-9, 1e-9) },
                { MeasurementAlgorithm.DualAccuracy, new DoubleCalibrationPoint(2.6e-9, 2.6e-9) },
			},
				string.Empty, "V/digit", 1e-11, 1e-8, "Conversion factor from digits to absolute voltage for CH2 at 1kHz, 0dB attenuator");

			// Receives channelGainCalibration, the same map object as the other three
			// FrequencyResponse properties.
			FrequencyResponseCH1External = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double>(channelGainCalibration,
				"Hz", "dB", -20, 10, "Frequency response of input CH1 AF and RF range relative to 1 kHz (attenuator at 0 dB)");

			// Same shared map object as CH1, which keeps the external channels' merged keys equal.
			FrequencyResponseCH2External = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double>(channelGainCalibration,
				"Hz", "dB", -20, 10, "Frequency response of input CH2 AF and RF range relative to 1 kHz (attenuator at 0 dB)");

			// Internal CH1 defaults are 4e-9 and 1e-8 V/digit for the two algorithms.
			ConversionFactorCH1Internal = new CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double>(new ObservableDictionary<MeasurementAlgorithm, DoubleCalibrationPoint>()
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, new DoubleCalibrationPoint(4e-9, 4e-9) },
                { MeasurementAlgorithm.DualAccuracy, new DoubleCalibrationPoint(1e-8, 1e-8) },
			},
				string.Empty, "V/digit", 1e-11, 1e-8, "Conversion factor from digits to absolute voltage for CH1 at 1kHz, 0dB attenuator");

			// Internal CH2 defaults are 5e-9 and 1.2e-8 V/digit, different from CH1.
			ConversionFactorCH2Internal = new CalibrationValuesDictionary<MeasurementAlgorithm, DoubleCalibrationPoint, double>(new ObservableDictionary<MeasurementAlgorithm, DoubleCalibrationPoint>()
            {
                { MeasurementAlgorithm.SwappedLowAccuracy, new DoubleCalibrationPoint(5e-9, 5e-9) },
                { MeasurementAlgorithm.DualAccuracy, new DoubleCalibrationPoint(1.2e-8, 1.2e-8) },
			},
				string.Empty, "V/digit", 1e-11, 1e-8, "Conversion factor from digits to absolute voltage for CH2 at 1kHz, 0dB attenuator");

			// Same shared channel-gain map as the external properties, so the four-way check in
			// ExtractChannelGainCalibrationFrequencies passes at the defaults.
			FrequencyResponseCH1Internal = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double>(channelGainCalibration,
				"Hz", "dB", -20, 10, "Frequency response of input CH1 AF and RF range relative to 1 kHz (attenuator at 0 dB)");

			FrequencyResponseCH2Internal = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary, double>(channelGainCalibration,
				"Hz", "dB", -20, 10, "Frequency response of input CH2 AF and RF range relative to 1 kHz (attenuator at 0 dB)");

            // Low-band table under SwappedLowAccuracy and high-band table under DualAccuracy. The
            // bounds Complex(double.MinValue, double.MinValue) and Complex(double.MaxValue,
            // double.MaxValue) span the whole double range in both parts.
            ImpedanceCalibrationAlpha = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex>(new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>>() { { MeasurementAlgorithm.SwappedLowAccuracy, impedanceCalibrationAlphaFrequenciesAF }, { MeasurementAlgorithm.DualAccuracy, impedanceCalibrationAlphaFrequenciesHF } },
				"Hz", string.Empty, new Complex(double.MinValue, double.MinValue), new Complex(double.MaxValue, double.MaxValue), "'alpha' constant factor of the impedance bridge calculated based on the reference terminations");

            // Same band layout and bounds as alpha, built from the rR tables.
            ImpedanceCalibrationRR = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex>(new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>>() { { MeasurementAlgorithm.SwappedLowAccuracy, impedanceCalibrationRRFrequenciesAF }, { MeasurementAlgorithm.DualAccuracy, impedanceCalibrationRRFrequenciesHF } },
				"Hz", string.Empty, new Complex(double.MinValue, double.MinValue), new Complex(double.MaxValue, double.MaxValue), "'rR' reflection factor of the impedance ZR of the impedance bridge calculated based on the reference terminations");

            // Same band layout and bounds again, built from the rF tables, so the three impedance
            // properties merge to equal lists.
            ImpedanceCalibrationRF = new CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex>(new ObservableDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>>() { { MeasurementAlgorithm.SwappedLowAccuracy, impedanceCalibrationRFFrequenciesAF }, { MeasurementAlgorithm.DualAccuracy, impedanceCalibrationRFFrequenciesHF } },
				"Hz", string.Empty, new Complex(double.MinValue, double.MinValue), new Complex(double.MaxValue, double.MaxValue), "'rF' reflection factor of the impedance ZF of the impedance bridge calculated based on the reference terminations");

		    // Default of 2048, with 0 and 4095 after the empty unit.
		    DcCalibrationOffset = new CalibrationValue(2048, 2048, string.Empty, 0, 4095, "The offset of the ADC used for DC compensation of the source (Nz).");

		    // Offset1DdsCoeff defaults to 0 and the other three kinds to 2048.
		    var dcCalibration = new ObservableDictionary<Enumerations.DcCalibrationValue, DoubleCalibrationPoint> {
                {Enumerations.DcCalibrationValue.Offset1Base, new DoubleCalibrationPoint(2048, 2048)},
                {Enumerations.DcCalibrationValue.Offset1DdsCoeff, new DoubleCalibrationPoint(0, 0)},
                {Enumerations.DcCalibrationValue.Offset2, new DoubleCalibrationPoint(2048, 2048)},
                {Enumerations.DcCalibrationValue.Offset3, new DoubleCalibrationPoint(2048, 2048)},
		    };
		    // Empty key and value units. The lower bound is -10 rather than 0, while the upper
		    // bound matches DcCalibrationOffset's 4095.
		    DcCalibration = new CalibrationValuesDictionary<Enumerations.DcCalibrationValue, DoubleCalibrationPoint, double>(dcCalibration, string.Empty, string.Empty, -10, 4095, "The values used for the DC compensation of the source.");

            // Thirteen output levels from -50 to 16, all with zero compensation, keyed by level in
            // dBm rather than by frequency.
            var offset3FixedPoints = new ObservableDictionary<double,DoubleCalibrationPoint> {
                { -50, new DoubleCalibrationPoint(0, 0 )},
                { -30, new DoubleCalibrationPoint(0, 0 )},
                { -20, new DoubleCalibrationPoint(0, 0 )},
                { -15, new DoubleCalibrationPoint(0, 0 )},
                { -10, new DoubleCalibrationPoint(0, 0 )},
                {  -5, new DoubleCalibrationPoint(0, 0 )},
                {   0, new DoubleCalibrationPoint(0, 0 )},
                {   5, new DoubleCalibrationPoint(0, 0 )},
                {   9, new DoubleCalibrationPoint(0, 0 )},
                {  13, new DoubleCalibrationPoint(0, 0 )},
                {  14, new DoubleCalibrationPoint(0, 0 )},
                {  15, new DoubleCalibrationPoint(0, 0 )},
                {  16, new DoubleCalibrationPoint(0, 0 )},
            };
		    // The key unit is dBm, the value unit is empty, and the bounds are -3000 and 3000.
		    DcCalibrationOffset3FineAdjustment = new CalibrationValuesDictionary<double, DoubleCalibrationPoint, double>(offset3FixedPoints, "dBm", string.Empty, -3000, 3000, "Output level dependent compensation value which is added to Offset3 at low frequencies");
		}

        /// <summary>
        /// XmlIgnore keeps this derived list out of XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> ImpedanceCalibrationFrequencies
        {
            // Each read rebuilds and sorts a new ImmutableList, so callers that use the list
            // repeatedly should keep the result rather than read the property again.
            get
            {
                // Throws InvalidOperationException when alpha, rR and rF disagree. If any of them
                // is null, the LINQ call inside throws ArgumentNullException instead.
                return ExtractImpedanceCalibrationFrequencies();
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> LinearPathCalibrationFrequencies
        {
            get
            {
                // Throws when CH1 and CH2 linear-path keys differ, and also when either table is
                // null.
                return ExtractLinearPathCalibrationFrequencies();
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> InputAttenuatorCalibrationFrequencies
        {
            get
            {
                // Throws when the two input-attenuator tables hold different frequencies.
                return ExtractInputAttenuatorCalibrationFrequencies();
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> ChannelGainCalibrationFrequencies
        {
            get
            {
                // Requires all four FrequencyResponse tables to merge to the same list, otherwise
                // it throws.
                return ExtractChannelGainCalibrationFrequencies();
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> GainPhaseInternalCalibrationFrequencies
        {
            get
            {
                // Merges the inner tables with no cross-check, so this property never throws for
                // mismatched bands, only for a null GainPhaseInternal.
                return ExtractAllFrequencies(GainPhaseInternal);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public ImmutableList<double> GainPhaseExternalCalibrationFrequencies
        {
            get
            {
                // Same merge for the external tables: 61 values at the defaults.
                return ExtractAllFrequencies(GainPhaseExternal);
            }
        }

        /// <summary>
        /// Three overloads exist because IDictionary&lt;TKey, TValue&gt; is invariant in TValue, so
        /// each inner table type needs its own signature and the compiler picks the one matching
        /// the argument. Keys from all inner tables are concatenated and sorted ascending. A
        /// frequency present in two inner tables appears twice, and an empty outer dictionary gives
        /// an empty list.
        /// </summary>
        private static ImmutableList<double> ExtractAllFrequencies<TKey, TValue, TLimit>(System.Collections.Generic.IDictionary<TKey, CalibrationValuesDictionary<double, TValue, TLimit>> calibrationEntries)
        {
            return calibrationEntries.SelectMany(i => i.Value.Keys).OrderBy(i => i).ToImmutableList();
        }

        /// <summary>
        /// Overload for outer maps whose values are the non-generic CalibrationValuesDictionary,
        /// used by the FrequencyResponse properties.
        /// </summary>
        private static ImmutableList<double> ExtractAllFrequencies<TKey>(System.Collections.Generic.IDictionary<TKey, CalibrationValuesDictionary> calibrationEntries)
        {
            return calibrationEntries.SelectMany(i => i.Value.Keys).OrderBy(i => i).ToImmutableList();
        }

        /// <summary>
        /// Overload for outer maps of CalibrationValuesDictionaryGainPhase, used by
        /// GainPhaseInternal and GainPhaseExternal.
        /// </summary>
        private static ImmutableList<double> ExtractAllFrequencies<TKey>(System.Collections.Generic.IDictionary<TKey, CalibrationValuesDictionaryGainPhase> calibrationEntries)
        {
            return calibrationEntries.SelectMany(i => i.Value.Keys).OrderBy(i => i).ToImmutableList();
        }

        /// <summary>
        /// Single-level form: sorts the keys of one frequency-keyed table, as for
        /// InputAttenuatorCH1 or LinearPathCH1.
        /// </summary>
        private static ImmutableList<double> ExtractFrequencies<TValue>(System.Collections.Generic.IDictionary<double, TValue> calibrationEntries)
        {
            return calibrationEntries.Select(c => c.Key).OrderBy(c => c).ToImmutableList();
        }

        /// <summary>
        /// Because every list is sorted, SequenceEqual compares the two key sets element by
        /// element, with repeats counted. For example, adding one extra frequency to only the
        /// DualAccuracy alpha table makes the lengths differ, and the method throws.
        /// </summary>
        private ImmutableList<double> ExtractImpedanceCalibrationFrequencies()
        {
            var impedanceCalibrationAlphaFrequencies = ExtractAllFrequencies(ImpedanceCalibrationAlpha);
            var impedanceCalibrationRrFrequencies = ExtractAllFrequencies(ImpedanceCalibrationRR);
            var impedanceCalibrationRfFrequencies = ExtractAllFrequencies(ImpedanceCalibrationRF);

            // Both comparisons use exact double equality, so a key of 210000.000001 does not match
            // one of kHz(210) unless the two values are equal.
            if (impedanceCalibrationAlphaFrequencies.SequenceEqual(impedanceCalibrationRrFrequencies) && impedanceCalibrationAlphaFrequencies.SequenceEqual(impedanceCalibrationRfFrequencies))
            {
                // Returns the alpha list, which equals the other two at this point.
                return impedanceCalibrationAlphaFrequencies;
            }
            // The exception message is just the method name and does not say which table differed.
            throw new InvalidOperationException("ExtractImpedanceCalibrationFrequencies");
        }

        /// <summary>
        /// Same check as the impedance one, but single-level: each channel's keys are sorted and
        /// compared directly.
        /// </summary>
        private ImmutableList<double> ExtractInputAttenuatorCalibrationFrequencies()
        {
            var inputAttenuatorCalibrationFrequenciesCh1 = ExtractFrequencies(InputAttenuatorCH1);
            var inputAttenuatorCalibrationFrequenciesCh2 = ExtractFrequencies(InputAttenuatorCH2);

            // Any difference in count or value between the two channels ends in the exception
            // below.
            if (inputAttenuatorCalibrationFrequenciesCh1.SequenceEqual(inputAttenuatorCalibrationFrequenciesCh2))
            {
                return inputAttenuatorCalibrationFrequenciesCh1;
            }
            throw new InvalidOperationException("ExtractInputAttenuatorCalibrationFrequencies");
        }

        /// <summary>
        /// Same pattern for the linear-path tables of both channels.
        /// </summary>
        private ImmutableList<double> ExtractLinearPathCalibrationFrequencies()
        {
            var linearPathCalibrationFrequenciesCh1 = ExtractFrequencies(LinearPathCH1);
            var linearPathCalibrationFrequenciesCh2 = ExtractFrequencies(LinearPathCH2);

            if (linearPathCalibrationFrequenciesCh1.SequenceEqual(linearPathCalibrationFrequenciesCh2))
            {
                return linearPathCalibrationFrequenciesCh1;
            }
            throw new InvalidOperationException("ExtractLinearPathCalibrationFrequencies");
        }

        /// <summary>
        /// Compares three lists against CH1 external. Because equality is transitive, passing all
        /// three checks means all four lists are equal, so returning the CH1 external list is
        /// representative.
        /// </summary>
        private ImmutableList<double> ExtractChannelGainCalibrationFrequencies()
        {
            var channelGainCalibrationFrequenciesCh1Ext = ExtractAllFrequencies(FrequencyResponseCH1External);
            var channelGainCalibrationFrequenciesCh2Ext = ExtractAllFrequencies(FrequencyResponseCH2External);
            var channelGainCalibrationFrequenciesCh1Int = ExtractAllFrequencies(FrequencyResponseCH1Internal);
            var channelGainCalibrationFrequenciesCh2Int = ExtractAllFrequencies(FrequencyResponseCH2Internal);

            // The checks are joined with &&, so the first mismatch skips the remaining comparisons
            // and goes straight to the throw.
            if (channelGainCalibrationFrequenciesCh1Ext.SequenceEqual(channelGainCalibrationFrequenciesCh2Ext) &&
                channelGainCalibrationFrequenciesCh1Ext.SequenceEqual(channelGainCalibrationFrequenciesCh1Int) &&
                channelGainCalibrationFrequenciesCh1Ext.SequenceEqual(channelGainCalibrationFrequenciesCh2Int))
            {
                return channelGainCalibrationFrequenciesCh1Ext;
            }
            // Reached when any FrequencyResponse table differs from CH1 external in its merged
            // frequencies.
            throw new InvalidOperationException("ExtractChannelGainCalibrationFrequencies");
        }
    }
}
