using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Bode100.Engine.Interfaces;

/// <summary>
/// Marks the engine of a Bode 100 revision 1 (libusb device).
/// </summary>
internal interface IBode100R1Engine : IEngine
{
}
