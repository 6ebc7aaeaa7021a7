/*
 * Renders the Run Health Dashboard section of an HTML report, and turns a markdown-like summary
 * into styled HTML. BuildRunHealthDashboard filters stoppages and bends from ReportData and hands
 * them to three status helpers. Each helper returns a six-string tuple of colours and text. The
 * method then writes three status cards, a key-metrics row and optional overview plot figures into
 * the caller's StringBuilder. FormatAISummaryToHtml walks the summary one line at a time and
 * tracks whether a list is open. ConvertBoldMarkers turns inline bold pairs into strong tags and
 * passes all other text through EscapeHtml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PigViewAnalytics.Core.Processing;
using Microsoft.Extensions.Logging;

namespace PigViewAnalytics.Core.Analysis
{
    public partial class HtmlReportBuilder
    {
        /// <summary>
        /// Format an AI-generated markdown-like summary into HTML with proper styling.
        /// Handles bold headers (**text**), bullet points, and paragraphs.
        /// </summary>
        private string FormatAISummaryToHtml(string summary)
        {
            var sb = new StringBuilder();
            // Splits on '\n' only; a trailing '\r' from Windows line endings is removed by the
            // Trim on each line below.
            var lines = summary.Split('\n');
            // Tracks whether a <ul> is open. Every non-bullet branch closes it before writing, and
            // the end of the method closes it, so the emitted list tags always pair up.
            bool inList = false;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Blank lines are skipped without closing an open list, so bullets separated by
                // blank lines still end up in one <ul>.
                if (string.IsNullOrEmpty(line)) continue;

                // Check for markdown headers (lines starting with ** and containing :)
                if (line.StartsWith("**") && line.Contains("**:"))
                {
                    // This branch is tested before the section-title branch. A line such as
                    // "**SCORE**: 82" lands here, while "**TITLE:**" has ":**" rather than "**:"
                    // and falls through to the later branch.
                    if (inList) { sb.AppendLine("            </ul>"); inList = false; }
                    
                    // Example "**SCORE**: 82 - GOOD": "**:" is found at index 7, headerKey is
                    // Substring(2, 5) = "SCORE", and rest is the text after index 9, trimmed to
                    // "82 - GOOD".
                    var colonIndex = line.IndexOf("**:");
                    var headerKey = line.Substring(2, colonIndex - 2);
                    var rest = line.Substring(colonIndex + 3).Trim();
                    
                    // Determine color based on content
                    string headerColor = "#1976D2";
                    // Matches are case-sensitive and the first match wins, so a key containing
                    // both "CRITICAL" and "SCORE" is red, not score blue; anything unmatched keeps
                    // the default blue.
                    if (headerKey.Contains("CRITICAL") || headerKey.Contains("POOR"))
                        headerColor = "#C62828";
                    else if (headerKey.Contains("WARNING") || headerKey.Contains("ACTION"))
                        headerColor = "#E65100";
                    else if (headerKey.Contains("SCORE"))
                        headerColor = "#1565C0";
                    
                    sb.AppendLine($"            <h4 style=\"color: {headerColor}; margin: 20px 0 10px 0; font-size: 1.1em; border-bottom: 1px solid #E0E0E0; padding-bottom: 5px;\">{EscapeHtml(headerKey)}</h4>");
                    
                    // When nothing follows the colon, only the heading is written and no paragraph
                    // follows it.
                    if (!string.IsNullOrEmpty(rest))
                    {
                        // Score needs special highlighting
                        if (headerKey.Contains("SCORE"))
                        {
                            // EXCELLENT or GOOD is tested before FAIR and POOR, so text containing
                            // both "GOOD" and "POOR" turns green; text with none of the words gets
                            // dark grey.
                            string scoreColor = rest.Contains("EXCELLENT") || rest.Contains("GOOD") ? "#2E7D32" : 
                                                rest.Contains("FAIR") ? "#F57C00" : 
                                                rest.Contains("POOR") || rest.Contains("CRITICAL") ? "#C62828" : "#333";
                            sb.AppendLine($"            <p style=\"font-size: 1.2em; font-weight: bold; color: {scoreColor}; margin: 0 0 15px 0;\">{EscapeHtml(rest)}</p>");
                        }
                        else
                        {
                            sb.AppendLine($"            <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">{EscapeHtml(rest)}</p>");
                        }
                    }
                }
                // Check for bullet points
                else if (line.StartsWith("- ") || line.StartsWith("• "))
                {
                    // The <ul> opens only for the first bullet of a run; later bullets append to
                    // the same list until a non-bullet line closes it.
                    if (!inList) { sb.AppendLine("            <ul style=\"margin: 10px 0; padding-left: 25px;\">"); inList = true; }
                    // Both markers are two characters long (dash plus space, or the bullet
                    // character plus space), so Substring(2) removes the marker in either case.
                    var content = line.Substring(2).Trim();
                    
                    // Check for warning indicators
                    string bulletStyle = content.Contains("⚠️") ? "color: #E65100; font-weight: 500;" : "color: #37474F;";
                    
                    // Convert **bold** to <strong>
                    content = ConvertBoldMarkers(content);
                    
                    // Content goes in as-is because ConvertBoldMarkers has already escaped it;
                    // escaping it a second time would double-encode entities.
                    sb.AppendLine($"                <li style=\"margin-bottom: 8px; {bulletStyle}\">{content}</li>");
                }
                // Check for section-level bold (like **RUN CHARACTER ANALYSIS:**)
                else if (line.StartsWith("**") && line.EndsWith(":**"))
                {
                    if (inList) { sb.AppendLine("            </ul>"); inList = false; }
                    // Removes the leading "**" and the trailing ":**" (five characters in all), so
                    // "**RUN CHARACTER ANALYSIS:**" becomes "RUN CHARACTER ANALYSIS".
                    var sectionTitle = line.Substring(2, line.Length - 5);
                    // Section titles always use the default blue with no underline border, unlike
                    // the keyword-coloured key headings above.
                    sb.AppendLine($"            <h4 style=\"color: #1976D2; margin: 20px 0 10px 0; font-size: 1.1em;\">{EscapeHtml(sectionTitle)}</h4>");
                }
                // Regular paragraph
                else
                {
                    // Any line that is not a heading or bullet closes an open list and becomes a
                    // paragraph that can still contain inline bold.
                    if (inList) { sb.AppendLine("            </ul>"); inList = false; }
                    var content = ConvertBoldMarkers(line);
                    sb.AppendLine($"            <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">{content}</p>");
                }
            }

            // Closes a list left open when the summary ends on bullets.
            if (inList) sb.AppendLine("            </ul>");
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Convert **text** to <strong>text</strong>
        /// </summary>
        private string ConvertBoldMarkers(string text)
        {
            // The result is built in pieces: escaped plain text between bold pairs, and escaped
            // text inside <strong> for each pair.
            var result = new StringBuilder();
            // pos marks the first character not yet copied into the result.
            var pos = 0;
            
            // Handle **text** patterns
            while (pos < text.Length)
            {
                // Markers are paired in order: the next "**" opens a span and the one after it
                // closes it.
                var firstIdx = text.IndexOf("**", pos);
                if (firstIdx < 0) break;
                var secondIdx = text.IndexOf("**", firstIdx + 2);
                // A "**" with no partner stops the loop, and the code after the loop copies it
                // literally, escaped.
                if (secondIdx < 0) break;
                
                // Example "a **b** c **d": the pair at indexes 2 and 5 yields "a " and
                // <strong>b</strong>, and pos becomes 7. The next "**" at 10 has no partner, so "
                // c **d" is appended as plain text. "****" yields an empty <strong></strong>.
                var innerText = text.Substring(firstIdx + 2, secondIdx - firstIdx - 2);
                result.Append(EscapeHtml(text.Substring(pos, firstIdx - pos)));
                result.Append($"<strong>{EscapeHtml(innerText)}</strong>");
                pos = secondIdx + 2;
            }
            
            // Skipped when the last bold pair ends the text, since nothing remains to copy.
            if (pos < text.Length)
            {
                result.Append(EscapeHtml(text.Substring(pos)));
            }
            
            return result.ToString();
        }

        /// <summary>
        /// Builds the Run Health Dashboard - a visual overview of run status.
        /// </summary>
        private void BuildRunHealthDashboard(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            // Calculate key metrics
            var launcher = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
            // Launcher and receiver are the first stoppages of their classification, taken without
            // looking at IsDismissed; both are needed for the run-duration metric.
            var receiver = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);
            // Only non-dismissed entries classified as Stoppage count as mid-run stops. This list
            // drives both the Travel card and the Mid-Run Stops metric.
            var midRunStoppages = reportData.Stoppages.Where(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed).ToList();
            var visibleBends = reportData.Bends.Where(b => !b.IsDismissed).ToList();
            // bendsWithIssues is a subset of visibleBends, so the feature card's "X of Y bends"
            // note compares counts from the same filtered set.
            var bendsWithIssues = visibleBends.Where(b => b.HasIssues).ToList();
            
            // page-break-after puts the dashboard on its own page when printed.
            sb.AppendLine("    <section id=\"run-health-dashboard\" class=\"report-section\" style=\"page-break-after: always;\">");
            sb.AppendLine("        <h2>Run Health Dashboard</h2>");
            sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Visual overview of pig run performance. Click any status card for detailed analysis.</p>");
            
            // Status Cards Grid
            sb.AppendLine("        <div class=\"health-status-grid\" style=\"display: grid; grid-template-columns: repeat(3, 1fr); gap: 20px; margin-bottom: 30px;\">");
            
            // Travel Status Card
            var (travelBg, travelBorder, travelIndicator, travelColor, travelStatus, travelNote) = DetermineTravelStatus(midRunStoppages, reportData);
            // All three cards share this layout. The tuple supplies background, left border,
            // indicator dot colour (also used for its glow), status text colour, status text and
            // note.
            sb.AppendLine($"            <div class=\"health-card\" style=\"background: {travelBg}; border-radius: 12px; padding: 20px; border-left: 6px solid {travelBorder};\">");
            sb.AppendLine("                <div style=\"display: flex; align-items: center; gap: 12px; margin-bottom: 12px;\">");
            sb.AppendLine($"                    <div class=\"status-indicator\" style=\"width: 24px; height: 24px; border-radius: 50%; background: {travelIndicator}; box-shadow: 0 0 8px {travelIndicator};\"></div>");
            sb.AppendLine("                    <h3 style=\"margin: 0; font-size: 1.1rem;\">Travel Status</h3>");
            sb.AppendLine("                </div>");
            sb.AppendLine($"                <p style=\"font-size: 1.4rem; font-weight: bold; margin: 8px 0; color: {travelColor};\">{travelStatus}</p>");
            sb.AppendLine($"                <p style=\"color: #666; font-size: 0.9rem; margin: 0;\">{travelNote}</p>");
            // The stoppage link is written even when there are no mid-run stops.
            sb.AppendLine("                <a href=\"#appendix-stoppages\" style=\"display: inline-block; margin-top: 12px; color: #1976D2; font-size: 0.85rem;\">View Stoppage Details →</a>");
            sb.AppendLine("            </div>");
            
            // Force/Speed Status Card
            var (forceBg, forceBorder, forceIndicator, forceColor, forceStatus, forceNote) = DetermineForceStatus(reportData);
            sb.AppendLine($"            <div class=\"health-card\" style=\"background: {forceBg}; border-radius: 12px; padding: 20px; border-left: 6px solid {forceBorder};\">");
            sb.AppendLine("                <div style=\"display: flex; align-items: center; gap: 12px; margin-bottom: 12px;\">");
            sb.AppendLine($"                    <div class=\"status-indicator\" style=\"width: 24px; height: 24px; border-radius: 50%; background: {forceIndicator}; box-shadow: 0 0 8px {forceIndicator};\"></div>");
            sb.AppendLine("                    <h3 style=\"margin: 0; font-size: 1.1rem;\">Force & Speed</h3>");
            sb.AppendLine("                </div>");
            sb.AppendLine($"                <p style=\"font-size: 1.4rem; font-weight: bold; margin: 8px 0; color: {forceColor};\">{forceStatus}</p>");
            sb.AppendLine($"                <p style=\"color: #666; font-size: 0.9rem; margin: 0;\">{forceNote}</p>");
            // The speed link appears only when some vibration events were counted or a speed
            // profile exists.
            if (reportData.VibrationEventCount > 0 || reportData.SpeedProfile != null)
            {
                sb.AppendLine("                <a href=\"#appendix-speed-weld\" style=\"display: inline-block; margin-top: 12px; color: #1976D2; font-size: 0.85rem;\">View Speed Analysis →</a>");
            }
            sb.AppendLine("            </div>");
            
            // Feature Navigation Card
            var (featureBg, featureBorder, featureIndicator, featureColor, featureStatus, featureNote) = DetermineFeatureStatus(visibleBends, bendsWithIssues);
            sb.AppendLine($"            <div class=\"health-card\" style=\"background: {featureBg}; border-radius: 12px; padding: 20px; border-left: 6px solid {featureBorder};\">");
            sb.AppendLine("                <div style=\"display: flex; align-items: center; gap: 12px; margin-bottom: 12px;\">");
            sb.AppendLine($"                    <div class=\"status-indicator\" style=\"width: 24px; height: 24px; border-radius: 50%; background: {featureIndicator}; box-shadow: 0 0 8px {featureIndicator};\"></div>");
            sb.AppendLine("                    <h3 style=\"margin: 0; font-size: 1.1rem;\">Feature Navigation</h3>");
            sb.AppendLine("                </div>");
            sb.AppendLine($"                <p style=\"font-size: 1.4rem; font-weight: bold; margin: 8px 0; color: {featureColor};\">{featureStatus}</p>");
            sb.AppendLine($"                <p style=\"color: #666; font-size: 0.9rem; margin: 0;\">{featureNote}</p>");
            if (visibleBends.Count > 0)
            {
                // The bend link is written only when at least one bend is visible, matching when
                // the Bends Detected metric is shown.
                sb.AppendLine("                <a href=\"#appendix-bends\" style=\"display: inline-block; margin-top: 12px; color: #1976D2; font-size: 0.85rem;\">View Bend Analysis →</a>");
            }
            sb.AppendLine("            </div>");
            
            sb.AppendLine("        </div>");
            
            // Key Metrics Row
            sb.AppendLine("        <div class=\"key-metrics-row\" style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(140px, 1fr)); gap: 15px; background: #f8f9fa; padding: 20px; border-radius: 8px; margin-bottom: 30px;\">");
            
            // Run Duration
            if (launcher != null && receiver != null)
            {
                // Duration runs from launcher end to receiver start, so launch and receive
                // handling time is excluded. A launcher ending at 10:00 and a receiver starting at
                // 14:30 give 4h30m.
                var runDuration = receiver.StartTime - launcher.EndTime;
                sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: #1976D2;\">{FormatDuration(runDuration)}</span><span style=\"color: #666; font-size: 0.85em;\">Run Duration</span></div>");
            }
            
            // Stops
            sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: {(midRunStoppages.Count > 0 ? "#E65100" : "#2E7D32")};\">{midRunStoppages.Count}</span><span style=\"color: #666; font-size: 0.85em;\">Mid-Run Stops</span></div>");
            
            // Stopped Time
            if (reportData.TotalStoppageTime.TotalSeconds > 0)
            {
                // Shown only when the total stoppage time is above zero seconds.
                sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: #666;\">{FormatDuration(reportData.TotalStoppageTime)}</span><span style=\"color: #666; font-size: 0.85em;\">Stopped Time</span></div>");
            }
            
            // Bends
            if (visibleBends.Count > 0)
            {
                // Counts only the non-dismissed bends.
                sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: #1976D2;\">{visibleBends.Count}</span><span style=\"color: #666; font-size: 0.85em;\">Bends Detected</span></div>");
            }
            
            // Welds
            if (reportData.WeldCount > 0)
            {
                // "N0" adds group separators in the current culture, e.g. 12345 becomes "12,345"
                // under en-US.
                sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: #1976D2;\">{reportData.WeldCount:N0}</span><span style=\"color: #666; font-size: 0.85em;\">Welds Detected</span></div>");
            }
            
            // Speed
            if (reportData.SpeedProfile?.AverageSpeedMph != null)
            {
                // The null-conditional check skips this metric when either the profile or its
                // average is missing; "F1" turns 3.456 into "~3.5 mph".
                sb.AppendLine($"            <div style=\"text-align: center;\"><span style=\"display: block; font-size: 1.6em; font-weight: bold; color: #1976D2;\">~{reportData.SpeedProfile.AverageSpeedMph:F1} mph</span><span style=\"color: #666; font-size: 0.85em;\">Avg Speed</span></div>");
            }
            
            sb.AppendLine("        </div>");
            
            // Full Run Plots
            if (options.IncludeOverviewPlots)
            {
                // IncludeOverviewPlots gates the whole plot block; the per-sensor options below
                // only matter when it is set.
                sb.AppendLine("        <div class=\"overview-plots-section\">");
                sb.AppendLine("            <h3 style=\"margin: 30px 0 20px 0; border-bottom: 2px solid #eee; padding-bottom: 10px;\">Full Run Sensor Data</h3>");
                sb.AppendLine("            <p style=\"color: #666; margin-bottom: 20px;\">Complete timeline of all sensor data recorded during the run.</p>");
                
                if (options.IncludeAccelerometerPlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\" style=\"margin-bottom: 25px;\">");
                    // Image paths are relative to the report under assets/plots. This
                    // accelerometer image and the pressure image have no onerror handler, while
                    // the speed, temperature and gyroscope figures hide themselves if their image
                    // fails to load.
                    sb.AppendLine("                <img src=\"assets/plots/overview_accel.jpg\" alt=\"Accelerometer Overview\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" />");
                    sb.AppendLine("                <figcaption style=\"color: #666; font-style: italic; margin-top: 8px;\">Accelerometer Profile - Shows pig vibration and impact events throughout the run</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                
                // Speed Profile Plot
                if (reportData.SpeedProfile != null && reportData.SpeedProfile.SpeedSegments.Count > 0)
                {
                    // The speed plot depends on the data, not an option: it needs a profile with
                    // at least one speed segment.
                    sb.AppendLine("            <figure class=\"plot-figure\" style=\"margin-bottom: 25px;\">");
                    sb.AppendLine("                <img src=\"assets/plots/overview_speed.jpg\" alt=\"Speed Profile Overview\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
                    sb.AppendLine("                <figcaption style=\"color: #666; font-style: italic; margin-top: 8px;\">Estimated Speed Profile - Derived from weld detection intervals</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                
                if (options.IncludePressurePlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\" style=\"margin-bottom: 25px;\">");
                    sb.AppendLine("                <img src=\"assets/plots/overview_pressure.jpg\" alt=\"Pressure Overview\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" />");
                    // The caption takes its pressure unit from reportData; the temperature caption
                    // below does the same.
                    sb.AppendLine($"                <figcaption style=\"color: #666; font-style: italic; margin-top: 8px;\">Pressure Profile ({reportData.PressureUnit}) - Differential pressure measurements during run</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                
                if (options.IncludeTemperaturePlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\" style=\"margin-bottom: 25px;\">");
                    sb.AppendLine("                <img src=\"assets/plots/overview_temperature.jpg\" alt=\"Temperature Overview\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
                    sb.AppendLine($"                <figcaption style=\"color: #666; font-style: italic; margin-top: 8px;\">Temperature Profile ({reportData.TemperatureUnit}) - Environmental temperature throughout run</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                
                if (options.IncludeGyroscopePlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\" style=\"margin-bottom: 25px;\">");
                    sb.AppendLine("                <img src=\"assets/plots/overview_gyro.jpg\" alt=\"Gyroscope Overview\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
                    sb.AppendLine("                <figcaption style=\"color: #666; font-style: italic; margin-top: 8px;\">Gyroscope Profile - Angular rotation data showing bends and rotations</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                
                sb.AppendLine("        </div>");
            }
            else
            {
                // Written in place of the plot block so the section still explains why no plots
                // appear.
                sb.AppendLine("        <p class=\"no-plots\" style=\"color: #999; font-style: italic;\">Overview plots not included in this report configuration.</p>");
            }
            
            sb.AppendLine("    </section>");
        }
        
        /// <summary>
        /// Determine travel status based on stoppages
        /// </summary>
        private (string bgColor, string borderColor, string indicatorColor, string textColor, string status, string note) DetermineTravelStatus(
            List<Stoppage> midRunStoppages, 
            ReportData reportData)
        {
            // No mid-run stops gives the green "Clear Run" card.
            if (midRunStoppages.Count == 0)
            {
                return ("#E8F5E9", "#2E7D32", "#4CAF50", "#2E7D32", "Clear Run", "No mid-run stoppages detected. Pig traversed pipeline smoothly.");
            }
            else if (midRunStoppages.Count <= 2)
            {
                // The time check uses reportData.TotalStoppageTime, not a sum over the
                // midRunStoppages list passed in.
                var totalTime = reportData.TotalStoppageTime;
                // One or two stops under 30 minutes in total are "minor". One or two stops
                // totalling 30 minutes or more fall through to the red result, e.g. two stops
                // totalling 45 minutes give "2 Stoppages".
                if (totalTime.TotalMinutes < 30)
                {
                    // Pluralises only above one, so a single stop reads "1 Minor Stop".
                    return ("#FFF8E1", "#F57C00", "#FFB300", "#E65100", $"{midRunStoppages.Count} Minor Stop{(midRunStoppages.Count > 1 ? "s" : "")}", 
                        $"Brief interruption(s) totaling {FormatDuration(reportData.TotalStoppageTime)}. Review recommended.");
                }
            }
            
            // Reached for three or more stops, or for one or two stops totalling at least 30
            // minutes.
            return ("#FFEBEE", "#C62828", "#EF5350", "#C62828", $"{midRunStoppages.Count} Stoppages", 
                $"Multiple interruptions totaling {FormatDuration(reportData.TotalStoppageTime)}. Investigation recommended.");
        }
        
        /// <summary>
        /// Determine force/speed status based on vibration and speed data
        /// </summary>
        private (string bgColor, string borderColor, string indicatorColor, string textColor, string status, string note) DetermineForceStatus(ReportData reportData)
        {
            // Keeps events with PeakMagnitude strictly above 2.0; a null VibrationEvents
            // collection becomes an empty list, so the count below is zero rather than a null
            // error.
            var highVibrationCount = reportData.VibrationEvents?
                .Where(v => v.PeakMagnitude > 2.0)
                .ToList() ?? new List<VibrationEvent>();
            var speedProfile = reportData.SpeedProfile;
            // The lifted comparison is false when the profile or its maximum is missing, and true
            // only above 5.0 mph, so exactly 5.0 is not high speed.
            var hasHighSpeed = speedProfile?.MaxSpeedMph > 5.0;
            
            if (highVibrationCount.Count == 0 && !hasHighSpeed)
            {
                // Green only when there are no strong vibration events and no high speed.
                return ("#E8F5E9", "#2E7D32", "#4CAF50", "#2E7D32", "Normal Operation", "No significant force or high-speed events detected.");
            }
            else if (highVibrationCount.Count > 0 || hasHighSpeed)
            {
                // Builds the note from whichever conditions hold. For example, 3 events and a
                // maximum of 6.2 mph give "3 high-vibration events detected. Max speed ~6.2 mph."
                // after the trailing space is trimmed.
                var notes = "";
                if (highVibrationCount.Count > 0)
                    notes += $"{highVibrationCount.Count} high-vibration event{(highVibrationCount.Count > 1 ? "s" : "")} detected. ";
                if (hasHighSpeed && speedProfile != null)
                    notes += $"Max speed ~{speedProfile.MaxSpeedMph:F1} mph. ";
                // Either condition alone is enough for the amber "Events Detected" card.
                return ("#FFF8E1", "#F57C00", "#FFB300", "#E65100", "Events Detected", notes.Trim());
            }
            
            return ("#E3F2FD", "#1976D2", "#42A5F5", "#1565C0", "Data Available", "Speed and vibration data recorded. View details for analysis.");
        }
        
        /// <summary>
        /// Determine feature navigation status based on bends
        /// </summary>
        private (string bgColor, string borderColor, string indicatorColor, string textColor, string status, string note) DetermineFeatureStatus(
            List<Bend> visibleBends, 
            List<Bend> bendsWithIssues)
        {
            if (visibleBends.Count == 0)
            {
                // No visible bends gives a neutral blue card, not green.
                return ("#E3F2FD", "#1976D2", "#42A5F5", "#1565C0", "No Features", "No significant bends detected in this section.");
            }
            else if (bendsWithIssues.Count == 0)
            {
                // Bends of 45 degrees or more count as major, inclusive. Four clean bends at 90,
                // 45, 30 and 20 degrees read "4 bends traversed (2 major)".
                var majorBends = visibleBends.Count(b => b.AngleDegrees >= 45);
                return ("#E8F5E9", "#2E7D32", "#4CAF50", "#2E7D32", "Smooth Navigation", 
                    $"{visibleBends.Count} bend{(visibleBends.Count > 1 ? "s" : "")} traversed ({majorBends} major). No difficulties.");
            }
            else
            {
                // Any bend with issues makes the card amber. One issue among five bends gives "1
                // Issue" and "Some difficulty detected at 1 of 5 bends."
                return ("#FFF8E1", "#F57C00", "#FFB300", "#E65100", $"{bendsWithIssues.Count} Issue{(bendsWithIssues.Count > 1 ? "s" : "")}", 
                    $"Some difficulty detected at {bendsWithIssues.Count} of {visibleBends.Count} bends. Review recommended.");
            }
        }
    }
}
