/*
 * Builds one HTML inspection report as a single string by appending markup into one shared
 * StringBuilder. BuildReport writes the document head, including a stylesheet link, the Chart.js
 * script and print handlers. It then calls the section helpers in page order and adds the
 * appendices conditionally before closing with a footer. The helpers share only that builder and
 * append their fragments in sequence, so call order is layout order. The table of contents mirrors
 * most appendix conditions so that its links point at sections that are actually rendered.
 */
using System.Text;
using System.Web;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds professional HTML reports with embedded interactive charts.
/// </summary>
public partial class HtmlReportBuilder
{
    /// <summary>
    /// Build a complete HTML report with all sections
    /// </summary>
    public string BuildReport(ReportData reportData, ReportExportOptions options)
    {
        // Every helper below writes into this one builder in turn, so reordering the calls
        // reorders the sections in the finished page; each fragment must close the elements it
        // opens or later sections end up nested inside it.
        var sb = new StringBuilder();
        
        // HTML document start
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("    <meta charset=\"UTF-8\">");
        sb.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // The page title always uses reportData.ProjectName, while the cover table prefers
        // options.ProjectName when one was entered, so the browser tab and the cover can show
        // different names.
        sb.AppendLine($"    <title>Fabrikam Pipeline Inspection Report - {EscapeHtml(reportData.ProjectName)}</title>");
        // The stylesheet and logo paths are relative, so they resolve against the folder the HTML
        // file is opened from and only load if an assets directory sits beside it.
        sb.AppendLine("    <link rel=\"stylesheet\" href=\"assets/style.css\">");
        // Chart.js is fetched from a public CDN without a fixed version, so interactive charts
        // render only when the viewer has network access.
        sb.AppendLine("    <script src=\"https://cdn.jsdelivr.net/npm/chart.js\"></script>");
        sb.AppendLine("    <script>");
        sb.AppendLine("        // Convert Chart.js canvases to static images before print to prevent truncation");
        // Before printing, each visible canvas is replaced by a PNG snapshot of its current
        // pixels. Canvases already hidden are skipped, so a canvas swapped out by an earlier
        // beforeprint is not snapshotted a second time.
        sb.AppendLine("        window.addEventListener('beforeprint', function() {");
        sb.AppendLine("            document.querySelectorAll('canvas').forEach(function(canvas) {");
        sb.AppendLine("                if (canvas.style.display === 'none') return;");
        sb.AppendLine("                var img = new Image();");
        sb.AppendLine("                img.src = canvas.toDataURL('image/png');");
        sb.AppendLine("                img.style.width = '100%';");
        // The snapshot stretches to the container width but keeps the canvas's rendered pixel
        // height, so the printed chart occupies the same vertical space it had on screen.
        sb.AppendLine("                img.style.height = canvas.offsetHeight + 'px';");
        // This class marks the snapshots so that the afterprint handler can find and remove
        // exactly these images and no others.
        sb.AppendLine("                img.className = 'print-chart-image';");
        sb.AppendLine("                canvas.style.display = 'none';");
        sb.AppendLine("                canvas.parentNode.insertBefore(img, canvas);");
        sb.AppendLine("            });");
        sb.AppendLine("        });");
        sb.AppendLine("        // Restore canvases after print");
        // After printing, the snapshots are removed and each canvas's inline display is cleared,
        // which hands visibility back to the stylesheet.
        sb.AppendLine("        window.addEventListener('afterprint', function() {");
        sb.AppendLine("            document.querySelectorAll('.print-chart-image').forEach(function(img) {");
        sb.AppendLine("                img.remove();");
        sb.AppendLine("            });");
        sb.AppendLine("            document.querySelectorAll('canvas').forEach(function(canvas) {");
        sb.AppendLine("                canvas.style.display = '';");
        sb.AppendLine("            });");
        sb.AppendLine("        });");
        sb.AppendLine("    </script>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        
        // Report Preparation Section
        BuildCoverSection(sb, reportData, options);
        
        // Legal Disclaimer Section
        BuildDisclaimerSection(sb, reportData, options);
        
        // Table of Contents
        BuildTableOfContents(sb, reportData, options);
        
        // Report Body Narrative Sections (appear before appendices)
        BuildExecutiveSummary(sb, reportData, options);
        
        // Pig Performance Summary (AI-generated narrative for all tiers)
        BuildPigPerformanceSummarySection(sb, reportData, options);
        
        // The table of contents links to #introduction, #equipment and #data-quality, so these
        // sections are expected to carry those ids; renaming one means changing the matching link
        // in BuildTableOfContents.
        BuildIntroductionSection(sb, reportData, options);
        BuildEquipmentSection(sb, reportData, options);
        // This helper receives no export options, so unlike its neighbours its output cannot vary
        // with them.
        BuildDataQualitySection(sb, reportData);
        
        // Run Overview
        BuildComprehensiveRunOverview(sb, reportData, options);
        
        // ========== APPENDICES SECTION ==========
        // Separator between overview and detailed appendices
        sb.AppendLine("    <div class=\"appendices-section\">");
        // The divider is written inline and is emitted even when every conditional appendix below
        // is skipped. The stoppage appendix that follows is unconditional, so the divider is never
        // left with nothing after it.
        sb.AppendLine("        <h2 class=\"appendices-header\" style=\"text-align: center; margin: 40px 0 20px 0; padding-top: 30px; border-top: 3px solid #1976D2;\">Detailed Analysis Reports</h2>");
        sb.AppendLine("        <p style=\"text-align: center; color: #666; margin-bottom: 30px;\">The following appendices provide detailed breakdowns of specific events and analysis.</p>");
        sb.AppendLine("    </div>");
        
        // Report Body - Stoppage Appendix
        BuildStoppageAppendix(sb, reportData, options);
        
        // Report Body - Bend Appendix (only if there are bends)
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary)
        {
            // The test uses the raw Bends list, so dismissed bends still count toward showing the
            // appendix. It is the same test that decides whether entry B appears in the table of
            // contents.
            BuildBendAppendix(sb, reportData, options);
        }
        
        // Report Body - Notable Events Appendix
        if ((reportData.NotableFeatureCount > 0 || reportData.VibrationEventCount > 0) && options.IncludeWeldSummary)
        {
            // This test relies on the precomputed counts on ReportData. IncludeWeldSummary
            // controls both this appendix and the vibrational one.
            BuildNotableEventsAppendix(sb, reportData, options);
        }
        
        // Report Body - Vibrational Analysis Appendix
        if (reportData.PipelineSectionCount > 0 && options.IncludeWeldSummary)
        {
            // Entry D in the table of contents is written under this same condition, so the link
            // and the section appear or disappear together.
            BuildVibrationalAnalysisAppendix(sb, reportData, options);
        }
        
        // Footer
        sb.AppendLine("    <footer class=\"report-footer\">");
        // The footer stamps the local clock at build time with no timezone suffix, so building
        // twice from the same data gives different footers. The cover's Report Date instead
        // formats reportData.GeneratedAt with GetTimezoneSuffix.
        sb.AppendLine($"        <p>Report generated by PigView Analytics on {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
        sb.AppendLine($"        <p>Analysis Tier: {reportData.Tier}</p>");
        // IsNullOrEmpty lets a whitespace-only RunId through, and such an id is printed.
        if (!string.IsNullOrEmpty(reportData.RunId))
        {
            sb.AppendLine($"        <p>Run ID: <span style=\"font-family: monospace;\">{EscapeHtml(reportData.RunId)}</span></p>");
        }
        sb.AppendLine("    </footer>");
        
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        
        // The result is the whole document as one string; nothing is written to disk here.
        return sb.ToString();
    }
    
    /// <summary>
    /// The launch and receive stoppages are the first of each classification in list order, and
    /// dismissed stoppages are not filtered out. Either can be absent, and each timing row below
    /// that depends on it is then omitted.
    /// </summary>
    private void BuildCoverSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Find launch and receive stoppages
        var launchStoppage = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
        var receiveStoppage = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);
        
