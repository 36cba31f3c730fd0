/*
 * Wraps a Log4JXmlEventLayoutRendererSlim as an NLog layout registered as
 * "Log4JXmlEventLayoutSlim", so formatting an event returns that renderer's Render result.
 */
using NLog;
using NLog.LayoutRenderers;
using NLog.Layouts;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    [Layout("Log4JXmlEventLayoutSlim")]
    public class Log4JXmlEventLayoutSlim : Layout
    {
        public Log4JXmlEventLayoutSlim()
        {
            Renderer = new Log4JXmlEventLayoutRendererSlim();
        }

        public Log4JXmlEventLayoutRendererSlim Renderer { get; }

        protected override string GetFormattedMessage(LogEventInfo logEvent)
        {
            return Renderer.Render(logEvent);
        }
    }
}
