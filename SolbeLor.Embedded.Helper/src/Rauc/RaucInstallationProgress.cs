/*
 * Holds one progress report, taking percentage, message and nesting depth in the same order as the
 * Progress tuple of InstallerProperties.
 */
using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    public class RaucInstallationProgress
    {
        public RaucInstallationProgress(int percentage, string message, int nestingDepth)
        {
            Percentage = percentage;
            Message = message;
            NestingDepth = nestingDepth;
        }

        public int Percentage { get; }
        public string Message { get; }
        public int NestingDepth { get; }
    }
}
