/*
 * Internal contract exposing a writable path switch settling time value.
 */
namespace SolbeLor.BaseMidLayer.Interfaces;
internal interface IPathSwitchSettlingTimeConfiguration
{
    double PathSwitchSettlingTime { get; set; }
}
