using System;
using System.Collections.Generic;

namespace SolbeLor.BaseCalibrator;

/// <summary>
/// Arguments for the OnFlashCalibrationDone event in class BodeCalibratior
/// </summary>
internal class FlashCalibrationDoneEventArgs : EventArgs
{
    /// <summary>
    /// Create new instance of <see cref="FlashCalibrationDoneEventArgs"/> if calibration failed
    /// </summary>
    /// <param name="succeeded">Value indicating whether the calibration ran successfully</param>
    /// <param name="changedAddresses">List of addresses</param>
    /// <param name="exception">Exception encountered during the calibration</param>
    public FlashCalibrationDoneEventArgs(bool succeeded, List<int> changedAddresses = null, Exception exception = null)
    {
        this.Succeeded = succeeded;
        this.ChangedAddresses = changedAddresses;
        this.Exception = exception;
    }

    /// <summary>
    /// Gets a value indicating whether the calibration run succeeded
    /// </summary>
    public bool Succeeded { get; private set; }

    /// <summary>
    /// Gets addresses
    /// </summary>
    public List<int> ChangedAddresses { get; private set; }

    /// <summary>
    /// Gets exception thrown during the calibration
    /// </summary>
    public Exception Exception { get; private set; }
}
