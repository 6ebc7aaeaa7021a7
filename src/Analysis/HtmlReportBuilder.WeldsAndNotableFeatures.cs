/*
 * Writes two HTML sections of the report into a shared StringBuilder: a weld detection and speed
 * section, and a notable features section. A small helper maps feature types to display labels.
 * Both section builders work out their own heading number by starting at 8 and adding one for each
 * bend section the options enable, and the notable features builder also adds one for the weld
 * section. Headings therefore follow the rendered order only when the sections are emitted in that
 * order under the same option checks. Neither method returns anything, and each opens and closes
 * its own section element.
 */
using System.Text;
using PigViewAnalytics.Core.Processing;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds HTML reports from analysis data.
/// Generates a self-contained HTML file with embedded charts and data tables.
/// </summary>
public partial class HtmlReportBuilder
{
    #region Weld Report Sections

    /// <summary>
    /// Writes the weld section every time it is called, because this method checks neither
    /// options.IncludeWeldSummary nor WeldCount. Parts whose source data is null are skipped, so a
    /// result with no speed profile and no detection result still gets the disclaimer, the weld
    /// count and a closed section.
    /// </summary>
    private void BuildWeldAnalysisSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        var weldDetection = reportData.WeldDetectionResult;
        var speedProfile = reportData.SpeedProfile;