        // Determine project name (use entered value or fall back to original)
        string displayProjectName = !string.IsNullOrWhiteSpace(options.ProjectName) 
            ? options.ProjectName 
            : reportData.ProjectName;
        
        // Determine report title based on tier
        string reportTitle = reportData.Tier switch
        {
            ReportTier.Advanced => reportData.BendCount > 0 
                ? "Stoppage, Travel & Bend Analysis" 
                : "Stoppage & Travel Analysis",
            ReportTier.Professional => "Comprehensive Pipeline Analysis",
            _ => "Stoppage & Travel Analysis"
        };
        
        // The subtitle depends on tier and bends. Advanced with BendCount 3 gives "Stoppage,
        // Travel & Bend Analysis", while Advanced with 0 bends gives "Stoppage & Travel Analysis".
        // Professional gives "Comprehensive Pipeline Analysis", and any other tier falls to the
        // default.
        sb.AppendLine("    <header class=\"report-header\">");
        sb.AppendLine("        <div class=\"header-logo\">");
        sb.AppendLine("            <img src=\"assets/logo.png\" alt=\"Fabrikam Inspection Systems\" class=\"company-logo\" />");
        sb.AppendLine("            <div class=\"company-name\">Fabrikam Inspection Systems</div>");
        sb.AppendLine("        </div>");
        sb.AppendLine("        <div class=\"header-content\">");
        sb.AppendLine($"            <h1>Pipeline Inspection Report</h1>");
        sb.AppendLine($"            <h2>{reportTitle}</h2>");
        sb.AppendLine("        </div>");
        
