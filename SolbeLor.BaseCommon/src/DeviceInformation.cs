/*
 * DeviceInformation records one found device: the constructor stores its identity, derives Group
 * from the numeric ProductId, then derives Capabilities from Group. Equality and hashing use only
 * SerialNumber and Connection, so two records of the same device on the same connection match even
 * when firmware, name or creation time differ. ErrorDetectionStrategy builds transient-error
 * strategies for the Enterprise Library retry policy; they treat one or two exception types,
 * including derived types, as transient.
 */
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Devices;
using System;
using System.Collections.Generic;
using System.Resources;

namespace SolbeLor.BaseCommon;

public class DeviceInformation
{
    #region Public Properties

    public DeviceType Type { get; }
    public DeviceGroup Group { get; }
    public DeviceCapabilities Capabilities { get; }
    public DeviceConnectionType Connection { get; }
    public string SerialNumber { get; }
    /// <summary>
    /// Defaults to "-" when the caller gives no board serial number.
    /// </summary>
    public string BoardSerialNumber { get; internal set; }
    public string Name { get; }
    public uint VendorId { get; }
    public uint ProductId { get; }
    public Version FirmwareVersion { get; }
    public Version MinimalBodeAnalyzerSuiteVersion { get; internal set; }
    /// <summary>
    /// Both collections start empty, can be filled after construction, and take no part in Equals.
    /// </summary>
    public Dictionary<string, string> AdditionalInformation { get; } = new();
    /// <summary>
    /// Additional data like the Hardware TestObjects
    /// For instance the Attenuator, CalKit or Cable
    /// </summary>
    public List<object> AdditionalData { get; } = new();

    public DateTime Created { get; internal set; } = DateTime.UtcNow;

    /// <summary>
    /// DeviceInformation
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="name"></param>
    /// <param name="type"></param>
    /// <param name="connection"></param>
    /// <param name="vendorId"></param>
    /// <param name="productId"></param>
    /// <param name="firmwareVersion"></param>
    public DeviceInformation(string serialNumber, string name, DeviceType type, DeviceConnectionType connection, uint vendorId, uint productId, Version firmwareVersion, Version minimalBodeAnalyzerSuiteVersion = null, string boardSerialNumber = "-")
    {
        SerialNumber = serialNumber;
        BoardSerialNumber = boardSerialNumber;
        Name = name;
        Type = type;
        Connection = connection;
        VendorId = vendorId;
        ProductId = productId;
        FirmwareVersion = firmwareVersion;
        MinimalBodeAnalyzerSuiteVersion = minimalBodeAnalyzerSuiteVersion;
            

        // The group comes from ProductId, not from the type argument. An id that is not listed,
        // such as 61440, maps to Unknown. For example, ProductId 23 gives Bode500 and, below,
        // DeviceCapabilities.Bode500.
        Group = ProductId switch
        {
            19 => DeviceGroup.Bode100,
            61440 => DeviceGroup.Unknown,
            16 => DeviceGroup.Bode100,
            23 => DeviceGroup.Bode500,
            15 => DeviceGroup.Franeo,
            53264 => DeviceGroup.Bode100,
            _ => DeviceGroup.Unknown,
        };

        Capabilities = Group switch
        {
            DeviceGroup.Unknown => DeviceCapabilities.None,
            DeviceGroup.Bode100 => DeviceCapabilities.Bode100,
            DeviceGroup.Bode500 => DeviceCapabilities.Bode500,
            DeviceGroup.Franeo => DeviceCapabilities.Franeo800,
            _ => DeviceCapabilities.None,
        };
    }
    #endregion

    /// <summary>
    /// Serial numbers compare ordinally and case-sensitively. A null SerialNumber makes the result
    /// false.
    /// </summary>
    public override bool Equals(object obj) =>
        obj is DeviceInformation information
          && SerialNumber?.Equals(information.SerialNumber) == true
          && Connection == information.Connection;

    /// <summary>
    /// This uses the same two fields as Equals, with a null serial number hashing as 0, so equal
    /// records get equal hashes.
    /// </summary>
    public override int GetHashCode() => (SerialNumber?.GetHashCode() ?? 0) + Connection.GetHashCode();
}

public static class ErrorDetectionStrategy
{
    public static ITransientErrorDetectionStrategy On<T>() where T : Exception
    {
        return new ExceptionTypeErrorDetectionStrategy<T>();
    }

    public static ITransientErrorDetectionStrategy On<T1, T2>() where T1 : Exception where T2 : Exception
    {
        return new TwoExceptionTypeErrorDetectionStrategy<T1, T2>();
    }
}

public class ExceptionTypeErrorDetectionStrategy<T> : ITransientErrorDetectionStrategy where T : Exception
{
    public bool IsTransient(Exception ex) => ex is T;
}

public class TwoExceptionTypeErrorDetectionStrategy<T1, T2> : ITransientErrorDetectionStrategy where T1 : Exception where T2 : Exception
{
    /// <summary>
    /// An exception counts as transient if it is of either type or derived from one of them.
    /// </summary>
    public bool IsTransient(Exception ex) => (ex is T1) || (ex is T2);
}
