/*
 * Trigger pin states; the parser casts raw byte 0 to Disabled and 1 to Test.
 */
namespace SolbeLor.EmbeddedDevice.Helper;

public enum TriggerPinState
{
    Disabled,
    Test
}