        sb.AppendLine("        <div class=\"header-info\">");
        sb.AppendLine("            <table class=\"info-table\">");
        
        // Client/prepared for info
        if (!string.IsNullOrWhiteSpace(options.PreparedFor))
            sb.AppendLine($"                <tr><th>Prepared For</th><td>{EscapeHtml(options.PreparedFor)}</td></tr>");
        
        // The Prepared For and Prepared By rows are each dropped when blank or whitespace. The
        // Project row below always appears and falls back to reportData.ProjectName.
        if (!string.IsNullOrWhiteSpace(options.PreparedBy))
            sb.AppendLine($"                <tr><th>Prepared By</th><td>{EscapeHtml(options.PreparedBy)}</td></tr>");
        
        sb.AppendLine($"                <tr><th>Project</th><td>{EscapeHtml(displayProjectName)}</td></tr>");
        
        // Pipeline Information
        if (!string.IsNullOrWhiteSpace(options.PipelineName))
            sb.AppendLine($"                <tr><th>Pipeline</th><td>{EscapeHtml(options.PipelineName)}</td></tr>");
        
        // The Specifications row appears when either value is set, and its parts are joined with a
        // comma. A diameter of 12 with a length of 3.456 gives `12.0" diameter, 3.46 miles`, and a
        // length of 5 alone gives `5.00 miles`. The number formats use the current culture's
        // decimal separator.
        if (options.PipelineDiameterInches.HasValue || options.PipelineLengthMiles.HasValue)
        {
            var specs = new List<string>();
            if (options.PipelineDiameterInches.HasValue)
                specs.Add($"{options.PipelineDiameterInches:F1}\" diameter");
            if (options.PipelineLengthMiles.HasValue)
                specs.Add($"{options.PipelineLengthMiles:F2} miles");
            sb.AppendLine($"                <tr><th>Specifications</th><td>{string.Join(", ", specs)}</td></tr>");
        }
        
        // Report Information
        sb.AppendLine($"                <tr><th>Report Date</th><td>{reportData.GeneratedAt:yyyy-MM-dd HH:mm:ss}{GetTimezoneSuffix(options)}</td></tr>");
        // The tier is printed through the enum's ToString, so the member name appears as written
        // in code.
        sb.AppendLine($"                <tr><th>Analysis Tier</th><td>{reportData.Tier}</td></tr>");
        
        if (!string.IsNullOrEmpty(reportData.RunId))
        {
            sb.AppendLine($"                <tr><th>Run ID</th><td style=\"font-family: monospace; font-size: 0.85em;\">{EscapeHtml(reportData.RunId)}</td></tr>");
        }
        
        // Pig Run Timing Information
        string tzSuffix = GetTimezoneSuffix(options);
        // The data range carries the timezone suffix, but the launch and receive times below are
        // printed without one.
        sb.AppendLine($"                <tr><th>Data Range</th><td>{reportData.DataStartTime:yyyy-MM-dd HH:mm:ss} to {reportData.DataEndTime:yyyy-MM-dd HH:mm:ss}{tzSuffix}</td></tr>");
        sb.AppendLine($"                <tr><th>Data Duration</th><td>{FormatDuration(reportData.DataDuration)}</td></tr>");
        
