/*
 * Contract for a device that initializes measurement and writes command or measurement bytes with
 * timeouts.
 */
using System;

namespace SolbeLor.LibUsbDevice.Interfaces;

internal interface IBode100R1Device
{
	bool RegisteredForMeasurement { get; }

	bool InitializeMeasurement();

	int WriteCommand(ReadOnlySpan<byte> data, int timeout = 1000);
	int WriteMeasurement(ReadOnlySpan<byte> data, int timeout = 1000);
}
