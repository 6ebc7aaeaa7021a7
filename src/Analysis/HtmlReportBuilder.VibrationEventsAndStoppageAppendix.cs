/*
 * Renders two parts of an HTML report into a shared StringBuilder: a numbered section listing
 * vibration and shock events, and an appendix on pipeline stoppages. Both read the same ReportData
 * and ReportExportOptions, leave out dismissed items, and only append markup, so each must be
 * called at the point in the report where its output belongs. The vibration section splits active
 * events into elevated-vibration zones and shock events. It writes summary tiles, with a note when
 * results were capped, and then one table per non-empty group, ordered by start time. The stoppage
 * appendix first writes launch and receive cards through BuildLaunchReceiveSection. It then keeps
 * only stoppages that fall between the launcher's end and the receiver's start, and lists them in
 * a summary table whose number cells link to per-stoppage detail cards.
 */
using System.Text;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds HTML reports from analysis data.
/// Produces clean, structured HTML that can be used standalone or as input for PDF conversion.
/// </summary>
public partial class HtmlReportBuilder
{

    /// <summary>
    /// Appends nothing at all when there are no undismissed events, so the section, its heading and
    /// its number are all absent from the report in that case.
    /// </summary>
    private void BuildVibrationEventsSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Dismissed events are dropped here, so every count, tile and table row below, including
        // Total Events, reflects only events that are still active.
        var activeVibrationEvents = reportData.VibrationEvents.Where(e => !e.IsDismissed).ToList();
        // Null when SpeedProfile is null. It decides whether the weld column headers gain " /
        // Distance" and is passed to FormatWeldWithDistance for each row.
        var jointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

        // The early return comes before any markup is appended, so an empty section element is
        // never left in the builder.
        if (activeVibrationEvents.Count == 0)
            return;

