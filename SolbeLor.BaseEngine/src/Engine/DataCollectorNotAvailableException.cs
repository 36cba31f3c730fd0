/*
 * Thrown when a collector is used after ShutDown has deactivated it.
 */
using System;

namespace SolbeLor.BaseEngine.Engine;

internal class DataCollectorNotAvailableException : Exception {
    public DataCollectorNotAvailableException() : base() {
    }
}
