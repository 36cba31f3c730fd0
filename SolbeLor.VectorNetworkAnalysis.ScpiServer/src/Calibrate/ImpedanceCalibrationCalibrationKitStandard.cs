/*
 * Caches reference standards by index and installs the selected one as the calibrator's
 * ImpedanceReferenceStandard each time SelectIndex changes. Index 1 is the only supported value.
 */
using System;
using System.Collections.Generic;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.BaseCalibrator.ReferenceStandards;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ImpedanceCalibrationCalibrationKitStandard
    {
        private readonly Dictionary<uint, IReferenceStandard> referenceStandards = new();
        private uint selectedIndex;

        public ImpedanceCalibrationCalibrationKitStandard(ICalibrator calibrator)
        {
            Calibrator = calibrator;
            // selectedIndex starts at 0, so setting 1 gets past the equality check and installs
            // standard 1 during construction.
            SelectIndex = 1;
        }

        private ICalibrator Calibrator { get; }

        public IReferenceStandard ReferenceStandard
        {
            get
            {
                // Any other index throws. The setter stores the new index before reading this
                // property, so the index stays changed while the calibrator keeps its previous
                // standard.
                if (SelectIndex != 1)
                {
                    throw new NotSupportedException();
                }

                // The factory runs on every read, but TryAdd keeps only the first instance, so
                // later reads return the cached one.
                _ = referenceStandards.TryAdd(SelectIndex,
                    ReferenceStandardFactory.CreateStandard(SelectIndex));

                return referenceStandards.TryGetValue(SelectIndex, out var standard)
                    ? standard
                    : throw new NotSupportedException();
            }
        }

        public uint SelectIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value)
                {
                    return;
                }
                selectedIndex = value;
                Calibrator.ImpedanceReferenceStandard = ReferenceStandard;
            }
        }
    }
}
