using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeLor.BaseCalibrator;

/// <summary>
/// Arguments for the OnFlashCalibrationPerformed event in class BodeCalibratior
/// </summary>
/// <typeparam name="T">Calibration result type</typeparam>
internal class FlashCalibrationPerformedEventArgs<T> : EventArgs
{
    /// <summary>
    /// Create new instance
    /// </summary>
    /// <param name="results">Results of the calibration</param>
    /// <param name="changedAddresses">List of addresses</param>
    public FlashCalibrationPerformedEventArgs(List<int> changedAddresses, params T[] results)
    {
        // Results is never null when called through params, but it may be empty; Result then gives
        // default(T).
        this.Results = results;
        this.ChangedAddresses = changedAddresses;
    }

    /// <summary>
    /// Gets addresses
    /// </summary>
    public List<int> ChangedAddresses { get; private set; }

    /// <summary>
    /// Gets result of the calibration
    /// </summary>
    public T[] Results { get; private set; }

    /// <summary>
    /// Gets first result of the calibration
    /// </summary>
    public T Result
    {
        // Returns only the first entry; any further results are reachable through Results alone.
        get
        {
            return this.Results.FirstOrDefault();
        }
    }
}
