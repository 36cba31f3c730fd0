/*
 * Parses SCPI text into calls on a command tree, and builds that tree from attributed static
 * methods. Parse splits the input into lines and then into semicolon-separated messages.
 * ParseMessage resolves each message's header path in commandTree, checks the channel and trace
 * indices, and calls the node's query or write delegate, collecting query bytes into one shared
 * response list. To build the tree, AddCalibratorTasks first runs AddDynamicTasks, which gathers
 * methods into DynamicScpiCommands and registers them with ApplyDynamicScpiCommands. The
 * calibrator subtrees are added after that. Apart from null arguments to Parse, failures are
 * reported through scpiDevice.AddError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings;
using CommandNode = SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure.CommandNode;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public partial class ScpiParser
    {
        private CommandTree commandTree;

        /// <summary>
        /// Used both to trim and to split, and Split treats CR and LF separately, so "A\r\nB"
        /// yields an empty middle entry. That entry becomes a single empty message, which
        /// ParseMessage ignores.
        /// </summary>
        public readonly char[] NewLine = "\r\n".ToCharArray();

        public List<byte> Parse(string input, ScpiDevice scpiDevice, bool appendNewLine)
        {
            if (scpiDevice == null || input == null)
            {
                throw new InvalidOperationException(ErrorMessages.DeviceOrInputNull);
            }

            List<byte> responses = new List<byte>();

            // Headers are matched against this upper-cased text, and the lambda is applied through
            // ConvertUnquotedString.
            input = input.ConvertUnquotedString(s => s.ToUpperInvariant());

            string[] commandsArr = input.Trim(NewLine).Split(NewLine);

            foreach (string commands in commandsArr)
            {

                string[] commandsSubArr = SplitOutsideQuotes(commands, ';');
                // A new path list is created for each line, so tree position carries between
                // messages on one line but is reset at every line break.
                List<string> paths = new List<string>();

                foreach (string command in commandsSubArr)
                {
                    ParseMessage(scpiDevice, command, paths, responses);
                }
            }

            // The single trailing newline is added only when at least one query produced bytes, so
            // write-only input returns an empty list.
            if (appendNewLine && responses.Count != 0)
            {
                responses.Add((byte)'\n');
            }

            return responses;
        }

        internal Dictionary<string, Dictionary<string, (ScpiBaseNodeAttribute, MethodInfo, MethodInfo)>> DynamicScpiCommands { get; } =
            new Dictionary<string, Dictionary<string, (ScpiBaseNodeAttribute, MethodInfo, MethodInfo)>>();

        /// <summary>
        /// Collects static non-public methods of the given type that carry ScpiBaseNodeAttribute,
        /// keyed first by node Id and then by SCPI name. A tuple holds the attribute, the write
        /// method and the query method. Example: a command "FREQ" stores (attr, m1, null), and a
        /// later query "FREQ" with the same Id turns it into (attr, m1, m2).
        /// </summary>
        internal void InitializeDynamicScpiCommands(IReflect type)
        {
            IEnumerable<MethodInfo> methodsWithAttribute = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                                                               .Where(m => m.GetCustomAttributes(typeof(ScpiBaseNodeAttribute), false).Length != 0);

            foreach (MethodInfo mi in methodsWithAttribute)
            {
                ScpiBaseNodeAttribute nodeAttribute = mi.GetCustomAttributes<ScpiBaseNodeAttribute>().First();
                ScpiCommandAttribute aCmd = mi.GetCustomAttributes<ScpiCommandAttribute>().FirstOrDefault();
                ScpiQueryAttribute aQuery = mi.GetCustomAttributes<ScpiQueryAttribute>().FirstOrDefault();

                // Exactly one of command or query is required
                if (!CheckForValidAttributes(aCmd, aQuery))
                {
                    continue;
                }

                MethodInfo miCmd = aCmd != null ? mi : null;
                MethodInfo miQry = aQuery != null ? mi : null;

                string scpiAttrName = (aCmd == null)
                    ? aQuery?.Name
                    : aCmd.Name;

                if (scpiAttrName != null)
                {
                    if (!DynamicScpiCommands.ContainsKey(nodeAttribute.Id))
                    {
                        // Add new entry
                        DynamicScpiCommands.Add(
                            nodeAttribute.Id,
                            new Dictionary<string, (ScpiBaseNodeAttribute, MethodInfo, MethodInfo)>
                            {
                                {
                                    scpiAttrName, (nodeAttribute, miCmd, miQry)
                                }
                            });
                    }
                    else
                    {
                        Dictionary<string, (ScpiBaseNodeAttribute, MethodInfo, MethodInfo)> subNode =
                            DynamicScpiCommands[nodeAttribute.Id];
                        // The existing entry keeps its filled slots, any empty slot takes mi, and
                        // the attribute is replaced by the current one.
                        if (subNode.ContainsKey(scpiAttrName))
                        {
                            // Keep previous methods,
                            // fill missing ones with the current method
                            subNode[scpiAttrName] = (nodeAttribute, subNode[scpiAttrName].Item2 ?? mi,
                                                    subNode[scpiAttrName].Item3 ?? mi);
                        }
                        else
                        {
                            // Add new sub node method
                            DynamicScpiCommands[nodeAttribute.Id].Add(scpiAttrName, (nodeAttribute, miCmd, miQry));
                        }
                    }
                }
            }
        }

        private static bool CheckForValidAttributes(ScpiCommandAttribute attrCmd, ScpiQueryAttribute attrQuery)
        {
            if (attrCmd == null && attrQuery == null) { return false; }
            if (attrCmd != null && attrQuery != null) { return false; }

            return true;
        }

        /// <summary>
        /// Splits on separator except inside single or double quotes, and a quote closes only at
        /// the same character. The result always has at least one element. "A;B;" gives ["A", "B",
        /// ""], and an unterminated quote keeps the rest of the text in the last part.
        /// </summary>
        private static string[] SplitOutsideQuotes(string text, char separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote) { quote = '\0'; }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }

            parts.Add(text.Substring(start));
            return parts.ToArray();
        }

        /// <summary>
        /// Resolves the message relative to hierarchy, which is shared with the other messages of
        /// the same line. The path left here is what the next message builds on.
        /// </summary>
        private void ParseMessage(ScpiDevice scpiDevice,
                                  string message,
                                  List<string> hierarchy,
                                  List<byte> response
        )
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Reset current command tree path when command is issued starting from root
            if (message.Trim(' ').StartsWith(":") || message.Trim(' ').StartsWith("*"))
            {
                hierarchy.Clear();
            }
            // Remove last entry when a command has been appended to the last path
            // Anritsu Logic
            else if (hierarchy.Count > 0)
            {
                // Example: after "SENS:FREQ 1" the path is [SENS, FREQ]. A following "BAND 2"
                // drops FREQ and appends BAND, so it resolves as SENS:BAND.
                hierarchy.RemoveAt(hierarchy.Count - 1);
            }

            // Split message into actual command and its arguments
            string[] msgArgs = message.Trim().Split(new[] { ' ' }, 2);
            // With a count of 2, the header is everything before the first space, and the
            // remaining text stays whole for comma splitting.
            string command = msgArgs[0];
            string[] args = Array.Empty<string>();

            // If there are arguments split arguments
            if (msgArgs.Length > 1)
            {
                args = SplitOutsideQuotes(msgArgs[1], ',');

                // Unquoted arguments lose all inner spaces, so "1 E6" becomes "1E6", while quoted
                // strings keep their spacing.
                for (int i = 0; i < args.Length; i++)
                {
                    args[i] = args[i].Trim();
                    if (!args[i].IsQuoted())
                    {
                        args[i] = args[i].Replace(" ", string.Empty);
                    }
                }
            }

            // Find out whether it is a command requesting a response
            bool cmdRequest = command.EndsWith("?");
            // Strips leading colons and trailing question marks before splitting into nodes, so
            // ":CALC1:PAR2:DEF?" appends CALC1, PAR2 and DEF.
            hierarchy.AddRange(command.Trim('?', ':').Split(':'));

            // When commandTree is null, this yields null and the message is reported as an unknown
            // header. Item2 and Item3 are optional numbers that are checked against the channel
            // and trace maxima below.
            var foundCommand = commandTree?.FindNode(hierarchy.ToArray());

            if (foundCommand == null || foundCommand.Value.Item1 == null)
            {
                scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.CommandUnknown, message)));
                return;
            }

            // Only the upper bound is checked, and an index above the maximum records an error and
            // skips the call entirely.
            if (foundCommand.Value.Item2.HasValue)
            {
                if (foundCommand.Value.Item2.Value > CommonDefinitions.MaximumSupportedChannels)
                {
                    scpiDevice.AddError(new InvalidChannelError(""));
                    return;
                }
            }

            if (foundCommand.Value.Item3.HasValue)
            {
                if (foundCommand.Value.Item3.Value > CommonDefinitions.MaximumSupportedTraces)
                {
                    scpiDevice.AddError(new InvalidTraceError(""));
                    return;
                }
            }

            // With a question mark it requests a response
            if (cmdRequest && foundCommand.Value.Item1.QueryMethod != null)
            {

                // Both branches pass the split arguments, both optional indices and the device
                // through ToLockingCommandNode().
                var responseBytes = foundCommand.Value.Item1.ToLockingCommandNode().QueryMethod(
                args,
                foundCommand.Value.Item2, foundCommand.Value.Item3, scpiDevice);

                // Null or empty results add nothing, which also keeps Parse from appending a
                // newline for them.
                if (responseBytes != null && responseBytes.Any())
                {
                    response.AddRange(responseBytes);
                }
            }
            // Without a question mark it sets something
            else if (!cmdRequest && foundCommand.Value.Item1.WriteMethod != null)
            {
                foundCommand.Value.Item1.ToLockingCommandNode().WriteMethod(
                args,
                foundCommand.Value.Item2, foundCommand.Value.Item3, scpiDevice);
            }
            // Invalid command
            else
            {
                scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.CommandUnknown, message)));
            }
        }

        private void AddCalibratorTasks()
        {
            // Order of executing commands
            AddDynamicTasks();

            // Every calibrator group is registered under the same root path, taken from the first
            // short name of Commands.Calibrate.
            string[] calibratorPath = { Commands.Calibrate.ToShortName(true).First() };
            AddGeneralCalibratorTasks(calibratorPath);
            AddClockCalibratorTasks(calibratorPath);
            AddSourceCalibratorTasks(calibratorPath);
            AddOffsetCalibratorTasks(calibratorPath);
            AddAttenuatorCalibratorTasks(calibratorPath);
            AddGainPhaseCalibratorTasks(calibratorPath);
            AddImpedanceCalibratorTasks(calibratorPath);
            AddChannelGainCalibratorTasks(calibratorPath);
        }

        /// <summary>
        /// Groups are registered in ScpiCommandID order by parsing each Id key as an enum name, and
        /// a key that is not a member makes Enum.Parse throw. existingSubsystems is shared across
        /// all groups, so each subsystem path is created once.
        /// </summary>
        private void ApplyDynamicScpiCommands()
        {
            // Keep track of created subsystems
            HashSet<string> existingSubsystems = new HashSet<string>();

            // Iterate over all dynamic methods
            DynamicScpiCommands.OrderBy(dsc => (int)Enum.Parse(typeof(ScpiCommandID), dsc.Key)).ToList().ForEach(groupedDsc =>
            {
                groupedDsc.Value.ToList().ForEach((kvp) =>
                {
                    string[] detectedSubsystems = CreateSubSystems(kvp.Value.Item1, existingSubsystems);

                    bool requiresLock = kvp.Value.Item1.RequiresLock;
                    MethodInfo cmdMethod = kvp.Value.Item2;
                    MethodInfo qryMethod = kvp.Value.Item3;

                    switch (cmdMethod == null)
                    {
                        // There is no query method -> Specified scpi command is write only
                        case false when qryMethod == null:
                            // CreateDelegate succeeds only for a static method with the (string[],
                            // uint?, uint?, ScpiDevice) signature, and it throws ArgumentException
                            // otherwise. The query methods below must also return byte[].
                            this.AddCommand(
                                detectedSubsystems,
                                kvp.Key,
                                requiresLock,
                                (Action<string[], uint?, uint?, ScpiDevice>)cmdMethod.CreateDelegate(
                                    typeof(Action<string[], uint?, uint?, ScpiDevice>)), null);
                            break;

                        // We have a write method and a query method
                        case false when qryMethod != null:
                            this.AddCommand(
                                detectedSubsystems,
                                kvp.Key,
                                requiresLock,
                                (Action<string[], uint?, uint?, ScpiDevice>)cmdMethod.CreateDelegate(
                                    typeof(Action<string[], uint?, uint?, ScpiDevice>)),
                                (Func<string[], uint?, uint?, ScpiDevice, byte[]>)qryMethod.CreateDelegate(
                                    typeof(Func<string[], uint?, uint?, ScpiDevice, byte[]>)));
                            break;

                        // We only have a query method
                        case true when qryMethod != null:
                            this.AddCommand(
                                detectedSubsystems,
                                kvp.Key,
                                requiresLock,
                                null,
                                (Func<string[], uint?, uint?, ScpiDevice, byte[]>)qryMethod.CreateDelegate(
                                    typeof(Func<string[], uint?, uint?, ScpiDevice, byte[]>)));
                            break;
                    }
                });
            });
        }

        private void AddDynamicTasks()
        {
            // CommandMethods is scanned before QueryMethods, so a merged entry ends up holding the
            // attribute found in QueryMethods.
            this.InitializeDynamicScpiCommands(typeof(CommandMethods));
            this.InitializeDynamicScpiCommands(typeof(QueryMethods));

            this.ApplyDynamicScpiCommands();
        }

        // Create and store all required subsystems
        // return last built subsystem
        private string[] CreateSubSystems(ScpiBaseNodeAttribute nodeAttribute, HashSet<string> existingSubsystems)
        {
            string[] nodeShortVariants = nodeAttribute.NodesShort.ToArray();
            string[] nodeNonShortVariants = nodeAttribute.Nodes.ToArray();

            string[] paths = Array.Empty<string>();

            // Walks NodesShort and Nodes pairwise by index. Example: for short names [SENS, FREQ],
            // the first call adds "SENS" and then "SENS_FREQ", calling AddSubSystem with Nodes[0]
            // and Nodes[1]. A later attribute with the same prefix reuses the short-name path
            // instead.
            for (int i = 0; i < nodeShortVariants.Length; i++)
            {
                List<string> currentPath = new List<string>();
                currentPath.AddRange(paths);
                currentPath.Add(nodeShortVariants[i]);

                // Joining with '_' gives each prefix its own key, so an identical name under
                // different parents is tracked separately.
                string currentPathString = string.Join('_', currentPath);

                if (existingSubsystems.Add(currentPathString))
                {
                    paths = this.AddSubSystem(paths, nodeNonShortVariants[i]);
                }
                else
                {
                    paths = currentPath.ToArray();
                }
            }

            return paths;
        }
    }
}
