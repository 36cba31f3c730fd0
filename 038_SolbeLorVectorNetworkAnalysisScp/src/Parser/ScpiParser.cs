using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseMidLayer.Interfaces.BodeCalibration;
using SolbeLor.VectorNetworkAnalysis.Calibration;
using System.Reflection;
using Mono.Unix;
using SolbeLor.Bode100.Calibrator.Utilities;
using SolbeLor.Bode100.MidLayer.DeviceService.PostProc;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.VectorNetworkAnalysis.Drawing.ICanvas.Bitmap;
using static SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes.ScpiCommandNodeAttribute;
using System.Security.Authentication.ExtendedProtection;
using SolbeLor.BaseMidLayer.Communication;
using System.Threading.Channels;
using static SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes.ScpiMeasurementAttribute;
using static SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes.ScpiScaleAttribute;
using static SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes.ScpiAxisAttribute;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandBlocks;
using SolbeLor.BaseMidLayer.Extensions;
using SolbeLor.Bode500.MidLayer.DeviceService.PostProc;
using System.Collections.Concurrent;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc.DataSource;
using System.Collections.Generic;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Files.ViewSettings;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc.EnumTypes;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc.Traces;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc.Formatters;
using SolbeLor.VectorNetworkAnalysis.MidLayer.PostProc.EnumTypes.Traces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    /// <summary>
    /// SCPI parser class
    /// </summary>
    public partial class ScpiParser
    {
        /// <summary>
        /// Holds the parsed command structure; nothing in this part assigns it, so it stays null
        /// until set elsewhere in the class.
        /// </summary>
        private CommandTree commandTree;
        /// <summary>
        /// Two-level lookup of commands added at runtime. Each entry keeps the node attribute, the
        /// method that runs the command and the method that checks it. Lookups are case-sensitive
        /// because the default string comparer is used.
        /// </summary>
        internal Dictionary<string, Dictionary<string, (ScpiBaseNodeAttribute att, MethodInfo invoker, MethodInfo verifier)>> DynamicScpiCommands { get; }
        /// <summary>
        /// Both line feed and carriage return count as line ends, so a line ending in "\r\n" splits
        /// on either character. The field is readonly but the array itself can still be changed.
        /// </summary>
        public readonly char[] NewLine = new char[] { '\n', '\r' };

        /// <summary>
        /// class constructor
        /// </summary>
        public ScpiParser()
        {

            // Created empty, so lookups work before any command is added.
            DynamicScpiCommands = new Dictionary<string, Dictionary<string, (ScpiBaseNodeAttribute att, MethodInfo invoker, MethodInfo verifier)>>();
        }
    }
}
