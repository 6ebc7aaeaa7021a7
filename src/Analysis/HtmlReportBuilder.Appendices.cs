/*
 * Renders four appendix sections of the HTML report (bends, speed and welds, pipeline sections,
 * vibration events) by appending markup to a StringBuilder owned by the caller, so the sections
 * appear in the order the caller invokes these methods. Each method opens a section element with a
 * fixed id and heading, drops dismissed items, writes an alert banner and one or more tables, and
 * always closes the section, even when there is no data. Distances come from the class's
 * FormatWeldDistance using the joint length in the speed profile, which may be null, and an em
 * dash stands in whenever no distance can be produced. Table rows link by anchor to detail
 * elements, such as the vibration-N cards written at the end.
 */
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds self-contained HTML analysis reports with embedded images and styling.
/// </summary>
public partial class HtmlReportBuilder
{
    #region Appendix Sections

    /// <summary>
    /// Build the Bend Analysis Appendix section.
    /// </summary>
    private void BuildBendAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Dismissed bends are removed once here, so every count, table row and detail card below,
        // including the "total bends" figure, covers only active bends.
        var activeBends = reportData.Bends.Where(b => !b.IsDismissed).ToList();

        sb.AppendLine("    <section id=\"appendix-bends\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix B: Bend Analysis</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Detailed analysis of pipeline bends detected through gyroscope data.</p>");

