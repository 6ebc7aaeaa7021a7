/*
 * Writes the appendix of notable pipeline features and shock events into the shared StringBuilder
 * as one HTML section. It first drops dismissed items and keeps only the two shock types among the
 * vibration events. It then writes a features block and a shock block, each made of summary tiles,
 * a time-ordered table and one detail article per item. Table rows link to their articles by id,
 * and articles point at plot images named by number. If both lists end up empty, a success notice
 * is written instead. Distances come from FormatWeldDistance and free text passes through
 * EscapeHtml, both members of this class.
 */
using System.Security;
using System.Text;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds the HTML report for a PIG run.
/// </summary>
public partial class HtmlReportBuilder
{
    #region Notable Events Appendix

    /// <summary>
    /// Appends only; the caller owns the StringBuilder and the markup around it, and this method
    /// adds exactly one section element.
    /// </summary>
    private void BuildNotableEventsAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Null collections become empty lists, so every later Count check and loop works without
        // null guards, and dismissed features never reach the output.
        var notableFeatures = reportData.NotableFeatures?.Where(f => !f.IsDismissed).ToList() ?? new List<NotableFeature>();
        // Dismissed vibration events are removed here, before the shock filter below, so a
        // dismissed shock is missing from the counts, the table, the details and the empty-state
        // check.
        var shockEvents = reportData.VibrationEvents?.Where(v => !v.IsDismissed).ToList() ?? new List<VibrationEvent>();
        // Only HighShock and ShockEvent survive; any other vibration event type is left out of
        // this appendix and does not count when deciding whether to show the no-events notice.
        var allShockEvents = shockEvents.Where(v => v.EventType == VibrationEventType.HighShock || 
                                                     v.EventType == VibrationEventType.ShockEvent).ToList();
        // Null when the run has no speed profile; it is passed as is to FormatWeldDistance for
        // every distance cell.
        var jointLength = reportData.SpeedProfile?.JointLengthFeet;

        sb.AppendLine(@"    <section id=""appendix-notable-events"" class=""appendix-section"">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix C: Notable Events & Features of Interest</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 25px;\">This appendix details notable pipeline features, shock/impact events, and other anomalies detected during the run that may warrant further investigation.</p>");