        // Calculate dynamic section number
        int sectionNumber = 8;
        // The plot section counts only inside the summary check. Bends with summary and plots
        // enabled give 10, and bends with the summary only give 9. With no bends the result is 8,
        // even when IncludeBendPlots is true.
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary)
        {
            sectionNumber++;
            if (options.IncludeBendPlots)
            {
                sectionNumber++;
            }
        }

        sb.AppendLine("    <section id=\"weld-analysis\" class=\"report-section\">");
        // The ampersand is already written as an entity because this literal goes straight into
        // the markup.
        sb.AppendLine($"        <h2>{sectionNumber}. Weld Detection &amp; Speed Analysis</h2>");

        // Data Quality Disclaimer Box
        sb.AppendLine("        <div class=\"disclaimer-box\">");
        sb.AppendLine("            <h4>&#9888; Data Quality Notice</h4>");
        sb.AppendLine("            <p>Weld detection is based on analysis of vibration signatures in accelerometer data. Results are significantly affected by how the data logger is mounted in the pig&mdash;devices that are loosely mounted or not mechanically coupled to the pig body may experience excessive movement and vibration, leading to missed detections or false positives.</p>");
        sb.AppendLine("            <p>Welds may be missed or misinterpreted depending on signal quality, pig speed, and pipeline conditions. <strong>All weld counts, speed estimates, and derived measurements should be considered estimates</strong> and verified against pipeline records where available.</p>");
        sb.AppendLine("        </div>");

        // Weld Detection Summary
        sb.AppendLine("        <div class=\"summary-statistics\">");
        sb.AppendLine("            <h3>Weld Detection Summary</h3>");
        sb.AppendLine($"            <div class=\"stat-grid\">");
        // The headline count comes from reportData.WeldCount, not from the detection result, and
        // N0 adds thousands separators, so 1234 shows as "1,234".
        sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{reportData.WeldCount:N0}</span><span class=\"stat-label\">Welds Detected</span></div>");

        // Distance estimate: integrated distance, else weld count times joint length
        if (speedProfile?.TotalIntegratedDistanceMiles != null && reportData.WeldCount > 0)
        {
            // Integrated distance wins when present. A joint-length estimate is used only as a
            // fallback. If both are null, or WeldCount is zero, no distance stat is written.
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{speedProfile.TotalIntegratedDistanceMiles:F2}</span><span class=\"stat-label\">Est. Distance (miles)</span></div>");
        }
        else if (speedProfile?.JointLengthFeet != null && reportData.WeldCount > 0)
        {
            // One joint is counted per weld. For example, 500 welds times 40 ft gives 20000 ft,
            // and dividing by 5280 gives about 3.79 miles.
            double estimatedFeet = (reportData.WeldCount) * speedProfile.JointLengthFeet.Value;
            double estimatedMiles = estimatedFeet / 5280.0;
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{estimatedMiles:F2}</span><span class=\"stat-label\">Est. Distance (miles)</span></div>");
        }

        // Detection quality info
        if (weldDetection != null)
        {
            // The gap between total and valid counts is reported as filtered detections. For
            // example, 120 total and 112 valid shows 8, and a zero or negative gap writes no stat.
            int filteredCount = weldDetection.TotalWeldCount - weldDetection.ValidWeldCount;
            if (filteredCount > 0)
                sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{filteredCount}</span><span class=\"stat-label\">Filtered (Low Confidence)</span></div>");

            // Quality score
            if (weldDetection.Quality != null)
            {
                // OverallQualityScore is read as a fraction, so 0.874 becomes 87.4 and prints as
                // "87%" with F0.
                var qualityPercent = weldDetection.Quality.OverallQualityScore * 100;
                sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{qualityPercent:F0}%</span><span class=\"stat-label\">Detection Quality</span></div>");
            }
        }

        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Speed/Interval Summary
        if (speedProfile != null)
        {
            sb.AppendLine("        <div class=\"summary-statistics\">");
            sb.AppendLine("            <h3>Weld Timing Profile</h3>");
            sb.AppendLine("            <p>Speed estimates are derived from the time between consecutive weld detections. Accuracy depends on consistent weld detection and correct joint length configuration.</p>");
            sb.AppendLine("            <div class=\"stat-grid\">");

            // Each interval stat is written independently, so a profile with only an average
            // interval produces a single grid item.
            if (speedProfile.AverageIntervalSeconds.HasValue)
            {
                sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{speedProfile.AverageIntervalSeconds:F2}s</span><span class=\"stat-label\">Avg Weld Interval</span></div>");
            }
            if (speedProfile.MinIntervalSeconds.HasValue)
            {
                sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{speedProfile.MinIntervalSeconds:F2}s</span><span class=\"stat-label\">Min Interval (Fastest)</span></div>");
            }
            if (speedProfile.MaxIntervalSeconds.HasValue)
            {
                sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{speedProfile.MaxIntervalSeconds:F2}s</span><span class=\"stat-label\">Max Interval (Slowest)</span></div>");
            }

            sb.AppendLine("            </div>");

            // Speed stats only when real units (joint length) are available
            if (speedProfile.HasRealUnits && speedProfile.JointLengthFeet.HasValue)
            {
                sb.AppendLine("            <h4>Estimated Speed (based on configured joint length)</h4>");
                // F0 rounds the joint length to whole feet, so 39.6 shows as "40 ft".
                sb.AppendLine($"            <p><em>Joint length: {speedProfile.JointLengthFeet:F0} ft</em></p>");
                sb.AppendLine("            <div class=\"stat-grid\">");
                if (speedProfile.AverageSpeedMph.HasValue)
                {
                    // The tilde prefix marks each speed as an estimate. Each of the three speeds
                    // is written only when its nullable value is present.
                    sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">~{speedProfile.AverageSpeedMph:F1} mph</span><span class=\"stat-label\">Avg Speed (est.)</span></div>");
                }
                if (speedProfile.MaxSpeedMph.HasValue)
                {
                    sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">~{speedProfile.MaxSpeedMph:F1} mph</span><span class=\"stat-label\">Max Speed (est.)</span></div>");
                }
                if (speedProfile.MinSpeedMph.HasValue)
                {
                    sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">~{speedProfile.MinSpeedMph:F1} mph</span><span class=\"stat-label\">Min Speed (est.)</span></div>");
                }
                sb.AppendLine("            </div>");
            }
            else
            {
                sb.AppendLine("            <p><em>Note: Speed estimates are not available because joint length was not configured. Only weld timing intervals are shown.</em></p>");
            }

            sb.AppendLine("        </div>");
        }

        // Detection Parameters
        if (weldDetection?.Config != null)
        {
            // These rows are built by concatenation with explicit ToString formats. The threshold
            // multiplier shows one decimal, the minimum threshold three decimals in g, and transit
            // time two decimals in seconds.
            var config = weldDetection.Config;
            sb.AppendLine("        <div class=\"detection-parameters\">");
            sb.AppendLine("            <h3>Detection Parameters</h3>");
            sb.AppendLine("            <table class=\"parameter-table\">");
            sb.AppendLine("                <tr><td>Decimation Factor</td><td>" + config.DecimationFactor + "</td></tr>");
            sb.AppendLine("                <tr><td>Threshold Multiplier</td><td>" + config.ThresholdMultiplier.ToString("F1") + "x baseline</td></tr>");
            sb.AppendLine("                <tr><td>Minimum Threshold</td><td>" + config.MinimumThreshold.ToString("F3") + " g</td></tr>");
            sb.AppendLine("                <tr><td>Pig Transit Time</td><td>" + config.PigTransitTimeSeconds.ToString("F2") + " s</td></tr>");
            // This joint length comes from the detection config, not from the speed profile used
            // above, so the two can differ or one can be absent.
            if (config.ExpectedJointLengthFeet != null)
            {
                sb.AppendLine("                <tr><td>Expected Joint Length</td><td>" + config.ExpectedJointLengthFeet.Value.ToString("F0") + " ft</td></tr>");
            }
            sb.AppendLine("            </table>");
            sb.AppendLine("        </div>");
        }

        // Closes the section opened at the top, whichever optional blocks were written in between.
        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Dismissed features are removed before anything else. If none remain, the method writes
    /// nothing at all, not even an empty section.
    /// </summary>
    private void BuildNotableFeaturesSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        var notableFeatures = reportData.NotableFeatures.Where(f => !f.IsDismissed).ToList();
        if (notableFeatures.Count == 0)
        {
            return; // Don't generate section if no notable features
        }

        // The joint length comes from the speed profile. When it is null, the table header drops
        // its distance label and the same null is passed to FormatWeldWithDistance.
        var jointLengthFeet = reportData.SpeedProfile?.JointLengthFeet;

        // Calculate dynamic section number
        int sectionNumber = 8;
        if (reportData.Bends.Count > 0 && options.IncludeBendSummary)
        {
            sectionNumber++;
            if (options.IncludeBendPlots)
            {
                sectionNumber++;
            }
        }
        // The weld section counts only when there are welds and the weld summary is enabled. For
        // example, bends with summary and plots plus welds with the summary numbers this section
        // 11.
        if (reportData.WeldCount > 0 && options.IncludeWeldSummary)
        {
            sectionNumber++;
        }

        sb.AppendLine("    <section id=\"notable-features\" class=\"report-section\">");
        sb.AppendLine($"        <h2>{sectionNumber}. Notable Features</h2>");
        sb.AppendLine("        <p>Notable features are locations where significant changes in weld amplitude and/or spacing patterns were detected. These may indicate diameter changes, wall thickness variations, or other pipeline anomalies that warrant investigation.</p>");
        sb.AppendLine("        <div class=\"disclaimer-box info\">");
        sb.AppendLine("            <p><strong>Note:</strong> Notable features are inferred from changes in vibration patterns and should be verified against pipeline records. Changes in weld amplitude or spacing can have multiple causes including diameter changes, wall thickness variations, coating changes, or variations in pig speed.</p>");
        sb.AppendLine("        </div>");

        // Summary counts
        sb.AppendLine("        <div class=\"summary-statistics\">");
        sb.AppendLine("            <h3>Summary</h3>");
        sb.AppendLine("            <div class=\"stat-grid\">");
        sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{notableFeatures.Count}</span><span class=\"stat-label\">Notable Features</span></div>");

        // Only these three types get breakdown stats. Features of any other type count toward the
        // total but toward none of these, so the breakdown can sum to less than the total.
        int likelyDiameterChangeCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.DiameterChange);
        int amplitudeOnlyCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.AmplitudeChange);
        int spacingOnlyCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.SpacingChange);

        if (likelyDiameterChangeCount > 0)
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{likelyDiameterChangeCount}</span><span class=\"stat-label\">Likely Diameter Changes</span></div>");
        }
        if (amplitudeOnlyCount > 0)
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{amplitudeOnlyCount}</span><span class=\"stat-label\">Amplitude Changes Only</span></div>");
        }
        if (spacingOnlyCount > 0)
        {
            sb.AppendLine($"                <div class=\"stat-item\"><span class=\"stat-value\">{spacingOnlyCount}</span><span class=\"stat-label\">Spacing Changes Only</span></div>");
        }

        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Detailed table
        sb.AppendLine("        <div class=\"data-table-container\">");
        sb.AppendLine("            <h3>Notable Features Table</h3>");

        // Count features in rough sections
        int roughSectionCount = notableFeatures.Count(f => f.InRoughSection);
        // The caution banner appears only when at least one remaining feature lies in a rough
        // section. Its count excludes features that are only in elevated baseline sections.
        if (roughSectionCount > 0)
        {
            sb.AppendLine("            <div style=\"background: #FFF3E0; border-left: 4px solid #FF9800; padding: 10px; margin-bottom: 15px; border-radius: 4px;\">");
            // The variation selector after the warning sign asks browsers to draw it as an emoji,
            // matching the icon placed on rough rows below.
            sb.AppendLine($"                <strong>Note:</strong> {roughSectionCount} feature(s) marked with ⚠\uFE0F occur in rough sections with elevated baseline activity. ");
            sb.AppendLine("                These may be detection artifacts rather than real pipeline changes - interpret with caution.");
            sb.AppendLine("            </div>");
        }

        sb.AppendLine("            <table class=\"data-table\">");
        sb.AppendLine("                <thead>");
        sb.AppendLine("                    <tr>");
        sb.AppendLine("                        <th>#</th>");
        sb.AppendLine("                        <th>Time</th>");
        // The header gains "/ Distance" only when a joint length exists, which matches the value
        // passed to FormatWeldWithDistance for each row.
        sb.AppendLine("                        <th>Weld #" + (jointLengthFeet.HasValue ? " / Distance" : "") + "</th>");
        sb.AppendLine("                        <th>Classification</th>");
        sb.AppendLine("                        <th>Amplitude Change</th>");
        sb.AppendLine("                        <th>Spacing Change</th>");
        sb.AppendLine("                        <th>Description</th>");
        sb.AppendLine("                    </tr>");
        sb.AppendLine("                </thead>");
        sb.AppendLine("                <tbody>");

        // Rows are ordered by Timestamp rather than FeatureNumber, so the # column shows feature
        // numbers in whatever order the times produce.
        foreach (var feature in notableFeatures.OrderBy(f => f.Timestamp))
        {
            var rowClass = feature.FeatureType == NotableFeatureType.DiameterChange ? "row-warning" : "";
            // Rough section takes precedence over elevated baseline, both here for the row
            // background and below for the icon, so a feature flagged as both gets only the rough
            // styling.
            var roughWarningStyle = feature.InRoughSection ? "background: #FFF8E1;" : (feature.InElevatedBaselineSection ? "background: #FFFDE7;" : "");
            var typeLabel = GetNotableFeatureTypeLabel(feature.FeatureType);
            // The three-section format shows a sign and whole percent. For example, 12.6 gives
            // "+13%" and -3.2 gives "-3%". A value such as 0.3 rounds to zero and falls to the
            // third section, giving "0%", and null gives "--".
            var amplitudeChangeStr = feature.AmplitudeChangePercent.HasValue ? $"{feature.AmplitudeChangePercent:+0;-0;0}%" : "--";
            var spacingChangeStr = feature.SpacingChangePercent.HasValue ? $"{feature.SpacingChangePercent:+0;-0;0}%" : "--";

            string weldWithDistance = FormatWeldWithDistance(feature.WeldNumber, jointLengthFeet);

            string roughWarningIcon = "";
            if (feature.InRoughSection)
            {
                // The title attribute supplies hover text explaining the icon, and the help cursor
                // hints that it exists.
                roughWarningIcon = " <span title=\"In rough section - may be detection artifact\" style=\"color: #FF9800; cursor: help;\">⚠\uFE0F</span>";
            }
            else if (feature.InElevatedBaselineSection)
            {
                roughWarningIcon = " <span title=\"In elevated baseline section\" style=\"color: #FFC107; cursor: help;\">⚡</span>";
            }

            sb.AppendLine($"                    <tr class=\"{rowClass}\" style=\"{roughWarningStyle}\">");
            sb.AppendLine($"                        <td>{feature.FeatureNumber}{roughWarningIcon}</td>");
            // The time shows month, day and time only, with no year or fractional seconds.
            sb.AppendLine($"                        <td>{feature.Timestamp:MM-dd HH:mm:ss}</td>");
            sb.AppendLine($"                        <td>{weldWithDistance}</td>");
            sb.AppendLine($"                        <td>{typeLabel}</td>");
            sb.AppendLine($"                        <td>{amplitudeChangeStr}</td>");
            sb.AppendLine($"                        <td>{spacingChangeStr}</td>");
            // The description passes through EscapeHtml, with null treated as empty. When the
            // reliability note is non-empty, it is appended in parentheses inside a grey italic
            // element.
            sb.AppendLine($"                        <td>{EscapeHtml(feature.Description ?? "")}{(string.IsNullOrEmpty(feature.ReliabilityNote) ? "" : " <em style=\"color: #999; font-size: 11px;\">(" + feature.ReliabilityNote + ")</em>")}</td>");
            sb.AppendLine("                    </tr>");
        }

        sb.AppendLine("                </tbody>");
        sb.AppendLine("            </table>");
        sb.AppendLine("        </div>");
        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Maps each known feature type to its table label, and any other value becomes "Unknown". The
    /// diameter label carries "Likely" to match the summary stat's wording.
    /// </summary>
    private static string GetNotableFeatureTypeLabel(NotableFeatureType featureType)
    {
        return featureType switch
        {
            NotableFeatureType.DiameterChange => "Likely Diameter Change",
            NotableFeatureType.AmplitudeChange => "Amplitude Change",
            NotableFeatureType.SpacingChange => "Spacing Change",
            _ => "Unknown"
        };
    }

    #endregion
}
