/*
 * Start values for the operation and questionable status register groups: the enable, event and
 * condition registers start at None, the positive transition filter is set to All and the negative
 * transition filter to None.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class PresetsScpiGeneral
    {
        public static OperationStatusBits OperationStatusEnable => OperationStatusBits.None;

        public static OperationStatusBits OperationStatusEvent => OperationStatusBits.None;

        public static OperationStatusBits OperationStatusCondition => OperationStatusBits.None;

        /// <summary>
        /// In the SCPI status model, All here together with None on the negative filter means that
        /// only false-to-true condition changes can set event bits.
        /// </summary>
        public static OperationStatusBits OperationPositiveTransitionFilter => OperationStatusBits.All;

        public static OperationStatusBits OperationNegativeTransitionFilter => OperationStatusBits.None;

        public static QuestionableStatusBits QuestionableStatusEnable => QuestionableStatusBits.None;

        public static QuestionableStatusBits QuestionableStatusEvent => QuestionableStatusBits.None;

        public static QuestionableStatusBits QuestionableStatusCondition => QuestionableStatusBits.None;

        public static QuestionableStatusBits QuestionablePositiveTransitionFilter => QuestionableStatusBits.All;

        public static QuestionableStatusBits QuestionableNegativeTransitionFilter => QuestionableStatusBits.None;
    }
}