        // ===== NOTABLE FEATURES SECTION =====
        if (notableFeatures.Count > 0)
        {
            sb.AppendLine("        <div class=\"notable-features-section\" style=\"margin-bottom: 40px;\">");
            sb.AppendLine("            <h3 style=\"border-bottom: 2px solid #1976D2; padding-bottom: 8px;\">Notable Pipeline Features</h3>");
            // The count is at least 1 inside this branch, so the suffix logic only needs to tell 1
            // ("feature") apart from more ("features").
            sb.AppendLine($"            <p style=\"color: #666; margin-bottom: 15px;\">{notableFeatures.Count} notable feature{(notableFeatures.Count > 1 ? "s" : "")} detected based on weld amplitude and spacing analysis.</p>");

            // The three type lists feed the summary tiles. A feature with any other type counts in
            // the total but in no tile, so the tiles can add up to less than the total.
            var diameterChanges = notableFeatures.Where(f => f.FeatureType == NotableFeatureType.DiameterChange).ToList();
            var spacingChanges = notableFeatures.Where(f => f.FeatureType == NotableFeatureType.SpacingChange).ToList();
            var amplitudeChanges = notableFeatures.Where(f => f.FeatureType == NotableFeatureType.AmplitudeChange).ToList();
            // The rough-section list overlaps the type lists, because a feature is counted here as
            // well as under its own type.
            var inRoughSection = notableFeatures.Where(f => f.InRoughSection).ToList();

            if (inRoughSection.Count > 0)
            {
                sb.AppendLine("            <div class=\"alert-warning\" style=\"background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300; margin-bottom: 20px;\">");
                // For example, 2 rough features out of 5 reads "2 of 5 features occur in rough
                // sections".
                sb.AppendLine($"                <strong style=\"color: #E65100;\">Reliability Note:</strong> {inRoughSection.Count} of {notableFeatures.Count} features occur in rough sections with elevated baseline vibration. Detection reliability may be reduced in these areas.");
                sb.AppendLine("            </div>");
            }

            sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px; margin-bottom: 20px;\">");
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #E3F2FD; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold; color: #1976D2;\">{diameterChanges.Count}</span><span style=\"color: #666; font-size: 0.9em;\">Potential Diameter Changes</span></div>");
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold;\">{spacingChanges.Count}</span><span style=\"color: #666; font-size: 0.9em;\">Weld Spacing Changes</span></div>");
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold;\">{amplitudeChanges.Count}</span><span style=\"color: #666; font-size: 0.9em;\">Amplitude Changes</span></div>");
            sb.AppendLine("            </div>");

            sb.AppendLine("            <table class=\"feature-table\" style=\"width: 100%;\">");
            sb.AppendLine("                <thead>");
            sb.AppendLine("                    <tr>");
            sb.AppendLine("                        <th>#</th>");
            sb.AppendLine("                        <th>Type</th>");
            sb.AppendLine("                        <th>Time</th>");
            sb.AppendLine("                        <th>Est. Distance</th>");
            sb.AppendLine("                        <th>Description</th>");
            sb.AppendLine("                    </tr>");
            sb.AppendLine("                </thead>");
            sb.AppendLine("                <tbody>");

            // Rows are ordered by timestamp, but the link and anchor use FeatureNumber rather than
            // row position, so each row still reaches its article whatever the order.
            foreach (var feature in notableFeatures.OrderBy(f => f.Timestamp))
            {
                // Diameter changes are highlighted, but the rough-section check comes after and
                // overrides it, so a diameter change in a rough section gets "row-warning".
                var rowClass = feature.FeatureType == NotableFeatureType.DiameterChange ? "row-highlight" : "";
                if (feature.InRoughSection)
                    rowClass = "row-warning";

                // The labels are written without escaping because they are fixed text; the
                // diameter label carries its own strong tags to stand out in the table.
                var typeLabel = feature.FeatureType switch
                {
                    NotableFeatureType.DiameterChange => "<strong>Diameter Change</strong>",
                    NotableFeatureType.SpacingChange => "Spacing Change",
                    NotableFeatureType.AmplitudeChange => "Amplitude Change",
                    _ => "Unknown"
                };

                // A WeldNumber of zero or less is treated as having no location and shows a dash
                // instead of calling the formatter.
                var distStr = feature.WeldNumber > 0 
                    ? FormatWeldDistance(feature.WeldNumber, jointLength)
                    : "—";
                // An empty or null result from the formatter, such as when no distance can be
                // computed, also falls back to the dash, so the cell is never blank.
                if (string.IsNullOrEmpty(distStr)) distStr = "—";

                sb.AppendLine($"                    <tr class=\"{rowClass}\">");
                // The href must match the "feature-N" id on the detail article written in the
                // second loop.
                sb.AppendLine($"                        <td><a href=\"#feature-{feature.FeatureNumber}\">{feature.FeatureNumber}</a></td>");
                sb.AppendLine($"                        <td>{typeLabel}</td>");
                // The custom format leaves out the year, so a timestamp shows month-day and time,
                // as in 03-14 09:05:07.
                sb.AppendLine($"                        <td>{feature.Timestamp:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                        <td>{distStr}</td>");
                // Free text is escaped so that characters such as < or & in a description cannot
                // break the table markup; null prints as an empty cell.
                sb.AppendLine($"                        <td>{EscapeHtml(feature.Description ?? "")}</td>");
                sb.AppendLine("                    </tr>");
            }

            sb.AppendLine("                </tbody>");
            sb.AppendLine("            </table>");

            sb.AppendLine("            <h4 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Individual Feature Details</h4>");

            // Same ordering as the table, so the detail articles appear in the order of the table
            // rows.
            foreach (var feature in notableFeatures.OrderBy(f => f.Timestamp))
            {
                // The same mapping as the table without the strong tags, because the label is
                // placed inside an h5 heading here.
                var typeLabel = feature.FeatureType switch
                {
                    NotableFeatureType.DiameterChange => "Diameter Change",
                    NotableFeatureType.SpacingChange => "Spacing Change",
                    NotableFeatureType.AmplitudeChange => "Amplitude Change",
                    _ => "Unknown"
                };

                // Colour precedence follows the table: blue for diameter changes, grey otherwise,
                // and amber for any rough-section feature, replacing both.
                var bgColor = feature.FeatureType == NotableFeatureType.DiameterChange ? "#E3F2FD" : "#f8f9fa";
                var borderColor = feature.FeatureType == NotableFeatureType.DiameterChange ? "#1976D2" : "#ddd";
                if (feature.InRoughSection)
                {
                    bgColor = "#FFF8E1";
                    borderColor = "#FFB300";
                }

                // Same fallback as the table, so the table and the article always show the same
                // distance text for a feature.
                var featureDistStr = feature.WeldNumber > 0 
                    ? FormatWeldDistance(feature.WeldNumber, jointLength)
                    : "—";
                if (string.IsNullOrEmpty(featureDistStr)) featureDistStr = "—";

                // This id is the target of the table link for the same FeatureNumber.
                sb.AppendLine($"            <article id=\"feature-{feature.FeatureNumber}\" style=\"background: {bgColor}; border: 1px solid {borderColor}; border-radius: 8px; padding: 20px; margin-bottom: 15px;\">");
                sb.AppendLine($"                <h5 style=\"margin: 0 0 15px 0;\">Feature #{feature.FeatureNumber} - {typeLabel}</h5>");
                sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px; margin-bottom: 15px;\">");
                sb.AppendLine($"                    <div><strong>Time:</strong> {feature.Timestamp:MM-dd HH:mm:ss}</div>");
                // Prints the raw weld number even when it is zero or negative, while the distance
                // beside it shows a dash in that case.
                sb.AppendLine($"                    <div><strong>Weld #:</strong> {feature.WeldNumber}</div>");
                sb.AppendLine($"                    <div><strong>Est. Distance:</strong> {featureDistStr}</div>");
                // P0 multiplies by 100 and rounds to a whole percent, so a confidence of 0.873
                // shows as about 87%, with spacing and symbol set by the current culture.
                sb.AppendLine($"                    <div><strong>Confidence:</strong> {feature.Confidence:P0}</div>");
                if (feature.InRoughSection)
                    sb.AppendLine("                    <div><strong>Reliability:</strong> <span style=\"color: #E65100;\">Reduced (rough section)</span></div>");
                sb.AppendLine("                </div>");

                // Skipped when empty, so no blank paragraph is written; the text is escaped like
                // the table cell.
                if (!string.IsNullOrEmpty(feature.Description))
                    sb.AppendLine($"                <p style=\"margin: 0; color: #333;\">{EscapeHtml(feature.Description)}</p>");

                sb.AppendLine("                <div style=\"margin-top: 15px; display: grid; grid-template-columns: repeat(auto-fit, minmax(400px, 1fr)); gap: 15px;\">");
                // The number is zero-padded to three digits, so feature 7 loads
                // "feature_007_accel.jpg". The onerror handler hides the whole container when the
                // file is missing, so no broken image shows.
                sb.AppendLine($"                    <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Accelerometer</h6><img src=\"assets/plots/feature_{feature.FeatureNumber:D3}_accel.jpg\" alt=\"Feature {feature.FeatureNumber} Accelerometer\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                // Uses the same naming scheme as the accelerometer plot, with a "_pressure"
                // suffix.
                sb.AppendLine($"                    <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Pressure</h6><img src=\"assets/plots/feature_{feature.FeatureNumber:D3}_pressure.jpg\" alt=\"Feature {feature.FeatureNumber} Pressure\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                sb.AppendLine("                </div>");
                sb.AppendLine("            </article>");
            }

            sb.AppendLine("        </div>");
        }

        // ===== SHOCK & IMPACT EVENTS SECTION =====
        if (allShockEvents.Count > 0)
        {
            // Splits the shock list by type for the alert box and the tiles; together the two
            // lists always hold every event in allShockEvents.
            var highSeverity = allShockEvents.Where(e => e.EventType == VibrationEventType.HighShock).ToList();
            var normalShocks = allShockEvents.Where(e => e.EventType == VibrationEventType.ShockEvent).ToList();

            sb.AppendLine("        <div class=\"shock-events-section\" style=\"margin-bottom: 40px;\">");
            sb.AppendLine("            <h3 style=\"border-bottom: 2px solid #E65100; padding-bottom: 8px; color: #E65100;\">Shock & Impact Events</h3>");
            sb.AppendLine($"            <p style=\"color: #666; margin-bottom: 15px;\">{allShockEvents.Count} shock/impact event{(allShockEvents.Count > 1 ? "s" : "")} detected. These may indicate debris impacts, valve passages, pig disc slippage, or pipeline anomalies.</p>");

            // The critical alert shows only when at least one HighShock exists; normal shocks
            // alone get only the tiles and table.
            if (highSeverity.Count > 0)
            {
                sb.AppendLine("            <div class=\"alert-critical\" style=\"background: #FFEBEE; padding: 15px; border-radius: 8px; border-left: 4px solid #C62828; margin-bottom: 20px;\">");
                sb.AppendLine($"                <strong style=\"color: #C62828;\">{highSeverity.Count} High-Severity Shock Event{(highSeverity.Count > 1 ? "s" : "")}</strong>");
                sb.AppendLine("                <p style=\"margin: 8px 0 0 0; color: #333;\">These events significantly exceed baseline levels and may warrant investigation.</p>");
                sb.AppendLine("            </div>");
            }

            sb.AppendLine("            <div style=\"display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px; margin-bottom: 20px;\">");
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #FFEBEE; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold; color: #C62828;\">{highSeverity.Count}</span><span style=\"color: #666; font-size: 0.9em;\">High Severity</span></div>");
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #FFF8E1; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold; color: #F57C00;\">{normalShocks.Count}</span><span style=\"color: #666; font-size: 0.9em;\">Normal Shocks</span></div>");
            // Max is safe here because the branch requires at least one event. Each event counts
            // by its raw peak when positive and falls back to PeakMagnitude otherwise; for
            // example, a raw peak of 0 with a peak of 3.456 counts as 3.456 and prints as "3.46g".
            var maxPeak = allShockEvents.Max(e => e.RawPeakMagnitude > 0 ? e.RawPeakMagnitude : e.PeakMagnitude);
            sb.AppendLine($"                <div style=\"text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;\"><span style=\"display: block; font-size: 1.5em; font-weight: bold;\">{maxPeak:F2}g</span><span style=\"color: #666; font-size: 0.9em;\">Peak Magnitude</span></div>");
            sb.AppendLine("            </div>");

            sb.AppendLine("            <table class=\"shock-table\" style=\"width: 100%;\">");
            sb.AppendLine("                <thead>");
            sb.AppendLine("                    <tr>");
            sb.AppendLine("                        <th>#</th>");
            sb.AppendLine("                        <th>Severity</th>");
            sb.AppendLine("                        <th>Time</th>");
            sb.AppendLine("                        <th>Est. Distance</th>");
            sb.AppendLine("                        <th>Peak (g)</th>");
            sb.AppendLine("                        <th>Multiple</th>");
            sb.AppendLine("                        <th>Notes</th>");
            sb.AppendLine("                    </tr>");
            sb.AppendLine("                </thead>");
            sb.AppendLine("                <tbody>");

            // Shock events are numbered 1, 2, 3… by position in start-time order rather than by
            // any stored id. The anchors, article ids and plot file names all depend on this
            // count.
            var eventNum = 1;
            foreach (var evt in allShockEvents.OrderBy(e => e.StartTime))
            {
                // Every shown shock is one of the two types, so anything that is not HighShock is
                // a normal shock and gets the warning style.
                var rowClass = evt.EventType == VibrationEventType.HighShock ? "row-critical" : "row-warning";
                var severityLabel = evt.EventType == VibrationEventType.HighShock 
                    ? "<strong style=\"color: #C62828;\">HIGH</strong>" 
                    : "<span style=\"color: #F57C00;\">Normal</span>";
                // The multiple uses PeakMagnitude, not the displayed raw peak, so it can disagree
                // with the Peak column. For example, a peak of 1.5 over a median of 0.25 gives
                // 6.0x, and a median of zero or less gives 0 instead of a division.
                var shockMultiple = evt.LongTermMedian > 0 ? evt.PeakMagnitude / evt.LongTermMedian : 0;
                // The same raw-or-fallback rule as the tile maximum, so the largest value in this
                // column matches the Peak Magnitude tile.
                var displayPeak = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                
                // Events without a nearest weld show a dash; an empty formatter result falls back
                // to the dash below as well.
                var shockDistStr = evt.NearestWeldNumber.HasValue 
                    ? FormatWeldDistance(evt.NearestWeldNumber.Value, jointLength) 
                    : "—";
                if (string.IsNullOrEmpty(shockDistStr)) shockDistStr = "—";

                sb.AppendLine($"                    <tr class=\"{rowClass}\">");
                // Links to the article with id "shock-N" written in the detail loop with the same
                // counter value.
                sb.AppendLine($"                        <td><a href=\"#shock-{eventNum}\">{eventNum}</a></td>");
                sb.AppendLine($"                        <td>{severityLabel}</td>");
                sb.AppendLine($"                        <td>{evt.StartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                        <td>{shockDistStr}</td>");
                sb.AppendLine($"                        <td><strong>{displayPeak:F2}</strong></td>");
                sb.AppendLine($"                        <td>{shockMultiple:F1}x</td>");
                sb.AppendLine($"                        <td>{EscapeHtml(evt.Description ?? "")}</td>");
                sb.AppendLine("                    </tr>");
                eventNum++;
            }

            sb.AppendLine("                </tbody>");
            sb.AppendLine("            </table>");

            sb.AppendLine("            <h4 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Individual Event Details</h4>");
            // The counter must restart at 1, and the loop below must use the same StartTime
            // ordering. OrderBy is stable, so events with equal start times keep the same relative
            // order in both passes and the numbers match.
            eventNum = 1;
            foreach (var evt in allShockEvents.OrderBy(e => e.StartTime))
            {
                var displayPeak = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                // The same calculations as in the table row, repeated so the article and the row
                // show identical peak and multiple values.
                var shockMultiple = evt.LongTermMedian > 0 ? evt.PeakMagnitude / evt.LongTermMedian : 0;
                var isHighSeverity = evt.EventType == VibrationEventType.HighShock;
                var bgColor = isHighSeverity ? "#FFEBEE" : "#FFF8E1";
                // Softer border shades are used here, separate from the strong red and orange used
                // for the peak text.
                var borderColor = isHighSeverity ? "#EF9A9A" : "#FFE69C";
                var severityLabel = isHighSeverity ? "High Severity" : "Normal";

                var shockLocation = evt.NearestWeldNumber.HasValue 
                    ? FormatWeldDistance(evt.NearestWeldNumber.Value, jointLength) 
                    : "—";
                if (string.IsNullOrEmpty(shockLocation)) shockLocation = "—";

                // This id matches the table link for the same eventNum.
                sb.AppendLine($"            <article id=\"shock-{eventNum}\" style=\"background: {bgColor}; border: 1px solid {borderColor}; border-radius: 8px; padding: 20px; margin-bottom: 15px;\">");
                sb.AppendLine($"                <h5 style=\"margin: 0 0 15px 0;\">Shock Event #{eventNum} - {severityLabel}</h5>");
                sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px; margin-bottom: 15px;\">");
                sb.AppendLine($"                    <div><strong>Time:</strong> {evt.StartTime:MM-dd HH:mm:ss}</div>");
                sb.AppendLine($"                    <div><strong>Peak:</strong> <span style=\"color: {(isHighSeverity ? "#C62828" : "#E65100")}; font-weight: bold;\">{displayPeak:F2}g</span></div>");
                // Duration is shown in seconds with two decimals, so 1.5 seconds prints as
                // "1.50s".
                sb.AppendLine($"                    <div><strong>Duration:</strong> {evt.Duration.TotalSeconds:F2}s</div>");
                sb.AppendLine($"                    <div><strong>Est. Distance:</strong> {shockLocation}</div>");
                // The baseline gets three decimals because medians are usually much smaller than
                // peaks; for example, 0.0423 prints as "0.042g".
                sb.AppendLine($"                    <div><strong>Baseline:</strong> {evt.LongTermMedian:F3}g</div>");
                sb.AppendLine($"                    <div><strong>Multiple:</strong> {shockMultiple:F1}x baseline</div>");
                // Keep weld/bend references for technical reference
                if (evt.NearestWeldNumber.HasValue)
                    sb.AppendLine($"                    <div><strong>Near Weld:</strong> #{evt.NearestWeldNumber}</div>");
                // The bend reference is written as a link to the in-page anchor "bend-N" for that
                // bend number.
                if (evt.NearestBendNumber.HasValue)
                    sb.AppendLine($"                    <div><strong>Near Bend:</strong> <a href=\"#bend-{evt.NearestBendNumber}\">#{evt.NearestBendNumber}</a></div>");
                sb.AppendLine("                </div>");

                // Skipped when empty; otherwise the text is escaped like the table Notes cell.
                if (!string.IsNullOrEmpty(evt.Description))
                    sb.AppendLine($"                <p style=\"margin: 0; color: #333;\">{EscapeHtml(evt.Description)}</p>");

                sb.AppendLine("                <div style=\"margin-top: 15px; display: grid; grid-template-columns: repeat(auto-fit, minmax(400px, 1fr)); gap: 15px;\">");
                // Plot files are named by the sequential eventNum padded to three digits, such as
                // "shock_003_accel.jpg", so the generated images must use the same start-time
                // numbering.
                sb.AppendLine($"                    <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Accelerometer</h6><img src=\"assets/plots/shock_{eventNum:D3}_accel.jpg\" alt=\"Shock Event {eventNum} Accelerometer\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                // Uses the same naming scheme with a "_gyro" suffix; a missing file hides its
                // container through onerror.
                sb.AppendLine($"                    <div><h6 style=\"margin: 0 0 8px 0; color: #666;\">Gyroscope</h6><img src=\"assets/plots/shock_{eventNum:D3}_gyro.jpg\" alt=\"Shock Event {eventNum} Gyroscope\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" /></div>");
                sb.AppendLine("                </div>");
                sb.AppendLine("            </article>");
                // Increments once per article, in step with the table loop, so the ids and image
                // names line up with the table links.
                eventNum++;
            }

            sb.AppendLine("        </div>");
        }

        // No events case
        if (notableFeatures.Count == 0 && allShockEvents.Count == 0)
        {
            sb.AppendLine("        <div class=\"alert-success\" style=\"background: #E8F5E9; padding: 20px; border-radius: 8px; border-left: 4px solid #4CAF50;\">");
            sb.AppendLine("            <strong style=\"color: #2E7D32;\">No Notable Events Detected</strong>");
            sb.AppendLine("            <p style=\"margin: 10px 0 0 0; color: #333;\">No significant pipeline features, shock events, or anomalies were detected during this run.</p>");
            sb.AppendLine("        </div>");
        }

        // Closes the section opened at the top, whichever blocks were written.
        sb.AppendLine("    </section>");
    }

    #endregion
}
