/*
 * Registers the impedance and gain/phase calibration branches of the SCPI command tree for
 * ScpiParser. Each method takes the path of the calibrate node and builds nested nodes with
 * AddSubSystem. The path that AddSubSystem returns is passed to later AddSubSystem and AddCommand
 * calls, so every node must be added before anything beneath it. Each leaf gets a write handler, a
 * query handler, or both. These are lambdas that forward the four values (commands, head, end,
 * device) unchanged to a method of CommandMethods or QueryMethods. Passing null means no handler
 * is supplied for that form of the leaf.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System;
using System.Linq;
using System.Runtime.CompilerServices;


namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public partial class ScpiParser
    {
        /// <summary>
        /// Builds the Impedance subtree under the given calibrate path: a write-only Execute leaf,
        /// calibration kit selection and standard parameters, and a Results subtree. In Results,
        /// the Open and Short tau values and three deviation tables are writable, while the AF and
        /// RF tables are query-only.
        /// </summary>
        private void AddImpedanceCalibratorTasks(string[] calibrate)
        {
            // The returned path is the root for every node in this method, so all commands
            // registered here sit beneath calibrate:Impedance.
            string[] calibratorImpedance = AddSubSystem(calibrate, Commands.Impedance);

            // Execute has only a write form; queryMethod is null, so no query handler is supplied
            // for it.
            AddCommand(calibratorImpedance, Commands.Execute, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceExecute(commands, head, end, device),
                queryMethod: null
                );
            // CalibrationKit is registered as a leaf directly under Impedance. It has the same
            // write and query handlers as the Select leaf added below, so the bare kit node and
            // its Select leaf reach the same two methods.
            AddCommand(calibratorImpedance, Commands.CalibrationKit, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceCalibrationKitSelect(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceCalibrationKitSelect(commands, head, end, device)
                );

            // The same CalibrationKit name is then added as a subsystem too. The node therefore
            // acts both as the leaf registered above and as the parent of Select, Impedance and
            // Delay.
            string[] calibratorImpedanceCalibrationKit = AddSubSystem(calibratorImpedance, Commands.CalibrationKit);

            AddCommand(calibratorImpedanceCalibrationKit, Commands.Select, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceCalibrationKitSelect(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceCalibrationKitSelect(commands, head, end, device)
                );
            // This Impedance is a leaf under the kit node, separate from the Impedance subsystem
            // created at the top. It routes to the standard-impedance handlers.
            AddCommand(calibratorImpedanceCalibrationKit, Commands.Impedance, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceCalibrationKitStandardImpedance(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceCalibrationKitStandardImpedance(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceCalibrationKit, Commands.Delay, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceCalibrationKitStandardDelay(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceCalibrationKitStandardDelay(commands, head, end, device)
                );

            // Results groups the calibration outcomes; its children are Open, Short, Deviations,
            // AF and RF, each built from this returned path.
            string[] calibratorImpedanceResults = AddSubSystem(calibratorImpedance, Commands.Results);

            string[] calibratorImpedanceResultsOpen = AddSubSystem(calibratorImpedanceResults, Commands.Open);

            // Tau under Open, and likewise under Short below, has both write and query handlers,
            // unlike the AF and RF result leaves further down.
            AddCommand(calibratorImpedanceResultsOpen, Commands.Tau, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceResultsOpenTau(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsOpenTau(commands, head, end, device)
                );

            string[] calibratorImpedanceResultsShort = AddSubSystem(calibratorImpedanceResults, Commands.Short);

            // Routes to the Short-specific tau methods; only the parent path differs from the Open
            // registration above.
            AddCommand(calibratorImpedanceResultsShort, Commands.Tau, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceResultsShortTau(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsShortTau(commands, head, end, device)
                );

            // Under Deviations, Frequencies is query-only, while Load, Open and Short each get
            // both a write and a query handler.
            string[] calibratorImpedanceResultsDeviations = AddSubSystem(calibratorImpedanceResults, Commands.Deviations);

            // writeMethod is null here, so only the frequency list can be read back; there is no
            // way to set it through this leaf.
            AddCommand(calibratorImpedanceResultsDeviations, Commands.Frequencies, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsDeviationsFrequencies(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsDeviations, Commands.Load, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceResultsDeviationsLoad(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsDeviationsLoad(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsDeviations, Commands.Open, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceResultsDeviationsOpen(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsDeviationsOpen(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsDeviations, Commands.Short, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateImpedanceResultsDeviationsShort(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsDeviationsShort(commands, head, end, device)
                );

            // The AF and RF subsystems register the same seven leaf names: Frequencies, Alpha, RR,
            // RF, K1, K2 and K3. All of them are query-only. The two subtrees differ only in
            // routing to the Af- or Rf-prefixed QueryMethods.
            string[] calibratorImpedanceResultsAF = AddSubSystem(calibratorImpedanceResults, Commands.AF);

            AddCommand(calibratorImpedanceResultsAF, Commands.Frequencies, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfFrequencies(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsAF, Commands.Alpha, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfAlpha(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsAF, Commands.RR, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfRr(commands, head, end, device)
                );
            // RF appears here as a leaf under AF, distinct from the RF subsystem added below
            // directly under Results.
            AddCommand(calibratorImpedanceResultsAF, Commands.RF, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfRf(commands, head, end, device)
                );
            // K1, K2 and K3 map in that order to the GainOpen, GainShort and GainLoad query
            // methods.
            AddCommand(calibratorImpedanceResultsAF, Commands.K1, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfGainOpen(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsAF, Commands.K2, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfGainShort(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsAF, Commands.K3, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsAfGainLoad(commands, head, end, device)
                );

            // Mirrors the AF subtree leaf for leaf, with each lambda calling the Rf-prefixed
            // counterpart instead.
            string[] calibratorImpedanceResultsRF = AddSubSystem(calibratorImpedanceResults, Commands.RF);

            AddCommand(calibratorImpedanceResultsRF, Commands.Frequencies, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfFrequencies(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsRF, Commands.Alpha, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfAlpha(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsRF, Commands.RR, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfRr(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsRF, Commands.RF, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfRf(commands, head, end, device)
                );
            // Same K1 to K3 mapping as under AF, here to the Rf gain methods for open, short and
            // load.
            AddCommand(calibratorImpedanceResultsRF, Commands.K1, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfGainOpen(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsRF, Commands.K2, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfGainShort(commands, head, end, device)
                );
            AddCommand(calibratorImpedanceResultsRF, Commands.K3, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateImpedanceResultsRfGainLoad(commands, head, end, device)
                );
        }

        /// <summary>
        /// Builds the GainPhase subtree. External and Internal each carry a write-only Execute leaf
        /// and a Correction:Values leaf with both handlers. A separate Results branch repeats the
        /// Internal and External split with query-only leaves.
        /// </summary>
        private void AddGainPhaseCalibratorTasks(string[] calibrate)
        {
            string[] calibratorGainPhase = AddSubSystem(calibrate, Commands.GainPhase);

            string[] calibratorGainPhaseExternal = AddSubSystem(calibratorGainPhase, Commands.External);

            // External Execute routes to CalibrateGainPhaseExecute, while the Internal Execute
            // below routes to CalibrateGainPhaseInternalExecute.
            AddCommand(calibratorGainPhaseExternal, Commands.Execute, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateGainPhaseExecute(commands, head, end, device),
                queryMethod: null
                );

            // Correction under External holds only Values; its returned path is not used for any
            // other leaf.
            string[] calibratorGainPhaseExternalCorrection = AddSubSystem(calibratorGainPhaseExternal, Commands.Correction);

            // Values can be both written and queried here, unlike the Values leaves under Results,
            // which are query-only.
            AddCommand(calibratorGainPhaseExternalCorrection, Commands.Values, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateGainPhaseExternalValues(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseExternalCorrectionValues(commands, head, end, device)
                );

            // Internal is built from the GainPhase path, as a sibling of External, and gets the
            // same two-level layout.
            string[] calibratorGainPhaseInternal = AddSubSystem(calibratorGainPhase, Commands.Internal);

            AddCommand(calibratorGainPhaseInternal, Commands.Execute, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateGainPhaseInternalExecute(commands, head, end, device),
                queryMethod: null
                );

            // Correction under Internal holds only Values, with both write and query handlers
            // bound to the Internal-specific methods.
            string[] calibratorGainPhaseInternalCorrection = AddSubSystem(calibratorGainPhaseInternal, Commands.Correction);

            AddCommand(calibratorGainPhaseInternalCorrection, Commands.Values, true,
                writeMethod:
                    (commands, head, end, device) => CommandMethods.CalibrateGainPhaseInternalValues(commands, head, end, device),
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseInternalCorrectionValues(commands, head, end, device)
                );

            // Results mirrors Internal and External, but every leaf under it is query-only:
            // Frequencies on each branch, and Values plus Delay under each branch's Correction
            // node.
            string[] calibratorGainPhaseResults = AddSubSystem(calibratorGainPhase, Commands.Results);

            string[] calibratorGainPhaseResultsInternal = AddSubSystem(calibratorGainPhaseResults, Commands.Internal);

            // Frequencies sits directly under Results:Internal, not under its Correction node, so
            // it is registered before that node is created.
            AddCommand(calibratorGainPhaseResultsInternal, Commands.Frequencies, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseInternalCorrectionFrequencies(commands, head, end, device)
                );
            // This path is the parent of the Values and Delay leaves below; both use query
            // handlers only.
            string[] calibratorGainPhaseResultsInternalCorrection = AddSubSystem(calibratorGainPhaseResultsInternal, Commands.Correction);

            AddCommand(calibratorGainPhaseResultsInternalCorrection, Commands.Values, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseResultsInternalCorrectionValues(commands, head, end, device)
                );
            // Delay routes to the Internal result delay query; writeMethod is null.
            AddCommand(calibratorGainPhaseResultsInternalCorrection, Commands.Delay, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseResultsInternalCorrectionDelay(commands, head, end, device)
                );

            // The External results branch is built from the Results path, as a sibling of the
            // Internal results branch above.
            string[] calibratorGainPhaseResultsExternal = AddSubSystem(calibratorGainPhaseResults, Commands.External);

            // External Frequencies routes to CalibrateGainPhaseCorrectionFrequencies, whose name
            // has no External part, unlike its Internal counterpart.
            AddCommand(calibratorGainPhaseResultsExternal, Commands.Frequencies, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseCorrectionFrequencies(commands, head, end, device)
                );
            // This is the Correction node under Results:External; the variable holds that path,
            // and the Values and Delay leaves below are attached to it.
            string[] calibratorGainPhaseResultsInternalExternal = AddSubSystem(calibratorGainPhaseResultsExternal, Commands.Correction);

            AddCommand(calibratorGainPhaseResultsInternalExternal, Commands.Values, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseResultsCorrectionValues(commands, head, end, device)
                );
            // Delay routes to CalibrateGainPhaseResultsCorrectionDelay and, like every leaf under
            // Results, has no write handler.
            AddCommand(calibratorGainPhaseResultsInternalExternal, Commands.Delay, true,
                writeMethod: null,
                queryMethod:
                    (commands, head, end, device) => QueryMethods.CalibrateGainPhaseResultsCorrectionDelay(commands, head, end, device)
                );
        }
    }
}
