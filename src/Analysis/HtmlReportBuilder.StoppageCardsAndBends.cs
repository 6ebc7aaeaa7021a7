/*
 * Writes the HTML for the per-stoppage detail cards and for the bend analysis part of the report,
 * appending every fragment to a shared StringBuilder that the caller owns and later turns into the
 * page. BuildBendSummarySection emits the bend statistics, the bend table and an angle
 * distribution chart, and then calls BuildBendDetailsSection only when bend plots are enabled.
 * That section in turn calls BuildBendDetailCard once per bend. The label and row-class helpers at
 * the end turn enum values into display text and CSS classes, and both the table and the cards use
 * them. Each builder appends opening and closing tags in strict order, so every emitted div, table
 * and article has to be closed before the method returns.
 */
using System.Linq;
using System.Text;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Generates HTML reports from analysis data.
/// </summary>
public partial class HtmlReportBuilder
{
    #region Stoppage Details Section

    /// <summary>
    /// Appends one article element for a stoppage. The element id is "stoppage-N", built from
    /// StoppageNumber, so numbers must be unique for the id to be unique. Unit labels come from
    /// reportData rather than from the stoppage, so every card in a report shows the same units.
    /// </summary>
    private void BuildStoppageDetailCard(StringBuilder sb, Stoppage stoppage, ReportExportOptions options, ReportData reportData)
    {
        var typeLabel = GetStoppageTypeLabel(stoppage.Classification);
        var severityClass = GetStoppageSeverityClass(stoppage);
        var pressureUnit = reportData.PressureUnit;
        var tempUnit = reportData.TemperatureUnit;

        // The severity class is added next to "stoppage-detail", so the stylesheet can colour the
        // card by severity without a separate wrapper element.
        sb.AppendLine($"        <article id=\"stoppage-{stoppage.StoppageNumber}\" class=\"stoppage-detail {severityClass}\">");
        sb.AppendLine($"            <h3>Stoppage #{stoppage.StoppageNumber} - {typeLabel}</h3>");
        sb.AppendLine($"            <div class=\"stoppage-content\">");
        sb.AppendLine($"                <div class=\"stoppage-info\" style=\"flex: 1;\">");
        sb.AppendLine($"                    <table class=\"detail-table\">");
        // The Effective times and duration are printed, not raw fields. The ".fff" adds
        // milliseconds, so a start of 12:03:04.5 renders as "12:03:04.500".
        sb.AppendLine($"                        <tr><th>Start Time</th><td>{stoppage.EffectiveStartTime:yyyy-MM-dd HH:mm:ss.fff}</td></tr>");
        sb.AppendLine($"                        <tr><th>End Time</th><td>{stoppage.EffectiveEndTime:yyyy-MM-dd HH:mm:ss.fff}</td></tr>");
        sb.AppendLine($"                        <tr><th>Duration</th><td>{FormatDuration(stoppage.EffectiveDuration)}</td></tr>");
        sb.AppendLine($"                        <tr><th>Classification</th><td>{typeLabel}</td></tr>");

        // Optional readings add a row only when present, so missing sensor data drops the row
        // instead of printing an empty cell. Pressure uses two decimals here, while the bend card
        // uses none.
        if (stoppage.AveragePressure.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Pressure</th><td>{stoppage.AveragePressure:F2} {pressureUnit}</td></tr>");
        if (stoppage.AverageTemperature.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Temperature</th><td>{stoppage.AverageTemperature:F1} {tempUnit}</td></tr>");

        // The P0 format scales the fraction by 100 and rounds to a whole percent, so a confidence
        // of 0.874 prints as about 87 percent. The exact spacing of the sign follows the current
        // culture.
        sb.AppendLine($"                        <tr><th>Detection Confidence</th><td>{stoppage.Confidence:P0}</td></tr>");

        if (stoppage.IsUserModified)
            sb.AppendLine($"                        <tr><th>Status</th><td class=\"modified\">User Modified</td></tr>");

        sb.AppendLine($"                    </table>");

        // Notes are the only free text on the card passed through EscapeHtml. Whitespace-only
        // notes skip the whole block, not just the paragraph.
        if (!string.IsNullOrWhiteSpace(stoppage.Notes))
        {
            sb.AppendLine($"                    <div class=\"stoppage-notes\">");
            sb.AppendLine($"                        <h4>Notes</h4>");
            sb.AppendLine($"                        <p>{EscapeHtml(stoppage.Notes)}</p>");
            sb.AppendLine($"                    </div>");
        }

        // stoppage-info is closed before the orientation block, so the orientation display becomes
        // a sibling inside stoppage-content rather than part of the detail table.
        sb.AppendLine($"                </div>"); // Close stoppage-info

        // Debug output
        Console.WriteLine($"[REPORT] Stoppage #{stoppage.StoppageNumber} - TiltAngle: {stoppage.TiltAngle}, ClockPosition: {stoppage.ClockPosition}");

        // Add orientation display if available
        if (stoppage.TiltAngle.HasValue && stoppage.ClockPosition.HasValue)
        {
            // The SVG and the value labels need both tilt and clock position. If either one is
            // null, the whole orientation block is left out.
            Console.WriteLine($"[REPORT] Rendering orientation SVG for stoppage #{stoppage.StoppageNumber}");
            // The heading wording depends on where the stoppage was classified. Launcher and
            // Receiver get their own wording, and every other classification is labelled as a
            // midpoint.
            var locationLabel = stoppage.Classification switch
            {
                StoppageType.Launcher => "at Launch",
                StoppageType.Receiver => "at Receive",
                _ => "at Midpoint"
            };

            sb.AppendLine($"                <div class=\"orientation-display\">");
            sb.AppendLine($"                    <h4>Pig Orientation {locationLabel}</h4>");
            // Both values are known to have values here because of the check above, even though
            // the nullable values themselves are passed on.
            sb.AppendLine(GenerateOrientationSvg(stoppage.TiltAngle, stoppage.ClockPosition));
            sb.AppendLine($"                    <div class=\"orientation-values\">");
            sb.AppendLine($"                        <span><span class=\"label\">Tilt:</span> <span class=\"tilt\">{stoppage.TiltAngle:F1}°</span></span>");
            sb.AppendLine($"                        <span><span class=\"label\">Clock:</span> <span class=\"clock\">{stoppage.ClockPosition:F1}°</span></span>");
            sb.AppendLine($"                    </div>");
            sb.AppendLine($"                </div>");
        }
        else
        {
            Console.WriteLine($"[REPORT] No orientation data for stoppage #{stoppage.StoppageNumber}");
        }

        // This closes stoppage-content. The plots section that follows sits outside it, so plots
        // render below the info and orientation columns rather than beside them.
        sb.AppendLine($"            </div>"); // Close stoppage-content

        // Add plot sequence section
        if (options.IncludeStoppagePlots)
        {
            // Plots need IncludeStoppagePlots plus the flag for each sensor. With the outer flag
            // on but every sensor flag off, an empty stoppage-plots div is still written.
            sb.AppendLine($"            <div class=\"stoppage-plots\">");

            if (options.IncludeAccelerometerPlots)
            {
                sb.AppendLine($"                <figure class=\"plot-figure\">");
                // Images are referenced only by relative path under assets/plots. D3 zero-pads the
                // number to three digits, so stoppage 7 points to "stoppage_007_accel.jpg", and
                // the files placed there must follow this pattern.
                sb.AppendLine($"                    <img src=\"assets/plots/stoppage_{stoppage.StoppageNumber:D3}_accel.jpg\" alt=\"Accelerometer\" />");
                sb.AppendLine($"                    <figcaption>Accelerometer Data</figcaption>");
                sb.AppendLine($"                </figure>");
            }

            if (options.IncludePressurePlots)
            {
                sb.AppendLine($"                <figure class=\"plot-figure\">");
                // The pressure plot follows the same naming rule, ending in "_pressure.jpg".
                sb.AppendLine($"                    <img src=\"assets/plots/stoppage_{stoppage.StoppageNumber:D3}_pressure.jpg\" alt=\"Pressure\" />");
                sb.AppendLine($"                    <figcaption>Pressure Data</figcaption>");
                sb.AppendLine($"                </figure>");
            }

            if (options.IncludeGyroscopePlots)
            {
                sb.AppendLine($"                <figure class=\"plot-figure\">");
                // The gyroscope plot uses the same pattern with the "_gyro" suffix.
                sb.AppendLine($"                    <img src=\"assets/plots/stoppage_{stoppage.StoppageNumber:D3}_gyro.jpg\" alt=\"Gyroscope\" />");
                sb.AppendLine($"                    <figcaption>Gyroscope Data</figcaption>");
                sb.AppendLine($"                </figure>");
            }

            if (options.IncludeTemperaturePlots)
            {
                sb.AppendLine($"                <figure class=\"plot-figure\">");
                // The temperature plot file uses the "_temp" suffix, not "_temperature".
                sb.AppendLine($"                    <img src=\"assets/plots/stoppage_{stoppage.StoppageNumber:D3}_temp.jpg\" alt=\"Temperature\" />");
                sb.AppendLine($"                    <figcaption>Temperature Data</figcaption>");
                sb.AppendLine($"                </figure>");
            }

            sb.AppendLine($"            </div>"); // Close stoppage-plots
        }

        // This closing tag ends the article opened at the top of the method, whichever optional
        // blocks were written.
        sb.AppendLine($"        </article>");
    }

    #endregion

    #region Bend Analysis

    /// <summary>
    /// Builds the "8. Bend Analysis" section. Section numbers are fixed heading text, so the
    /// overall section order is set by the caller. Dismissed bends are excluded from the grouped
    /// statistics, the table and the chart. The total shown first comes straight from
    /// reportData.BendCount.
    /// </summary>
    private void BuildBendSummarySection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"bend-analysis\" class=\"report-section\">");
        sb.AppendLine("        <h2>8. Bend Analysis</h2>");
        sb.AppendLine("        <p>Analysis of pipeline bends detected through gyroscope data integration. Bends are identified by sustained angular rotation above the detection threshold.</p>");

        // Summary statistics
        sb.AppendLine("        <div class=\"summary-statistics\">");
        sb.AppendLine("            <h3>Bend Summary</h3>");
        sb.AppendLine("            <div class=\"stat-grid\">");

        // The total is printed as supplied and is not recomputed from the filtered list, so it
        // need not equal the sum of the per-class counts below it.
        sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{reportData.BendCount}</span><span class=\"stat-label\">Total Bends Detected</span></div>");