        // The launch time is taken as the moment the launcher stoppage ends, and the receive time
        // as the moment the receiver stoppage starts.
        if (launchStoppage != null)
            sb.AppendLine($"                <tr><th>Launch Time</th><td>{launchStoppage.EndTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
        
        if (receiveStoppage != null)
            sb.AppendLine($"                <tr><th>Receive Time</th><td>{receiveStoppage.StartTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
        
        if (launchStoppage != null && receiveStoppage != null)
        {
            // The run duration spans from the end of the launch to the start of the receive. A
            // launch ending at 08:15 and a receive starting at 14:45 give a 6 h 30 min TimeSpan,
            // which is then passed to FormatDuration.
            var pigRunDuration = receiveStoppage.StartTime - launchStoppage.EndTime;
            sb.AppendLine($"                <tr><th>Run Duration</th><td>{FormatDuration(pigRunDuration)}</td></tr>");
        }
        
        
        sb.AppendLine("            </table>");
        sb.AppendLine("        </div>");
        
        // Client logo (second logo, if provided)
        if (options.ClientLogoData != null && options.ClientLogoData.Length > 0)
        {
            sb.AppendLine("        <div class=\"header-client-logo\">");
            sb.AppendLine("            <img src=\"assets/client-logo.png\" alt=\"Custom Logo\" class=\"client-logo\" />");
            sb.AppendLine("        </div>");
        }
        
        // The header closes after the optional client logo, so that logo stays inside the header
        // block.
        sb.AppendLine("    </header>");
    }
    
    /// <summary>
    /// Build legal disclaimer section that appears after the cover page.
    /// Emphasizes that analysis results are estimates only and protects the service provider from liability.
    /// </summary>
    private void BuildDisclaimerSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Get the provider name - use PreparedBy option or default to "the inspection service provider"
        string providerName = !string.IsNullOrWhiteSpace(options.PreparedBy) 
            ? options.PreparedBy 
            : "the inspection service provider";
        
        // Get client name for context
        string clientName = !string.IsNullOrWhiteSpace(options.PreparedFor) 
            ? options.PreparedFor 
            : reportData.ProjectName;
        
        // The id "disclaimer" is the target of the first table of contents link. The client name
        // falls back to reportData.ProjectName rather than the entered options.ProjectName. With
        // PreparedFor blank, an entered name "North Line" and a data name "run_042", the notice
        // names run_042.
        sb.AppendLine("    <section id=\"disclaimer\" class=\"disclaimer-notice\" style=\"margin: 20px 0; padding: 20px; background: #FFF8E1; border: 1px solid #FFB74D; border-radius: 8px;\">");
        sb.AppendLine("        <h3 style=\"margin: 0 0 12px 0; color: #E65100; font-size: 1.1em;\">Legal Notice</h3>");
        sb.AppendLine("        <div style=\"font-size: 0.9em; line-height: 1.6; color: #5D4037;\">");
        sb.AppendLine("            <p style=\"margin: 0 0 10px 0;\">");
        sb.AppendLine($"                This report has been prepared by <strong>{EscapeHtml(providerName)}</strong> for <strong>{EscapeHtml(clientName)}</strong> ");
        sb.AppendLine("                using Fabrikam Inspection Systems equipment and analysis software. ");
        sb.AppendLine("                Any use which a third party makes of this report, or any reliance on or decisions to be made based on the information contained herein, ");
        sb.AppendLine($"                are the sole responsibility of such third parties. {EscapeHtml(providerName)} accepts no responsibility for damages, if any, suffered by any third party ");
        sb.AppendLine("                as a result of decisions made or actions based on the information contained in this report.");
        sb.AppendLine("            </p>");
        sb.AppendLine("            <p style=\"margin: 0 0 10px 0;\">");
        sb.AppendLine("                <strong>Fabrikam Inspection Systems</strong>, as the provider of inspection equipment and analysis software, expressly disclaims any and all liability ");
        sb.AppendLine("                for damages, losses, claims, or decisions arising from or related to the use of this report or the data contained herein. ");
        sb.AppendLine("                Fabrikam Inspection Systems makes no warranties, express or implied, regarding the accuracy, completeness, or fitness for any particular purpose ");
        sb.AppendLine("                of the data, analysis, or equipment provided.");
        sb.AppendLine("            </p>");
        sb.AppendLine("            <p style=\"margin: 0;\">");
        sb.AppendLine("                Information provided herein represents algorithmic analysis of data logger sensor recordings and should be considered <strong>estimates only</strong>. ");
        sb.AppendLine("                Weld counts, speed calculations, feature detections, and all derived measurements are based on vibration signature interpretation ");
        sb.AppendLine("                and are affected by mounting quality, pig characteristics, and pipeline conditions. ");
        sb.AppendLine("                All information herein shall not be construed as a warranty or guarantee of the structural condition of the pipeline, ");
        sb.AppendLine("                its fitness for use, or any other condition. Final judgments concerning pipeline condition should be made by qualified personnel ");
        sb.AppendLine("                using this data in conjunction with other inspection methods and pipeline records.");
        sb.AppendLine("            </p>");
        sb.AppendLine("        </div>");
        sb.AppendLine("    </section>");
    }
    
