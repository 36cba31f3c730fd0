/*
 * Builds the parser's SCPI command tree and ties each header keyword to the device functions it
 * invokes. A root node with empty names is created and assigned to this.commandTree. Every keyword
 * is then attached with AddNode, which takes the path of parent names and a CommandNode holding
 * the short and long spellings, an optional command handler from CommandMethods and an optional
 * query handler from QueryMethods. Each path is registered here before anything is added beneath
 * it, and many keywords share one handler pair so that alternative spellings reach the same
 * setting. Calibrator and single-board nodes are appended afterwards, and the finished tree is
 * written to the log.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using SolbeLor.BaseMidLayer;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using Commands = Properties.Commands;
using Parameter = Properties.Parameter;
using Resources = SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties.Resources;

/// <summary>
///     Implements a command tree to handle SCPI commands and the logic to invoke the corresponding
///     device functions.
/// </summary>
public partial class ScpiParser
{
    #region public Methods

    /// <summary>
    ///     Method to create the command tree and all its command nodes.
    /// </summary>
    /// <returns>Returns an task to setup the command tree.</returns>
    public Task SetupCommandTreeAsync()
    {
        // The whole tree is built on a thread-pool thread. this.commandTree is replaced first and
        // then grows node by node, so code that reads the field before the returned task completes
        // can see the old tree or an incomplete one. Callers need to await the task before
        // dispatching commands.
        return Task.Run(() =>
        {
            // Creates a new command tree with its root node.
            this.commandTree = new CommandTree
            {
                Root = new CommandNode(
                    string.Empty,
                    string.Empty)
            };

            // Every top-level keyword is added under an empty path, which places it directly under
            // the root created just above. ABORt has a command handler and an explicit null in the
            // slot that other registrations fill with a QueryMethods handler, so it has no query
            // form.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.AbortShort,
                    Commands.AbortLong,
                    CommandMethods.Abort,
                    null));

            // This node and the other entries in this first group pass string.Empty as the long
            // name, so each has one spelling, the value of its constant. The node only gets a
            // command handler, which clears the registers.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Clear,
                    string.Empty,
                    CommandMethods.ClearRegisters));

            // A full argument list is spelled out: short and long name, the set handler, the get
            // handler, null, and three false flags. Shorter calls omit the last four arguments.
            // The same keyword both writes and reads the event status enable value, depending on
            // whether it arrives as a command or a query.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.EventStatusEnable,
                    string.Empty,
                    CommandMethods.SetEventStatusEnable,
                    QueryMethods.GetEventStatusEnable,
                    null,
                    false,
                    false,
                    false));

            // Like the enable register above, the operation-complete keyword has both a set
            // handler and a get handler and passes the same explicit null and false flags.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.OperationComplete,
                    string.Empty,
                    CommandMethods.SetOperationComplete,
                    QueryMethods.GetOperationComplete,
                    null,
                    false,
                    false,
                    false));

            // Has a command handler only and no query form. The handler is ResetDevice, which is
            // distinct from the SYSTem and STATus preset handlers registered later.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Reset,
                    string.Empty,
                    CommandMethods.ResetDevice));

            // Service request enable follows the same pattern as event status enable: one keyword
            // with a set handler and a get handler, plus the explicit trailing arguments.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.ServiceRequestEnable,
                    string.Empty,
                    CommandMethods.SetServiceRequestEnable,
                    QueryMethods.GetServiceRequestEnable,
                    null,
                    false,
                    false,
                    false));

            // Bound to GenerateTriggerIeee. The TRIGger subtree further down uses
            // GenerateTriggerImmediate and GenerateTriggerSingle instead, so the two trigger entry
            // points reach different handlers.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Trigger,
                    string.Empty,
                    CommandMethods.GenerateTriggerIeee));

            // Wait gets a command handler and null for both the query slot and the fifth argument,
            // so only the command form is registered.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Wait,
                    string.Empty,
                    CommandMethods.Wait,
                    null,
                    null,
                    false,
                    false,
                    false));

            // The named queryAction argument skips the command slot, leaving this node query-only:
            // it can read the event status register but there is no handler for writing it.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.EventStatusRegister,
                    string.Empty,
                    queryAction: QueryMethods.GetEventStatusRegister));

            // Identification passes null as the command handler and IdentifyDevice as the query
            // handler, so it only answers queries.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Identification,
                    string.Empty,
                    null,
                    QueryMethods.IdentifyDevice,
                    null,
                    false,
                    false,
                    false));

            // The status byte is also query-only. It uses the long positional form with an
            // explicit null command handler instead of the named queryAction form used for the
            // event status register.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.StatusByte,
                    string.Empty,
                    null,
                    QueryMethods.GetStatusByte,
                    null,
                    false,
                    false,
                    false));

            // The self-test keyword is query-only through the named queryAction argument. Its
            // result comes from GetSelfTestResult.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.Test,
                    string.Empty,
                    queryAction: QueryMethods.GetSelfTestResult));

            // FORMat is registered at top level with its own set and get handlers. The FORMat:DATA
            // node added next reuses this pair, so the parent alone and the parent plus DATA
            // behave the same.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.FormatShort,
                    Commands.FormatLong,
                    CommandMethods.SetDataTransmissionFormat,
                    QueryMethods.GetDataTransmissionFormat,
                    null,
                    false,
                    false,
                    false));

            // The parent path names FORMat by its short constant. Data is passed as both short and
            // long name, so DATA has one spelling. Both handlers match the parent's, so a header
            // with or without DATA sets or reads the same transmission format.
            this.commandTree.AddNode(
                [Commands.FormatShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data,
                    CommandMethods.SetDataTransmissionFormat,
                    QueryMethods.GetDataTransmissionFormat,
                    null,
                    false,
                    false,
                    false));

            // INITiate is flagged isOptional and carries TriggerInitiateImmediate. The IMMediate
            // child below uses the same handler, so both header forms start a measurement the same
            // way.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.InitiateShort,
                    Commands.InitiateLong,
                    CommandMethods.TriggerInitiateImmediate,
                    isOptional: true));

            // IMMediate under INITiate duplicates the parent's handler. The same
            // Parameter.Immediate names are reused under TRIGger and SOURce:POWer further down;
            // only the parent path tells these nodes apart.
            this.commandTree.AddNode(
                [Commands.InitiateShort],
                new CommandNode(
                    Parameter.ImmediateShort,
                    Parameter.ImmediateLong,
                    CommandMethods.TriggerInitiateImmediate));

            // CONTinuous under INITiate has both a set and a get handler for the continuous
            // trigger mode, so it can be written and read back.
            this.commandTree.AddNode(
                [Commands.InitiateShort],
                new CommandNode(
                    Commands.ContinuousShort,
                    Commands.ContinuousLong,
                    CommandMethods.SetTriggerContinuesMode,
                    QueryMethods.GetTriggerContinuesMode));

            // INPut is flagged isOptional and has no handler of its own. It groups the
            // attenuation, gain and impedance subtrees added below it.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.InputShort,
                    Commands.InputLong,
                    isOptional: true));

            // ATTenuation carries no handlers and is flagged hasParameter. The handlers live on
            // the four channel children added next, each keyed by a two-level path of INPut then
            // ATTenuation.
            this.commandTree.AddNode(
                [Commands.InputShort],
                new CommandNode(
                    Commands.AttenuationShort,
                    Commands.AttenuationLong,
                    hasParameter: true));

            // Channel 1 and channel 2 each get their own set and get handlers for attenuation.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.AttenuationShort],
                new CommandNode(
                    Commands.Channel1Short,
                    Commands.Channel1Long,
                    CommandMethods.SetAttenuationChannel1,
                    QueryMethods.GetAttenuationChannel1));

            this.commandTree.AddNode(
                [Commands.InputShort, Commands.AttenuationShort],
                new CommandNode(
                    Commands.Channel2Short,
                    Commands.Channel2Long,
                    CommandMethods.SetAttenuationChannel2,
                    QueryMethods.GetAttenuationChannel2));

            // The R channel name reuses the channel 1 attenuation handlers and T, just below,
            // reuses channel 2. Either spelling therefore reads and writes the same device
            // setting, so a change to one handler pair affects both names.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.AttenuationShort],
                new CommandNode(
                    Commands.ChannelRShort,
                    Commands.ChannelRLong,
                    CommandMethods.SetAttenuationChannel1,
                    QueryMethods.GetAttenuationChannel1));

            // T maps to the channel 2 attenuation handlers, mirroring how R maps to channel 1.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.AttenuationShort],
                new CommandNode(
                    Commands.ChannelTShort,
                    Commands.ChannelTLong,
                    CommandMethods.SetAttenuationChannel2,
                    QueryMethods.GetAttenuationChannel2));

            // GAIN repeats the ATTenuation layout: a handler-less node with hasParameter under
            // INPut, followed by four channel children.
            this.commandTree.AddNode(
                [Commands.InputShort],
                new CommandNode(
                    Commands.GainShort,
                    Commands.GainLong,
                    hasParameter: true));

            // Channel 1 gain is reached directly here and through the R alias registered two nodes
            // later.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.GainShort],
                new CommandNode(
                    Commands.Channel1Short,
                    Commands.Channel1Long,
                    CommandMethods.SetGainChannel1,
                    QueryMethods.GetGainChannel1));

            // Channel 2 gain is reached directly here and through the T alias registered next but
            // one.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.GainShort],
                new CommandNode(
                    Commands.Channel2Short,
                    Commands.Channel2Long,
                    CommandMethods.SetGainChannel2,
                    QueryMethods.GetGainChannel2));

            // R under GAIN reuses the channel 1 gain handlers, the same aliasing as under
            // ATTenuation.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.GainShort],
                new CommandNode(
                    Commands.ChannelRShort,
                    Commands.ChannelRLong,
                    CommandMethods.SetGainChannel1,
                    QueryMethods.GetGainChannel1));

            // T under GAIN reuses the channel 2 gain handlers.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.GainShort],
                new CommandNode(
                    Commands.ChannelTShort,
                    Commands.ChannelTLong,
                    CommandMethods.SetGainChannel2,
                    QueryMethods.GetGainChannel2));

            // IMPedance under INPut is the third hasParameter grouping node. Its four channel
            // children follow the same 1, 2, R, T pattern.
            this.commandTree.AddNode(
                [Commands.InputShort],
                new CommandNode(
                    Commands.ImpedanceShort,
                    Commands.ImpedanceLong,
                    hasParameter: true));

            // Input impedance for channel 1. R reaches the same handlers through the alias
            // registered below.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.Channel1Short,
                    Commands.Channel1Long,
                    CommandMethods.SetInputImpedanceChannel1,
                    QueryMethods.GetInputImpedanceChannel1));

            // Input impedance for channel 2. T reaches the same handlers through the alias
            // registered below.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.Channel2Short,
                    Commands.Channel2Long,
                    CommandMethods.SetInputImpedanceChannel2,
                    QueryMethods.GetInputImpedanceChannel2));

            // R maps to channel 1 input impedance. IMPedance is also used as a keyword under
            // SENSe:CORRection later, where it reaches the nominal impedance handlers instead, so
            // the parent path decides which one is meant.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.ChannelRShort,
                    Commands.ChannelRLong,
                    CommandMethods.SetInputImpedanceChannel1,
                    QueryMethods.GetInputImpedanceChannel1));

            // T maps to channel 2 input impedance.
            this.commandTree.AddNode(
                [Commands.InputShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.ChannelTShort,
                    Commands.ChannelTLong,
                    CommandMethods.SetInputImpedanceChannel2,
                    QueryMethods.GetInputImpedanceChannel2));

            // OUTPut has no handlers and no isOptional flag. It exists only as the parent for the
            // auto-off keyword.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.OutputShort,
                    Commands.OutputLong));

            // The auto-off keyword under OUTPut sets and reads the power auto-off value.
            this.commandTree.AddNode(
                [Commands.OutputShort],
                new CommandNode(
                    Parameter.AutoOffShort,
                    Parameter.AutoOffLong,
                    CommandMethods.SetPowerAutoOff,
                    QueryMethods.GetPowerAutoOff));

            // SERVice and the SWEep node below it carry no handlers. They form the path to the
            // device limit queries.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.ServiceShort,
                    Commands.ServiceLong));

            // SWEep is reused as a keyword under SENSe further down. Here it sits under SERVice
            // and only groups the FREQuency, POWer and POINts limit queries.
            this.commandTree.AddNode(
                [Commands.ServiceShort],
                new CommandNode(
                    Commands.SweepShort,
                    Commands.SweepLong));

            // FREQuency under SERVice:SWEep is another grouping node, parent of the frequency
            // MAXimum and MINimum queries.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort],
                new CommandNode(
                    Commands.FrequencyShort,
                    Commands.FrequencyLong));

            // MAXimum and MINimum appear under both FREQuency and POWer. The three-level parent
            // path keeps them apart, and each pair reaches different query methods.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.MaximumShort,
                    Commands.MaximumLong,
                    queryAction: QueryMethods.GetMaximumFrequency));

            // Query-only lower frequency limit, paired with the MAXimum node above.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.MinimumShort,
                    Commands.MinimumLong,
                    queryAction: QueryMethods.GetMinimumFrequency));

            // POWer under SERVice:SWEep groups the power limit queries.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort],
                new CommandNode(
                    Commands.PowerShort,
                    Commands.PowerLong));

            // Within this pair MINimum is registered before MAXimum, the reverse of the FREQuency
            // pair. Each node is still reached by its own path.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort, Commands.PowerShort],
                new CommandNode(
                    Commands.MinimumShort,
                    Commands.MinimumLong,
                    queryAction: QueryMethods.GetMinimumPower));

            // Query-only upper power limit.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort, Commands.PowerShort],
                new CommandNode(
                    Commands.MaximumShort,
                    Commands.MaximumLong,
                    queryAction: QueryMethods.GetMaximumPower));

            // POINts sits directly under SERVice:SWEep and is query-only, returning the maximum
            // number of points.
            this.commandTree.AddNode(
                [Commands.ServiceShort, Commands.SweepShort],
                new CommandNode(
                    Commands.PointsShort,
                    Commands.PointsLong,
                    queryAction: QueryMethods.GetMaximumPoints));

            // SYSTem is a handler-less grouping node for the error, date and time, preset,
            // version, lock, temperature and calibration subtrees.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.SystemShort,
                    Commands.SystemLong));

            // ERRor itself answers queries with GetNextError, and the NEXT child registered below
            // uses the same method. Both headers therefore pop the same next error.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.ErrorShort,
                    Commands.ErrorLong,
                    null,
                    QueryMethods.GetNextError,
                    null,
                    false,
                    false,
                    false));

            // NEXT is named only by the constant Next, with string.Empty as the long name. It is
            // reached through the path SYSTem then ERRor.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.ErrorShort],
                new CommandNode(
                    Commands.Next,
                    string.Empty,
                    null,
                    QueryMethods.GetNextError,
                    null,
                    false,
                    false,
                    false));

            // DATE and the TIME node below have separate set and get handlers. A third node
            // handles date and time together.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.DateShort,
                    Commands.DateLong,
                    CommandMethods.SetSystemDate,
                    QueryMethods.GetSystemDate,
                    null,
                    false,
                    false,
                    false));

            // TIME under SYSTem has its own handler pair. TIME is also used under SENSe:SWEep
            // later for the sweep time query.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.TimeShort,
                    Commands.TimeLong,
                    CommandMethods.SetSystemTime,
                    QueryMethods.GetSystemTime,
                    null,
                    false,
                    false,
                    false));

            // The date-and-time keyword gets both spellings from Commands.DateTime through
            // ToShortName(true) and ToLongName(true), taking the first element of each sequence.
            // First throws InvalidOperationException if a sequence is empty, which would fault the
            // setup task.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.DateTime.ToShortName(true)
                        .First(),
                    Commands.DateTime.ToLongName(true)
                        .First(),
                    CommandMethods.SetSystemDateTime,
                    QueryMethods.GetSystemDateTime,
                    null,
                    false,
                    false,
                    false));

            // COUNt under SYSTem:ERRor is query-only and returns the error count. The same COUNt
            // names appear under SENSe:AVERage and CALCulate:PARameter with different handlers.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.ErrorShort],
                new CommandNode(
                    Commands.CountShort,
                    Commands.CountLong,
                    null,
                    QueryMethods.GetErrorCount,
                    null,
                    false,
                    false,
                    false));

            // ALL uses Commands.All as both short and long name and is query-only, returning every
            // queued error through GetAllErrors.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.ErrorShort],
                new CommandNode(
                    Commands.All,
                    Commands.All,
                    null,
                    QueryMethods.GetAllErrors,
                    null,
                    false,
                    false,
                    false));

            // PRESet under SYSTem calls SetToPreset. STATus:PRESet below uses the same keyword
            // names but calls SetStatusRegistersToPreset, so the parent decides which reset runs.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.PresetShort,
                    Commands.PresetLong,
                    CommandMethods.SetToPreset));

            // The version node is query-only and uses the explicit long argument form.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.VersionShort,
                    Commands.VersionLong,
                    null,
                    QueryMethods.GetVersion,
                    null,
                    false,
                    false,
                    false));

            // The lock keyword under SYSTem has no handlers. It only groups the request, release
            // and owner nodes.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.LockShort,
                    Commands.LockLong));

            // Requesting the lock is registered with only a query handler, RequestLock, so it is
            // reached as a query and has no command form.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.LockShort],
                new CommandNode(
                    Commands.RequestShort,
                    Commands.RequestLong,
                    null,
                    QueryMethods.RequestLock,
                    null,
                    false,
                    false,
                    false));

            // Releasing the lock is also query-only, through ReleaseLock.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.LockShort],
                new CommandNode(
                    Commands.ReleaseShort,
                    Commands.ReleaseLong,
                    null,
                    QueryMethods.ReleaseLock,
                    null,
                    false,
                    false,
                    false));

            // The owner node under the lock keyword is query-only and reports the lock owner
            // through RequestLockOwner.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.LockShort],
                new CommandNode(
                    Commands.OwnerShort,
                    Commands.OwnerLong,
                    null,
                    QueryMethods.RequestLockOwner,
                    null,
                    false,
                    false,
                    false));

            // The temperature grouping node derives both names from Commands.Temperature through
            // ToShortName and ToLongName, again taking the first result.
            this.commandTree.AddNode(
                [Commands.SystemShort],
                new CommandNode(
                    Commands.Temperature.ToShortName(true)
                        .First(),
                    Commands.Temperature.ToLongName(true)
                        .First()));

            // The parent path must name the temperature node by the same derived short name it was
            // registered with, so ToShortName(true).First() is repeated here. The sensors child is
            // query-only.
            this.commandTree.AddNode(
                [Commands.SystemShort, Commands.Temperature.ToShortName(true)
                    .First()],
                new CommandNode(
                    Commands.Sensors.ToShortName(true)
                        .First(),
                    Commands.Sensors.ToLongName(true)
                        .First(),
                    queryAction: QueryMethods.GetSensorTemperatures));

            // AddSubSystem takes the SYSTem path and a name and returns a path array. The two
            // AddCommand calls below use that array as their parent, so this call has to run
            // first.
            string[] intCalSubSystem = this.AddSubSystem(
                [Commands.SystemShort],
                Commands.InternalCalibration);

            // AddCommand takes the parent path, a name, a flag, and then the command and query
            // handlers. The execute entry gets only the command handler CalibrateInternal.
            this.AddCommand(
                intCalSubSystem,
                Commands.Execute,
                true,
                CommandMethods.CalibrateInternal);

            // The date-and-time entry of the same subsystem passes null for the command handler,
            // so it only answers queries with the internal calibration date.
            this.AddCommand(
                intCalSubSystem,
                Commands.DateTime,
                true,
                null,
                QueryMethods.GetInternalCalibrationDate);

            // A second subsystem under SYSTem is built the same way. Its returned path is used
            // only by the date-and-time query that follows.
            string[] devAdjSubSystem = this.AddSubSystem(
                [Commands.SystemShort],
                Commands.DeviceAdjustment);

            // The date-and-time query here reads the device adjustment date. It shares the
            // Commands.DateTime name with the internal calibration entry above, but the two sit
            // under different subsystem paths.
            this.AddCommand(
                devAdjSubSystem,
                Commands.DateTime,
                true,
                null,
                QueryMethods.GetDeviceAdjustmentDate);

            // STATus is a grouping node without handlers. It holds the preset keyword and the
            // OPERation and QUEStionable register subtrees.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.StatusShort,
                    Commands.StatusLong));

            // PRESet under STATus resets the status registers through SetStatusRegistersToPreset.
            this.commandTree.AddNode(
                [Commands.StatusShort],
                new CommandNode(
                    Commands.PresetShort,
                    Commands.PresetLong,
                    CommandMethods.SetStatusRegistersToPreset));

            // OPERation itself is query-only and returns the operation event register. The EVENt
            // child below uses the same method, so both headers read the same register.
            this.commandTree.AddNode(
                [Commands.StatusShort],
                new CommandNode(
                    Commands.OperationShort,
                    Commands.OperationLong,
                    queryAction: QueryMethods.GetOperationEventRegister));

            // CONDition under OPERation is query-only and uses the long argument form with
            // explicit null and false values.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.OperationShort],
                new CommandNode(
                    Commands.ConditionShort,
                    Commands.ConditionLong,
                    null,
                    QueryMethods.GetOperationConditionRegister,
                    null,
                    false,
                    false,
                    false));

            // EVENt returns the same operation event register as its parent.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.OperationShort],
                new CommandNode(
                    Commands.EventShort,
                    Commands.EventLong,
                    queryAction: QueryMethods.GetOperationEventRegister));

            // ENABle, NTRansition and PTRansition under OPERation each pair a set handler with a
            // get handler for one register of the operation status structure.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.OperationShort],
                new CommandNode(
                    Commands.EnableShort,
                    Commands.EnableLong,
                    CommandMethods.SetOperationStatusEnable,
                    QueryMethods.GetOperationEnableRegister));

            // The negative transition filter gets its own set and get handlers.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.OperationShort],
                new CommandNode(
                    Commands.NegativeTransitionFilterShort,
                    Commands.NegativeTransitionFilterLong,
                    CommandMethods.SetOperationNegativeTransitionFilter,
                    QueryMethods.GetOperationNegativeTransitionFilter));

            // The positive transition filter completes the OPERation subtree.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.OperationShort],
                new CommandNode(
                    Commands.PositiveTransitionFilterShort,
                    Commands.PositiveTransitionFilterLong,
                    CommandMethods.SetOperationPositiveTransitionFilter,
                    QueryMethods.GetOperationPositiveTransitionFilter));

            // QUEStionable mirrors OPERation: the node alone reads the questionable event
            // register, and EVENt below reads the same register.
            this.commandTree.AddNode(
                [Commands.StatusShort],
                new CommandNode(
                    Commands.QuestionableShort,
                    Commands.QuestionableLong,
                    queryAction: QueryMethods.GetQuestionableEventRegister));

            // Questionable CONDition uses the named queryAction form, whereas the operation
            // counterpart uses the long positional form. Both end up query-only.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.QuestionableShort],
                new CommandNode(
                    Commands.ConditionShort,
                    Commands.ConditionLong,
                    queryAction: QueryMethods.GetQuestionableConditionRegister));

            // EVENt under QUEStionable reads the same register as its parent.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.QuestionableShort],
                new CommandNode(
                    Commands.EventShort,
                    Commands.EventLong,
                    queryAction: QueryMethods.GetQuestionableEventRegister));

            // ENABle and the two transition filters below give the questionable register set and
            // get handlers, matching the OPERation subtree.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.QuestionableShort],
                new CommandNode(
                    Commands.EnableShort,
                    Commands.EnableLong,
                    CommandMethods.SetQuestionableStatusEnable,
                    QueryMethods.GetQuestionableEnableRegister));

            // Negative transition filter for the questionable register.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.QuestionableShort],
                new CommandNode(
                    Commands.NegativeTransitionFilterShort,
                    Commands.NegativeTransitionFilterLong,
                    CommandMethods.SetQuestionableNegativeTransitionFilter,
                    QueryMethods.GetQuestionableNegativeTransitionFilter));

            // Positive transition filter for the questionable register.
            this.commandTree.AddNode(
                [Commands.StatusShort, Commands.QuestionableShort],
                new CommandNode(
                    Commands.PositiveTransitionFilterShort,
                    Commands.PositiveTransitionFilterLong,
                    CommandMethods.SetQuestionablePositiveTransitionFilter,
                    QueryMethods.GetQuestionablePositiveTransitionFilter));

            // SENSe is flagged isOptional and carries no handlers. It is the largest subtree and
            // holds averaging, bandwidth, correction, sweep, frequency and the Z method.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.SenseShort,
                    Commands.SenseLong,
                    isOptional: true));

            // AVERage has its own set and get handlers for the averaging state. The child added
            // next reuses them, so either header reaches the same state.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.AveragingShort,
                    Commands.AveragingLong,
                    CommandMethods.SetAveragingState,
                    QueryMethods.GetAveragingState));

            // This child of AVERage is built from Commands.StatusShort and Commands.StateLong and
            // uses the averaging state handlers of its parent.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.AveragingShort],
                new CommandNode(
                    Commands.StatusShort,
                    Commands.StateLong,
                    CommandMethods.SetAveragingState,
                    QueryMethods.GetAveragingState));

            // CLEar under AVERage has a command handler only, ResetAveraging.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.AveragingShort],
                new CommandNode(
                    Commands.ClearShort,
                    Commands.ClearLong,
                    CommandMethods.ResetAveraging));

            // COUNt under AVERage sets and reads the averaging count.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.AveragingShort],
                new CommandNode(
                    Commands.CountShort,
                    Commands.CountLong,
                    CommandMethods.SetAveragingCount,
                    QueryMethods.GetAveragingCount));

            // Bandwidth is registered under SENSe twice, through the Bandwidth and BandwidthAlt
            // constants, and each has a RESolution child. All four nodes use the receiver
            // bandwidth handlers, so every spelling reaches the same setting.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.BandwidthShort,
                    Commands.BandwidthLong,
                    CommandMethods.SetReceiverBandwidth,
                    QueryMethods.GetReceiverBandwidth));

            // RESolution under the first bandwidth node repeats the parent's handlers.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.BandwidthShort],
                new CommandNode(
                    Commands.ResolutionShort,
                    Commands.ResolutionLong,
                    CommandMethods.SetReceiverBandwidth,
                    QueryMethods.GetReceiverBandwidth));

            // The alternative bandwidth node is a sibling under SENSe with the same handler pair.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.BandwidthAltShort,
                    Commands.BandwidthAltLong,
                    CommandMethods.SetReceiverBandwidth,
                    QueryMethods.GetReceiverBandwidth));

            // RESolution under the alternative bandwidth node, again with the receiver bandwidth
            // handlers.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.BandwidthAltShort],
                new CommandNode(
                    Commands.ResolutionShort,
                    Commands.ResolutionLong,
                    CommandMethods.SetReceiverBandwidth,
                    QueryMethods.GetReceiverBandwidth));

            // CORRection under SENSe groups the full-range and user-range calibration trees, plus
            // the load, impedance and delay settings.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.CorrectionShort,
                    Commands.CorrectionLong));

            // FULLrange has no handlers. Everything below it has a user-range counterpart under
            // USERrange, built with the same layout but calling the UserRange methods.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Commands.FullRangeShort,
                    Commands.FullRangeLong));

            // ACTive, AVAilable and EXTRapolated are query-only status reads for the full-range
            // calibration.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.ActiveShort,
                    Commands.ActiveLong,
                    queryAction: QueryMethods.GetCalibrationActiveFullRange));

            // Reports whether full-range calibration data is available.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.AvailableShort,
                    Commands.AvailableLong,
                    queryAction: QueryMethods.GetCalibrationAvailableFullRange));

            // ENABle is both settable and readable, unlike the query-only status nodes next to it.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.EnableShort,
                    Commands.EnableLong,
                    CommandMethods.SetCalibrationEnableFullRange,
                    QueryMethods.GetCalibrationEnableFullRange));

            // EXTRapolated answers queries itself and also parents the FREQuency query added next.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.ExtraPolatedShort,
                    Commands.ExtraPolatedLong,
                    queryAction: QueryMethods.GetCalibrationExtrapolation));

            // A four-level path leads to the extrapolation frequency query.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.ExtraPolatedShort],
                new CommandNode(
                    Commands.FrequencyShort,
                    Commands.FrequencyLong,
                    queryAction: QueryMethods.GetCalibrationExtrapolationFrequency));

            // The multi-mode keyword is taken from the Parameter constants rather than Commands
            // and has both a set and a get handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Parameter.MultiModeShort,
                    Parameter.MultiModeLong,
                    CommandMethods.SetCalibrationMultiModeValueFullRange,
                    QueryMethods.GetCalibrationMultiModeValueFullRange));

            // Each calibration standard (load, open, short, thru) is registered as a command node,
            // followed by an EXECute child with the same handler. Sending the standard's name
            // alone or with EXECute therefore runs the same calibration step.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.LoadShort,
                    Commands.LoadLong,
                    CommandMethods.CalibrateLoadFullRange));

            // EXECute under LOAD repeats CalibrateLoadFullRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.LoadShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateLoadFullRange));

            // OPEN and its EXECute child both call CalibrateOpenFullRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.OpenShort,
                    Commands.OpenLong,
                    CommandMethods.CalibrateOpenFullRange));

            // EXECute under OPEN repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.OpenShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateOpenFullRange));

            // SHORt and its EXECute child both call CalibrateShortFullRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.ShortShort,
                    Commands.ShortLong,
                    CommandMethods.CalibrateShortFullRange));

            // EXECute under SHORt repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.ShortShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateShortFullRange));

            // THRU and its EXECute child both call CalibrateThruFullRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.ThruShort,
                    Commands.ThruLong,
                    CommandMethods.CalibrateThruFullRange));

            // EXECute under THRU repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.ThruShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateThruFullRange));

            // DATA groups the read-back of stored calibration data. The standards' names reappear
            // below it, but there they are bound to query handlers only.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data));

            // Under DATA, THRU is query-only and returns thru data. The THRU node one level up
            // runs the calibration instead, so the path decides which of the two actions happens.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.Data],
                new CommandNode(
                    Commands.ThruShort,
                    Commands.ThruLong,
                    null,
                    QueryMethods.GetThruCalibrationDataFullRange));

            // Query-only read-back of full-range open calibration data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.Data],
                new CommandNode(
                    Commands.OpenShort,
                    Commands.OpenLong,
                    null,
                    QueryMethods.GetOpenCalibrationDataFullRange));

            // Query-only read-back of full-range short calibration data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.Data],
                new CommandNode(
                    Commands.ShortShort,
                    Commands.ShortLong,
                    null,
                    QueryMethods.GetShortCalibrationDataFullRange));

            // Query-only read-back of full-range load calibration data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.Data],
                new CommandNode(
                    Commands.LoadShort,
                    Commands.LoadLong,
                    null,
                    QueryMethods.GetLoadCalibrationDataFullRange));

            // The frequencies node derives its names from Commands.Frequencies through the first
            // element of ToShortName and ToLongName. It returns the calibration frequency list.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.FullRangeShort, Commands.Data],
                new CommandNode(
                    Commands.Frequencies.ToShortName(true)
                        .First(),
                    Commands.Frequencies.ToLongName(true)
                        .First(),
                    null,
                    QueryMethods.GetCalibrationFrequenciesFullRange));

            // The load keyword directly under CORRection, outside FULLrange and USERrange, has set
            // and get handlers for the calibration load value. Commands.LoadShort is passed as
            // both short and long name.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Commands.LoadShort,
                    Commands.LoadShort,
                    CommandMethods.SetCalibrationLoad,
                    QueryMethods.GetCalibrationLoad));

            // IMPedance under CORRection, INPut under it, and MAGNitude under both all use the
            // nominal impedance handlers. Any of the four header depths sets or reads the same
            // value.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Commands.ImpedanceShort,
                    Commands.ImpedanceLong,
                    CommandMethods.SetNominalImpedance,
                    QueryMethods.GetNominalImpedance));

            // INPut as a child of SENSe:CORRection:IMPedance reaches the nominal impedance
            // handlers. It is separate from the top-level INPut node.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.InputShort,
                    Commands.InputLong,
                    CommandMethods.SetNominalImpedance,
                    QueryMethods.GetNominalImpedance));

            // MAGNitude at the deepest level, under IMPedance and INPut, uses the same handlers.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.ImpedanceShort, Commands.InputShort],
                new CommandNode(
                    Commands.MagnitudeShort,
                    Commands.MagnitudeLong,
                    CommandMethods.SetNominalImpedance,
                    QueryMethods.GetNominalImpedance));

            // MAGNitude directly under IMPedance uses the same handlers as well.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.ImpedanceShort],
                new CommandNode(
                    Commands.MagnitudeShort,
                    Commands.MagnitudeLong,
                    CommandMethods.SetNominalImpedance,
                    QueryMethods.GetNominalImpedance));

            // The short delay time keyword comes from the Parameter constants and has set and get
            // handlers.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Parameter.ShortDelayTimeShort,
                    Parameter.ShortDelayTimeLong,
                    CommandMethods.SetCalibrationShortDelayTime,
                    QueryMethods.GetCalibrationShortDelayTime));

            // USERrange groups the user-range calibration nodes below it.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Commands.UserRangeShort,
                    Commands.UserRangeLong));

            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort],
                new CommandNode(
                    Commands.UserRangeShort,
                    Commands.UserRangeLong));

            // The USERrange subtree mirrors FULLrange node for node: the status queries, ENABle,
            // the multi-mode keyword, the four standards with EXECute children, and DATA with
            // read-back queries. Each calls the UserRange variant of the method.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.ActiveShort,
                    Commands.ActiveLong,
                    queryAction: QueryMethods.GetCalibrationActiveUserRange));

            // Reports whether user-range calibration data is available.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.AvailableShort,
                    Commands.AvailableLong,
                    queryAction: QueryMethods.GetCalibrationAvailableUserRange));

            // Sets and reads the user-range calibration enable.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.EnableShort,
                    Commands.EnableLong,
                    CommandMethods.SetCalibrationEnableUserRange,
                    QueryMethods.GetCalibrationEnableUserRange));

            // Multi-mode value for the user range.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Parameter.MultiModeShort,
                    Parameter.MultiModeLong,
                    CommandMethods.SetCalibrationMultiModeValueUserRange,
                    QueryMethods.GetCalibrationMultiModeValueUserRange));

            // LOAD and its EXECute child both call CalibrateLoadUserRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.LoadShort,
                    Commands.LoadLong,
                    CommandMethods.CalibrateLoadUserRange));

            // EXECute under LOAD repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.LoadShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateLoadUserRange));

            // OPEN and its EXECute child both call CalibrateOpenUserRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.OpenShort,
                    Commands.OpenLong,
                    CommandMethods.CalibrateOpenUserRange));

            // EXECute under OPEN repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.OpenShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateOpenUserRange));

            // SHORt and its EXECute child both call CalibrateShortUserRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.ShortShort,
                    Commands.ShortLong,
                    CommandMethods.CalibrateShortUserRange));

            // EXECute under SHORt repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.ShortShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateShortUserRange));

            // THRU and its EXECute child both call CalibrateThruUserRange.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.ThruShort,
                    Commands.ThruLong,
                    CommandMethods.CalibrateThruUserRange));

            // EXECute under THRU repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.ThruShort],
                new CommandNode(
                    Commands.ExecuteShort,
                    Commands.ExecuteLong,
                    CommandMethods.CalibrateThruUserRange));

            // DATA under USERrange groups the query-only read-back of the user-range standards.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data));

            // Returns the user-range thru data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.Data],
                new CommandNode(
                    Commands.ThruShort,
                    Commands.ThruLong,
                    null,
                    QueryMethods.GetThruCalibrationDataUserRange));

            // Returns the user-range open data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.Data],
                new CommandNode(
                    Commands.OpenShort,
                    Commands.OpenLong,
                    null,
                    QueryMethods.GetOpenCalibrationDataUserRange));

            // Returns the user-range short data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.Data],
                new CommandNode(
                    Commands.ShortShort,
                    Commands.ShortLong,
                    null,
                    QueryMethods.GetShortCalibrationDataUserRange));

            // Returns the user-range load data.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.Data],
                new CommandNode(
                    Commands.LoadShort,
                    Commands.LoadLong,
                    null,
                    QueryMethods.GetLoadCalibrationDataUserRange));

            // Returns the user-range calibration frequencies, with names derived from
            // Commands.Frequencies as in the full-range subtree.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.CorrectionShort, Commands.UserRangeShort, Commands.Data],
                new CommandNode(
                    Commands.Frequencies.ToShortName(true)
                        .First(),
                    Commands.Frequencies.ToLongName(true)
                        .First(),
                    null,
                    QueryMethods.GetCalibrationFrequenciesUserRange));

            // SWEep under SENSe holds the sweep settings and is separate from SWEep under SERVice,
            // which only holds limit queries.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.SweepShort,
                    Commands.SweepLong));

            // The dwell keyword takes its names from the Parameter constants and has set and get
            // handlers.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort],
                new CommandNode(
                    Parameter.DwellShort,
                    Parameter.DwellLong,
                    CommandMethods.SetDwell,
                    QueryMethods.GetDwell));

            // POINts under SENSe:SWEep sets and reads the number of measurement points. POINts
            // under SERVice:SWEep only reports the maximum.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort],
                new CommandNode(
                    Commands.PointsShort,
                    Commands.PointsLong,
                    CommandMethods.SetNumberOfMeasurementPoints,
                    QueryMethods.GetNumberOfMeasurementPoints));

            // The sweep type keyword takes its names from the Parameter constants and has a set
            // and a get handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort],
                new CommandNode(
                    Parameter.TypeShort,
                    Parameter.TypeLong,
                    CommandMethods.SetSweepType,
                    QueryMethods.GetSweepType));

            // The path switch settling time keyword derives its names from the first element of
            // ToShortName and ToLongName.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort],
                new CommandNode(
                    Commands.PathSwitchSettlingTime.ToShortName(true)
                        .First(),
                    Commands.PathSwitchSettlingTime.ToLongName(true)
                        .First(),
                    CommandMethods.SetPathSwitchSettlingTime,
                    QueryMethods.GetPathSwitchSettlingTime));

            // TIME under SENSe:SWEep is query-only, and its DATA child calls the same
            // GetSweepTime, so both headers return the same value.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort],
                new CommandNode(
                    Commands.TimeShort,
                    Commands.TimeLong,
                    queryAction: QueryMethods.GetSweepTime));

            // DATA under sweep TIME repeats the parent's query.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.SweepShort, Commands.TimeShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data,
                    queryAction: QueryMethods.GetSweepTime));

            // FREQuency under SENSe is a grouping node for the center, span, start and stop
            // settings and the frequency list.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.FrequencyShort,
                    Commands.FrequencyLong));

            // Center frequency has a set and a get handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.CenterShort,
                    Commands.CenterLong,
                    CommandMethods.SetCenterFrequency,
                    QueryMethods.GetCenterFrequency));

            // Frequency span has a set and a get handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.SpanShort,
                    Commands.SpanLong,
                    CommandMethods.SetFrequencySpan,
                    QueryMethods.GetFrequencySpan));

            // Start frequency has a set and a get handler.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.StartShort,
                    Commands.StartLong,
                    CommandMethods.SetStartFrequency,
                    QueryMethods.GetStartFrequency));

            // STOP uses Commands.Stop as both names, so it has one spelling.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.Stop,
                    Commands.Stop,
                    CommandMethods.SetStopFrequency,
                    QueryMethods.GetStopFrequency));

            // DATA under FREQuency is query-only and returns the measurement frequencies.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.FrequencyShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data,
                    queryAction: QueryMethods.ReadMeasurementFrequencies));

            // CALCulate is flagged isOptional and holds the parameter, format, data, selected and
            // Z-parameter subtrees.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.CalculateShort,
                    Commands.CalculateLong,
                    isOptional: true));

            // Commands.ParameterShort is added under CALCulate twice: first with hasParameter set,
            // then without any flag.
            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.ParameterShort,
                    Commands.ParameterLong,
                    hasParameter: true));

            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.ParameterShort,
                    Commands.ParameterLong));

            // Here the path entries are produced by ToCommandNode with flag arguments instead of
            // plain names. The CALCulate entry passes true then false, and the PARameter entry
            // passes false, false. The COUNt child sets and reads the parameter count.
            this.commandTree.AddNode(
                [
                    Commands.CalculateShort.ToCommandNode(string.Empty, true, false),
                    Commands.ParameterShort.ToCommandNode(string.Empty, false, false),
                ],
                new CommandNode(
                    Commands.CountShort,
                    Commands.CountLong,
                    CommandMethods.SetParameterCount,
                    QueryMethods.GetParameterCount));

            // For DEFine the PARameter entry in the path passes false, true, unlike the COUNt path
            // above. DEFine sets and reads the measurement parameter.
            this.commandTree.AddNode(
                [
                    Commands.CalculateShort.ToCommandNode(string.Empty, true, false),
                    Commands.ParameterShort.ToCommandNode(string.Empty, false, true),
                ],
                new CommandNode(
                    Commands.DefineShort,
                    Commands.DefineLong,
                    CommandMethods.SetMeasurementParameter,
                    QueryMethods.GetMeasurementParameter));

            // SELect uses the same path flags as DEFine and has a command handler only.
            this.commandTree.AddNode(
                [
                    Commands.CalculateShort.ToCommandNode(string.Empty, true, false),
                    Commands.ParameterShort.ToCommandNode(string.Empty, false, true),
                ],
                new CommandNode(
                    Commands.SelectShort,
                    Commands.SelectLong,
                    CommandMethods.SetParameterSelect));

            // FORMat under CALCulate sets the results format. CALCulate:SELected:FORMat below uses
            // the same handlers, and both are separate from the top-level FORMat that controls the
            // transmission format.
            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.FormatShort,
                    Commands.FormatLong,
                    CommandMethods.SetResultsFormat,
                    QueryMethods.GetResultsFormat));

            // DATA under CALCulate groups the formatted data query.
            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data));

            // The formatted data keyword is query-only and reads results through
            // ReadFormattedData. The same method is reached through CALCulate:SELected:DATA below.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.Data],
                new CommandNode(
                    Commands.FormattedDataShort,
                    Commands.FormattedDataLong,
                    queryAction: QueryMethods.ReadFormattedData));

            // SELected under CALCulate repeats DATA, FORMat and the Z-parameter keyword, so each
            // is reachable with or without SELected.
            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.SelectedShort,
                    Commands.SelectedLong));

            // DATA under SELected groups the same formatted data query.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.SelectedShort],
                new CommandNode(
                    Commands.Data,
                    Commands.Data));

            // Same ReadFormattedData query as under CALCulate:DATA.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.SelectedShort, Commands.Data],
                new CommandNode(
                    Commands.FormattedDataShort,
                    Commands.FormattedDataLong,
                    queryAction: QueryMethods.ReadFormattedData));

            // Same results-format handlers as CALCulate:FORMat.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.SelectedShort],
                new CommandNode(
                    Commands.FormatShort,
                    Commands.FormatLong,
                    CommandMethods.SetResultsFormat,
                    QueryMethods.GetResultsFormat));

            // The Z-parameter node under SELected and its DEFine child mirror the pair registered
            // directly under CALCulate below, with the same handlers.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.SelectedShort],
                new CommandNode(
                    Commands.ZParameterShort,
                    Commands.ZParameterLong));

            // DEFine under SELected sets and reads the Z parameter.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.SelectedShort, Commands.ZParameterShort],
                new CommandNode(
                    Commands.DefineShort,
                    Commands.DefineLong,
                    CommandMethods.SetZParameter,
                    QueryMethods.GetZParameter));

            // The Z-parameter node directly under CALCulate, without SELected.
            this.commandTree.AddNode(
                [Commands.CalculateShort],
                new CommandNode(
                    Commands.ZParameterShort,
                    Commands.ZParameterLong));

            // DEFine under the Z-parameter node directly under CALCulate, with the same handlers
            // as the SELected variant.
            this.commandTree.AddNode(
                [Commands.CalculateShort, Commands.ZParameterShort],
                new CommandNode(
                    Commands.DefineShort,
                    Commands.DefineLong,
                    CommandMethods.SetZParameter,
                    QueryMethods.GetZParameter));

            // SOURce takes its names from the Parameter constants and is flagged isOptional. It
            // holds the power level nodes and the power list.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Parameter.SourceShort,
                    Parameter.SourceLong,
                    isOptional: true));

            // POWer and every combination of LEVel, IMMediate and AMPLitude below it use
            // SetOutputLevel and GetOutputLevel. For example, POWer:LEVel:IMMediate:AMPLitude is
            // four levels deep but reaches the same handlers as POWer alone.
            this.commandTree.AddNode(
                [Parameter.SourceShort],
                new CommandNode(
                    Parameter.PowerShort,
                    Parameter.PowerLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // LEVel under POWer, with the output level handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort],
                new CommandNode(
                    Parameter.LevelShort,
                    Parameter.LevelLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // IMMediate directly under POWer, with the output level handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort],
                new CommandNode(
                    Parameter.ImmediateShort,
                    Parameter.ImmediateLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // AMPLitude directly under POWer, with the output level handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort],
                new CommandNode(
                    Parameter.AmplitudeShort,
                    Parameter.AmplitudeLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // IMMediate under POWer:LEVel, with the output level handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, Parameter.LevelShort],
                new CommandNode(
                    Parameter.ImmediateShort,
                    Parameter.ImmediateLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // AMPLitude under POWer:LEVel, with the output level handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, Parameter.LevelShort],
                new CommandNode(
                    Parameter.AmplitudeShort,
                    Parameter.AmplitudeLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // AMPLitude at the deepest level, under LEVel and IMMediate, with the output level
            // handlers.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, Parameter.LevelShort, Parameter.ImmediateShort],
                new CommandNode(
                    Parameter.AmplitudeShort,
                    Parameter.AmplitudeLong,
                    CommandMethods.SetOutputLevel,
                    QueryMethods.GetOutputLevel));

            // Both names of the mode node come from ToLongName, so the short and long names given
            // to this node are the same string. It sets and reads the output level mode.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort],
                new CommandNode(
                    Commands.Mode.ToLongName(true)
                        .First(),
                    Commands.Mode.ToLongName(true)
                        .First(),
                    CommandMethods.SetOutputLevelMode,
                    QueryMethods.GetOutputLevelMode));

            // The derived list name is computed once and reused as the node's short and long name
            // and in the child paths below, so the name in the path matches the registered name.
            string listCommand = Commands.List.ToLongName(true)
                .First();

            // freqCommand holds the derived short frequency name. It is used only in the path for
            // the frequency POINts query, matching the short name the frequency node gets at its
            // registration below.
            string freqCommand = Commands.Frequency.ToShortName(true)
                .First();

            // The list node uses listCommand for both names and carries no handlers. It groups the
            // amplitude and frequency lists.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort],
                new CommandNode(
                    listCommand,
                    listCommand));

            // AMPLitude under the list sets and reads the list of output levels through the plural
            // handlers, unlike the single-level handlers used elsewhere under SOURce.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, listCommand],
                new CommandNode(
                    Parameter.AmplitudeShort,
                    Parameter.AmplitudeLong,
                    CommandMethods.SetOutputLevels,
                    QueryMethods.GetOutputLevels));

            // POINts under the amplitude list is query-only and returns the number of entries in
            // the level list.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, listCommand, Parameter.AmplitudeShort],
                new CommandNode(
                    Commands.PointsShort,
                    Commands.PointsLong,
                    queryAction: QueryMethods.GetOutputLevelPoints));

            // The frequency list node derives its names from Commands.Frequency. Its short name
            // equals freqCommand, which the POINts path below relies on.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, listCommand],
                new CommandNode(
                    Commands.Frequency.ToShortName(true)
                        .First(),
                    Commands.Frequency.ToLongName(true)
                        .First(),
                    CommandMethods.SetOutputLevelFrequencies,
                    QueryMethods.GetOutputLevelFrequencies));

            // POINts under the frequency list is query-only and returns the number of list
            // frequencies.
            this.commandTree.AddNode(
                [Parameter.SourceShort, Parameter.PowerShort, listCommand, freqCommand],
                new CommandNode(
                    Commands.PointsShort,
                    Commands.PointsLong,
                    queryAction: QueryMethods.GetOutputLevelFrequencyPoints));

            // TRIGger alone fires GenerateTriggerImmediate, as do TRIGger:IMMediate,
            // TRIGger:SEQuence and TRIGger:SEQuence:IMMediate. Each header form produces the same
            // immediate trigger.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.TriggerShort,
                    Commands.TriggerLong,
                    CommandMethods.GenerateTriggerImmediate));

            // IMMediate under TRIGger repeats the parent's handler.
            this.commandTree.AddNode(
                [Commands.TriggerShort],
                new CommandNode(
                    Parameter.ImmediateShort,
                    Parameter.ImmediateLong,
                    CommandMethods.GenerateTriggerImmediate));

            // SINGle calls GenerateTriggerSingle, reachable both directly under TRIGger and under
            // SEQuence.
            this.commandTree.AddNode(
                [Commands.TriggerShort],
                new CommandNode(
                    Commands.SingleShort,
                    Commands.SingleLong,
                    CommandMethods.GenerateTriggerSingle));

            // SOURce under TRIGger uses Commands.SourceShort. The top-level SOURce uses
            // Parameter.SourceShort, and here the handlers set and read the trigger source.
            this.commandTree.AddNode(
                [Commands.TriggerShort],
                new CommandNode(
                    Commands.SourceShort,
                    Commands.SourceLong,
                    CommandMethods.SetTriggerSource,
                    QueryMethods.GetTriggerSource));

            // SEQuence repeats the TRIGger subtree one level deeper with the same handlers:
            // immediate, single and source.
            this.commandTree.AddNode(
                [Commands.TriggerShort],
                new CommandNode(
                    Commands.SequenceShort,
                    Commands.SequenceLong,
                    CommandMethods.GenerateTriggerImmediate));

            // IMMediate under SEQuence, same handler as TRIGger alone.
            this.commandTree.AddNode(
                [Commands.TriggerShort, Commands.SequenceShort],
                new CommandNode(
                    Parameter.ImmediateShort,
                    Parameter.ImmediateLong,
                    CommandMethods.GenerateTriggerImmediate));

            // SINGle under SEQuence, same handler as SINGle under TRIGger.
            this.commandTree.AddNode(
                [Commands.TriggerShort, Commands.SequenceShort],
                new CommandNode(
                    Commands.SingleShort,
                    Commands.SingleLong,
                    CommandMethods.GenerateTriggerSingle));

            // SOURce under SEQuence, same trigger source handlers.
            this.commandTree.AddNode(
                [Commands.TriggerShort, Commands.SequenceShort],
                new CommandNode(
                    Commands.SourceShort,
                    Commands.SourceLong,
                    CommandMethods.SetTriggerSource,
                    QueryMethods.GetTriggerSource));

            // The Z keyword under SENSe groups the method setting. It is added after the
            // CALCulate, SOURce and TRIGger subtrees, but its parent SENSe already exists by then.
            this.commandTree.AddNode(
                [Commands.SenseShort],
                new CommandNode(
                    Commands.ZShort,
                    Commands.ZLong));

            // The method keyword under Z sets and reads the Z method.
            this.commandTree.AddNode(
                [Commands.SenseShort, Commands.ZShort],
                new CommandNode(
                    Commands.MethodShort,
                    Commands.MethodLong,
                    CommandMethods.SetZMethod,
                    QueryMethods.GetZMethod));

            // MEMory groups the store, load, catalog and delete subtrees for calibration files.
            this.commandTree.AddNode(
                Array.Empty<string>(),
                new CommandNode(
                    Commands.MemoryShort,
                    Commands.MemoryLong));

            // STORe has no handlers. Its CORRection child saves the calibration data.
            this.commandTree.AddNode(
                [Commands.MemoryShort],
                new CommandNode(
                    Commands.StoreShort,
                    Commands.StoreLong));

            // CORRection under STORe calls SaveCalibrationData as a command only.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.StoreShort],
                new CommandNode(
                    Commands.CorrectionShort,
                    Commands.CorrectionLong,
                    CommandMethods.SaveCalibrationData));

            // The load node under MEMory uses Commands.Load for both names, unlike the Short/Long
            // pair used for LOAD under the calibration trees.
            this.commandTree.AddNode(
                [Commands.MemoryShort],
                new CommandNode(
                    Commands.Load,
                    Commands.Load));

            // CORRection under MEMory load is a grouping node. Its two children pick which
            // calibration set is loaded.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.Load],
                new CommandNode(
                    Commands.CorrectionShort,
                    Commands.CorrectionLong));

            // FULLrange loads the full-range calibration data.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.Load, Commands.CorrectionShort],
                new CommandNode(
                    Commands.FullRangeShort,
                    Commands.FullRangeLong,
                    CommandMethods.LoadFullRangeCalibrationData));

            // USERrange loads the user-range calibration data.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.Load, Commands.CorrectionShort],
                new CommandNode(
                    Commands.UserRangeShort,
                    Commands.UserRangeLong,
                    CommandMethods.LoadUserRangeCalibrationData));

            // CATalog groups the calibration catalog query.
            this.commandTree.AddNode(
                [Commands.MemoryShort],
                new CommandNode(
                    Commands.CatalogShort,
                    Commands.CatalogLong));

            // CORRection under CATalog is query-only and lists calibration files through
            // GetCalibrationCatalog.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.CatalogShort],
                new CommandNode(
                    Commands.CorrectionShort,
                    Commands.CorrectionLong,
                    null,
                    QueryMethods.GetCalibrationCatalog,
                    null,
                    false,
                    false,
                    false));

            // The delete node derives its names from Commands.Delete. The path of its child must
            // repeat the same ToShortName(true).First() expression.
            this.commandTree.AddNode(
                [Commands.MemoryShort],
                new CommandNode(
                    Commands.Delete.ToShortName(true)
                        .First(),
                    Commands.Delete.ToLongName(true)
                        .First()));

            // CORRection under delete calls ClearCalibrationFile as a command only, with explicit
            // null and false values for the remaining arguments.
            this.commandTree.AddNode(
                [Commands.MemoryShort, Commands.Delete.ToShortName(true)
                    .First()],
                new CommandNode(
                    Commands.CorrectionShort,
                    Commands.CorrectionLong,
                    CommandMethods.ClearCalibrationFile,
                    null,
                    null,
                    false,
                    false,
                    false));

            // The calibrator and single-board nodes are added after the main list, on the same
            // pool thread and into the same tree, before the completion log entry is written.
            this.AddCalibratorTasks();
            this.AddSingleBoardTests();

            // The message is passed as a lambda, so the concatenation with the tree's ToString
            // output is evaluated only when Log.Write invokes it. It is logged at Info level under
            // the parser's log source.
            Log.Write(
                () => Resources.CommandTreeInfo + this.commandTree?.ToString(),
                Resources.LogSourceParser,
                LogLevel.Info);
        });
    }

    #endregion
}