        // With no active bends, only an info banner is written and both the summary table and the
        // detail cards are skipped.
        if (activeBends.Count == 0)
        {
            sb.AppendLine("        <div class=\"alert-banner info\" style=\"background: #E3F2FD; padding: 15px; border-radius: 8px; border-left: 4px solid #1976D2;\">");
            sb.AppendLine("            <strong>No Bends Detected</strong> - No significant pipeline bends were identified in this section.");
            sb.AppendLine("        </div>");
        }
        else
        {
            // A bend whose difficulty level is none of these three lands in no list and adds to no
            // bucket count. It still counts toward the total and gets a table row through the
            // default arm of the row-class switch.
            var severeBends = activeBends.Where(b => b.DifficultyLevel == BendDifficultyLevel.Severe).ToList();
            var moderateBends = activeBends.Where(b => b.DifficultyLevel == BendDifficultyLevel.Moderate).ToList();
            var minorBends = activeBends.Where(b => b.DifficultyLevel == BendDifficultyLevel.Minor).ToList();

            // Performance alert
            if (severeBends.Count > 0 || moderateBends.Count > 0 || minorBends.Count > 0)
            {
                // The banner colours follow the most severe bucket present. For example, 0 severe
                // and 2 moderate give the background "#FFF3CD" and the border "#FFE69C".
                var bgColor = severeBends.Count > 0 ? "#FFEBEE" : (moderateBends.Count > 0 ? "#FFF3CD" : "#E3F2FD");
                var borderColor = severeBends.Count > 0 ? "#EF9A9A" : (moderateBends.Count > 0 ? "#FFE69C" : "#90CAF9");
                
                sb.AppendLine($"        <div class=\"alert-banner warning\" style=\"background: {bgColor}; padding: 15px; border-radius: 8px; border-left: 4px solid {borderColor}; margin-bottom: 20px;\">");
                
                // Only non-empty buckets are listed, joined by commas. For example, 1 severe, 0
                // moderate and 3 minor out of 5 give "🛑 1 severe (stoppages), ⚡ 3 minor (nearby
                // vibration) (of 5 total bends)".
                var parts = new List<string>();
                if (severeBends.Count > 0)
                    parts.Add($"🛑 {severeBends.Count} severe (stoppages)");
                if (moderateBends.Count > 0)
                    parts.Add($"⚠️ {moderateBends.Count} moderate (vibration/slow)");
                if (minorBends.Count > 0)
                    parts.Add($"⚡ {minorBends.Count} minor (nearby vibration)");
                
                sb.AppendLine($"            <strong>Performance Summary:</strong> {string.Join(", ", parts)} (of {activeBends.Count} total bends).");
                
                sb.AppendLine("        </div>");
            }

            // This is null when the report has no speed profile, and it is passed through
            // unchanged to FormatWeldDistance for every row.
            var jointLengthFt = reportData.SpeedProfile?.JointLengthFeet;

            // Summary table
            sb.AppendLine("        <table class=\"bend-table\" style=\"width: 100%; margin-bottom: 30px;\">");
            sb.AppendLine("            <thead>");
            sb.AppendLine("                <tr>");
            sb.AppendLine("                    <th>#</th>");
            sb.AppendLine("                    <th>Time</th>");
            sb.AppendLine("                    <th>Est. Distance</th>");
            sb.AppendLine("                    <th>Classification</th>");
            sb.AppendLine("                    <th>Angle</th>");
            sb.AppendLine("                    <th>Orientation</th>");
            sb.AppendLine("                    <th>Duration</th>");
            sb.AppendLine("                    <th>Performance</th>");
            sb.AppendLine("                </tr>");
            sb.AppendLine("            </thead>");
            sb.AppendLine("            <tbody>");

            // Rows are ordered by start time, but the # column shows each bend's own BendNumber,
            // so the numbers need not run in sequence.
            foreach (var bend in activeBends.OrderBy(b => b.StartTime))
            {
                string rowClass = bend.DifficultyLevel switch
                {
                    BendDifficultyLevel.Severe => "row-danger",
                    BendDifficultyLevel.Moderate => "row-warning",
                    BendDifficultyLevel.Minor => "row-info",
                    _ => ""
                };
                
                // A bend of 90 degrees or more adds a second class to the row. When the difficulty
                // class was empty, the string starts with a space, which Trim removes when the row
                // is written.
                if (bend.AngleClass == BendAngleClass.Degree90 || bend.AngleClass == BendAngleClass.Greater90)
                    rowClass += " row-major";
                
                // The em dash is used both when the bend has no preceding weld and when the
                // formatter returns null or an empty string.
                var weldDistance = bend.NearestWeldBefore.HasValue ? FormatWeldDistance(bend.NearestWeldBefore.Value, jointLengthFt) : "—";
                if (string.IsNullOrEmpty(weldDistance))
                    weldDistance = "—";
                
                // Only the axis that dominates the bend is shown, and any axis value other than X,
                // Y or Z shows as a dash.
                var orientationLabel = bend.PrimaryAxis switch
                {
                    BendAxis.Y => "Vertical",
                    BendAxis.X => "Horizontal",
                    BendAxis.Z => "Roll",
                    _ => "—"
                };

                sb.AppendLine($"                <tr class=\"{rowClass.Trim()}\">");
                // The anchor bend-{BendNumber} uses the same pattern as the "Near Bend" links in
                // the vibration zone cards, so both point at the same bend detail.
                sb.AppendLine($"                    <td><a href=\"#bend-{bend.BendNumber}\">{bend.BendNumber}</a></td>");
                sb.AppendLine($"                    <td>{bend.StartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                    <td>{weldDistance}</td>");
                // The AngleClass enum name is printed as it is, for example "Degree90", without a
                // friendlier label.
                sb.AppendLine($"                    <td>{bend.AngleClass}</td>");
                sb.AppendLine($"                    <td>{bend.AngleDegrees:F1}°</td>");
                sb.AppendLine($"                    <td>{orientationLabel}</td>");
                sb.AppendLine($"                    <td>{bend.Duration.TotalSeconds:F1}s</td>");
                sb.AppendLine($"                    <td>{bend.PerformanceStatus}</td>");
                sb.AppendLine("                </tr>");
            }

            sb.AppendLine("            </tbody>");
            sb.AppendLine("        </table>");

            // Individual bend details with plots
            if (options.IncludeBendPlots)
            {
                // Detail cards are written only when the export options ask for bend plots. They
                // use the same start-time order as the table, so cards and rows line up.
                sb.AppendLine("        <h3 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Individual Bend Details</h3>");
                
                foreach (var bend in activeBends.OrderBy(b => b.StartTime))
                {
                    BuildBendDetailCard(sb, bend, options, reportData);
                }
            }
        }

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Build the Speed & Weld Analysis Appendix section.
    /// </summary>
    private void BuildSpeedWeldAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"appendix-speed-weld\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix C: Speed & Weld Analysis</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Speed profiling based on weld detection and notable feature analysis.</p>");

        var speedProfile = reportData.SpeedProfile;

        // Speed profile summary
        if (speedProfile != null && speedProfile.SpeedSegments.Count > 0)
        {
            sb.AppendLine("        <div class=\"speed-profile-card\" style=\"background: #f8f9fa; padding: 20px; border-radius: 8px; margin-bottom: 30px;\">");
            sb.AppendLine("            <h3 style=\"margin-top: 0;\">Speed Profile Summary</h3>");
            sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 20px;\">");
            sb.AppendLine($"                <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.8em; font-weight: bold; color: #1976D2;\">{reportData.WeldCount:N0}</span><span style=\"color: #666;\">Welds Detected</span></div>");

            // The interval tile is optional, so the grid can hold one to four tiles and reflows
            // through auto-fit.
            if (speedProfile.AverageIntervalSeconds.HasValue)
                sb.AppendLine($"                <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.8em; font-weight: bold; color: #1976D2;\">{speedProfile.AverageIntervalSeconds:F2}s</span><span style=\"color: #666;\">Avg Interval</span></div>");
            
            // MPH tiles need both real units and an average speed. The max tile is nested inside
            // this check, so a max speed never appears without an average.
            if (speedProfile.HasRealUnits && speedProfile.AverageSpeedMph.HasValue)
            {
                sb.AppendLine($"                <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.8em; font-weight: bold; color: #2E7D32;\">~{speedProfile.AverageSpeedMph:F1}</span><span style=\"color: #666;\">Avg MPH</span></div>");
                if (speedProfile.MaxSpeedMph.HasValue)
                    sb.AppendLine($"                <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.8em; font-weight: bold; color: #E65100;\">~{speedProfile.MaxSpeedMph:F1}</span><span style=\"color: #666;\">Max MPH</span></div>");
            }
            
            sb.AppendLine("            </div>");
            sb.AppendLine("        </div>");
        }

        // Notable Features
        var activeFeatures = reportData.NotableFeatures?.Where(f => !f.IsDismissed).ToList() ?? new List<NotableFeature>();
        if (activeFeatures.Count > 0)
        {
            var jointLengthFt = reportData.SpeedProfile?.JointLengthFeet;
            
            sb.AppendLine("        <h3 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Notable Features</h3>");
            // The count in this sentence is the number of active features, not of all detected
            // ones.
            sb.AppendLine($"        <p style=\"color: #666; margin-bottom: 15px;\">{activeFeatures.Count} notable features detected that may warrant investigation.</p>");

            sb.AppendLine("        <table class=\"feature-table\" style=\"width: 100%;\">");
            sb.AppendLine("            <thead>");
            sb.AppendLine("                <tr>");
            sb.AppendLine("                    <th>#</th>");
            sb.AppendLine("                    <th>Type</th>");
            sb.AppendLine("                    <th>Time</th>");
            sb.AppendLine("                    <th>Est. Distance</th>");
            sb.AppendLine("                    <th>Description</th>");
            sb.AppendLine("                </tr>");
            sb.AppendLine("            </thead>");
            sb.AppendLine("            <tbody>");

            foreach (var feature in activeFeatures.OrderBy(f => f.Timestamp))
            {
                // Confidence below 0.6 highlights the row. For example, 0.55 gives "row-warning",
                // while exactly 0.6 gives no class.
                var rowClass = feature.Confidence < 0.6 ? "row-warning" : "";
                // A weld number of zero or less counts as no weld and shows a dash instead of a
                // distance.
                var weldDistance = feature.WeldNumber > 0 ? FormatWeldDistance(feature.WeldNumber, jointLengthFt) : "—";
                if (string.IsNullOrEmpty(weldDistance))
                    weldDistance = "—";
                
                sb.AppendLine($"                <tr class=\"{rowClass}\">");
                sb.AppendLine($"                    <td><a href=\"#feature-{feature.FeatureNumber}\">{feature.FeatureNumber}</a></td>");
                sb.AppendLine($"                    <td>{feature.FeatureType}</td>");
                sb.AppendLine($"                    <td>{feature.Timestamp:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                    <td>{weldDistance}</td>");
                // The description is the only cell passed through EscapeHtml, with null turned
                // into an empty string first.
                sb.AppendLine($"                    <td>{EscapeHtml(feature.Description ?? "")}</td>");
                sb.AppendLine("                </tr>");
            }

            sb.AppendLine("            </tbody>");
            sb.AppendLine("        </table>");
        }

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Build the Pipeline Section Analysis Appendix.
    /// </summary>
    private void BuildPipelineSectionsAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"appendix-pipeline-sections\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix D: Pipeline Section Analysis</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Pipeline divided into sections based on weld detection. Sections are analyzed for speed variations and surface conditions.</p>");

        // A null section list becomes empty, which leads to the "not available" message instead of
        // the table.
        var sections = reportData.PipelineSections ?? new List<PipelineSection>();
        var roughSections = sections.Where(s => s.IsRoughSection).ToList();

        if (sections.Count > 0)
        {
            if (roughSections.Count > 0)
            {
                sb.AppendLine("        <div class=\"alert-banner warning\" style=\"background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300; margin-bottom: 20px;\">");
                // A plural "s" is added only when more than one rough section is found.
                sb.AppendLine($"            <strong>{roughSections.Count} Rough Section{(roughSections.Count > 1 ? "s" : "")} Identified:</strong> These sections show elevated baseline vibration, potentially indicating rough pipe surfaces, debris, or coating issues.");
                sb.AppendLine("        </div>");
            }

            sb.AppendLine("        <table class=\"section-table\" style=\"width: 100%;\">");
            sb.AppendLine("            <thead>");
            sb.AppendLine("                <tr>");
            sb.AppendLine("                    <th>Section</th>");
            sb.AppendLine("                    <th>Welds</th>");
            sb.AppendLine("                    <th>Time Range</th>");
            sb.AppendLine("                    <th>Duration</th>");
            sb.AppendLine("                    <th>Avg Speed</th>");
            sb.AppendLine("                    <th>Condition</th>");
            sb.AppendLine("                </tr>");
            sb.AppendLine("            </thead>");
            sb.AppendLine("            <tbody>");

            foreach (var section in sections.OrderBy(s => s.StartTime))
            {
                var rowClass = section.IsRoughSection ? "row-warning" : "";
                var condition = section.IsRoughSection ? "⚠ Rough" : "Normal";
                // Speed is shown as an approximate one-decimal value, or "N/A" when the section
                // has none.
                var speedStr = section.AvgSpeedMph.HasValue ? $"~{section.AvgSpeedMph:F1} mph" : "N/A";
                
                sb.AppendLine($"                <tr class=\"{rowClass}\">");
                sb.AppendLine($"                    <td>{section.SectionNumber}</td>");
                sb.AppendLine($"                    <td>{section.StartWeldNumber} - {section.EndWeldNumber}</td>");
                // The start time shows the date but the end time shows only hours and minutes. A
                // section running past midnight therefore shows no end date.
                sb.AppendLine($"                    <td>{section.StartTime:MM-dd HH:mm} - {section.EndTime:HH:mm}</td>");
                // FormatDuration, another member of this class, renders the section duration.
                sb.AppendLine($"                    <td>{FormatDuration(section.Duration)}</td>");
                sb.AppendLine($"                    <td>{speedStr}</td>");
                sb.AppendLine($"                    <td>{condition}</td>");
                sb.AppendLine("                </tr>");
            }

            sb.AppendLine("            </tbody>");
            sb.AppendLine("        </table>");
        }
        else
        {
            sb.AppendLine("        <p class=\"no-data\">Pipeline section analysis not available for this run.</p>");
        }

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Build the Vibration Events Appendix section.
    /// </summary>
    private void BuildVibrationEventsAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"appendix-vibration\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix E: Vibration & Shock Events</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">High-energy vibration events that may indicate impacts, stuck pigs, or pipeline anomalies.</p>");

        // A null event list becomes empty, and dismissed events are removed before any
        // classification.
        var events = reportData.VibrationEvents?.Where(e => !e.IsDismissed).ToList() ?? new List<VibrationEvent>();
        // Both ShockEvent and HighShock go into the shock table. An event of any other type
        // besides ElevatedVibration still counts toward events, which suppresses the "no events"
        // banner, but it appears in neither table.
        var shockEvents = events.Where(e => e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock).ToList();
        var elevatedZones = events.Where(e => e.EventType == VibrationEventType.ElevatedVibration).ToList();
        var jointLengthFt = reportData.SpeedProfile?.JointLengthFeet;

        if (events.Count == 0)
        {
            sb.AppendLine("        <div class=\"alert-banner success\" style=\"background: #E8F5E9; padding: 15px; border-radius: 8px; border-left: 4px solid #4CAF50;\">");
            sb.AppendLine("            <strong>No Significant Vibration Events</strong> - No shock or abnormal vibration events were detected during this run.");
            sb.AppendLine("        </div>");
        }
        else
        {
            // Shock Events
            if (shockEvents.Count > 0)
            {
                sb.AppendLine("        <h3>Shock/Impact Events</h3>");
                sb.AppendLine($"        <p style=\"color: #666; margin-bottom: 15px;\">{shockEvents.Count} shock event{(shockEvents.Count > 1 ? "s" : "")} detected.</p>");

                sb.AppendLine("        <table class=\"shock-table\" style=\"width: 100%; margin-bottom: 30px;\">");
                sb.AppendLine("            <thead><tr><th>#</th><th>Time</th><th>Est. Distance</th><th>Type</th><th>Peak (g)</th><th>Multiple</th></tr></thead>");
                sb.AppendLine("            <tbody>");

                // Shock numbers are assigned here in start-time order starting at 1; they are not
                // taken from the event data.
                int shockNum = 1;
                foreach (var evt in shockEvents.OrderBy(e => e.StartTime))
                {
                    // The multiple is the peak relative to the long-term median. For example, a
                    // peak of 1.5 over a median of 0.5 gives "3.0x", and a median of zero or less
                    // gives 0 to avoid dividing by it.
                    var multiple = evt.LongTermMedian > 0 ? evt.PeakMagnitude / evt.LongTermMedian : 0;
                    // The raw peak is shown when it is positive; otherwise the peak magnitude is
                    // used. The multiple above always uses the peak magnitude.
                    var rawPeak = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                    var weldDistance = evt.NearestWeldNumber.HasValue ? FormatWeldDistance(evt.NearestWeldNumber.Value, jointLengthFt) : "—";
                    if (string.IsNullOrEmpty(weldDistance))
                        weldDistance = "—";
                    
                    // A HighShock event gets the critical row style, and a ShockEvent gets the
                    // warning style.
                    sb.AppendLine($"                <tr class=\"{(evt.EventType == VibrationEventType.HighShock ? "row-critical" : "row-warning")}\">");
                    sb.AppendLine($"                    <td><a href=\"#shock-{shockNum}\">{shockNum}</a></td><td>{evt.StartTime:MM-dd HH:mm:ss}</td><td>{weldDistance}</td><td>{GetVibrationEventTypeLabel(evt.EventType)}</td><td>{rawPeak:F2}</td><td>{multiple:F1}x</td>");
                    sb.AppendLine("                </tr>");
                    shockNum++;
                }

                sb.AppendLine("            </tbody></table>");
            }

            // Elevated Vibration Zones
            if (elevatedZones.Count > 0)
            {
                sb.AppendLine("        <h3>Elevated Vibration Zones</h3>");
                sb.AppendLine($"        <p style=\"color: #666; margin-bottom: 15px;\">{elevatedZones.Count} zone{(elevatedZones.Count > 1 ? "s" : "")} of sustained elevated vibration.</p>");

                sb.AppendLine("        <table class=\"vibration-table\" style=\"width: 100%;\">");
                sb.AppendLine("            <thead><tr><th>#</th><th>Start</th><th>Est. Distance</th><th>Duration</th><th>Elevation</th><th>Peak</th></tr></thead>");
                sb.AppendLine("            <tbody>");

                int vibNum = 1;
                foreach (var evt in elevatedZones.OrderBy(e => e.StartTime))
                {
                    // Durations under one second are shown in milliseconds. For example, 0.45 s
                    // shows as "450ms", while 2.34 s shows as "2.3s".
                    var durationStr = evt.Duration.TotalSeconds < 1 ? $"{evt.Duration.TotalMilliseconds:F0}ms" : $"{evt.Duration.TotalSeconds:F1}s";
                    var weldDistance = evt.NearestWeldNumber.HasValue ? FormatWeldDistance(evt.NearestWeldNumber.Value, jointLengthFt) : "—";
                    if (string.IsNullOrEmpty(weldDistance))
                        weldDistance = "—";
                    
                    // Elevation above 100 percent, meaning more than double the baseline, marks
                    // the row as critical. The same threshold sets the card colours further down.
                    sb.AppendLine($"                <tr class=\"{(evt.ElevationPercent > 100 ? "row-critical" : "row-warning")}\">");
                    sb.AppendLine($"                    <td><a href=\"#vibration-{vibNum}\">{vibNum}</a></td><td>{evt.StartTime:MM-dd HH:mm:ss}</td><td>{weldDistance}</td><td>{durationStr}</td><td>+{evt.ElevationPercent:F0}%</td><td>{evt.PeakMagnitude:F2}g</td>");
                    sb.AppendLine("                </tr>");
                    vibNum++;
                }

                sb.AppendLine("            </tbody></table>");

                // Individual elevated zone details
                sb.AppendLine("        <h4 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Individual Zone Details</h4>");
                // The counter is reset so each card gets the same number as its table row.
                // Together with the identical ordering, this makes each vibration-N link land on
                // the matching article.
                vibNum = 1;
                foreach (var evt in elevatedZones.OrderBy(e => e.StartTime))
                {
                    var durationStr = evt.Duration.TotalSeconds < 1 ? $"{evt.Duration.TotalMilliseconds:F0}ms" : $"{evt.Duration.TotalSeconds:F1}s";
                    var isSevere = evt.ElevationPercent > 100;
                    var bgColor = isSevere ? "#FFEBEE" : "#FFF8E1";
                    var borderColor = isSevere ? "#EF9A9A" : "#FFE69C";
                    
                    var weldDistance = evt.NearestWeldNumber.HasValue ? FormatWeldDistance(evt.NearestWeldNumber.Value, jointLengthFt) : "—";
                    if (string.IsNullOrEmpty(weldDistance))
                        weldDistance = "—";

                    // The article's id is the target of the "#vibration-N" link in the table row
                    // above.
                    sb.AppendLine($"        <article id=\"vibration-{vibNum}\" style=\"background: {bgColor}; border: 1px solid {borderColor}; border-radius: 8px; padding: 20px; margin-bottom: 15px;\">");
                    sb.AppendLine($"            <h5 style=\"margin: 0 0 15px 0;\">Vibration Zone #{vibNum}</h5>");
                    sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px; margin-bottom: 15px;\">");
                    sb.AppendLine($"                <div><strong>Start:</strong> {evt.StartTime:MM-dd HH:mm:ss}</div>");
                    sb.AppendLine($"                <div><strong>Duration:</strong> {durationStr}</div>");
                    sb.AppendLine($"                <div><strong>Est. Distance:</strong> {weldDistance}</div>");
                    sb.AppendLine($"                <div><strong>Peak:</strong> <span style=\"font-weight: bold;\">{evt.PeakMagnitude:F2}g</span></div>");
                    sb.AppendLine($"                <div><strong>Elevation:</strong> +{evt.ElevationPercent:F0}% above baseline</div>");
                    // The baseline is the long-term median, shown to three decimals, that the
                    // elevation percentage is measured against.
                    sb.AppendLine($"                <div><strong>Baseline:</strong> {evt.LongTermMedian:F3}g</div>");
                    
                    if (evt.NearestWeldNumber.HasValue)
                    {
                        sb.AppendLine($"                <div><strong>Near Weld:</strong> #{evt.NearestWeldNumber}</div>");
                    }
                    if (evt.NearestBendNumber.HasValue)
                    {
                        // This link targets the bend-N anchor pattern used by the bend appendix,
                        // so it resolves only when that bend is present there.
                        sb.AppendLine($"                <div><strong>Near Bend:</strong> <a href=\"#bend-{evt.NearestBendNumber}\">#{evt.NearestBendNumber}</a></div>");
                    }
                    
                    sb.AppendLine("            </div>");
                    
                    if (!string.IsNullOrEmpty(evt.Description))
                    {
                        // The free-text description is escaped and written only when it is not
                        // null or empty.
                        sb.AppendLine($"            <p style=\"margin: 0; color: #333;\">{EscapeHtml(evt.Description)}</p>");
                    }

                    // Add plots for elevated vibration zones
                    sb.AppendLine("            <div style=\"margin-top: 15px; display: grid; grid-template-columns: repeat(auto-fit, minmax(400px, 1fr)); gap: 15px;\">");
                    // Plot paths are relative to the report and zero-padded to three digits, so
                    // zone 7 loads "assets/plots/vibration_007_accel.jpg". If an image fails to
                    // load, the onerror handler hides its whole container, heading included.
                    sb.AppendLine($"                <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Accelerometer</h6><img src=\"assets/plots/vibration_{vibNum:D3}_accel.jpg\" alt=\"Vibration Zone {vibNum} Accelerometer\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                    // The gyroscope plot uses the same numbering and hiding behaviour as the
                    // accelerometer plot, so either one can disappear on its own.
                    sb.AppendLine($"                <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Gyroscope</h6><img src=\"assets/plots/vibration_{vibNum:D3}_gyro.jpg\" alt=\"Vibration Zone {vibNum} Gyroscope\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                    sb.AppendLine("            </div>");
                    
                    sb.AppendLine("        </article>");
                    vibNum++;
                }
            }
        }

        sb.AppendLine("    </section>");
    }
    #endregion
}