    /// <summary>
    /// The table of contents counts only items that are not dismissed. Null lists are treated as
    /// empty, so missing data gives zero badges instead of an exception.
    /// </summary>
    private void BuildTableOfContents(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Only mid-run stoppages count toward the badge on entry A. With a launcher, a receiver
        // and two stoppages, one of them dismissed, the badge reads "(1)".
        var stoppages = reportData.Stoppages.Where(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed).ToList();
        var bends = reportData.Bends.Where(b => !b.IsDismissed).ToList();
        var bendsWithIssues = bends.Count(b => b.HasIssues);
        var notableFeatures = reportData.NotableFeatures?.Where(f => !f.IsDismissed).ToList() ?? new List<NotableFeature>();
        var vibrationEvents = reportData.VibrationEvents?.Where(v => !v.IsDismissed).ToList() ?? new List<VibrationEvent>();
        // Count shocks: ShockEvent and HighShock events
        var shockCount = vibrationEvents.Count(v => v.EventType is VibrationEventType.ShockEvent or VibrationEventType.HighShock);
        // Count rough sections for vibrational analysis
        var roughSectionCount = reportData.PipelineSections?.Count(s => s.IsRoughSection) ?? 0;
        
        // The contents sit in a two-column grid, with the report body on the left and the
        // appendices on the right.
        sb.AppendLine("    <nav class=\"table-of-contents\" style=\"background: #f8f9fa; padding: 20px 30px; border-radius: 8px; margin: 20px 0;\">");
        sb.AppendLine("        <h2 style=\"margin-top: 0; color: #1976D2;\">Contents</h2>");
        sb.AppendLine("        <div style=\"display: grid; grid-template-columns: repeat(2, 1fr); gap: 20px;\">");
        
        // Left column - Report Body
        sb.AppendLine("            <div>");
        sb.AppendLine("                <h4 style=\"margin: 0 0 10px 0; color: #333;\">Report Overview</h4>");
        sb.AppendLine("                <ul style=\"list-style: none; padding: 0; margin: 0; font-size: 0.95em;\">");
        // The left column's links are written unconditionally, since the sections they point to
        // are always called by BuildReport.
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#disclaimer\" style=\"color: #1976D2;\">Legal Notice</a></li>");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#executive-summary\" style=\"color: #1976D2;\">Executive Summary</a></li>");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#pig-performance-summary\" style=\"color: #1976D2;\">Pig Performance Summary</a> <span style=\"color: #5C6BC0; font-size: 0.75em;\">✨ AI</span></li>");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#introduction\" style=\"color: #1976D2;\">Introduction</a></li>");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#equipment\" style=\"color: #1976D2;\">Equipment & Sensors</a></li>");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#data-quality\" style=\"color: #1976D2;\">Data Quality</a></li>");
        sb.AppendLine("                </ul>");
        sb.AppendLine("                <h4 style=\"margin: 20px 0 10px 0; color: #333;\">Run Overview</h4>");
        sb.AppendLine("                <ul style=\"list-style: none; padding: 0; margin: 0; font-size: 0.95em;\">");
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#run-overview\" style=\"color: #1976D2;\">Macroscopic Analysis</a> - Full run summary with plots</li>");
        sb.AppendLine("                </ul>");
        sb.AppendLine("            </div>");
        
        // Right column - Appendices
        sb.AppendLine("            <div>");
        sb.AppendLine("                <h4 style=\"margin: 0 0 10px 0; color: #333;\">Detailed Reports (Appendices)</h4>");
        sb.AppendLine("                <ul style=\"list-style: none; padding: 0; margin: 0; font-size: 0.95em;\">");
        // Entry A is always listed because its appendix is unconditional. Its badge shows the
        // stoppage count in orange, or "(clear)" in green when the count is zero. Append keeps the
        // badge inside the same list item before the closing tag.
        sb.AppendLine("                    <li style=\"margin-bottom: 5px;\"><a href=\"#appendix-stoppages\" style=\"color: #1976D2;\">A. Detailed Stoppage Report</a>");
        if (stoppages.Count > 0)
        {
            sb.Append($" <span style=\"color: #E65100; font-size: 0.85em;\">({stoppages.Count})</span>");
        }
        else
        {
            sb.Append(" <span style=\"color: #2E7D32; font-size: 0.85em;\">(clear)</span>");
        }
        sb.AppendLine("</li>");
        
        // The appendix is shown when the raw Bends list is non-empty, but the badge counts only
        // bends that are not dismissed. With 5 bends, 2 of them dismissed and 1 of the rest with
        // issues, the badge reads "(3, 1 issues)". The inner issues span closes before ")</span>".
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary)
        {
            sb.AppendLine($"                    <li style=\"margin-bottom: 5px;\"><a href=\"#appendix-bends\" style=\"color: #1976D2;\">B. Detailed Bend Analysis</a>");
            sb.Append($" <span style=\"color: #666; font-size: 0.85em;\">({bends.Count}");
            if (bendsWithIssues > 0)
            {
                sb.Append($", <span style=\"color: #E65100;\">{bendsWithIssues} issues</span>");
            }
            sb.AppendLine(")</span></li>");
        }
        