        // Group by angle class (filter out dismissed bends)
        var byAngleClass = reportData.Bends
            .Where(b => !b.IsDismissed)
            .GroupBy(b => b.AngleClass)
            .OrderBy(g => (int)g.Key)
            .ToList();

        // Groups are ordered by the numeric value of the enum, not alphabetically by label. One
        // stat item is written per class that has at least one non-dismissed bend, and classes
        // with no bends get no item.
        foreach (var group in byAngleClass)
        {
            // Angle classes outside the known set, as well as Unknown itself, both show as
            // "Unknown".
            var label = GetBendAngleClassLabel(group.Key);
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{group.Count()}</span><span class=\"stat-label\">{label}</span></div>");
        }

        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Joint length for distance estimation
        var jointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

        // Individual bend table (excluding dismissed)
        sb.AppendLine("        <div class=\"data-table-container\">");
        // The table header and the row loop must keep the same ten columns in the same order.
        // Adding a column means changing both places.
        sb.AppendLine("            <h3>Bend Summary Table</h3>");
        sb.AppendLine("            <table class=\"data-table\">");
        sb.AppendLine("                <thead>");
        sb.AppendLine("                    <tr>");
        sb.AppendLine("                        <th>#</th>");
        sb.AppendLine("                        <th>Time</th>");
        sb.AppendLine("                        <th>Est. Distance</th>");
        sb.AppendLine("                        <th>Classification</th>");
        sb.AppendLine("                        <th>Angle</th>");
        sb.AppendLine("                        <th>Orientation</th>");
        sb.AppendLine("                        <th>Duration</th>");
        // Unit labels go in the column headers only, so the cells below hold bare numbers.
        sb.AppendLine($"                        <th>Avg Press. ({reportData.PressureUnit})</th>");
        sb.AppendLine($"                        <th>Temp ({reportData.TemperatureUnit})</th>");
        sb.AppendLine("                        <th>Performance</th>");
        sb.AppendLine("                    </tr>");
        sb.AppendLine("                </thead>");
        sb.AppendLine("                <tbody>");

        // Rows are sorted by start time, not by bend number, so numbers can appear out of sequence
        // when numbering doesn't follow time.
        foreach (var bend in reportData.Bends.Where(b => !b.IsDismissed).OrderBy(b => b.StartTime))
        {
            var rowClass = GetBendRowClass(bend);
            // Distance needs a weld reference before the bend. When there is none, a dash is
            // shown. The joint length can be null when the report has no speed profile, and it is
            // passed through as is.
            var weldDistance = bend.NearestWeldBefore.HasValue
                ? FormatWeldDistance(bend.NearestWeldBefore.Value, jointLengthFeet)
                : "—";
            // An empty or null result from the formatter also falls back to the dash, so the cell
            // is never blank.
            if (string.IsNullOrEmpty(weldDistance)) weldDistance = "—";
            // The table maps axes to labels inline rather than through GetBendAxisLabel, so its
            // wording is set separately from the detail card's "Primary Axis" row.
            var orientationLabel = bend.PrimaryAxis switch
            {
                BendAxis.Y => "Vertical",
                BendAxis.X => "Horizontal",
                BendAxis.Z => "Roll",
                _ => "—"
            };

            // The row class comes from GetBendRowClass. An empty result leaves an empty class
            // attribute, which adds no styling.
            sb.AppendLine($"                    <tr class=\"{rowClass}\">");
            // The link targets the "bend-N" id written by BuildBendDetailCard. That id exists only
            // when the details section is emitted, which depends on IncludeBendPlots.
            sb.AppendLine($"                        <td><a href=\"#bend-{bend.BendNumber}\">{bend.BendNumber}</a></td>");
            // The year and milliseconds are dropped here to keep the column narrow, while the
            // detail card shows the full timestamp.
            sb.AppendLine($"                        <td>{bend.StartTime:MM-dd HH:mm:ss}</td>");
            sb.AppendLine($"                        <td>{weldDistance}</td>");
            sb.AppendLine($"                        <td>{GetBendAngleClassLabel(bend.AngleClass)}</td>");
            sb.AppendLine($"                        <td>{bend.AngleDegrees:F1}°</td>");
            sb.AppendLine($"                        <td>{orientationLabel}</td>");
            sb.AppendLine($"                        <td>{bend.Duration.TotalSeconds:F2}s</td>");
            // Missing pressure or temperature shows "--", while the distance and orientation
            // columns use an em dash. Pressure is rounded to a whole number.
            sb.AppendLine($"                        <td>{(bend.AveragePressure.HasValue ? $"{bend.AveragePressure:F0}" : "--")}</td>");
            sb.AppendLine($"                        <td>{(bend.AverageTemperature.HasValue ? $"{bend.AverageTemperature:F1}" : "--")}</td>");
            sb.AppendLine($"                        <td>{bend.PerformanceStatus}</td>");
            sb.AppendLine("                    </tr>");
        }

        sb.AppendLine("                </tbody>");
        sb.AppendLine("            </table>");
        sb.AppendLine("        </div>");

        // Angle class distribution chart
        sb.AppendLine("        <div class=\"bend-distribution\">");
        sb.AppendLine("            <h3>Bend Distribution by Angle</h3>");
        sb.AppendLine("            <div class=\"distribution-chart\">");

        // Bar widths are relative to the largest class, not to the total count. With counts 3 and
        // 7, the widths are 42% and 100%, because 300/7 = 42.86 and the int cast truncates it. An
        // empty list falls back to 1 to avoid dividing by zero, but then the loop writes no rows
        // anyway.
        var maxCount = byAngleClass.Any() ? byAngleClass.Max(g => g.Count()) : 1;
        foreach (var group in byAngleClass)
        {
            var pct = (int)(100.0 * group.Count() / maxCount);
            sb.AppendLine($"                <div class=\"distribution-row\">");
            sb.AppendLine($"                    <span class=\"distribution-label\">{GetBendAngleClassLabel(group.Key)}</span>");
            sb.AppendLine($"                    <div class=\"distribution-bar-container\">");
            sb.AppendLine($"                        <div class=\"distribution-bar\" style=\"width: {pct}%\"></div>");
            sb.AppendLine($"                        <span class=\"distribution-count\">{group.Count()}</span>");
            sb.AppendLine($"                    </div>");
            sb.AppendLine($"                </div>");
        }

        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // The analysis section is closed before the details are added, so the details become a
        // separate sibling section rather than a nested one.
        sb.AppendLine("    </section>");

        // Individual bend details with plots (if enabled)
        if (options.IncludeBendPlots)
        {
            // Whether detail cards are written depends only on IncludeBendPlots. The per-sensor
            // plot flags then decide which images each card holds.
            BuildBendDetailsSection(sb, reportData, options);
        }
    }

    /// <summary>
    /// Writes the "9. Bend Details" section, with one card per non-dismissed bend. The cards follow
    /// the same time order as the summary table rows.
    /// </summary>
    private void BuildBendDetailsSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"bend-details\" class=\"report-section\">");
        sb.AppendLine("        <h2>9. Bend Details</h2>");

        // ToList materializes the sorted sequence before the cards are appended.
        foreach (var bend in reportData.Bends.Where(b => !b.IsDismissed).OrderBy(b => b.StartTime).ToList())
        {
            // Each card gets the same options and reportData, so units and plot choices are
            // identical across all cards.
            BuildBendDetailCard(sb, bend, options, reportData);
        }

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Appends one article for a bend. It reuses the stoppage card's CSS class names, so bends and
    /// stoppages share layout rules, and it adds the row class used in the table for colouring. The
    /// "bend-N" id is what the table's links point to.
    /// </summary>
    private void BuildBendDetailCard(StringBuilder sb, Bend bend, ReportExportOptions options, ReportData reportData)
    {
        var angleLabel = GetBendAngleClassLabel(bend.AngleClass);
        var rowClass = GetBendRowClass(bend);
        var pressureUnit = reportData.PressureUnit;
        var tempUnit = reportData.TemperatureUnit;

        sb.AppendLine($"        <article id=\"bend-{bend.BendNumber}\" class=\"stoppage-detail {rowClass}\">");
        // The heading shows both the class label and the measured angle, so a 43.2° bend classed
        // as Degree45 reads "45° Bend (43.2°)".
        sb.AppendLine($"            <h3>Bend #{bend.BendNumber} - {angleLabel} ({bend.AngleDegrees:F1}°)</h3>");

        // Show difficulty alert if applicable
        if (bend.DifficultyLevel != BendDifficultyLevel.None)
        {
            // Each difficulty level picks a background colour, border colour, icon and label for
            // the banner. The default arm is reached for any value other than Severe, Moderate,
            // Minor or None.
            var (alertBg, alertBorder, alertIcon, alertLabel) = bend.DifficultyLevel switch
            {
                BendDifficultyLevel.Severe => ("#FFEBEE", "#EF9A9A", "🛑", "Severe Difficulty"),
                BendDifficultyLevel.Moderate => ("#FFF3CD", "#FFE69C", "⚠️", "Moderate Difficulty"),
                BendDifficultyLevel.Minor => ("#E3F2FD", "#90CAF9", "⚡", "Minor Vibration"),
                _ => ("#E8F5E9", "#A5D6A7", "✓", "Normal")
            };
            sb.AppendLine($"            <div class=\"alert-banner\" style=\"margin: 10px 0; padding: 10px 15px; background: {alertBg}; border: 1px solid {alertBorder}; border-radius: 4px;\">");
            // The banner text prefers PerformanceNote and falls back to PerformanceStatus when the
            // note is null. Either one is HTML-escaped.
            sb.AppendLine($"                <strong>{alertIcon} {alertLabel}:</strong> {EscapeHtml(bend.PerformanceNote ?? bend.PerformanceStatus)}");
            if (bend.NearbyVibrationEventNumbers.Count > 0)
            {
                // At most three event numbers are listed. Any extra ones are counted, so events 4,
                // 9, 12, 15 and 20 render as "#4, #9, #12 +2 more".
                var eventRefs = string.Join(", ", bend.NearbyVibrationEventNumbers.Take(3).Select(n => $"#{n}"));
                if (bend.NearbyVibrationEventNumbers.Count > 3)
                    eventRefs += $" +{bend.NearbyVibrationEventNumbers.Count - 3} more";
                sb.AppendLine($"                <br/><span style=\"color: #666; font-size: 0.9em;\">Related vibration events: {eventRefs}</span>");
            }
            sb.AppendLine($"            </div>");
        }

        sb.AppendLine($"            <div class=\"stoppage-content\">");
        sb.AppendLine($"                <div class=\"stoppage-info\" style=\"flex: 1;\">");
        sb.AppendLine($"                    <table class=\"detail-table\">");
        sb.AppendLine($"                        <tr><th>Start Time</th><td>{bend.StartTime:yyyy-MM-dd HH:mm:ss.fff}</td></tr>");
        sb.AppendLine($"                        <tr><th>End Time</th><td>{bend.EndTime:yyyy-MM-dd HH:mm:ss.fff}</td></tr>");
        sb.AppendLine($"                        <tr><th>Duration</th><td>{bend.Duration.TotalSeconds:F2} seconds</td></tr>");
        sb.AppendLine($"                        <tr><th>Angle</th><td>{bend.AngleDegrees:F1}°</td></tr>");
        sb.AppendLine($"                        <tr><th>Classification</th><td>{angleLabel}</td></tr>");
        sb.AppendLine($"                        <tr><th>Performance</th><td>{bend.PerformanceStatus}</td></tr>");

        if (bend.NearbyVibrationEventNumbers.Count > 0)
        {
            // The label and colour switch to "High Shock" in red only when HasHighShockNearby is
            // set. Otherwise the row reads "Vibration" in orange.
            var shockLabel = bend.HasHighShockNearby ? "High Shock" : "Vibration";
            var severityColor = bend.HasHighShockNearby ? "#C62828" : "#E65100";
            // The plural "s" is added only for more than one event, so a single event reads "(1
            // event)".
            sb.AppendLine($"                        <tr><th>Nearby {shockLabel}</th><td style=\"color: {severityColor};\">{bend.MaxNearbyVibrationMagnitude:F1}g peak ({bend.NearbyVibrationEventNumbers.Count} event{(bend.NearbyVibrationEventNumbers.Count > 1 ? "s" : "")})</td></tr>");
        }

        sb.AppendLine($"                        <tr><th>Peak Angular Velocity</th><td>{bend.PeakAngularVelocity:F1}°/s</td></tr>");
        // Unlike the summary table, this row uses GetBendAxisLabel.
        sb.AppendLine($"                        <tr><th>Primary Axis</th><td>{GetBendAxisLabel(bend.PrimaryAxis)}</td></tr>");

        if (bend.AveragePressure.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Pressure</th><td>{bend.AveragePressure:F0} {pressureUnit}</td></tr>");
        // The range row needs both the minimum and the maximum. If only one is known, the row is
        // left out.
        if (bend.MinPressure.HasValue && bend.MaxPressure.HasValue)
            sb.AppendLine($"                        <tr><th>Pressure Range</th><td>{bend.MinPressure:F0} - {bend.MaxPressure:F0} {pressureUnit}</td></tr>");
        if (bend.AverageTemperature.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Temperature</th><td>{bend.AverageTemperature:F1} {tempUnit}</td></tr>");

        // This row appears only if the card is built for a dismissed bend.
        if (bend.IsDismissed)
            sb.AppendLine($"                        <tr><th>Status</th><td class=\"dismissed\">Dismissed</td></tr>");

        sb.AppendLine($"                    </table>");

        // Only the notes are escaped here. Whitespace-only notes produce no block.
        if (!string.IsNullOrWhiteSpace(bend.Notes))
        {
            sb.AppendLine($"                    <div class=\"stoppage-notes\">");
            sb.AppendLine($"                        <h4>Notes</h4>");
            sb.AppendLine($"                        <p>{EscapeHtml(bend.Notes)}</p>");
            sb.AppendLine($"                    </div>");
        }

        // stoppage-info is closed before the orientation block, which mirrors the stoppage card
        // layout.
        sb.AppendLine($"                </div>"); // Close stoppage-info

        // Add orientation display if available
        if (bend.TiltAngle.HasValue && bend.ClockPosition.HasValue)
        {
            // The heading always says midpoint, unlike stoppage cards, which can also say launch
            // or receive.
            sb.AppendLine($"                <div class=\"orientation-display\">");
            sb.AppendLine($"                    <h4>Pig Orientation at Midpoint</h4>");
            sb.AppendLine(GenerateOrientationSvg(bend.TiltAngle, bend.ClockPosition));
            sb.AppendLine($"                    <div class=\"orientation-values\">");
            sb.AppendLine($"                        <span><span class=\"label\">Tilt:</span> <span class=\"tilt\">{bend.TiltAngle:F1}°</span></span>");
            sb.AppendLine($"                        <span><span class=\"label\">Clock:</span> <span class=\"clock\">{bend.ClockPosition:F1}°</span></span>");
            sb.AppendLine($"                    </div>");
            sb.AppendLine($"                </div>");
        }

        sb.AppendLine($"            </div>"); // Close stoppage-content

        // Add plot sequence
        sb.AppendLine($"            <div class=\"stoppage-plots\">");

        if (options.IncludeGyroscopePlots)
        {
            sb.AppendLine($"                <figure class=\"plot-figure\">");
            // Bend plot files use the "bend_" prefix with a three-digit padded number, so bend 12
            // points to "bend_012_gyro.jpg".
            sb.AppendLine($"                    <img src=\"assets/plots/bend_{bend.BendNumber:D3}_gyro.jpg\" alt=\"Gyroscope\" />");
            sb.AppendLine($"                    <figcaption>Gyroscope data showing angular velocity during bend</figcaption>");
            sb.AppendLine($"                </figure>");
        }

        if (options.IncludeAccelerometerPlots)
        {
            sb.AppendLine($"                <figure class=\"plot-figure\">");
            // The accelerometer image follows the same pattern with the "_accel" suffix.
            sb.AppendLine($"                    <img src=\"assets/plots/bend_{bend.BendNumber:D3}_accel.jpg\" alt=\"Accelerometer\" />");
            sb.AppendLine($"                    <figcaption>Accelerometer data during bend</figcaption>");
            sb.AppendLine($"                </figure>");
        }

        if (options.IncludePressurePlots)
        {
            sb.AppendLine($"                <figure class=\"plot-figure\">");
            // The pressure image uses the "_pressure" suffix.
            sb.AppendLine($"                    <img src=\"assets/plots/bend_{bend.BendNumber:D3}_pressure.jpg\" alt=\"Pressure\" />");
            sb.AppendLine($"                    <figcaption>Pressure data during bend</figcaption>");
            sb.AppendLine($"                </figure>");
        }

        if (options.IncludeTemperaturePlots)
        {
            sb.AppendLine($"                <figure class=\"plot-figure\">");
            // The temperature image uses the "_temp" suffix, matching the stoppage naming.
            sb.AppendLine($"                    <img src=\"assets/plots/bend_{bend.BendNumber:D3}_temp.jpg\" alt=\"Temperature\" />");
            sb.AppendLine($"                    <figcaption>Temperature data during bend</figcaption>");
            sb.AppendLine($"                </figure>");
        }

        sb.AppendLine($"            </div>"); // Close stoppage-plots

        sb.AppendLine($"        </article>");
    }

    /// <summary>
    /// Maps each known angle class to a display label. Unknown and any unlisted value both give
    /// "Unknown", so new enum members show as Unknown until a case is added here.
    /// </summary>
    private static string GetBendAngleClassLabel(BendAngleClass angleClass) => angleClass switch
    {
        BendAngleClass.Unknown => "Unknown",
        BendAngleClass.Degree15 => "15° Bend",
        BendAngleClass.Degree30 => "30° Bend",
        BendAngleClass.Degree45 => "45° Bend",
        BendAngleClass.Degree60 => "60° Bend",
        BendAngleClass.Degree75 => "75° Bend",
        BendAngleClass.Degree90 => "90° Bend",
        BendAngleClass.Greater90 => ">90° Bend",
        _ => "Unknown"
    };

    /// <summary>
    /// Axis names for the detail card. X, Y and Z each get a label, and any other value gives
    /// "Unknown".
    /// </summary>
    private static string GetBendAxisLabel(BendAxis axis) => axis switch
    {
        BendAxis.X => "Pitch",
        BendAxis.Y => "Vertical",
        BendAxis.Z => "Horizontal",
        _ => "Unknown"
    };

    /// <summary>
    /// Gets the CSS class for a bend table row based on classification.
    /// </summary>
    private static string GetBendRowClass(Bend bend)
    {
        // Check difficulty level first - most operator-relevant
        if (bend.DifficultyLevel == BendDifficultyLevel.Severe)
            return "row-danger";
        // Checks run from Severe down to Minor, and the first match wins, so difficulty always
        // overrides the angle-based class. Moderate shares "row-warning" with mid-angle bends, so
        // the two can't be told apart by row colour.
        if (bend.DifficultyLevel == BendDifficultyLevel.Moderate)
            return "row-warning";
        // Only when no difficulty level matches does the angle class decide. A 90° bend at None
        // gives "row-critical", a 30° bend gives an empty string, and a 90° bend at Minor gives
        // "row-info".
        if (bend.DifficultyLevel == BendDifficultyLevel.Minor)
            return "row-info";

        // Then check angle class for severity
        return bend.AngleClass switch
        {
            BendAngleClass.Degree90 or BendAngleClass.Greater90 => "row-critical",
            BendAngleClass.Degree45 or BendAngleClass.Degree60 or BendAngleClass.Degree75 => "row-warning",
            _ => ""
        };
    }

    #endregion
}
