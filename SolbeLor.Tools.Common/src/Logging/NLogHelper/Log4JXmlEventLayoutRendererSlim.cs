using NLog.LayoutRenderers;
using NLog.Targets;
using NLog.Layouts;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    /// <summary>
    /// Log4J XML event renderer whose application name is a plain string and whose parameter list is
    /// public, as <see cref="UdpTarget"/> sets them.
    /// </summary>
    [LayoutRenderer("log4jxmleventslim")]
    public class Log4JXmlEventLayoutRendererSlim : Log4JXmlEventLayoutRenderer
    {
        public new string AppInfo
        {
            get => (base.AppInfo as SimpleLayout)?.Text;
            set => base.AppInfo = value;
        }

        public IList<NLogViewerParameterInfo> Parameters { get; set; } = new List<NLogViewerParameterInfo>();
    }
}
