/*
 * Configures an NLog network target, registered as "UdpViewer", whose output always comes from a
 * Log4JXmlEventLayoutSlim. The option properties hold no state of their own. Each one forwards to
 * the renderer of the current layout, so the renderer's settings are what actually shape each
 * message sent.
 */
using System.Collections.Generic;

using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    [Target("UdpViewer")]
    public class UdpTarget : NetworkTarget
    {
        private Log4JXmlEventLayoutSlim layout = new Log4JXmlEventLayoutSlim();

        public UdpTarget()
        {
            this.Parameters = new List<NLogViewerParameterInfo>();
            // Shares one list between the target and the renderer, so entries added through the
            // "parameter" array configuration also reach the renderer.
            this.Renderer.Parameters = this.Parameters;
            // Sends each rendered event without an appended newline.
            this.NewLine = false;
        }

        public UdpTarget(string name) : this()
        {
            this.Name = name;
        }

        public string AppInfo
        {
            get => this.Renderer.AppInfo;

            set => this.Renderer.AppInfo = value;
        }

        public bool IncludeCallSite
        {
            get => this.Renderer.IncludeCallSite;

            set => this.Renderer.IncludeCallSite = value;
        }

        public bool IncludeSourceInfo
        {
            get => this.Renderer.IncludeSourceInfo;

            set => this.Renderer.IncludeSourceInfo = value;
        }

        public bool IncludeMdc
        {
            get => this.Renderer.IncludeMdc;

            set => this.Renderer.IncludeMdc = value;
        }

        public bool IncludeNdc
        {
            get => this.Renderer.IncludeNdc;

            set => this.Renderer.IncludeNdc = value;
        }

        public string NdcItemSeparator
        {
            get => this.Renderer.NdcItemSeparator;

            set => this.Renderer.NdcItemSeparator = value;
        }

        [ArrayParameter(typeof(NLogViewerParameterInfo), "parameter")]
        public IList<NLogViewerParameterInfo> Parameters { get; }

        public Log4JXmlEventLayoutRendererSlim Renderer => this.layout.Renderer;

        public override Layout Layout
        {
            get => this.layout;

            // A layout of any other type, or null, is ignored and the current one is kept, so
            // Layout and Renderer always refer to a Log4JXmlEventLayoutSlim.
            set =>
                this.layout = value as Log4JXmlEventLayoutSlim ?? this.layout;
        }
    }
}
