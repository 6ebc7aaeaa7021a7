/*
 * Renders the pipeline section analysis as HTML into the shared StringBuilder, using the
 * per-section list and run summary in ReportData. It emits nothing when either is missing.
 * Otherwise the output follows a fixed order: a numbered heading, a grid of run-wide summary
 * cards, optional notices for problem and rough sections, and a table with one row per section. It
 * ends with a detail card for each High or Severe section. Values are interpolated straight into
 * the markup, and color thresholds pick backgrounds and text colors from the severity and baseline
 * elevation figures.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds self-contained HTML reports with embedded plotly.js charts.
/// Generates standalone HTML files that can be viewed in any browser.
/// </summary>
public partial class HtmlReportBuilder
{
    /// <summary>
    /// Build the pipeline sections analysis section.
    /// </summary>
    private void BuildPipelineSectionsSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Pipeline sections are always included when available - no config needed
        // This section shows automatic classification of pipeline segments by shock/vibration severity

        var sections = reportData.PipelineSections;
        var summary = reportData.PipelineSectionSummary;

        // Returns before writing anything, not even the section element, when the list is empty or
        // the summary is null, so the report then has no pipeline-sections block at all.
        if (sections.Count == 0 || summary == null)
            return;

        // The value is null when the speed profile is absent, and null switches off the distance
        // part of the weld column header and is passed on to the weld range formatter.
        var JointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

        // Calculate section number dynamically
        var sectionNumber = 1;
        // The heading number starts at 1 and adds one for each earlier report section whose
        // condition holds here. For example, stoppages 3, bends 2 with IncludeBendSummary on and
        // IncludeBendPlots off, welds 0, and notable features 1 give 1+1+1+1 = 4. These conditions
        // have to be kept in step with whatever decides if those earlier sections are emitted, or
        // the numbering will drift.
        if (reportData.StoppageCount > 0) sectionNumber++;
        if (reportData.BendCount > 0 && options.IncludeBendSummary) sectionNumber++;
        if (reportData.BendCount > 0 && options.IncludeBendPlots) sectionNumber++;
        if (reportData.WeldCount > 0 && options.IncludeWeldSummary) sectionNumber++;
        if (reportData.NotableFeatureCount > 0) sectionNumber++;

        sb.AppendLine("    <section id=\"pipeline-sections\" class=\"report-section\">");
        sb.AppendLine($"        <h2>{sectionNumber}. Pipeline Section Analysis</h2>");
        sb.AppendLine("        <p>This section provides a <strong>macroscopic view</strong> of pipeline conditions by dividing the run into sections " +
            "and summarizing shock/vibration activity, pressure, temperature, and other metrics per section. " +
            "Sections are classified by severity to help identify areas requiring attention.</p>");

        // Summary overview
        sb.AppendLine("        <div class=\"summary-box\" style=\"margin-bottom: 20px; padding: 20px; background: linear-gradient(135deg, #f5f7fa 0%, #c3cfe2 100%); border-radius: 8px;\">");
        // Opens the overview card grid, and the auto-fit columns of at least 150px wrap the cards
        // to however many fit the page width.
        sb.AppendLine("            <h3 style=\"margin: 0 0 15px 0;\">Pipeline Overview</h3>");
        sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px;\">");

        // Overall condition badge
        var conditionColor = summary.SevereSeverityCount > 0 ? "#F44336"
            : summary.HighSeverityCount > 0 ? "#FF9800"
            : summary.ModerateSeverityCount > summary.TotalSections * 0.3 ? "#FFC107"
            : "#4CAF50";

        // The first matching rule sets the color: any Severe section gives red, else any High
        // gives orange, else amber when Moderate sections are more than 30% of the total, else
        // green. With 0 severe, 0 high and 4 moderate of 10, 4 > 3 gives amber, while exactly 3 of
        // 10 is not greater and stays green.
        sb.AppendLine($"                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px; border-left: 4px solid {conditionColor};\">");
        sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Overall Condition</div>");
        // The label text comes from the summary's own OverallCondition, while the color is worked
        // out above, so the two are not tied together by this code.
        sb.AppendLine($"                    <div style=\"font-weight: bold; color: {conditionColor};\">{summary.OverallCondition}</div>");
        sb.AppendLine("                </div>");

        sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
        sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Sections Analyzed</div>");
        sb.AppendLine($"                    <div style=\"font-size: 24px; font-weight: bold;\">{summary.TotalSections}</div>");
        // The per-section weld count is shown with a leading tilde as an approximate figure.
        sb.AppendLine($"                    <div style=\"font-size: 12px; color: #888;\">~{summary.WeldsPerSection} welds each</div>");
        sb.AppendLine("                </div>");

        // The length card is left out when the total is null or not positive, because a lifted
        // comparison with null is false.
        if (summary.TotalLengthMiles != null && summary.TotalLengthMiles > 0)
        {
            sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
            sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Total Length</div>");
            sb.AppendLine($"                    <div style=\"font-size: 24px; font-weight: bold;\">{summary.TotalLengthMiles:F1}</div>");
            sb.AppendLine("                    <div style=\"font-size: 12px; color: #888;\">miles</div>");
            sb.AppendLine("                </div>");
        }

        sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
        sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Severity Breakdown</div>");
        sb.AppendLine("                    <div style=\"display: flex; justify-content: center; gap: 8px; margin-top: 5px;\">");
        // Four badges in the order low, moderate, high, severe, and each is colored like the
        // condition badge rules above, so readers can match the two.
        sb.AppendLine($"                        <span style=\"background: #4CAF50; color: white; padding: 2px 8px; border-radius: 10px; font-size: 12px;\" title=\"Low severity\">{summary.LowSeverityCount}</span>");
        sb.AppendLine($"                        <span style=\"background: #FFC107; color: black; padding: 2px 8px; border-radius: 10px; font-size: 12px;\" title=\"Moderate severity\">{summary.ModerateSeverityCount}</span>");
        sb.AppendLine($"                        <span style=\"background: #FF9800; color: white; padding: 2px 8px; border-radius: 10px; font-size: 12px;\" title=\"High severity\">{summary.HighSeverityCount}</span>");
        sb.AppendLine($"                        <span style=\"background: #F44336; color: white; padding: 2px 8px; border-radius: 10px; font-size: 12px;\" title=\"Severe\">{summary.SevereSeverityCount}</span>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                </div>");

        sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
        sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Total Shock Events</div>");
        sb.AppendLine($"                    <div style=\"font-size: 24px; font-weight: bold;\">{summary.TotalShockEvents}</div>");
        sb.AppendLine("                </div>");

        sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
        sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Total Vibration Zones</div>");
        sb.AppendLine($"                    <div style=\"font-size: 24px; font-weight: bold;\">{summary.TotalVibrationZones}</div>");
        sb.AppendLine("                </div>");

        // The bend card only appears when the run has at least one bend, but the shock and
        // vibration cards are always shown, even at zero.
        if (summary.TotalBends > 0)
        {
            sb.AppendLine("                <div style=\"text-align: center; padding: 10px; background: white; border-radius: 4px;\">");
            sb.AppendLine("                    <div style=\"font-size: 14px; color: #666;\">Total Bends</div>");
            sb.AppendLine($"                    <div style=\"font-size: 24px; font-weight: bold;\">{summary.TotalBends}</div>");
            sb.AppendLine("                </div>");
        }

        // Closes the grid and then the summary box, in reverse of the order they were opened.
        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Problem sections highlight
        if (summary.ProblemSectionNumbers.Count > 0)
        {
            // The attention banner lists the summary's problem section numbers joined with commas,
            // for example "Sections 3, 7".
            sb.AppendLine("        <div style=\"margin-bottom: 20px; padding: 15px; background: #FFF3E0; border-left: 4px solid #FF9800; border-radius: 4px;\">");
            sb.AppendLine("            <strong style=\"color: #E65100;\">Attention Required:</strong>");
            sb.AppendLine($"            <span> Sections {string.Join(", ", summary.ProblemSectionNumbers)} have elevated shock/vibration activity and should be investigated.</span>");
            sb.AppendLine("        </div>");
        }

        // Rough sections warning - highlight sections with elevated baseline activity
        if (summary.RoughSectionCount > 0)
        {
            // The section numbers listed here come from each section's IsRoughSection flag, while
            // the count printed beside them comes from the summary, so the two are gathered
            // separately.
            var roughSectionNumbers = sections.Where(s => s.IsRoughSection).Select(s => s.SectionNumber).ToList();
            sb.AppendLine("        <div style=\"margin-bottom: 20px; padding: 15px; background: #E3F2FD; border-left: 4px solid #2196F3; border-radius: 4px;\">");
            sb.AppendLine("            <strong style=\"color: #1565C0;\">⚠️ Data Quality Note:</strong>");
            // The span opened here stays open across the next lines and is closed in either branch
            // below, so both branches must end with a closing span tag.
            sb.AppendLine($"            <span> {summary.RoughSectionCount} section(s) ({string.Join(", ", roughSectionNumbers)}) classified as <em>rough sections</em> due to elevated baseline activity and clustered spacing changes. ");
            sb.AppendLine($"            Speed estimates and weld detection in these areas have reduced reliability. ");
            if (summary.NotableFeaturesInRoughSections > 0)
            {
                // This branch adds the artifact sentence and closes the span in the same line.
                sb.AppendLine($"            {summary.NotableFeaturesInRoughSections} notable feature(s) in these sections may be detection artifacts.</span>");
            }
            else
            {
                // With no notable features in rough sections, only the span close is written.
                sb.AppendLine("</span>");
            }
            sb.AppendLine("        </div>");
        }

        // Section table
        sb.AppendLine("        <h3>Section Details</h3>");
        sb.AppendLine("        <div class=\"table-container\" style=\"overflow-x: auto;\">");
        // The table sits in a horizontally scrolling container so its eleven columns do not
        // squeeze on narrow screens.
        sb.AppendLine("            <table class=\"data-table\" style=\"width: 100%; border-collapse: collapse; font-size: 14px;\">");
        sb.AppendLine("                <thead>");
        sb.AppendLine("                    <tr style=\"background: #f5f5f5;\">");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Section</th>");
        // The weld column header reads "Welds / Distance" only when a joint length is known,
        // matching what the weld range formatter is given.
        sb.AppendLine($"                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Welds{(JointLengthFeet != null ? " / Distance" : "")}</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Severity</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Shocks</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Vibe Zones</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Max Shock (g)</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\" title=\"Median accelerometer magnitude - baseline activity level\">Baseline (g)</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Bends</th>");
        // Column headers take their unit labels from ReportData, while the cell values are printed
        // with no conversion in this method.
        sb.AppendLine($"                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Avg Press ({reportData.PressureUnit})</th>");
        sb.AppendLine($"                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: center;\">Avg Temp ({reportData.TemperatureUnit})</th>");
        sb.AppendLine("                        <th style=\"padding: 10px; border: 1px solid #ddd; text-align: left;\">Flags</th>");
        sb.AppendLine("                    </tr>");
        sb.AppendLine("                </thead>");
        sb.AppendLine("                <tbody>");

        foreach (var section in sections)
        {
            // Rows are tinted by severity, and Low and any other value fall to the default arm
            // with an empty style, so they keep the table's normal background.
            var rowStyle = section.Severity switch
            {
                SectionSeverity.Severe => "background: #FFEBEE;",
                SectionSeverity.High => "background: #FFF3E0;",
                SectionSeverity.Moderate => "background: #FFF8E1;",
                _ => ""
            };

            // The formatter's result is inserted into the cell as is, so any markup it returns is
            // rendered.
            var weldRange = FormatWeldRangeWithDistance(section.StartWeldNumber, section.EndWeldNumber, JointLengthFeet);

            sb.AppendLine($"                    <tr style=\"{rowStyle}\">");

            // Section number with rough section indicator
            var roughIndicator = section.IsRoughSection ? " <span title=\"Rough section - data reliability reduced\" style=\"color: #2196F3; cursor: help;\">⚠️</span>" : "";
            // A blue warning glyph with a hover title is appended to the section number for rough
            // sections.
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center; font-weight: bold;\">{section.SectionNumber}{roughIndicator}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{weldRange}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">");
            sb.AppendLine($"                            <span style=\"background: {section.SeverityColor}; color: white; padding: 2px 10px; border-radius: 10px; font-size: 12px;\">{section.SeverityLabel}</span>");
            sb.AppendLine("                        </td>");
            // The high-shock count is added in red after the total only when it is positive, for
            // example "12 (3 high)".
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{section.ShockEventCount}{(section.HighShockCount > 0 ? $" <span style=\"color: #F44336;\">({section.HighShockCount} high)</span>" : "")}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{section.VibrationZoneCount}</td>");
            // A null maximum shows a dash; otherwise it is printed to one decimal here, while the
            // detail card below uses two.
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{(section.MaxShockMagnitudeG != null ? $"{section.MaxShockMagnitudeG:F1}" : "-")}</td>");
            // Baseline column with elevation indicator
            var baselineStr = section.MedianAccelerometerG != null ? $"{section.MedianAccelerometerG:F2}" : "-";
            var baselineColor = "";
            // Elevation above 100% gives red bold text, and above 50% gives orange bold text. A
            // null elevation fails both lifted comparisons and gets no color, so 75 gives orange,
            // 120 gives red, and exactly 50 stays plain.
            if (section.BaselineElevationPercent > 100)
                baselineColor = "color: #F44336; font-weight: bold;";
            else if (section.BaselineElevationPercent > 50)
                baselineColor = "color: #FF9800; font-weight: bold;";
            // The "(+N%)" suffix uses the same above-50 test, so it appears only on orange or red
            // cells. The plus sign is literal because only positive values reach it.
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center; {baselineColor}\">{baselineStr}{(section.BaselineElevationPercent > 50 ? $" <span style=\"font-size: 10px;\">(+{section.BaselineElevationPercent:F0}%)</span>" : "")}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{section.BendCount}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{(section.AvgPressurePsi != null ? $"{section.AvgPressurePsi:F0}" : "-")}</td>");
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: center;\">{(section.AvgTemperatureF != null ? $"{section.AvgTemperatureF:F0}" : "-")}</td>");
            // Flags are joined with commas in the table but with pipes in the detail card.
            sb.AppendLine($"                        <td style=\"padding: 8px; border: 1px solid #ddd; text-align: left; font-size: 12px;\">{(section.Flags.Count > 0 ? string.Join(", ", section.Flags) : "-")}</td>");
            sb.AppendLine("                    </tr>");
        }

        sb.AppendLine("                </tbody>");
        sb.AppendLine("            </table>");
        sb.AppendLine("        </div>");

        // Problem sections detail (only Severe and High)
        var problemSections = sections.Where(s => s.Severity >= SectionSeverity.High).ToList();
        // Sections are picked by comparing the enum's underlying values, so any member ordered at
        // or above High qualifies, and the explanatory text assumes those are High and Severe.
        if (problemSections.Count > 0)
        {
            sb.AppendLine("        <h3 style=\"margin-top: 30px;\">Problem Section Details</h3>");
            sb.AppendLine("        <p>Detailed statistics for sections classified as High or Severe severity.</p>");

            foreach (var section in problemSections)
            {
                var weldRange = FormatWeldRangeWithDistance(section.StartWeldNumber, section.EndWeldNumber, JointLengthFeet);

                // Each card's border and title take the section's SeverityColor string as given.
                sb.AppendLine($"        <div style=\"margin-bottom: 20px; padding: 15px; border: 2px solid {section.SeverityColor}; border-radius: 8px; background: white;\">");
                sb.AppendLine($"            <h4 style=\"margin: 0 0 10px 0; color: {section.SeverityColor};\">Section {section.SectionNumber} - {section.SeverityLabel}</h4>");
                sb.AppendLine($"            <div style=\"font-size: 14px; color: #666; margin-bottom: 10px;\">Welds {weldRange} ({section.WeldCount} welds)</div>");

                // Each metric block below is a grid cell of at least 200px. Blocks whose source
                // data is null or zero are skipped, so cards can hold different numbers of cells.
                sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 15px;\">");

                // Shock metrics
                sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                sb.AppendLine("                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Shock Events</div>");
                sb.AppendLine($"                    <div>Count: <strong>{section.ShockEventCount}</strong> ({section.HighShockCount} high)</div>");
                // Average and median are only shown when a maximum exists, even if they are
                // non-null themselves.
                if (section.MaxShockMagnitudeG != null)
                {
                    sb.AppendLine($"                    <div>Max: <strong>{section.MaxShockMagnitudeG:F2} g</strong></div>");
                    if (section.AvgShockMagnitudeG != null)
                        sb.AppendLine($"                    <div>Avg: {section.AvgShockMagnitudeG:F2} g</div>");
                    if (section.MedianShockMagnitudeG != null)
                        sb.AppendLine($"                    <div>Median: {section.MedianShockMagnitudeG:F2} g</div>");
                }
                sb.AppendLine("                </div>");

                // Vibration metrics
                sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                sb.AppendLine("                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Vibration Zones</div>");
                sb.AppendLine($"                    <div>Count: <strong>{section.VibrationZoneCount}</strong></div>");
                // The vibration duration is printed without a null check. If the property is
                // nullable and null, the interpolation writes an empty string, giving "Total
                // Duration: s".
                sb.AppendLine($"                    <div>Total Duration: {section.TotalVibrationDurationSeconds:F1}s</div>");
                if (section.MaxVibrationElevationPercent != null)
                {
                    sb.AppendLine($"                    <div>Max Elevation: <strong>{section.MaxVibrationElevationPercent:F0}%</strong></div>");
                }
                if (section.AvgVibrationElevationPercent != null)
                    sb.AppendLine($"                    <div>Avg Elevation: {section.AvgVibrationElevationPercent:F0}%</div>");
                sb.AppendLine("                </div>");

                // Baseline activity metrics (median accelerometer - shows general activity level)
                if (section.MedianAccelerometerG != null)
                {
                    // The tint uses the same 100 and 50 elevation thresholds as the table, in
                    // lighter red and orange shades, with a grey default.
                    var baselineColor = section.BaselineElevationPercent > 100 ? "#FFEBEE" : section.BaselineElevationPercent > 50 ? "#FFF3E0" : "#f5f5f5";
                    sb.AppendLine($"                <div style=\"background: {baselineColor}; padding: 10px; border-radius: 4px;\">");
                    sb.AppendLine("                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Baseline Activity</div>");
                    sb.AppendLine($"                    <div>Median: <strong>{section.MedianAccelerometerG:F3} g</strong></div>");
                    if (section.AvgAccelerometerG != null)
                        sb.AppendLine($"                    <div>Average: {section.AvgAccelerometerG:F3} g</div>");
                    if (section.BaselineElevationPercent != null)
                    {
                        var elevColor = section.BaselineElevationPercent > 100 ? "#F44336" : section.BaselineElevationPercent > 50 ? "#FF9800" : "#666";
                        // A plus sign is prefixed only for positive elevation. Negative values
                        // already carry a minus from the format, and zero prints as "0%".
                        sb.AppendLine($"                    <div style=\"color: {elevColor};\">vs Overall: <strong>{(section.BaselineElevationPercent > 0 ? "+" : "")}{section.BaselineElevationPercent:F0}%</strong></div>");
                    }
                    sb.AppendLine("                </div>");
                }

                // Pressure metrics
                if (section.AvgPressurePsi != null)
                {
                    sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                    sb.AppendLine($"                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Pressure ({reportData.PressureUnit})</div>");
                    // Min and max are not null-checked, so a null bound writes an empty string and
                    // the line reads like "Range:  - 140".
                    sb.AppendLine($"                    <div>Range: {section.MinPressurePsi:F0} - {section.MaxPressurePsi:F0}</div>");
                    sb.AppendLine($"                    <div>Avg: {section.AvgPressurePsi:F0}</div>");
                    if (section.MedianPressurePsi != null)
                        sb.AppendLine($"                    <div>Median: {section.MedianPressurePsi:F0}</div>");
                    sb.AppendLine("                </div>");
                }

                // Temperature metrics
                if (section.AvgTemperatureF != null)
                {
                    sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                    sb.AppendLine($"                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Temperature ({reportData.TemperatureUnit})</div>");
                    // Temperature follows the same pattern as pressure: the block depends on the
                    // average, and the min and max are printed without their own checks.
                    sb.AppendLine($"                    <div>Range: {section.MinTemperatureF:F0} - {section.MaxTemperatureF:F0}</div>");
                    sb.AppendLine($"                    <div>Avg: {section.AvgTemperatureF:F0}</div>");
                    if (section.MedianTemperatureF != null)
                        sb.AppendLine($"                    <div>Median: {section.MedianTemperatureF:F0}</div>");
                    sb.AppendLine("                </div>");
                }

                // Bend metrics (if any)
                if (section.BendCount > 0)
                {
                    sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                    sb.AppendLine("                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Bends</div>");
                    sb.AppendLine($"                    <div>Count: <strong>{section.BendCount}</strong></div>");
                    if (section.TotalBendAngleDegrees != null)
                        sb.AppendLine($"                    <div>Total Angle: {section.TotalBendAngleDegrees:F0}°</div>");
                    if (section.MaxBendAngleDegrees != null)
                        sb.AppendLine($"                    <div>Max: {section.MaxBendAngleDegrees:F1}°</div>");
                    // Directions are printed as a comma-joined list of whatever the section
                    // recorded, and the line is left out when the list is empty.
                    if (section.BendDirections.Count > 0)
                        sb.AppendLine($"                    <div>Directions: {string.Join(", ", section.BendDirections)}</div>");
                    sb.AppendLine("                </div>");
                }

                // Speed metrics (if available)
                if (section.AvgSpeedMph != null)
                {
                    sb.AppendLine("                <div style=\"background: #f5f5f5; padding: 10px; border-radius: 4px;\">");
                    sb.AppendLine("                    <div style=\"font-weight: bold; margin-bottom: 5px;\">Speed (mph)</div>");
                    sb.AppendLine($"                    <div>Range: {section.MinSpeedMph:F1} - {section.MaxSpeedMph:F1}</div>");
                    sb.AppendLine($"                    <div>Avg: {section.AvgSpeedMph:F1}</div>");
                    if (section.StoppageCount > 0)
                        sb.AppendLine($"                    <div>Stoppages: {section.StoppageCount} ({section.TotalStoppageDurationSeconds:F0}s)</div>");
                    sb.AppendLine("                </div>");
                }

                sb.AppendLine("            </div>");

                // Flags
                if (section.Flags.Count > 0)
                {
                    // Adding "22" to a six-digit #RRGGBB color gives an eight-digit CSS color with
                    // alpha 0x22 (34 of 255, about 13% opacity), which tints the flag box in the
                    // severity color.
                    sb.AppendLine($"            <div style=\"margin-top: 10px; padding: 8px; background: {section.SeverityColor}22; border-radius: 4px;\">");
                    sb.AppendLine($"                <strong>Flags:</strong> {string.Join(" | ", section.Flags)}");
                    sb.AppendLine("            </div>");
                }

                sb.AppendLine("        </div>");
            }
        }

        // Closes the section element opened at the heading. It is reached only when the early
        // return was not taken, so the tags stay balanced.
        sb.AppendLine("    </section>");
    }
}
