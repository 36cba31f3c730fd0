/*
 * Holds an installation outcome as a status code and an error message; a status of 0 always gets
 * an empty message, whatever was passed.
 */
using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    public class RaucInstallationCompleted
    {
        public RaucInstallationCompleted(
            int status,
            string errorMessage)
        {
            Status = status;
            ErrorMessage = 0 == status ? string.Empty : errorMessage;
        }

        public int Status { get; }
        public string ErrorMessage { get; }
    }
}