        // Calculate section number
        var sectionNum = 9;
        // Starts at 9 and adds one for each optional section whose condition holds. Bends with
        // bend summary and bend plots enabled, welds with weld summary enabled, and notable
        // features present give 9 + 1 + 1 + 1 + 1 = 13. If those sections' own inclusion
        // conditions change, these checks must change with them, or the heading number will be
        // off.
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary) sectionNum++;
        // Bend plots add a number only when the bend summary is also enabled, because this repeats
        // the summary condition and adds the plots flag to it.
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary && options.IncludeBendPlots) sectionNum++;
        if (reportData.WeldCount > 0 && options.IncludeWeldSummary) sectionNum++;
        if (reportData.NotableFeatureCount > 0) sectionNum++;

        sb.AppendLine("    <section id=\"vibration-events\" class=\"report-section\">");
        // The ampersand is written as an entity because the text goes straight into HTML without
        // escaping.
        sb.AppendLine($"        <h2>{sectionNum}. Vibration &amp; Shock Events</h2>");
        sb.AppendLine("        <p>This section covers two types of accelerometer anomalies: <strong>elevated vibration zones</strong> (sustained periods of high vibration) and <strong>shock events</strong> (brief high-magnitude impacts).</p>");

        // An active event whose type is none of these three is still counted in Total Events but
        // appears in neither table.
        var elevatedVibrations = activeVibrationEvents.Where(e => e.EventType == VibrationEventType.ElevatedVibration).ToList();
        var shockEvents = activeVibrationEvents.Where(e =>
            e.EventType == VibrationEventType.ShockEvent ||
            e.EventType == VibrationEventType.HighShock).ToList();

        // High shocks are a subset of shockEvents, so this tile is shown in addition to the shock
        // count, not as a separate group.
        var highShockCount = shockEvents.Count(e => e.EventType == VibrationEventType.HighShock);
        // The comparison is strict, so a zone at exactly 100 percent is not counted. This matches
        // the row-critical threshold used in the zone table below.
        var criticalVibrationCount = elevatedVibrations.Count(e => e.ElevationPercent > 100);

        // Check if results were capped
        bool shocksWereCapped = reportData.ShockEventsCapped;
        // The "X of Y" figures pair list sizes taken after dismissal filtering with totals from
        // before capping. If some capped events were dismissed, X is smaller than the number of
        // events the cap kept.
        bool zonesWereCapped = reportData.VibrationZonesCapped;

        sb.AppendLine("        <div class=\"summary-statistics\">");
        sb.AppendLine("            <h3>Summary</h3>");

        // Add warning if results were capped
        if (shocksWereCapped || zonesWereCapped)
        {
            sb.AppendLine("            <div class=\"alert-info\" style=\"margin-bottom: 15px; padding: 10px; background: #FFF3E0; border-left: 4px solid #FF9800; border-radius: 4px;\">");
            sb.AppendLine("                <strong>Note:</strong> Results were limited to the most significant events. ");
            if (shocksWereCapped)
            {
                // Append adds no line break, so the shock and zone sentences and the closing
                // sentence run together as one line of text inside the note.
                sb.Append($"Showing {shockEvents.Count} of {reportData.TotalShockEventsBeforeCap} shock events. ");
            }
            if (zonesWereCapped)
            {
                sb.Append($"Showing {elevatedVibrations.Count} of {reportData.TotalVibrationZonesBeforeCap} vibration zones. ");
            }
            sb.AppendLine("Events are sorted by significance (highest impact/elevation first).");
            sb.AppendLine("            </div>");
        }

        sb.AppendLine("            <div class=\"stat-grid\">");
        // Counts every active event, whatever its type.
        sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{activeVibrationEvents.Count}</span><span class=\"stat-label\">Total Events</span></div>");

        if (zonesWereCapped)
        {
            // When zones were capped, the tile shows "shown of total" instead of a bare count, for
            // example "20 of 57".
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{elevatedVibrations.Count} of {reportData.TotalVibrationZonesBeforeCap}</span><span class=\"stat-label\">Vibration Zones</span></div>");
        }
        else
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{elevatedVibrations.Count}</span><span class=\"stat-label\">Vibration Zones</span></div>");
        }

        if (shocksWereCapped)
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{shockEvents.Count} of {reportData.TotalShockEventsBeforeCap}</span><span class=\"stat-label\">Shock Events</span></div>");
        }
        else
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{shockEvents.Count}</span><span class=\"stat-label\">Shock Events</span></div>");
        }

        // The High Shocks and High Elevation tiles are written only when their counts are nonzero,
        // so the grid can hold three, four or five tiles.
        if (highShockCount > 0)
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{highShockCount}</span><span class=\"stat-label\">High Shocks</span></div>");
        if (criticalVibrationCount > 0)
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{criticalVibrationCount}</span><span class=\"stat-label\">High Elevation (&gt;100%)</span></div>");
        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Shock Events Table
        if (shockEvents.Count > 0)
        {
            sb.AppendLine("        <div class=\"data-table-container\">");
            sb.AppendLine("            <h3>Shock Events</h3>");
            sb.AppendLine("            <p>High-magnitude impacts that significantly exceeded the typical peak baseline. May indicate debris impacts, valve passages, obstructions, or pig disc interactions.</p>");
            sb.AppendLine("            <table class=\"data-table\">");
            sb.AppendLine("                <thead>");
            sb.AppendLine("                    <tr>");
            sb.AppendLine("                        <th>#</th>");
            sb.AppendLine("                        <th>Time</th>");
            sb.AppendLine("                        <th>Type</th>");
            sb.AppendLine("                        <th>Raw Peak (g)</th>");
            sb.AppendLine("                        <th>Baseline (g)</th>");
            sb.AppendLine("                        <th>Multiple</th>");
            // The header gains " / Distance" only when a joint length is known, which matches what
            // FormatWeldWithDistance receives for each row.
            sb.AppendLine($"                        <th>Near Weld{(jointLengthFeet.HasValue ? " / Distance" : "")}</th>");
            sb.AppendLine("                    </tr>");
            sb.AppendLine("                </thead>");
            sb.AppendLine("                <tbody>");

            var shockNum = 1;
            // Rows are numbered 1..n in start-time order. The counter increments inside the
            // interpolation, so numbering follows this sort and not the list's stored order.
            foreach (var evt in shockEvents.OrderBy(e => e.StartTime))
            {
                var rowClass = evt.EventType == VibrationEventType.HighShock ? "row-critical" : "row-warning";
                var typeDisplay = evt.EventType == VibrationEventType.HighShock ? "High Shock" : "Shock";
                // The ratio uses PeakMagnitude, while the Raw Peak column may show
                // RawPeakMagnitude, so the printed Multiple need not equal the printed Raw Peak
                // divided by Baseline. A baseline of zero or less gives 0 instead of dividing. For
                // example, 3.6 / 0.45 prints "8.0x".
                var multiple = evt.LongTermMedian > 0 ? evt.PeakMagnitude / evt.LongTermMedian : 0;
                // Use RawPeakMagnitude for display, fall back to PeakMagnitude if not set
                var displayPeakMagnitude = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                // Events without a nearest weld number show "--" in this column.
                var weldDisplay = evt.NearestWeldNumber.HasValue ? FormatWeldWithDistance(evt.NearestWeldNumber.Value, jointLengthFeet) : "--";

                sb.AppendLine($"                    <tr class=\"{rowClass}\">");
                sb.AppendLine($"                        <td>{shockNum++}</td>");
                // The timestamp format carries month, day and 24-hour time but no year.
                sb.AppendLine($"                        <td>{evt.StartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                        <td><strong>{typeDisplay}</strong></td>");
                sb.AppendLine($"                        <td>{displayPeakMagnitude:F2}</td>");
                // The baseline is printed to three decimals here and to four in the zone table.
                sb.AppendLine($"                        <td>{evt.LongTermMedian:F3}</td>");
                sb.AppendLine($"                        <td>{multiple:F1}x</td>");
                sb.AppendLine($"                        <td>{weldDisplay}</td>");
                sb.AppendLine("                    </tr>");
            }

            sb.AppendLine("                </tbody>");
            sb.AppendLine("            </table>");
            sb.AppendLine("        </div>");
        }

        // Elevated Vibration Zones Table
        if (elevatedVibrations.Count > 0)
        {
            // Average and Max throw on an empty sequence, so these statistics must stay inside the
            // non-empty check.
            var avgElevation = elevatedVibrations.Average(e => e.ElevationPercent);
            var maxElevation = elevatedVibrations.Max(e => e.ElevationPercent);
            // Sums the durations of all zones. For example, zones of 30 s and 90 s give 120 s,
            // printed as "2.0 minutes".
            var totalDuration = TimeSpan.FromSeconds(elevatedVibrations.Sum(e => e.Duration.TotalSeconds));

            sb.AppendLine("        <div class=\"data-table-container\">");
            sb.AppendLine("            <h3>Elevated Vibration Zones</h3>");
            sb.AppendLine($"            <p>Sustained periods of elevated vibration. Average elevation: +{avgElevation:F0}%, Max: +{maxElevation:F0}%, Total duration: {totalDuration.TotalMinutes:F1} minutes.</p>");
            sb.AppendLine("            <table class=\"data-table\">");
            sb.AppendLine("                <thead>");
            sb.AppendLine("                    <tr>");
            sb.AppendLine("                        <th>#</th>");
            sb.AppendLine("                        <th>Start Time</th>");
            sb.AppendLine("                        <th>End Time</th>");
            sb.AppendLine("                        <th>Duration</th>");
            sb.AppendLine("                        <th>Elevation</th>");
            sb.AppendLine("                        <th>Peak (g)</th>");
            sb.AppendLine("                        <th>Baseline (g)</th>");
            sb.AppendLine($"                        <th>Near Weld{(jointLengthFeet.HasValue ? " / Distance" : "")}</th>");
            sb.AppendLine("                    </tr>");
            sb.AppendLine("                </thead>");
            sb.AppendLine("                <tbody>");

            var zoneNum = 1;
            foreach (var evt in elevatedVibrations.OrderBy(e => e.StartTime))
            {
                // Above 100 gives row-critical, above 50 up to 100 gives row-warning, and anything
                // else gives no class. For example, 75 is a warning, while exactly 50 has no
                // highlight.
                var rowClass = evt.ElevationPercent > 100 ? "row-critical" : evt.ElevationPercent > 50 ? "row-warning" : "";

                string durationDisplay;
                var evtDuration = evt.Duration;
                // Durations of one second or more print as seconds to one decimal, for example
                // 12.34 s as "12.3s". Shorter ones print as whole milliseconds, for example 0.35 s
                // as "350ms".
                if (evtDuration.TotalSeconds >= 1)
                    durationDisplay = $"{evtDuration.TotalSeconds:F1}s";
                else
                    durationDisplay = $"{evtDuration.TotalMilliseconds:F0}ms";

                string elevationDisplay;
                // The plus sign is added only for positive values. A value of 0.4 is positive but
                // rounds under F0, so it prints as "+0%", while -5 prints as "-5%".
                if (evt.ElevationPercent <= 0)
                    elevationDisplay = $"{evt.ElevationPercent:F0}%";
                else
                    elevationDisplay = $"+{evt.ElevationPercent:F0}%";

                var weldDisplay = evt.NearestWeldNumber.HasValue ? FormatWeldWithDistance(evt.NearestWeldNumber.Value, jointLengthFeet) : "--";

                sb.AppendLine($"                    <tr class=\"{rowClass}\">");
                sb.AppendLine($"                        <td>{zoneNum++}</td>");
                sb.AppendLine($"                        <td>{evt.StartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                        <td>{evt.EndTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                        <td>{durationDisplay}</td>");
                sb.AppendLine($"                        <td><strong>{elevationDisplay}</strong></td>");
                sb.AppendLine($"                        <td>{evt.PeakMagnitude:F2}</td>");
                // Four decimals here, compared with three in the shock table's baseline column.
                sb.AppendLine($"                        <td>{evt.LongTermMedian:F4}</td>");
                sb.AppendLine($"                        <td>{weldDisplay}</td>");
                sb.AppendLine("                    </tr>");
            }

            sb.AppendLine("                </tbody>");
            sb.AppendLine("            </table>");
            sb.AppendLine("        </div>");
        }

        sb.AppendLine("    </section>");
    }

    // ========================================
    // APPENDIX: STOPPAGE ANALYSIS
    // ========================================

    private void BuildStoppageAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Unlike the vibration section, the appendix is always written. When there are no mid-run
        // stoppages it still contains the launch/receive block, if any, and a success banner.
        sb.AppendLine("    <section id=\"appendix-stoppages\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Appendix A: Stoppage Analysis</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Detailed analysis of mid-run stoppages during the pipeline run.</p>");

        // This list is passed to BuildLaunchReceiveSection, but the launcher and receiver below
        // are looked up in the full list, which includes dismissed stoppages.
        var activeStoppages = reportData.Stoppages.Where(s => !s.IsDismissed).ToList();

        // Launch/Receive section
        BuildLaunchReceiveSection(sb, reportData, options, activeStoppages);

        // Check for mid-run stoppages
        var launcher = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
        // When several stoppages share a classification, only the first one in list order is used
        // as the boundary.
        var receiver = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);

        // Drops launcher, receiver and post-receive classifications. It then keeps stoppages that
        // start at or after the launcher's effective end and end at or before the receiver's
        // effective start, and skips either bound when that boundary is missing. With a launch
        // ending at 08:00 and a receive starting at 14:00, a stoppage from 13:50 to 14:05 is
        // excluded. The raw StartTime and EndTime are compared here, while the table below
        // displays effective times.
        var midRunStoppages = activeStoppages
            .Where(s => s.Classification != StoppageType.Launcher &&
                       s.Classification != StoppageType.Receiver &&
                       s.Classification != StoppageType.PostReceive)
            .Where(s => launcher == null || s.StartTime >= launcher.EffectiveEndTime)
            .Where(s => receiver == null || s.EndTime <= receiver.EffectiveStartTime)
            .OrderBy(s => s.StartTime)
            .ToList();

        // An empty list yields the success banner in place of both the summary table and the
        // detail cards.
        if (midRunStoppages.Count == 0)
        {
            sb.AppendLine("        <div class=\"alert-banner success\" style=\"background: #E8F5E9; padding: 15px; border-radius: 8px; border-left: 4px solid #4CAF50; margin-top: 20px;\">");
            sb.AppendLine("            <strong>No Mid-Run Stoppages</strong> - The pig traversed the pipeline without any significant interruptions between launch and receive.");
            sb.AppendLine("        </div>");
        }
        else
        {
            sb.AppendLine("        <h3 style=\"margin-top: 30px; border-bottom: 2px solid #E65100; padding-bottom: 10px; color: #E65100;\">Mid-Run Stoppages</h3>");
            // The noun is pluralised only for counts above one: 1 gives "stoppage", 3 gives
            // "stoppages".
            sb.AppendLine($"        <p style=\"color: #666; margin-bottom: 20px;\">{midRunStoppages.Count} stoppage{(midRunStoppages.Count > 1 ? "s" : "")} detected during pipeline traversal (excludes launch/receive events).</p>");

            var jointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

            // Summary table
            sb.AppendLine("        <table class=\"stoppage-table\" style=\"width: 100%; margin-bottom: 30px;\">");
            sb.AppendLine("            <thead>");
            sb.AppendLine("                <tr>");
            sb.AppendLine("                    <th>#</th>");
            sb.AppendLine("                    <th>Type</th>");
            sb.AppendLine("                    <th>Start Time</th>");
            sb.AppendLine("                    <th>Est. Distance</th>");
            sb.AppendLine("                    <th>Duration</th>");
            // The unit labels come from ReportData, so the header stays consistent with the
            // values, which are printed without units.
            sb.AppendLine($"                    <th>Avg Pressure ({reportData.PressureUnit})</th>");
            sb.AppendLine($"                    <th>Avg Temp ({reportData.TemperatureUnit})</th>");
            sb.AppendLine("                    <th>Notes</th>");
            sb.AppendLine("                </tr>");
            sb.AppendLine("            </thead>");
            sb.AppendLine("            <tbody>");

            foreach (var s in midRunStoppages)
            {
                var rowClass = GetStoppageRowClass(s);
                var typeLabel = GetStoppageTypeLabel(s.Classification);
                // A dash is shown when there is no preceding weld. The next line also turns a null
                // or empty result from FormatWeldDistance into the dash.
                var locationDisplay = s.NearestWeldBefore.HasValue ? FormatWeldDistance(s.NearestWeldBefore.Value, jointLengthFeet) : "—";
                if (string.IsNullOrEmpty(locationDisplay)) locationDisplay = "—";

                sb.AppendLine($"                <tr class=\"{rowClass}\">");
                // The href is "stoppage-detail-" plus the number. It only resolves if
                // BuildStoppageDetailCard builds its anchor from the same prefix passed to it
                // below, so the two strings must change together.
                sb.AppendLine($"                    <td><a href=\"#stoppage-detail-{s.StoppageNumber}\">{s.StoppageNumber}</a></td>");
                sb.AppendLine($"                    <td>{typeLabel}</td>");
                // Displays the effective start time, which can differ from the raw StartTime used
                // by the filter above.
                sb.AppendLine($"                    <td>{s.EffectiveStartTime:MM-dd HH:mm:ss}</td>");
                sb.AppendLine($"                    <td>{locationDisplay}</td>");
                sb.AppendLine($"                    <td>{FormatDuration(s.EffectiveDuration)}</td>");
                // Nullable values with no reading print "N/A". Otherwise they print to one
                // decimal.
                sb.AppendLine($"                    <td>{(s.AveragePressure.HasValue ? $"{s.AveragePressure:F1}" : "N/A")}</td>");
                sb.AppendLine($"                    <td>{(s.AverageTemperature.HasValue ? $"{s.AverageTemperature:F1}" : "N/A")}</td>");
                // Notes are free text, so they are escaped before insertion. A null note becomes
                // an empty cell.
                sb.AppendLine($"                    <td class=\"notes\">{EscapeHtml(s.Notes ?? "")}</td>");
                sb.AppendLine("                </tr>");
            }

            sb.AppendLine("            </tbody>");
            sb.AppendLine("        </table>");

            // Individual stoppage details
            sb.AppendLine("        <h3 style=\"margin-top: 30px; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Individual Stoppage Details</h3>");

            // Detail cards follow the same start-time order as the summary table, so reading down
            // the table matches reading down the cards.
            foreach (var stoppage in midRunStoppages)
            {
                BuildStoppageDetailCard(sb, stoppage, options, reportData, "stoppage-detail-");
            }
        }

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Appends nothing when neither a launcher nor a receiver stoppage exists. Otherwise it writes
    /// one card for each boundary that is present, plus a run-duration box when both are present.
    /// Both lookups search all stoppages, including dismissed ones.
    /// </summary>
    private void BuildLaunchReceiveSection(StringBuilder sb, ReportData reportData, ReportExportOptions options, List<Stoppage> visibleStoppages)
    {
        var launcher = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
        var receiver = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);

        if (launcher == null && receiver == null)
            return;

        sb.AppendLine("        <div class=\"launch-receive-section\" style=\"margin-bottom: 40px; background: #f8f9fa; padding: 25px; border-radius: 8px;\">");
        sb.AppendLine("            <h3 style=\"margin-top: 0; border-bottom: 2px solid #4CAF50; padding-bottom: 10px; color: #2E7D32;\">Launch & Receive Events</h3>");
        sb.AppendLine("            <p style=\"color: #666; margin-bottom: 20px;\">Accelerometer profiles showing pig launch and receive moments. These events mark the operational boundaries of the pipeline run.</p>");

        // Launch
        if (launcher != null)
        {
            // Get timezone suffix for display
            var tzSuffix = GetTimezoneSuffix(options);

            sb.AppendLine("            <div class=\"event-card\" style=\"background: white; border: 1px solid #4CAF50; border-radius: 8px; padding: 20px; margin-bottom: 20px;\">");
            sb.AppendLine("                <div style=\"display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 15px;\">");
            sb.AppendLine("                    <div style=\"display: flex; align-items: center; gap: 10px;\">");
            sb.AppendLine("                        <div style=\"width: 12px; height: 12px; background: #4CAF50; border-radius: 50%;\"></div>");
            sb.AppendLine("                        <h4 style=\"margin: 0; color: #2E7D32;\">Pig Launch</h4>");
            sb.AppendLine("                    </div>");
            sb.AppendLine("                    <div class=\"event-info\" style=\"display: flex; gap: 20px; font-size: 0.9em;\">");
            // The launch is stamped with the launcher's effective end time, the same boundary the
            // mid-run filter uses as the start of the run.
            sb.AppendLine($"                        <span><strong>Time:</strong> {launcher.EffectiveEndTime:HH:mm:ss}{tzSuffix}</span>");
            // Duration, pressure and temperature are each written only when available, so a card
            // may show just the time.
            if (launcher.Duration.TotalSeconds > 0)
                sb.AppendLine($"                        <span><strong>Duration:</strong> {FormatDuration(launcher.Duration)}</span>");
            if (launcher.AveragePressure.HasValue)
                sb.AppendLine($"                        <span><strong>Pressure:</strong> {launcher.AveragePressure:F1} {reportData.PressureUnit}</span>");
            if (launcher.AverageTemperature.HasValue)
                sb.AppendLine($"                        <span><strong>Temp:</strong> {launcher.AverageTemperature:F1} {reportData.TemperatureUnit}</span>");
            sb.AppendLine("                    </div>");
            sb.AppendLine("                </div>");
            // Stacked plots layout: accelerometer + pressure
            sb.AppendLine("                <div class=\"stacked-plots\" style=\"display: flex; flex-direction: column; gap: 0;\">");
            if (options.IncludeAccelerometerPlots)
            {
                sb.AppendLine("                    <div style=\"width: 100%;\">");
                // The stoppage number is zero-padded to three digits, so stoppage 7 maps to
                // stoppage_007_accel.jpg. The onerror handler hides the wrapper when the file
                // fails to load, so the report still renders without that plot.
                sb.AppendLine($"                        <img src=\"assets/plots/stoppage_{launcher.StoppageNumber:D3}_accel.jpg\" alt=\"Launch Accelerometer\" style=\"width: 100%; display: block; border: 1px solid #eee; border-radius: 4px 4px 0 0;\" onerror=\"this.parentElement.style.display='none'\" />");
                sb.AppendLine("                    </div>");
            }
            if (options.IncludePressurePlots)
            {
                sb.AppendLine("                    <div style=\"width: 100%;\">");
                // The pressure image has a fixed file name, not one per stoppage number, unlike
                // the accelerometer image above it.
                sb.AppendLine("                        <img src=\"assets/plots/pressure_launch.jpg\" alt=\"Launch Pressure Detail\" style=\"width: 100%; display: block; border: 1px solid #eee; border-top: none; border-radius: 0 0 4px 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
                sb.AppendLine("                    </div>");
            }
            sb.AppendLine("                </div>");
            sb.AppendLine("                <p style=\"color: #666; font-size: 0.85em; margin-top: 8px; text-align: center;\">Accelerometer and pressure profiles around launch (1 min before to 9 min after) - time-aligned for correlation</p>");
            sb.AppendLine("            </div>");
        }

        // Receive
        if (receiver != null)
        {
            // Get timezone suffix for display
            var tzSuffix = GetTimezoneSuffix(options);

            sb.AppendLine("            <div class=\"event-card\" style=\"background: white; border: 1px solid #F44336; border-radius: 8px; padding: 20px;\">");
            sb.AppendLine("                <div style=\"display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 15px;\">");
            sb.AppendLine("                    <div style=\"display: flex; align-items: center; gap: 10px;\">");
            sb.AppendLine("                        <div style=\"width: 12px; height: 12px; background: #F44336; border-radius: 50%;\"></div>");
            sb.AppendLine("                        <h4 style=\"margin: 0; color: #C62828;\">Pig Receive</h4>");
            sb.AppendLine("                    </div>");
            sb.AppendLine("                    <div class=\"event-info\" style=\"display: flex; gap: 20px; font-size: 0.9em;\">");
            // The receive is stamped with the receiver's effective start time, the same boundary
            // the mid-run filter uses as the end of the run.
            sb.AppendLine($"                        <span><strong>Time:</strong> {receiver.EffectiveStartTime:HH:mm:ss}{tzSuffix}</span>");
            if (receiver.Duration.TotalSeconds > 0)
                sb.AppendLine($"                        <span><strong>Duration:</strong> {FormatDuration(receiver.Duration)}</span>");
            if (receiver.AveragePressure.HasValue)
                sb.AppendLine($"                        <span><strong>Pressure:</strong> {receiver.AveragePressure:F1} {reportData.PressureUnit}</span>");
            if (receiver.AverageTemperature.HasValue)
                sb.AppendLine($"                        <span><strong>Temp:</strong> {receiver.AverageTemperature:F1} {reportData.TemperatureUnit}</span>");
            sb.AppendLine("                    </div>");
            sb.AppendLine("                </div>");
            // Stacked plots layout: accelerometer + pressure
            sb.AppendLine("                <div class=\"stacked-plots\" style=\"display: flex; flex-direction: column; gap: 0;\">");
            if (options.IncludeAccelerometerPlots)
            {
                sb.AppendLine("                    <div style=\"width: 100%;\">");
                // Uses the same zero-padded naming and hide-on-error behaviour as the launch
                // accelerometer image.
                sb.AppendLine($"                        <img src=\"assets/plots/stoppage_{receiver.StoppageNumber:D3}_accel.jpg\" alt=\"Receive Accelerometer\" style=\"width: 100%; display: block; border: 1px solid #eee; border-radius: 4px 4px 0 0;\" onerror=\"this.parentElement.style.display='none'\" />");
                sb.AppendLine("                    </div>");
            }
            if (options.IncludePressurePlots)
            {
                sb.AppendLine("                    <div style=\"width: 100%;\">");
                sb.AppendLine("                        <img src=\"assets/plots/pressure_receive.jpg\" alt=\"Receive Pressure Detail\" style=\"width: 100%; display: block; border: 1px solid #eee; border-top: none; border-radius: 0 0 4px 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
                sb.AppendLine("                    </div>");
            }
            sb.AppendLine("                </div>");
            sb.AppendLine("                <p style=\"color: #666; font-size: 0.85em; margin-top: 8px; text-align: center;\">Accelerometer and pressure profiles around receive (9 min before to 1 min after) - time-aligned for correlation</p>");
            sb.AppendLine("            </div>");
        }

        // Total run duration
        if (launcher != null && receiver != null)
        {
            // A plain difference of the two boundary times, so any mid-run stoppage time is
            // included. For example, a launch ending at 08:00 and a receive starting at 14:30 give
            // 6 h 30 min.
            var totalDuration = receiver.EffectiveStartTime - launcher.EffectiveEndTime;
            sb.AppendLine("            <div style=\"margin-top: 20px; padding: 15px; background: #E3F2FD; border-radius: 8px; text-align: center;\">");
            sb.AppendLine($"                <strong>Total Run Duration:</strong> {FormatDuration(totalDuration)} (from launch to receive)");
            sb.AppendLine("            </div>");
        }

        // Closes the launch-receive wrapper opened at the start of this method.
        sb.AppendLine("        </div>");
    }

}
