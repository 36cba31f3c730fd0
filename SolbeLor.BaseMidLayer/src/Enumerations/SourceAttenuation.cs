/*
 * Attenuation steps whose int value is the level in dB as a negative number; for example, dB20 is
 * -20.
 */
namespace SolbeLor.BaseMidLayer.Enumerations {

    public enum SourceAttenuation : int {
        dB5 = -5,
        dB10 = -10,
        dB20 = -20
    }

}
