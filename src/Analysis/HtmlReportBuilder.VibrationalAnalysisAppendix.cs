/*
 * Writes the detailed vibration appendix of an HTML report into a caller-supplied StringBuilder,
 * using the report's pipeline sections and vibration events. It first collects the sections, the
 * rough subset, the elevated-vibration events that were not dismissed, and the joint length from
 * the speed profile. It then writes a section overview with summary tiles, trend charts, a
 * per-section table and detail cards for rough sections, followed by a separate block for elevated
 * vibration zones. When there are neither sections nor events, it writes an info notice instead.
 * The opening section tag and its closing tag are written on every path.
 */
using PigViewAnalytics.Core.Models;
using System.Text;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds the HTML report content from analysis data and options.
/// </summary>
public partial class HtmlReportBuilder
{
    /// <summary>
    /// Only appends to sb and never clears it, so the caller controls what comes before and after.
    /// Each block below depends only on whether its own list is empty, so sections and zones can
    /// appear together or on their own.
    /// </summary>
    private void BuildVibrationalAnalysisAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // A null section list is treated as empty, so the Count checks below and the final notice
        // work without separate null handling.
        var sections = reportData.PipelineSections ?? new List<PipelineSection>();
        // Computed once because the Rough Sections tile, the branch that writes the detail cards
        // and the cards themselves all use it.
        var roughSections = sections.Where(s => s.IsRoughSection).ToList();
        // Keeps only events that are not dismissed and whose type is ElevatedVibration. A null
        // event list becomes empty, which skips the zones block.
        var elevatedEvents = reportData.VibrationEvents?.Where(v => !v.IsDismissed && v.EventType == VibrationEventType.ElevatedVibration).ToList() ?? new List<VibrationEvent>();
        // Null when there is no speed profile. It decides whether weld numbers get distances and
        // whether the zones table header gets its extra text.
        var jointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

        sb.AppendLine(@"    <section id=""appendix-vibration"" class=""appendix-section"">");
        sb.AppendLine(@"        <h2 class=""appendix-header"">Appendix D: Detailed Vibrational Analysis</h2>");
        sb.AppendLine(@"        <p style=""color: #666; margin-bottom: 25px;"">This appendix provides section-by-section analysis of pipeline vibrational characteristics, including baseline activity levels and elevated vibration zones.</p>");

