/*
 * Wraps the run health dashboard and the AI pig performance narrative in HTML for the report,
 * appending straight into the caller's StringBuilder. Both methods emit a fixed opening tag, their
 * content and a matching closing tag, so each stays a self-contained block wherever it is placed.
 * The narrative comes only from the options' AISummaries dictionary under the
 * "PigPerformanceSummary" key, and a grey italic placeholder stands in when that entry is absent
 * or blank.
 */
using System.Text;

namespace PigViewAnalytics.Core.Analysis
{
    public partial class HtmlReportBuilder
    {
        /// <summary>
        /// Executive summary: the run health dashboard under the id the contents link to.
        /// </summary>
        private void BuildExecutiveSummary(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            sb.AppendLine("    <div id=\"executive-summary\">");
            // The dashboard writes into the same builder, so its markup lands inside this div.
            BuildRunHealthDashboard(sb, reportData, options);
            sb.AppendLine("    </div>");
        }

        /// <summary>
        /// Pig performance summary: the AI narrative written by the export service.
        /// </summary>
        private void BuildPigPerformanceSummarySection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            sb.AppendLine("    <section id=\"pig-performance-summary\" class=\"report-section\">");
            sb.AppendLine("        <h2>Pig Performance Summary</h2>");
            // With the default dictionary created by ReportExportOptions, the key must match
            // exactly, including case; an entry that is empty or only whitespace counts as
            // missing.
            if (options.AISummaries.TryGetValue("PigPerformanceSummary", out var summary) && !string.IsNullOrWhiteSpace(summary))
            {
                sb.AppendLine("        <div class=\"ai-summary\" style=\"padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;\">");
                sb.Append(FormatAISummaryToHtml(summary));
                sb.AppendLine("        </div>");
            }
            else
            {
                sb.AppendLine("        <p style=\"color: #999; font-style: italic;\">No AI performance summary was generated for this report.</p>");
            }
            sb.AppendLine("    </section>");
        }
    }
}
