/*
 * Holds the averaging settings, stored as the XML content named by Name under a Settings root.
 * Gain/phase and impedance each have their own enable flag, depth and cycle count.
 */
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.FileManagement.FileContent;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors
{
	[XmlRoot("Settings")]
	public class AveragingSettings : FileContentBase
	{
		public override string Name { get; } = "Averaging.xml";
		private bool _isGainPhaseEnabled;
		private bool _isImpedanceEnabled;
		/// <summary>
		/// Both depths start at 10, the cycle counts start at 0, and the enable flags start as
		/// false.
		/// </summary>
		private int _gainPhaseDepth = 10;
		private int _impedanceDepth = 10;
		private int _gainPhaseCycles;
		private int _impedanceCycles;

		public bool IsGainPhaseEnabled
		{
			get => _isGainPhaseEnabled;
			set
			{
				// Assigning the current value returns here, so the notification is raised only on
				// a real change; every setter below follows the same pattern.
				if (_isGainPhaseEnabled == value)
					return;

				_isGainPhaseEnabled = value;

				OnPropertyChanged();
			}
		}

		public bool IsImpedanceEnabled
		{
			get => _isImpedanceEnabled;
			set
			{
				if (_isImpedanceEnabled == value)
					return;

				_isImpedanceEnabled = value;

				OnPropertyChanged();
			}
		}

		public int GainPhaseDepth
		{
			get => _gainPhaseDepth;
			set
			{
				if (_gainPhaseDepth == value)
					return;

				_gainPhaseDepth = value;

				OnPropertyChanged();
			}
		}

		public int ImpedanceDepth
		{
			get => _impedanceDepth;
			set
			{
				if (_impedanceDepth == value)
					return;

				_impedanceDepth = value;

				OnPropertyChanged();
			}
		}

		/// <summary>
		/// No range check is made, so zero or negative values are stored as given.
		/// </summary>
		public int GainPhaseCycles
		{
			get => _gainPhaseCycles;
			set
			{
				if (_gainPhaseCycles == value)
					return;

				_gainPhaseCycles = value;

				OnPropertyChanged();
			}
		}

		public int ImpedanceCycles
		{
			get => _impedanceCycles;
			set
			{
				if (_impedanceCycles == value)
					return;

				_impedanceCycles = value;

				OnPropertyChanged();
			}
		}
	}
}
