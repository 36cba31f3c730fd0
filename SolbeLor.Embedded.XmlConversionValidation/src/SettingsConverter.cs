/*
 * Runs every registered converter whose target version is higher than the document's version, in
 * ascending TargetSettingsVersion order, passing each result on to the next.
 */
using SolbeLor.Embedded.XmlConversionValidation.Converter;
using SolbeLor.Embedded.XmlConversionValidation.Interfaces;

namespace SolbeLor.Embedded.XmlConversionValidation;

public static class SettingsConverter
{
    private static readonly List<ISettingsConverter> ConverterChain =
    [
        new SampleConverter(),
        new V1ToV2Converter()
    ];

    public static (string TransformedXmlString, bool IsChanged) Convert(string xmlObjectString, string xmlVersion)
    {
        var hasChanged = false;
        // A null version returns an empty string and false, discarding the input.
        if (xmlVersion == null) return (string.Empty, false);
        // For example, version "1" skips SampleConverter because 1 > 1 is false and runs
        // V1ToV2Converter. Version "2" runs none and returns the input unchanged. A non-numeric
        // version makes int.Parse throw.
        foreach (var converter in
                 ConverterChain.OrderBy(c => c.TargetSettingsVersion))
            if (int.Parse(converter.TargetSettingsVersion) > int.Parse(xmlVersion))
            {
                xmlObjectString = converter.Convert(xmlObjectString);
                // IsChanged becomes true as soon as any converter runs, even if that converter
                // returned an empty string.
                hasChanged = true;
            }

        return (xmlObjectString, hasChanged);
    }
}