        if (sections.Count > 0)
        {
            sb.AppendLine(@"        <div class=""section-overview"" style=""margin-bottom: 40px;"">");
            sb.AppendLine(@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Pipeline Section Overview</h3>");
            sb.AppendLine($@"            <p style=""color: #666; margin-bottom: 15px;"">The pipeline has been divided into {sections.Count} sections for analysis based on weld detection.</p>");

            // Averages only the sections that have a median. DefaultIfEmpty(0) stops Average from
            // throwing when none do, so the tile then shows 0.0000g. Example: medians 0.0120, none
            // and 0.0180 average to 0.0150.
            var avgBaseline = sections.Where(s => s.MedianAccelerometerG.HasValue).Select(s => s.MedianAccelerometerG!.Value).DefaultIfEmpty(0).Average();
            // Severe and High are counted separately and then added together for the single
            // High/Severe Activity tile.
            var severeCount = sections.Count(s => s.Severity == SectionSeverity.Severe);
            var highCount = sections.Count(s => s.Severity == SectionSeverity.High);

            sb.AppendLine(@"            <div style=""display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{sections.Count}</span><span style=""color: #666; font-size: 0.9em;"">Total Sections</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #FFF8E1; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #E65100;"">{roughSections.Count}</span><span style=""color: #666; font-size: 0.9em;"">Rough Sections</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #FFEBEE; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #C62828;"">{severeCount + highCount}</span><span style=""color: #666; font-size: 0.9em;"">High/Severe Activity</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{avgBaseline:F4}g</span><span style=""color: #666; font-size: 0.9em;"">Avg Baseline</span></div>");
            sb.AppendLine(@"            </div>");

            // The trend charts go between the summary tiles and the table, and they get the same
            // joint length used for distances.
            BuildVibrationTrendCharts(sb, sections, jointLengthFeet);

            // Holds the same value as jointLengthFeet; the section table uses it to turn start and
            // end weld numbers into distances.
            var refWeld = reportData.SpeedProfile?.JointLengthFeet;
            sb.AppendLine(@"            <table class=""section-table"" style=""width: 100%;"">");
            sb.AppendLine(@"                <thead>");
            sb.AppendLine(@"                    <tr>");
            sb.AppendLine(@"                        <th>Section</th>");
            sb.AppendLine(@"                        <th>Welds</th>");
            sb.AppendLine(@"                        <th>Est. Distance</th>");
            sb.AppendLine(@"                        <th>Time Range</th>");
            sb.AppendLine(@"                        <th>Baseline (g)</th>");
            sb.AppendLine(@"                        <th>Elevation</th>");
            sb.AppendLine(@"                        <th>Severity</th>");
            sb.AppendLine(@"                        <th>Condition</th>");
            sb.AppendLine(@"                    </tr>");
            sb.AppendLine(@"                </thead>");
            sb.AppendLine(@"                <tbody>");

            // Rows are sorted by SectionNumber whatever order the input list is in.
            foreach (var section in sections.OrderBy(s => s.SectionNumber))
            {
                // Severe takes priority and gives row-critical. Otherwise High or rough gives
                // row-warning, and anything else gives an empty class. Because || binds tighter
                // than ?:, a rough Low section still gets row-warning.
                var rowClass = section.Severity == SectionSeverity.Severe ? "row-critical" : section.Severity == SectionSeverity.High || section.IsRoughSection ? "row-warning" : "";
                // Positive values get an explicit plus sign, while negative values keep the minus
                // that formatting adds. For example, 37.6 prints as +38% and -12.4 prints as -12%.
                // A missing value prints as --.
                var elevation = section.BaselineElevationPercent.HasValue ? (section.BaselineElevationPercent.Value > 0 ? $"+{section.BaselineElevationPercent.Value:F0}%" : $"{section.BaselineElevationPercent.Value:F0}%") : "--";
                var condition = section.IsRoughSection ? "<span style=\"color: #E65100;\">Rough</span>" : "<span style=\"color: #2E7D32;\">Normal</span>";
                
                var startWeldDist = FormatWeldDistance(section.StartWeldNumber, refWeld);
                var endWeldDist = FormatWeldDistance(section.EndWeldNumber, refWeld);
                // Shows a range only when both ends produce non-empty text; otherwise the cell
                // shows an em dash.
                var distRange = !string.IsNullOrEmpty(startWeldDist) && !string.IsNullOrEmpty(endWeldDist) 
                    ? startWeldDist + " - " + endWeldDist 
                    : "—";

                sb.AppendLine($@"                    <tr class=""{rowClass}"">");
                sb.AppendLine($@"                        <td>{section.SectionNumber}</td>");
                sb.AppendLine($@"                        <td>{section.StartWeldNumber} - {section.EndWeldNumber}</td>");
                sb.AppendLine($@"                        <td>{distRange}</td>");
                // The start shows month, day and time, while the end shows only hours and minutes.
                sb.AppendLine($@"                        <td>{section.StartTime:MM-dd HH:mm} - {section.EndTime:HH:mm}</td>");
                // Checked explicitly so that a missing median prints as -- instead of an empty
                // cell.
                sb.AppendLine($@"                        <td>{(section.MedianAccelerometerG.HasValue ? $"{section.MedianAccelerometerG:F4}" : "--")}</td>");
                sb.AppendLine($@"                        <td>{elevation}</td>");
                // Both the color and the label come from the section itself, so severity styling
                // is not decided here.
                sb.AppendLine($@"                        <td style=""color: {section.SeverityColor};"">{section.SeverityLabel}</td>");
                sb.AppendLine($@"                        <td>{condition}</td>");
                sb.AppendLine(@"                    </tr>");
            }

            sb.AppendLine(@"                </tbody>");
            sb.AppendLine(@"            </table>");
            sb.AppendLine(@"        </div>");

            // Rough cards are written only inside the sections branch, after the overview div is
            // closed. Each card repeats the section's weld range, time and metrics in more detail
            // than the table row.
            if (roughSections.Count > 0)
            {
                sb.AppendLine(@"        <div class=""rough-sections-detail"" style=""margin-bottom: 40px;"">");
                sb.AppendLine(@"            <h3 style=""border-bottom: 2px solid #E65100; padding-bottom: 8px; color: #E65100;"">Rough Sections - Detailed Analysis</h3>");
                sb.AppendLine(@"            <p style=""color: #666; margin-bottom: 15px;"">The following sections exhibit elevated baseline vibration levels which may indicate rough pipe surfaces, debris accumulation, scale/wax buildup, or coating deterioration.</p>");

                foreach (var section in roughSections.OrderBy(s => s.SectionNumber))
                {
                    sb.AppendLine(@"            <div class=""rough-section-card"" style=""background: #FFF8E1; padding: 20px; border-radius: 8px; border-left: 4px solid #F57C00; margin-bottom: 15px;"">");
                    sb.AppendLine($@"                <h4 style=""margin: 0 0 10px 0;"">Section {section.SectionNumber} (Welds {section.StartWeldNumber}-{section.EndWeldNumber})</h4>");
                    sb.AppendLine(@"                <div style=""display: grid; grid-template-columns: repeat(auto-fit, minmax(120px, 1fr)); gap: 10px;"">");
                    sb.AppendLine($@"                    <div><strong>Time:</strong> {section.StartTime:MM-dd HH:mm} - {section.EndTime:HH:mm}</div>");
                    sb.AppendLine($@"                    <div><strong>Duration:</strong> {FormatDuration(section.Duration)}</div>");
                    sb.AppendLine($@"                    <div><strong>Baseline:</strong> {section.MedianAccelerometerG:F4}g</div>");
                    sb.AppendLine($@"                    <div><strong>Elevation:</strong> +{section.BaselineElevationPercent:F0}%</div>");
                    // The speed line is left out entirely when no average speed is known, instead
                    // of showing a placeholder.
                    if (section.AvgSpeedMph.HasValue)
                        sb.AppendLine($@"                    <div><strong>Avg Speed:</strong> ~{section.AvgSpeedMph:F1} mph</div>");
                    sb.AppendLine($@"                    <div><strong>Reliability:</strong> {section.DetectionReliability}</div>");
                    sb.AppendLine(@"                </div>");
                    // Flags are joined with commas on one line, and the line is skipped when the
                    // list is empty.
                    if (section.Flags.Count > 0)
                    {
                        sb.AppendLine($@"                <div style=""margin-top: 10px;""><strong>Flags:</strong> {string.Join(", ", section.Flags)}</div>");
                    }
                    sb.AppendLine(@"            </div>");
                }
                sb.AppendLine(@"        </div>");
            }
        }

        // This block does not depend on there being sections, so zones still appear when
        // weld-based sectioning produced nothing.
        if (elevatedEvents.Count > 0)
        {
            sb.AppendLine(@"        <div class=""vibration-zones"" style=""margin-bottom: 40px;"">");
            sb.AppendLine(@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Elevated Vibration Zones</h3>");
            // A count of 1 reads "1 zone"; any larger count adds the s.
            sb.AppendLine($@"            <p style=""color: #666; margin-bottom: 15px;"">{elevatedEvents.Count} zone{(elevatedEvents.Count > 1 ? "s" : "")} of sustained elevated vibration detected.</p>");

            // Adds up seconds and rebuilds a single TimeSpan. For example, 12.5 s and 47.5 s give
            // 60 s, which the tile shows as 1.0m.
            var totalDuration = TimeSpan.FromSeconds(elevatedEvents.Sum(e => e.Duration.TotalSeconds));
            // Average and Max cannot throw here because this branch runs only when the list has at
            // least one event.
            var avgElevation = elevatedEvents.Average(e => e.ElevationPercent);
            var maxElevation = elevatedEvents.Max(e => e.ElevationPercent);

            sb.AppendLine(@"            <div style=""display: grid; grid-template-columns: repeat(4, 1fr); gap: 15px; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{elevatedEvents.Count}</span><span style=""color: #666; font-size: 0.9em;"">Zones</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{totalDuration.TotalMinutes:F1}m</span><span style=""color: #666; font-size: 0.9em;"">Total Duration</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">+{avgElevation:F0}%</span><span style=""color: #666; font-size: 0.9em;"">Avg Elevation</span></div>");
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #FFF8E1; border-radius: 8px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #E65100;"">+{maxElevation:F0}%</span><span style=""color: #666; font-size: 0.9em;"">Max Elevation</span></div>");
            sb.AppendLine(@"            </div>");

            sb.AppendLine(@"            <table class=""vibration-table"" style=""width: 100%;"">");
            sb.AppendLine(@"                <thead>");
            sb.AppendLine(@"                    <tr>");
            sb.AppendLine(@"                        <th>#</th>");
            sb.AppendLine(@"                        <th>Start Time</th>");
            sb.AppendLine(@"                        <th>End Time</th>");
            sb.AppendLine(@"                        <th>Duration</th>");
            sb.AppendLine(@"                        <th>Elevation</th>");
            sb.AppendLine(@"                        <th>Peak (g)</th>");
            sb.AppendLine(@"                        <th>Baseline (g)</th>");
            // The header gains " / Distance" only when a joint length exists, matching what
            // FormatWeldWithDistance is given for each row.
            sb.AppendLine($@"                        <th>Near Weld{(jointLengthFeet.HasValue ? " / Distance" : "")}</th>");
            sb.AppendLine(@"                    </tr>");
            sb.AppendLine(@"                </thead>");
            sb.AppendLine(@"                <tbody>");

            // Numbering follows the chronological sort below, not the original list order. The
            // post-increment in the row makes the first row 1.
            int eventNum = 1;
            foreach (var evt in elevatedEvents.OrderBy(e => e.StartTime))
            {
                // An elevation above 100% is critical and above 50% is a warning. Exactly 100
                // gives row-warning, and exactly 50 gives no class.
                var rowClass = evt.ElevationPercent > 100 ? "row-critical" : evt.ElevationPercent > 50 ? "row-warning" : "";
                // Durations of one second or more show seconds to one decimal, such as 2.46 s as
                // 2.5s. Shorter ones switch to whole milliseconds, such as 0.35 s as 350ms.
                var duration = evt.Duration.TotalSeconds >= 1 ? $"{evt.Duration.TotalSeconds:F1}s" : $"{evt.Duration.TotalMilliseconds:F0}ms";
                // Events with no nearest weld number show -- and skip the distance formatting.
                var nearWeld = evt.NearestWeldNumber.HasValue 
                    ? FormatWeldWithDistance(evt.NearestWeldNumber.Value, jointLengthFeet) 
                    : "--";

                sb.AppendLine($@"                    <tr class=""{rowClass}"">");
                sb.AppendLine($@"                        <td>{eventNum++}</td>");
                sb.AppendLine($@"                        <td>{evt.StartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($@"                        <td>{evt.EndTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($@"                        <td>{duration}</td>");
                sb.AppendLine($@"                        <td><strong>+{evt.ElevationPercent:F0}%</strong></td>");
                // Peak uses two decimals, while the long-term median baseline uses four, the same
                // as the section table's baseline column.
                sb.AppendLine($@"                        <td>{evt.PeakMagnitude:F2}</td>");
                sb.AppendLine($@"                        <td>{evt.LongTermMedian:F4}</td>");
                sb.AppendLine($@"                        <td>{nearWeld}</td>");
                sb.AppendLine(@"                    </tr>");
            }

            sb.AppendLine(@"                </tbody>");
            sb.AppendLine(@"            </table>");
            sb.AppendLine(@"        </div>");
        }

        // The notice appears only when both lists are empty. With events but no sections, the
        // zones block is shown without the notice.
        if (sections.Count == 0 && elevatedEvents.Count == 0)
        {
            sb.AppendLine(@"        <div class=""alert-info"" style=""background: #E3F2FD; padding: 20px; border-radius: 8px; border-left: 4px solid #1976D2;"">");
            sb.AppendLine(@"            <strong>Section Analysis Not Available</strong>");
            sb.AppendLine(@"            <p style=""margin: 10px 0 0 0; color: #333;"">Detailed vibrational analysis by pipeline section requires weld detection to be performed.</p>");
            sb.AppendLine(@"        </div>");
        }

        // Closes the section element opened at the top, whichever blocks were written.
        sb.AppendLine(@"    </section>");
    }
}