        // Shocks count only ShockEvent and HighShock types among vibration events that are not
        // dismissed. The badge reads "(4 features)", "(2 shocks)" or "(4 features, 2 shocks)". The
        // letters B, C and D are fixed, so with no bends the list goes from A straight to C.
        if ((notableFeatures.Count > 0 || shockCount > 0) && options.IncludeWeldSummary)
        {
            sb.AppendLine($"                    <li style=\"margin-bottom: 5px;\"><a href=\"#appendix-notable-events\" style=\"color: #1976D2;\">C. Notable Events & Features</a>");
            sb.Append($" <span style=\"font-size: 0.85em;\">(");
            if (notableFeatures.Count > 0) sb.Append($"{notableFeatures.Count} features");
            if (notableFeatures.Count > 0 && shockCount > 0) sb.Append(", ");
            if (shockCount > 0) sb.Append($"<span style=\"color: #E65100;\">{shockCount} shocks</span>");
            sb.AppendLine(")</span></li>");
        }
        
        // Entry D uses the same condition as BuildReport. Its rough-section badge is counted from
        // the PipelineSections list and is shown only when that count is above zero.
        if (reportData.PipelineSectionCount > 0 && options.IncludeWeldSummary)
        {
            sb.AppendLine($"                    <li style=\"margin-bottom: 5px;\"><a href=\"#appendix-vibration\" style=\"color: #1976D2;\">D. Vibrational Analysis</a>");
            if (roughSectionCount > 0)
            {
                sb.Append($" <span style=\"color: #E65100; font-size: 0.85em;\">({roughSectionCount} rough sections)</span>");
            }
            sb.AppendLine("</li>");
        }
        
        // The closing tags here end the right column, then the grid, then the nav, in that order.
        sb.AppendLine("                </ul>");
        sb.AppendLine("            </div>");
        
        sb.AppendLine("        </div>");
        sb.AppendLine("    </nav>");
    }
}
