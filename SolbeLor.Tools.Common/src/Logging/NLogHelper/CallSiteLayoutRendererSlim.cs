using System;
using System.Globalization;
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    /// <summary>
    /// CallSite Layoutrenderer derived by Version 5.0.
    /// </summary>
    [LayoutRenderer("callsiteslim")]
    [ThreadAgnostic]
    public class CallSiteLayoutRendererSlim : LayoutRenderer
    {
        /// <summary>
        /// Gets or sets a value indicating whether to include source file path and line number.
        /// </summary>
        /// <docgen category="Output Options" order="10"/>
        [DefaultParameter]
        public bool IncludeSourceInfo { get; set; }

        /// <summary>
        /// Renders the call site and appends it to the specified <see cref="T:System.Text.StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The <see cref="T:System.Text.StringBuilder"/> to append the rendered data to.</param>
        /// <param name="logEvent">Logging event.</param>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Only LogEventInfoSlim carries caller details, so other events render nothing.
            if (logEvent is not LogEventInfoSlim info)
            {
                return;
            }

            if (IncludeSourceInfo)
            {
                // With source info the output looks like "/src/Sensor.cs (42): Read@Probe", and
                // without it "Read@Probe". The line number ignores the current culture.
                builder.Append($"{info.FilePath} ({info.LineNumber.ToString(CultureInfo.InvariantCulture)}): ");
            }

            builder.Append($"{info.MethodName}@{info.ClassName}");        
        }
    }
}
