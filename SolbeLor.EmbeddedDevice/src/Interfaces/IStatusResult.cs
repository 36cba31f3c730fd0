/*
 * Outcome of a status command, with its success flag and raw bytes.
 */
namespace SolbeLor.EmbeddedDevice.Interfaces;

public interface IStatusResult
{
    bool OperationOk { get; set; }
    byte[] GetResultBytes();
}
