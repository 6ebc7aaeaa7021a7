/*
 * Writes the Run Overview part of an HTML pipeline-pig report into the caller's StringBuilder, as
 * one section element whose subsections come in a fixed order: launch and receive, operational
 * conditions, stoppages, bends, notable features and shocks, vibration, and speed. The method
 * first filters the report data into local lists, dropping dismissed stoppages, bends, features
 * and vibration events and replacing null collections with empty ones. Every subsection then reads
 * only from those lists and from the options flags. Text from options.AISummaries is looked up per
 * subsection and HTML-encoded before insertion. Plot images use relative paths under assets/plots,
 * and in-page links point at appendix and detail ids, so both resolve only if the finished
 * document provides those files and element ids.
 */
using System.Net;
using System.Text;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds HTML reports with embedded plots for PigView pipeline analysis.
/// </summary>
public partial class HtmlReportBuilder
{
    // ================================================================
    // RUN OVERVIEW SECTION
    // ================================================================

    private void BuildComprehensiveRunOverview(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        // Extract key events from stoppages
        var launcherStoppage = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
        // Launch and receive events are the first stoppage of each classification in list order,
        // and unlike the mid-run list they are not filtered on IsDismissed. Either can be null;
        // each card and the run duration check that separately.
        var receiverStoppage = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);
        // Only undismissed stoppages classified as plain Stoppage count as mid-run, so the
        // launcher and receiver stops never show up in the stoppage counts or tables below.
        var midRunStoppages = reportData.Stoppages.Where(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed).ToList();
        // Stoppages and Bends are dereferenced without a null check, so both must be non-null
        // collections. The optional collections below are null-coalesced instead.
        var bends = reportData.Bends.Where(b => !b.IsDismissed).ToList();
        // Bends count as having issues when their DifficultyLevel is Moderate or above in enum
        // order. The bend card's colour, the With Issues count and the difficulty table are all
        // driven by this list.
        var erroredBends = bends.Where(b => b.DifficultyLevel >= BendDifficultyLevel.Moderate).ToList();
        // A null collection becomes an empty list, so every later Count, Max or loop sees zero
        // items rather than throwing.
        var notableFeatures = reportData.NotableFeatures?.Where(f => !f.IsDismissed).ToList() ?? new();
        var vibrationEvents = reportData.VibrationEvents?.Where(v => !v.IsDismissed).ToList() ?? new();
        // Shock events are the ShockEvent and HighShock subset of the already undismissed
        // vibration events. The shock card uses it, and the Notable Features subsection appears
        // when this list or notableFeatures is non-empty.
        var shockEvents = vibrationEvents.Where(v => v.EventType == VibrationEventType.ShockEvent || v.EventType == VibrationEventType.HighShock).ToList();
        // pipelineSections is also null-coalesced. Its count gates the pressure and temperature
        // statistics, the normal-vibration message, the vibration charts and the Appendix D link.
        var pipelineSections = reportData.PipelineSections ?? new();
        var roughSections = pipelineSections.Where(s => s.IsRoughSection).ToList();

        // Opens the single run-overview section element. Every subsection below is appended inside
        // it, and the method's final line closes it, so opening and closing tags must stay
        // balanced across all the conditional blocks.
        sb.AppendLine($@"    <section id=""run-overview"" class=""report-section"">");
        sb.AppendLine($@"        <h2>Run Overview</h2>");
        sb.AppendLine($@"        <p style=""color: #666; margin-bottom: 25px;"">This section provides a macroscopic overview of the entire pipeline run, highlighting key operational conditions and events.</p>");

        // ===== LAUNCH & RECEIVE =====
        sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
        sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Launch & Receive</h3>");
        // The auto-fit grid with a 200px minimum lets the cards wrap on narrow screens. There are
        // three or four cards: launch and receive always appear, either with a time or as a
        // not-detected card, Run Duration only when both exist, and Total Recording always.
        sb.AppendLine($@"            <div class=""metrics-grid"" style=""display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 20px; margin-top: 15px;"">");

        // Launch time
        if (launcherStoppage != null)
        {
            sb.AppendLine($@"                <div class=""metric-card"" style=""background: #E8F5E9; padding: 15px; border-radius: 8px; border-left: 4px solid #4CAF50;"">");
            sb.AppendLine($@"                    <div style=""color: #2E7D32; font-weight: bold; margin-bottom: 5px;"">Launch Time</div>");
            // Launch is the launcher stoppage's EndTime, the moment the pig stops sitting in the
            // launcher. The date is written as full month name, day and year, in the current
            // culture's month names.
            sb.AppendLine($@"                    <div style=""font-size: 1.2em;"">{launcherStoppage.EndTime:MMMM d, yyyy}</div>");
            // GetTimezoneSuffix(options) is appended right after the 24-hour time, so the same
            // suffix is used for both the launch and the receive card.
            sb.AppendLine($@"                    <div style=""font-size: 1.4em; font-weight: bold;"">{launcherStoppage.EndTime:HH:mm:ss}{GetTimezoneSuffix(options)}</div>");
            sb.AppendLine($@"                </div>");
        }
        else
        {
            // Amber styling marks a missing launcher stoppage. It is deliberately not red, because
            // the rest of the report can still be built without it.
            sb.AppendLine($@"                <div class=""metric-card"" style=""background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300;"">");
            sb.AppendLine($@"                    <div style=""color: #F57C00; font-weight: bold;"">Launch Time</div>");
            sb.AppendLine($@"                    <div style=""color: #666;"">Not detected in data</div>");
            sb.AppendLine($@"                </div>");
        }

        // Receive time
        if (receiverStoppage != null)
        {
            sb.AppendLine($@"                <div class=""metric-card"" style=""background: #E8F5E9; padding: 15px; border-radius: 8px; border-left: 4px solid #4CAF50;"">");
            sb.AppendLine($@"                    <div style=""color: #2E7D32; font-weight: bold; margin-bottom: 5px;"">Receive Time</div>");
            // Receive uses the receiver stoppage's StartTime, the moment the pig arrives and
            // stops. The run therefore spans from leaving the launcher to reaching the receiver.
            sb.AppendLine($@"                    <div style=""font-size: 1.2em;"">{receiverStoppage.StartTime:MMMM d, yyyy}</div>");
            sb.AppendLine($@"                    <div style=""font-size: 1.4em; font-weight: bold;"">{receiverStoppage.StartTime:HH:mm:ss}{GetTimezoneSuffix(options)}</div>");
            sb.AppendLine($@"                </div>");
        }
        else
        {
            sb.AppendLine($@"                <div class=""metric-card"" style=""background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300;"">");
            sb.AppendLine($@"                    <div style=""color: #F57C00; font-weight: bold;"">Receive Time</div>");
            sb.AppendLine($@"                    <div style=""color: #666;"">Not detected in data</div>");
            sb.AppendLine($@"                </div>");
        }

        // Run duration
        if (launcherStoppage != null && receiverStoppage != null)
        {
            // Duration is receiver start minus launcher end. For example, launch ending 08:15:00
            // and receive starting 11:45:30 on the same day gives a TimeSpan of 3:30:30, which
            // goes to FormatDuration. If the receiver stop began before the launcher stop ended,
            // the TimeSpan is negative and is passed on unchanged.
            var runDuration = receiverStoppage.StartTime - launcherStoppage.EndTime;
            sb.AppendLine($@"                <div class=""metric-card"" style=""background: #E3F2FD; padding: 15px; border-radius: 8px; border-left: 4px solid #1976D2;"">");
            sb.AppendLine($@"                    <div style=""color: #1565C0; font-weight: bold; margin-bottom: 5px;"">Run Duration</div>");
            sb.AppendLine($@"                    <div style=""font-size: 1.4em; font-weight: bold;"">{FormatDuration(runDuration)}</div>");
            sb.AppendLine($@"                </div>");
        }

        // Total recording time
        sb.AppendLine($@"                <div class=""metric-card"" style=""background: #f8f9fa; padding: 15px; border-radius: 8px;"">");
        sb.AppendLine($@"                    <div style=""color: #666; font-weight: bold; margin-bottom: 5px;"">Total Recording</div>");
        // Total Recording shows reportData.DataDuration as supplied. It covers the whole
        // recording, not just the launch-to-receive span, so it is normally at least the run
        // duration.
        sb.AppendLine($@"                    <div style=""font-size: 1.4em; font-weight: bold;"">{FormatDuration(reportData.DataDuration)}</div>");
        sb.AppendLine($@"                </div>");

        // These two closings end the metrics grid and then the Launch & Receive subsection, in
        // that order.
        sb.AppendLine($@"            </div>");
        sb.AppendLine($@"        </div>");

        // ===== OPERATIONAL CONDITIONS (Pressure & Temperature) =====
        sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
        sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Operational Conditions</h3>");

        // AI Summary for Operational Conditions
        if (options.AISummaries.TryGetValue("OperationalConditions", out var opCondSummary) && !string.IsNullOrWhiteSpace(opCondSummary))
        {
            // The AI summary box is written only when the "OperationalConditions" key exists and
            // holds more than whitespace. AISummaries itself is dereferenced directly, so the
            // options must supply a non-null dictionary.
            sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
            sb.AppendLine($@"                <div style=""font-weight: 600; color: #3949AB; margin-bottom: 10px; display: flex; align-items: center;"">");
            sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis Summary");
            sb.AppendLine($@"                </div>");
            // HtmlEncode escapes characters such as < and & in the summary text, so free-form text
            // cannot break the surrounding markup.
            sb.AppendLine($@"                <p style=""margin: 0; line-height: 1.6; color: #37474F;"">{System.Web.HttpUtility.HtmlEncode(opCondSummary)}</p>");
            sb.AppendLine($@"            </div>");
        }

        // Get conditions from section summaries
        var pressureUnit = reportData.PressureUnit;
        // The units come from reportData and are used only as labels in headings and captions. The
        // statistics below are printed as stored in the section properties, without any
        // conversion.
        var tempUnit = reportData.TemperatureUnit;
        // The two-column grid always holds exactly two cards, pressure then temperature. Each card
        // is written whether or not statistics exist.
        sb.AppendLine($@"            <div class=""conditions-grid"" style=""display: grid; grid-template-columns: repeat(2, 1fr); gap: 20px; margin-top: 15px;"">");

        // Pressure card
        sb.AppendLine($@"                <div class=""condition-card"" style=""background: #f8f9fa; padding: 20px; border-radius: 8px;"">");
        sb.AppendLine($@"                    <h4 style=""margin: 0 0 15px 0; color: #1976D2;"">Pressure ({pressureUnit})</h4>");
        // Statistics need at least one pipeline section. With none, the card shows a text note and
        // points to the plot instead.
        if (pipelineSections.Count > 0)
        {
            // Average is taken over the per-section average pressures, unweighted by section
            // length. For example, sections with 500, 520 and null give (500 + 520) / 2 = 510.0.
            // DefaultIfEmpty(0) keeps Average from throwing when every section lacks a value, and
            // the card then shows 0.0.
            var avgPressure = pipelineSections.Where(s => s.AvgPressurePsi.HasValue).Select(s => s.AvgPressurePsi!.Value).DefaultIfEmpty(0).Average();
            // Max and Min use the same null filtering and zero default. If no section has a max or
            // min, 0.0 is displayed rather than an exception being raised.
            var maxPressure = pipelineSections.Where(s => s.MaxPressurePsi.HasValue).Select(s => s.MaxPressurePsi!.Value).DefaultIfEmpty(0).Max();
            var minPressure = pipelineSections.Where(s => s.MinPressurePsi.HasValue).Select(s => s.MinPressurePsi!.Value).DefaultIfEmpty(0).Min();
            sb.AppendLine($@"                    <div style=""display: grid; grid-template-columns: repeat(3, 1fr); gap: 10px; text-align: center;"">");
            // F1 formatting follows the current culture, so the decimal separator can differ
            // between machines.
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{avgPressure:F1}</span><span style=""color: #666; font-size: 0.85em;"">Average</span></div>");
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #E65100;"">{maxPressure:F1}</span><span style=""color: #666; font-size: 0.85em;"">Maximum</span></div>");
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #1565C0;"">{minPressure:F1}</span><span style=""color: #666; font-size: 0.85em;"">Minimum</span></div>");
            sb.AppendLine($@"                    </div>");
        }
        else
        {
            sb.AppendLine($@"                    <p style=""color: #999;"">Pressure statistics not available. See overview plot below.</p>");
        }
        sb.AppendLine($@"                </div>");

        // Temperature card
        sb.AppendLine($@"                <div class=""condition-card"" style=""background: #f8f9fa; padding: 20px; border-radius: 8px;"">");
        sb.AppendLine($@"                    <h4 style=""margin: 0 0 15px 0; color: #E65100;"">Temperature ({tempUnit})</h4>");
        // The temperature card mirrors the pressure card: the same section-count gate, the same
        // null filtering and DefaultIfEmpty(0) fallback, and the same F1 output.
        if (pipelineSections.Count > 0)
        {
            // An unweighted mean of the per-section averages, e.g. 60 and 70 give 65.0, and 0.0 if
            // no section has a value.
            var avgTemp = pipelineSections.Where(s => s.AvgTemperatureF.HasValue).Select(s => s.AvgTemperatureF!.Value).DefaultIfEmpty(0).Average();
            var maxTemp = pipelineSections.Where(s => s.MaxTemperatureF.HasValue).Select(s => s.MaxTemperatureF!.Value).DefaultIfEmpty(0).Max();
            var minTemp = pipelineSections.Where(s => s.MinTemperatureF.HasValue).Select(s => s.MinTemperatureF!.Value).DefaultIfEmpty(0).Min();
            sb.AppendLine($@"                    <div style=""display: grid; grid-template-columns: repeat(3, 1fr); gap: 10px; text-align: center;"">");
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{avgTemp:F1}</span><span style=""color: #666; font-size: 0.85em;"">Average</span></div>");
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #C62828;"">{maxTemp:F1}</span><span style=""color: #666; font-size: 0.85em;"">Maximum</span></div>");
            sb.AppendLine($@"                        <div><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #1565C0;"">{minTemp:F1}</span><span style=""color: #666; font-size: 0.85em;"">Minimum</span></div>");
            sb.AppendLine($@"                    </div>");
        }
        else
        {
            sb.AppendLine($@"                    <p style=""color: #999;"">Temperature statistics not available. See overview plot below.</p>");
        }
        sb.AppendLine($@"                </div>");

        // Closes the conditions grid before the optional plot figures, so the plots sit in their
        // own grid below the two cards.
        sb.AppendLine($@"            </div>");

        // Pressure and Temperature full-run plots
        if (options.IncludeOverviewPlots)
        {
            // The plot grid is written only when overview plots are enabled. Inside it, each of
            // the pressure and temperature figures has its own flag, so the grid can hold zero,
            // one or two figures.
            sb.AppendLine($@"            <div class=""condition-plots"" style=""display: grid; grid-template-columns: repeat(2, 1fr); gap: 20px; margin-top: 20px;"">");
            if (options.IncludePressurePlots)
            {
                sb.AppendLine($@"                <figure class=""plot-figure"" style=""margin: 0;"">");
                // The image is referenced relatively under assets/plots, so the plot file must sit
                // at that path beside the exported HTML for it to display.
                sb.AppendLine($@"                    <img src=""assets/plots/overview_pressure.jpg"" alt=""Pressure Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" />");
                sb.AppendLine($@"                    <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Pressure Profile ({pressureUnit}) - Full Run</figcaption>");
                sb.AppendLine($@"                </figure>");
            }
            if (options.IncludeTemperaturePlots)
            {
                sb.AppendLine($@"                <figure class=""plot-figure"" style=""margin: 0;"">");
                // onerror hides the enclosing figure, caption included, when the temperature image
                // fails to load.
                sb.AppendLine($@"                    <img src=""assets/plots/overview_temperature.jpg"" alt=""Temperature Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" onerror=""this.parentElement.style.display='none'"" />");
                sb.AppendLine($@"                    <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Temperature Profile ({tempUnit}) - Full Run</figcaption>");
                sb.AppendLine($@"                </figure>");
            }
            sb.AppendLine($@"            </div>");
        }

        // Pressure detail plot (full-width, below condition charts)
        if (options.IncludeOverviewPlots && options.IncludePressurePlots)
        {
            sb.AppendLine($@"            <div style=""margin-top: 20px;"">");
            sb.AppendLine($@"                <h4 style=""margin: 0 0 10px 0; color: #666;"">Pressure Detail (Operational Range)</h4>");
            sb.AppendLine($@"                <figure class=""plot-figure"" style=""margin: 0;"">");
            // Here onerror climbs two parents, from img to figure to the wrapping div, so a failed
            // load also hides the "Pressure Detail" heading, not just the figure.
            sb.AppendLine($@"                    <img src=""assets/plots/pressure_operational.jpg"" alt=""Operational Pressure Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" onerror=""this.parentElement.parentElement.style.display='none'"" />");
            sb.AppendLine($@"                    <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Pressure Profile ({pressureUnit}) - Operational Range (Launch to Receive) - auto-scaled for detail</figcaption>");
            sb.AppendLine($@"                </figure>");
            sb.AppendLine($@"            </div>");
        }

        // Closes the Operational Conditions subsection.
        sb.AppendLine($@"        </div>");

        // ===== STOPPAGE OVERVIEW =====
        sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
        sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Stoppage Overview</h3>");

        // AI Summary for Stoppages
        if (options.AISummaries.TryGetValue("StoppageOverview", out var stoppageSummary) && !string.IsNullOrWhiteSpace(stoppageSummary))
        {
            // The stoppage AI box uses the "StoppageOverview" key, with the same non-blank rule as
            // the other summaries.
            sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
            sb.AppendLine($@"                <div style=""font-weight: bold; color: #5C6BC0; margin-bottom: 8px;"">");
            sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis");
            sb.AppendLine($@"                </div>");
            // This box encodes with WebUtility.HtmlEncode, while the conditions summary used
            // HttpUtility.HtmlEncode. Both escape HTML-special characters before the text is
            // embedded.
            sb.AppendLine($@"                <div style=""color: #333; line-height: 1.6;"">{WebUtility.HtmlEncode(stoppageSummary)}</div>");
            sb.AppendLine($@"            </div>");
        }

        // With no undismissed mid-run stoppages, a green Clear Run message replaces the summary
        // and table. The launcher and receiver stops do not affect this.
        if (midRunStoppages.Count == 0)
        {
            sb.AppendLine($@"            <div class=""alert-success"" style=""background: #E8F5E9; padding: 20px; border-radius: 8px; border-left: 4px solid #4CAF50;"">");
            sb.AppendLine($@"                <strong style=""color: #2E7D32;"">Clear Run</strong>");
            sb.AppendLine($@"                <p style=""margin: 10px 0 0 0; color: #333;"">No mid-run stoppages were detected. The pig traversed the pipeline without significant interruption.</p>");
            sb.AppendLine($@"            </div>");
        }
        else
        {
            // Duration buckets are: 5 minutes or more is major, from 1 up to but not including 5
            // minutes is minor, and under 1 minute is brief. For example, 4 m 59 s is minor and 5
            // m 0 s is major. Each stoppage falls into exactly one bucket.
            var majorStoppages = midRunStoppages.Where(s => s.Duration.TotalMinutes >= 5).ToList();
            var minorStoppages = midRunStoppages.Where(s => s.Duration.TotalMinutes < 5 && s.Duration.TotalMinutes >= 1).ToList();
            var briefStoppages = midRunStoppages.Where(s => s.Duration.TotalMinutes < 1).ToList();
            // Background and border follow the worst bucket present: red if any major, else amber
            // if any minor, else blue when only brief stops exist.
            var bgColor = majorStoppages.Count > 0 ? "#FFEBEE" : (minorStoppages.Count > 0 ? "#FFF8E1" : "#E3F2FD");
            var borderColor = majorStoppages.Count > 0 ? "#C62828" : (minorStoppages.Count > 0 ? "#F57C00" : "#1976D2");

            sb.AppendLine($@"            <div class=""stoppage-summary"" style=""background: {bgColor}; padding: 20px; border-radius: 8px; border-left: 4px solid {borderColor}; margin-bottom: 20px;"">");
            // The plural "s" is added only when the count is above one, e.g. "1 Mid-Run Stoppage
            // Detected" but "3 Mid-Run Stoppages Detected".
            sb.AppendLine($@"                <strong style=""color: {borderColor};"">{midRunStoppages.Count} Mid-Run Stoppage{(midRunStoppages.Count > 1 ? "s" : "")} Detected</strong>");
            // Total stopped time is reportData.TotalStoppageTime as supplied. It is not summed
            // here from the filtered midRunStoppages list.
            sb.AppendLine($@"                <p style=""margin: 10px 0; color: #333;"">Total stopped time: <strong>{FormatDuration(reportData.TotalStoppageTime)}</strong></p>");
            sb.AppendLine($@"                <div style=""display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px; margin-top: 15px;"">");
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #C62828;"">{majorStoppages.Count}</span><span style=""color: #666; font-size: 0.85em;"">Major (≥5 min)</span></div>");
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #F57C00;"">{minorStoppages.Count}</span><span style=""color: #666; font-size: 0.85em;"">Minor (1-5 min)</span></div>");
            // The less-than sign is written as an entity because a raw < in HTML text could be
            // read as the start of a tag.
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #1976D2;"">{briefStoppages.Count}</span><span style=""color: #666; font-size: 0.85em;"">Brief (&lt;1 min)</span></div>");
            sb.AppendLine($@"                </div>");

            // Top 5 stoppages by duration
            var top5Stoppages = midRunStoppages.OrderByDescending(s => s.Duration).Take(5).ToList();
            // Joint length is null when there is no speed profile or no configured joint length.
            // That choice decides between weld-based and time-interpolated distances in the table.
            var jointLengthForStoppages = reportData.SpeedProfile?.JointLengthFeet;

            {
                // The Top Stoppages block is nested inside the coloured summary div, which stays
                // open until after the "more stoppages" link.
                sb.AppendLine($@"                <div style=""margin-top: 15px; padding-top: 15px; border-top: 1px solid #ddd;"">");
                sb.AppendLine($@"                    <strong style=""color: #E65100;"">Top Stoppages:</strong>");
                sb.AppendLine($@"                    <table style=""width: 100%; margin-top: 10px; font-size: 0.9em;"">");
                // Rows list up to five stoppages in descending duration, so the longest stops come
                // first whatever their start time.
                foreach (var stop in top5Stoppages)
                {
                    // The icon and colour use the same 5-minute and 1-minute cut-offs as the
                    // bucket counts, so a row's colour always matches the bucket it was counted
                    // in.
                    var severityIcon = stop.Duration.TotalMinutes >= 5 ? "🛑" : stop.Duration.TotalMinutes >= 1 ? "⚠️" : "⚡";
                    var severityColor = stop.Duration.TotalMinutes >= 5 ? "#D32F2F" : stop.Duration.TotalMinutes >= 1 ? "#F57C00" : "#1976D2";
                    // Only the 24-hour time of day is shown. Runs crossing midnight therefore show
                    // times without a date.
                    var timeStr = stop.StartTime.ToString("HH:mm:ss");

                    // Distance column: weld or interpolated
                    var distStr = "";
                    // The nearest weld before the stop is preferred when both a joint length and a
                    // weld index exist, and its text comes from FormatWeldDistance. Otherwise, if
                    // a speed profile exists, a distance is interpolated from the stop's start
                    // time.
                    if (jointLengthForStoppages.HasValue && stop.NearestWeldBefore.HasValue)
                        distStr = FormatWeldDistance(stop.NearestWeldBefore.Value, jointLengthForStoppages);
                    else if (reportData.SpeedProfile != null)
                    {
                        var approxDist = reportData.SpeedProfile.GetDistanceAtTime(stop.StartTime);
                        // A null or non-positive distance leaves distStr empty. The cell is still
                        // written, so stoppage rows always keep three columns.
                        if (approxDist.HasValue && approxDist.Value > 0)
                        {
                            // Distance is in feet, so dividing by 5280 gives miles. For example,
                            // 2640 ft gives 0.50 mi, while 300 ft gives about 0.057 mi, which is
                            // under the 0.1 cut-off and is shown as "~300 ft".
                            var miles = approxDist.Value / 5280.0;
                            // Stoppage distances carry a leading space and parentheses and use two
                            // decimals for miles. The feature, shock and vibration tables use one
                            // decimal and no parentheses.
                            distStr = miles >= 0.1 ? $" (~{miles:F2} mi)" : $" (~{approxDist.Value:F0} ft)";
                        }
                    }

                    sb.AppendLine($@"                        <tr style=""border-bottom: 1px solid #eee;"">");
                    sb.AppendLine($@"                            <td style=""padding: 4px 0; color: #666;"">{timeStr}</td>");
                    sb.AppendLine($@"                            <td style=""padding: 4px 8px; color: #1976D2;"">{distStr}</td>");
                    // Each row links to an element with id stoppage-detail-N, where N is the
                    // stoppage's StoppageNumber. The link works only if that id exists elsewhere
                    // in the document.
                    sb.AppendLine($@"                            <td style=""padding: 4px 0; color: {severityColor};""><a href=""#stoppage-detail-{stop.StoppageNumber}"" style=""color: {severityColor}; text-decoration: none;"">{severityIcon} #{stop.StoppageNumber} - {FormatDuration(stop.Duration)}</a></td>");
                    sb.AppendLine($@"                        </tr>");
                }
                sb.AppendLine($@"                    </table>");
                // Beyond five stoppages, a link to the appendix shows the remainder, e.g. 8
                // stoppages gives "+ 3 more stoppages".
                if (midRunStoppages.Count > 5)
                {
                    sb.AppendLine($@"                    <p style=""color: #666; font-size: 0.85em; margin-top: 8px;""><a href=""#appendix-stoppages"" style=""color: #666;"">+ {midRunStoppages.Count - 5} more stoppages</a></p>");
                }
                sb.AppendLine($@"                </div>");
            }

            // Closes the coloured summary div. The appendix pointer after it sits outside the
            // coloured box.
            sb.AppendLine($@"            </div>");
            sb.AppendLine($@"            <p style=""color: #666; font-size: 0.9em;""><a href=""#appendix-stoppages"">See Appendix A</a> for detailed analysis of each stoppage including plots and conditions.</p>");
        }
        // Closes the Stoppage Overview subsection, which is written in every case, clear run or
        // not.
        sb.AppendLine($@"        </div>");

        // ===== BEND OVERVIEW =====
        if (bends.Count > 0)
        {
            // The whole Bend Overview subsection, including its AI summary, is skipped when no
            // undismissed bends exist.
            sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
            sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Bend Overview</h3>");

            // AI Summary for Bends
            if (options.AISummaries.TryGetValue("BendOverview", out var bendSummary) && !string.IsNullOrWhiteSpace(bendSummary))
            {
                sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
                sb.AppendLine($@"                <div style=""font-weight: bold; color: #5C6BC0; margin-bottom: 8px;"">");
                sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis");
                sb.AppendLine($@"                </div>");
                // The bend summary uses the "BendOverview" key and is encoded like the stoppage
                // summary.
                sb.AppendLine($@"                <div style=""color: #333; line-height: 1.6;"">{WebUtility.HtmlEncode(bendSummary)}</div>");
                sb.AppendLine($@"            </div>");
            }

            // Major bends are those measured at 45 degrees or more by AngleDegrees. The 90° count
            // instead uses the AngleClass category, so the two counts are based on different
            // properties and can overlap.
            var majorBends = bends.Where(b => b.AngleDegrees >= 45).ToList();
            var bends90 = bends.Where(b => b.AngleClass == BendAngleClass.Degree90 || b.AngleClass == BendAngleClass.Greater90).ToList();
            // The card turns amber when any bend has Moderate or higher difficulty, and stays
            // green otherwise.
            var bgColor = erroredBends.Count > 0 ? "#FFF8E1" : "#E8F5E9";
            var borderColor = erroredBends.Count > 0 ? "#F57C00" : "#4CAF50";

            sb.AppendLine($@"            <div class=""bend-summary"" style=""background: {bgColor}; padding: 20px; border-radius: 8px; border-left: 4px solid {borderColor}; margin-bottom: 20px;"">");
            // The header repeats the total with a pluralised noun, e.g. "1 Bend Detected" or "4
            // Bends Detected".
            sb.AppendLine($@"                <strong style=""color: {borderColor};"">{bends.Count} Bend{(bends.Count > 1 ? "s" : "")} Detected</strong>");
            sb.AppendLine($@"                <div style=""display: grid; grid-template-columns: repeat(4, 1fr); gap: 15px; margin-top: 15px;"">");
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold;"">{bends.Count}</span><span style=""color: #666; font-size: 0.85em;"">Total</span></div>");
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #1976D2;"">{majorBends.Count}</span><span style=""color: #666; font-size: 0.85em;"">Major (45°+)</span></div>");
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #7B1FA2;"">{bends90.Count}</span><span style=""color: #666; font-size: 0.85em;"">90° Bends</span></div>");
            // The With Issues number is coloured orange when non-zero and green when zero,
            // matching the card's overall state.
            sb.AppendLine($@"                    <div style=""text-align: center; padding: 10px; background: white; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: {(erroredBends.Count > 0 ? "#E65100" : "#4CAF50")};"">{erroredBends.Count}</span><span style=""color: #666; font-size: 0.85em;"">With Issues</span></div>");
            sb.AppendLine($@"                </div>");

            // The difficulty table appears only when at least one bend qualifies. Otherwise the
            // card shows just the four counts.
            if (erroredBends.Count > 0)
            {
                sb.AppendLine($@"                <div style=""margin-top: 15px; padding-top: 15px; border-top: 1px solid #ddd;"">");
                sb.AppendLine($@"                    <strong style=""color: #E65100;"">Bends With Difficulty:</strong>");
                sb.AppendLine($@"                    <table style=""width: 100%; margin-top: 10px; font-size: 0.9em;"">");
                // Rows are sorted hardest first, then earliest first within the same difficulty
                // level, and capped at five.
                foreach (var bend in erroredBends.OrderByDescending(b => b.DifficultyLevel).ThenBy(b => b.StartTime).Take(5))
                {
                    // Severe gets the stop icon and Moderate the warning icon. Any other level at
                    // or above Moderate falls to the default icon and colour.
                    var icon = bend.DifficultyLevel switch
                    {
                        BendDifficultyLevel.Severe => "🛑",
                        BendDifficultyLevel.Moderate => "⚠️",
                        _ => "⚡"
                    };
                    var color = bend.DifficultyLevel switch
                    {
                        BendDifficultyLevel.Severe => "#D32F2F",
                        BendDifficultyLevel.Moderate => "#F57C00",
                        _ => "#1976D2"
                    };
                    var timeStr = bend.StartTime.ToString("HH:mm:ss");

                    // Distance: use nearest weld
                    var jointLengthForBends = reportData.SpeedProfile?.JointLengthFeet;
                    var distStr = "";
                    // Bends get a distance only from the nearest weld before them and only when a
                    // joint length is configured. There is no time-based fallback here, unlike
                    // stoppages.
                    if (jointLengthForBends.HasValue)
                    {
                        if (bend.NearestWeldBefore.HasValue)
                            distStr = FormatWeldDistance(bend.NearestWeldBefore.Value, jointLengthForBends);
                    }

                    sb.AppendLine($@"                        <tr style=""border-bottom: 1px solid #eee;"">");
                    sb.AppendLine($@"                            <td style=""padding: 4px 0; color: #666;"">{timeStr}</td>");
                    // The distance cell is left out entirely when empty, so bend rows may have two
                    // or three cells depending on the data.
                    if (!string.IsNullOrEmpty(distStr))
                        sb.AppendLine($@"                            <td style=""padding: 4px 8px; color: #1976D2;"">{distStr}</td>");
                    // AngleClass prints as its enum name. When PerformanceNote is null, the text
                    // falls back to "Difficulty detected". The link targets the id bend-N for that
                    // bend's number.
                    sb.AppendLine($@"                            <td style=""padding: 4px 0; color: {color};""><a href=""#bend-{bend.BendNumber}"" style=""color: {color}; text-decoration: none;"">{icon} #{bend.BendNumber} ({bend.AngleClass}) - {bend.PerformanceNote ?? "Difficulty detected"}</a></td>");
                    sb.AppendLine($@"                        </tr>");
                }
                sb.AppendLine($@"                    </table>");
                // As with stoppages, only the first five are listed, and the rest are summarised
                // by count with a link to the bends appendix.
                if (erroredBends.Count > 5)
                {
                    sb.AppendLine($@"                    <p style=""color: #666; font-size: 0.85em; margin-top: 8px;""><a href=""#appendix-bends"" style=""color: #666;"">+ {erroredBends.Count - 5} more bends with issues</a></p>");
                }
                sb.AppendLine($@"                </div>");
            }

            sb.AppendLine($@"            </div>");
            // The Appendix B pointer is written whenever the bend subsection exists, even when no
            // bend has issues.
            sb.AppendLine($@"            <p style=""color: #666; font-size: 0.9em;""><a href=""#appendix-bends"">See Appendix B</a> for detailed analysis of each bend including plots and conditions.</p>");
            sb.AppendLine($@"        </div>");
        }

        // ===== NOTABLE FEATURES & EVENTS OVERVIEW =====
        if (notableFeatures.Count > 0 || shockEvents.Count > 0)
        {
            // The subsection appears if either list is non-empty. It then holds one or two cards
            // depending on which lists have items.
            sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
            sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Notable Features & Events</h3>");

            // AI Summary for Notable Features
            if (options.AISummaries.TryGetValue("NotableFeaturesOverview", out var notableSummary) && !string.IsNullOrWhiteSpace(notableSummary))
            {
                sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
                sb.AppendLine($@"                <div style=""font-weight: bold; color: #5C6BC0; margin-bottom: 8px;"">");
                sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis");
                sb.AppendLine($@"                </div>");
                // The notable features summary uses the "NotableFeaturesOverview" key, with the
                // same encoding and non-blank rule.
                sb.AppendLine($@"                <div style=""color: #333; line-height: 1.6;"">{WebUtility.HtmlEncode(notableSummary)}</div>");
                sb.AppendLine($@"            </div>");
            }

            // The two-column grid holds the features card first and the shock card second. If only
            // one of them is present, it occupies the first column alone.
            sb.AppendLine($@"            <div style=""display: grid; grid-template-columns: repeat(2, 1fr); gap: 20px;"">");

            // Notable Features Summary
            if (notableFeatures.Count > 0)
            {
                // Counts for the three named feature types. A feature of any other type still
                // counts toward the header total but adds no phrase.
                var diameterCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.DiameterChange);
                var spacingCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.SpacingChange);
                var amplitudeCount = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.AmplitudeChange);

                sb.AppendLine($@"                <div class=""feature-card"" style=""background: #f8f9fa; padding: 20px; border-radius: 8px;"">");
                sb.AppendLine($@"                    <h4 style=""margin: 0 0 10px 0;"">Notable Features ({notableFeatures.Count})</h4>");
                sb.AppendLine($@"                    <div style=""font-size: 0.9em; color: #666; margin-bottom: 12px;"">");
                // Only non-zero counts become phrases. For example, 2 diameter and 1 amplitude
                // changes give "2 diameter, 1 amplitude changes". If every feature is of an
                // unnamed type, only the word "changes" remains.
                var parts = new List<string>();
                if (diameterCount > 0) parts.Add($"{diameterCount} diameter");
                if (spacingCount > 0) parts.Add($"{spacingCount} spacing");
                if (amplitudeCount > 0) parts.Add($"{amplitudeCount} amplitude");
                // The plural follows the total feature count, not the number of phrases.
                sb.AppendLine($@"                        {string.Join(", ", parts)} change{(notableFeatures.Count > 1 ? "s" : "")}");
                sb.AppendLine($@"                    </div>");

                // Top 5 features
                var top5Features = notableFeatures
                    .OrderByDescending(f => f.FeatureType == NotableFeatureType.AmplitudeChange ? 3 :
                                           f.FeatureType == NotableFeatureType.SpacingChange ? 2 : 1)
                    .ThenByDescending(f => Math.Abs(f.AmplitudeChangePercent ?? f.SpacingChangePercent ?? 0))
                    .Take(5)
                    .ToList();

                // top5Features ranks amplitude changes first, then spacing, then everything else.
                // Ties are broken by the larger absolute percentage, using the amplitude
                // percentage, else the spacing percentage, else 0. For example, amplitude −40%
                // ranks above amplitude +25%.
                sb.AppendLine($@"                    <div style=""font-size: 0.85em;"">");
                sb.AppendLine($@"                        <strong style=""color: #1976D2;"">Top features:</strong>");
                sb.AppendLine($@"                        <table style=""width: 100%; margin-top: 8px; border-collapse: collapse;"">");
                foreach (var feature in top5Features)
                {
                    var timeStr = feature.Timestamp.ToString("HH:mm:ss");
                    var distStr = "";
                    // Feature distances are shown only when the speed profile reports real units.
                    // Otherwise the distance cell is omitted from the row.
                    if (reportData.SpeedProfile?.HasRealUnits == true)
                    {
                        var dist = reportData.SpeedProfile.GetDistanceAtTime(feature.Timestamp);
                        if (dist.HasValue && dist.Value > 0)
                        {
                            var miles = dist.Value / 5280.0;
                            // Miles use one decimal here. For example, 7920 ft is 1.5 mi and shows
                            // as "~1.5 mi".
                            distStr = miles >= 0.1 ? $"~{miles:F1} mi" : $"~{dist.Value:F0} ft";
                        }
                    }
                    var typeStr = feature.FeatureType switch
                    {
                        NotableFeatureType.DiameterChange => "Diameter",
                        NotableFeatureType.SpacingChange => "Spacing",
                        NotableFeatureType.AmplitudeChange => "Amplitude",
                        _ => "Change"
                    };
                    // For spacing changes with a spacing percentage, that value is shown. Any
                    // other feature with an amplitude percentage shows the amplitude value,
                    // diameter changes included. Positive values get an explicit "+", e.g.
                    // "(+12%)", while negative values keep their own minus sign.
                    var changeStr = feature.FeatureType == NotableFeatureType.SpacingChange && feature.SpacingChangePercent.HasValue
                        ? $"({(feature.SpacingChangePercent > 0 ? "+" : "")}{feature.SpacingChangePercent:F0}%)"
                        : feature.AmplitudeChangePercent.HasValue
                            ? $"({(feature.AmplitudeChangePercent > 0 ? "+" : "")}{feature.AmplitudeChangePercent:F0}%)"
                            : "";
                    // Amplitude changes are highlighted in orange, and all other types use the
                    // default dark text colour.
                    var featureColor = feature.FeatureType == NotableFeatureType.AmplitudeChange ? "#E65100" : "#333";

                    sb.AppendLine($@"                            <tr style=""border-bottom: 1px solid #eee;"">");
                    sb.AppendLine($@"                                <td style=""padding: 4px 0; color: #666;"">{timeStr}</td>");
                    if (!string.IsNullOrEmpty(distStr))
                        sb.AppendLine($@"                                <td style=""padding: 4px 8px; color: #1976D2;"">{distStr}</td>");
                    // Every feature row links to the shared notable-events appendix anchor rather
                    // than to a per-feature id.
                    sb.AppendLine($@"                                <td style=""padding: 4px 0; color: {featureColor};""><a href=""#appendix-notable-events"" style=""color: {featureColor}; text-decoration: none;"">{typeStr} {changeStr}</a></td>");
                    sb.AppendLine($@"                            </tr>");
                }
                sb.AppendLine($@"                        </table>");
                if (notableFeatures.Count > 5)
                {
                    sb.AppendLine($@"                        <div style=""margin-top: 8px; color: #666;""><a href=""#appendix-notable-events"" style=""color: #666;"">+ {notableFeatures.Count - 5} more features</a></div>");
                }
                sb.AppendLine($@"                    </div>");
                sb.AppendLine($@"                </div>");
            }

            // Shock Events Summary
            if (shockEvents.Count > 0)
            {
                var highShocks = shockEvents.Count(e => e.EventType == VibrationEventType.HighShock);
                // The peak uses RawPeakMagnitude when positive and otherwise PeakMagnitude. The
                // same rule drives the sort and each row, so the headline peak always matches the
                // top row. Max is safe here because this block runs only when shockEvents is
                // non-empty.
                var maxPeak = shockEvents.Max(e => e.RawPeakMagnitude > 0 ? e.RawPeakMagnitude : e.PeakMagnitude);

                sb.AppendLine($@"                <div class=""shock-card"" style=""background: #FFF8E1; padding: 20px; border-radius: 8px; border-left: 4px solid #F57C00;"">");
                sb.AppendLine($@"                    <h4 style=""margin: 0 0 10px 0; color: #E65100;"">Shock Events ({shockEvents.Count})</h4>");
                sb.AppendLine($@"                    <div style=""font-size: 0.9em; color: #666; margin-bottom: 12px;"">");
                if (highShocks > 0)
                {
                    // The high-severity count is followed by ", " so that it reads as a prefix to
                    // the Peak figure on the next line.
                    sb.AppendLine($@"                        <span style=""color: #C62828; font-weight: bold;"">{highShocks} high-severity</span>, ");
                }
                // Magnitudes are printed with one decimal and a "g" suffix.
                sb.AppendLine($@"                        Peak: <strong>{maxPeak:F1}g</strong>");
                sb.AppendLine($@"                    </div>");

                // Top 5 shocks by magnitude
                var top5Shocks = shockEvents.OrderByDescending(e => e.RawPeakMagnitude > 0 ? e.RawPeakMagnitude : e.PeakMagnitude).Take(5).ToList();
                sb.AppendLine($@"                    <div style=""font-size: 0.85em;"">");
                sb.AppendLine($@"                        <strong style=""color: #E65100;"">Top shocks:</strong>");
                sb.AppendLine($@"                        <table style=""width: 100%; margin-top: 8px; border-collapse: collapse;"">");
                // Rows list up to five shocks in descending peak magnitude, using the same
                // raw-or-fallback value as the headline peak.
                foreach (var shock in top5Shocks)
                {
                    var timeStr = shock.StartTime.ToString("HH:mm:ss");
                    var distStr = "";
                    // As with features, a distance is shown only when the speed profile has real
                    // units and the distance is positive.
                    if (reportData.SpeedProfile?.HasRealUnits == true)
                    {
                        var dist = reportData.SpeedProfile.GetDistanceAtTime(shock.StartTime);
                        if (dist.HasValue && dist.Value > 0)
                        {
                            var miles = dist.Value / 5280.0;
                            distStr = miles >= 0.1 ? $"~{miles:F1} mi" : $"~{dist.Value:F0} ft";
                        }
                    }
                    var peak = shock.RawPeakMagnitude > 0 ? shock.RawPeakMagnitude : shock.PeakMagnitude;
                    var isHigh = shock.EventType == VibrationEventType.HighShock;
                    // highLabel is injected as raw markup inside the link, adding a bold red HIGH
                    // badge to high-shock rows.
                    var highLabel = isHigh ? " <span style=\"color: #C62828; font-weight: bold;\">HIGH</span>" : "";
                    var rowBg = isHigh ? "background: #FFEBEE;" : "";

                    // rowBg is either empty or a background declaration, appended inside the
                    // existing style attribute to tint high-shock rows.
                    sb.AppendLine($@"                            <tr style=""border-bottom: 1px solid #eee; {rowBg}"">");
                    sb.AppendLine($@"                                <td style=""padding: 4px 0; color: #666;"">{timeStr}</td>");
                    if (!string.IsNullOrEmpty(distStr))
                        sb.AppendLine($@"                                <td style=""padding: 4px 8px; color: #1976D2;"">{distStr}</td>");
                    sb.AppendLine($@"                                <td style=""padding: 4px 0;""><a href=""#appendix-vibration"" style=""color: #333; text-decoration: none;""><strong>{peak:F1}g</strong>{highLabel}</a></td>");
                    sb.AppendLine($@"                            </tr>");
                }
                sb.AppendLine($@"                        </table>");
                if (shockEvents.Count > 5)
                {
                    // Extra shocks beyond five are summarised with a link to the vibration
                    // appendix.
                    sb.AppendLine($@"                        <div style=""margin-top: 8px; color: #666;""><a href=""#appendix-vibration"" style=""color: #666;"">+ {shockEvents.Count - 5} more shock events</a></div>");
                }
                sb.AppendLine($@"                    </div>");
                sb.AppendLine($@"                </div>");
            }

            sb.AppendLine($@"            </div>");
            // The Appendix C link goes to the notable-events anchor and is written whenever either
            // card was shown.
            sb.AppendLine($@"            <p style=""color: #666; font-size: 0.9em; margin-top: 15px;""><a href=""#appendix-notable-events"">See Appendix C</a> for detailed analysis of notable events and shock signatures.</p>");
            sb.AppendLine($@"        </div>");
        }

        // ===== VIBRATIONAL PROFILE =====
        sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
        // The Vibrational Profile subsection heading is always written. Its contents depend on
        // events, sections and plot flags, so with none of these it can end up holding only the
        // heading.
        sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Vibrational Profile</h3>");

        // AI Summary for Vibration Profile
        if (options.AISummaries.TryGetValue("VibrationProfile", out var vibrationSummary) && !string.IsNullOrWhiteSpace(vibrationSummary))
        {
            sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
            sb.AppendLine($@"                <div style=""font-weight: 600; color: #3949AB; margin-bottom: 10px; display: flex; align-items: center;"">");
            sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis Summary");
            sb.AppendLine($@"                </div>");
            // The vibration summary uses the "VibrationProfile" key and HttpUtility encoding, like
            // the conditions summary.
            sb.AppendLine($@"                <p style=""margin: 0; line-height: 1.6; color: #37474F;"">{System.Web.HttpUtility.HtmlEncode(vibrationSummary)}</p>");
            sb.AppendLine($@"            </div>");
        }

        if (vibrationEvents.Count > 0)
        {
            var highShocks = vibrationEvents.Count(v => v.EventType == VibrationEventType.HighShock);

            // The banner turns amber when any event is a HighShock, and blue otherwise.
            var bgColor = highShocks > 0 ? "#FFF8E1" : "#E3F2FD";
            var borderColor = highShocks > 0 ? "#FFB300" : "#1976D2";
            var textColor = highShocks > 0 ? "#E65100" : "#1976D2";

            sb.AppendLine($@"            <div style=""background: {bgColor}; padding: 20px; border-radius: 8px; border-left: 4px solid {borderColor}; margin-bottom: 20px;"">");
            // The banner counts all undismissed vibration event types, not just shocks, and always
            // uses the plural "Events".
            sb.AppendLine($@"                <strong style=""color: {textColor};"">{vibrationEvents.Count} Vibration Events Detected</strong>");
            sb.AppendLine($@"                <p style=""margin: 8px 0 0 0; color: #333;"">Vibration events include shocks, impacts, and elevated vibration zones detected throughout the run.</p>");
            sb.AppendLine($@"            </div>");
        }

        // Vibration Profile Summary
        if (vibrationEvents.Count > 0)
        {
            // Each breakdown tile is written only when its count is non-zero. Events of any other
            // type count toward the banner total but get no tile of their own.
            var highShocksSumm = vibrationEvents.Count(v => v.EventType == VibrationEventType.HighShock);
            var shocksSumm = vibrationEvents.Count(v => v.EventType == VibrationEventType.ShockEvent);
            var elevatedSumm = vibrationEvents.Count(v => v.EventType == VibrationEventType.ElevatedVibration);
            // Max and Average throw on an empty sequence. Both are safe because this branch
            // requires at least one vibration event.
            var maxPeakSumm = vibrationEvents.Max(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude);
            // Average duration is in seconds, e.g. events of 2 s, 3 s and 7 s give 4.0s.
            var avgDurationSumm = vibrationEvents.Average(v => v.Duration.TotalSeconds);

            // The two-column grid places the breakdown card on the left and the top-events list on
            // the right.
            sb.AppendLine($@"            <div style=""display: grid; grid-template-columns: 1fr 1fr; gap: 20px; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <div class=""vibration-summary"" style=""background: #f8f9fa; padding: 20px; border-radius: 8px;"">");
            sb.AppendLine($@"                    <h4 style=""margin: 0 0 15px 0; color: #333;"">Event Breakdown</h4>");
            sb.AppendLine($@"                    <div style=""display: grid; grid-template-columns: repeat(2, 1fr); gap: 10px;"">");
            if (highShocksSumm > 0)
            {
                sb.AppendLine($@"                        <div style=""text-align: center; padding: 10px; background: #FFEBEE; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #C62828;"">{highShocksSumm}</span><span style=""color: #666; font-size: 0.85em;"">High Shock</span></div>");
            }
            if (shocksSumm > 0)
            {
                sb.AppendLine($@"                        <div style=""text-align: center; padding: 10px; background: #FFF3E0; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #E65100;"">{shocksSumm}</span><span style=""color: #666; font-size: 0.85em;"">Shock</span></div>");
            }
            if (elevatedSumm > 0)
            {
                sb.AppendLine($@"                        <div style=""text-align: center; padding: 10px; background: #E3F2FD; border-radius: 4px;""><span style=""display: block; font-size: 1.5em; font-weight: bold; color: #1976D2;"">{elevatedSumm}</span><span style=""color: #666; font-size: 0.85em;"">Elevated</span></div>");
            }
            sb.AppendLine($@"                    </div>");
            sb.AppendLine($@"                    <div style=""margin-top: 15px; padding-top: 15px; border-top: 1px solid #ddd;"">");
            sb.AppendLine($@"                        <div style=""display: flex; justify-content: space-between; margin-bottom: 8px;""><span style=""color: #666;"">Peak Magnitude:</span><strong style=""color: #C62828;"">{maxPeakSumm:F1}g</strong></div>");
            sb.AppendLine($@"                        <div style=""display: flex; justify-content: space-between;""><span style=""color: #666;"">Avg Duration:</span><strong>{avgDurationSumm:F1}s</strong></div>");
            sb.AppendLine($@"                    </div>");
            sb.AppendLine($@"                </div>");

            // Top Events List
            var topEvents = vibrationEvents.OrderByDescending(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude).Take(5).ToList();
            // topEvents is sorted by the same raw-or-fallback peak as the shock card, but over
            // every vibration type, so elevated-vibration events can appear here too.
            sb.AppendLine($@"                <div class=""top-events"" style=""background: #f8f9fa; padding: 20px; border-radius: 8px;"">");
            sb.AppendLine($@"                    <h4 style=""margin: 0 0 15px 0; color: #E65100;"">Top Events</h4>");
            sb.AppendLine($@"                    <table style=""width: 100%; font-size: 0.9em;"">");
            foreach (var evt in topEvents)
            {
                var timeStr = evt.StartTime.ToString("HH:mm:ss");
                var distStr = "";
                // The distance rule matches the feature and shock tables: real units are required,
                // the value must be positive, and the miles cut-off is 0.1.
                if (reportData.SpeedProfile?.HasRealUnits == true)
                {
                    var dist = reportData.SpeedProfile.GetDistanceAtTime(evt.StartTime);
                    if (dist.HasValue && dist.Value > 0)
                    {
                        var miles = dist.Value / 5280.0;
                        distStr = miles >= 0.1 ? $"~{miles:F1} mi" : $"~{dist.Value:F0} ft";
                    }
                }
                var peakMag = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                // High shock gets the stop icon, ordinary shock the warning icon, and all other
                // types the default icon.
                var icon = evt.EventType switch
                {
                    VibrationEventType.HighShock => "🛑",
                    VibrationEventType.ShockEvent => "⚠️",
                    _ => "⚡"
                };
                var typeStr = evt.EventType switch
                {
                    VibrationEventType.HighShock => "High Shock",
                    VibrationEventType.ShockEvent => "Shock",
                    VibrationEventType.ElevatedVibration => "Elevated",
                    _ => "Vibration"
                };
                var color = evt.EventType switch
                {
                    VibrationEventType.HighShock => "#C62828",
                    VibrationEventType.ShockEvent => "#E65100",
                    _ => "#1976D2"
                };
                // High-shock rows get the same pink tint as in the shock card.
                var rowBg = evt.EventType == VibrationEventType.HighShock ? "background: #FFEBEE;" : "";
                sb.AppendLine($@"                        <tr style=""border-bottom: 1px solid #eee; {rowBg}"">");
                sb.AppendLine($@"                            <td style=""padding: 4px 0; color: #666;"">{timeStr}</td>");
                if (!string.IsNullOrEmpty(distStr))
                    sb.AppendLine($@"                            <td style=""padding: 4px 8px; color: #1976D2;"">{distStr}</td>");
                // Rows show only the icon and peak magnitude, linked to the vibration appendix
                // anchor.
                sb.AppendLine($@"                            <td style=""padding: 4px 0; color: {color};""><a href=""#appendix-vibration"" style=""color: {color}; text-decoration: none;"">{icon} {peakMag:F1}g</a></td>");
                sb.AppendLine($@"                        </tr>");
            }
            sb.AppendLine($@"                    </table>");
            if (vibrationEvents.Count > 5)
            {
                // Events beyond the first five are summarised by count.
                sb.AppendLine($@"                    <p style=""color: #666; font-size: 0.85em; margin-top: 8px;""><a href=""#appendix-vibration"" style=""color: #666;"">+ {vibrationEvents.Count - 5} more events</a></p>");
            }
            sb.AppendLine($@"                </div>");
            sb.AppendLine($@"            </div>");
        }
        else if (pipelineSections.Count > 0)
        {
            // This green message appears only when there are no vibration events and at least one
            // pipeline section. With neither, no status message is written.
            sb.AppendLine($@"            <div class=""alert-success"" style=""background: #E8F5E9; padding: 15px; border-radius: 8px; border-left: 4px solid #4CAF50; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <strong style=""color: #2E7D32;"">Normal Vibrational Profile</strong>");
            sb.AppendLine($@"                <p style=""margin: 8px 0 0 0; color: #333;"">No significant vibration events were detected.</p>");
            sb.AppendLine($@"            </div>");
        }

        // Rough Sections
        if (roughSections.Count > 0)
        {
            // Rough sections take their distance from the weld at which they start, formatted by
            // FormatWeldDistance. The joint length is passed even when it is null.
            var jointLengthForRough = reportData.SpeedProfile?.JointLengthFeet;
            sb.AppendLine($@"            <div class=""alert-warning"" style=""background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <strong style=""color: #E65100;"">{roughSections.Count} Rough Section{(roughSections.Count > 1 ? "s" : "")} Identified</strong>");
            sb.AppendLine($@"                <p style=""margin: 8px 0 0 0; color: #333;"">These sections show elevated baseline vibration which may indicate rough pipe surfaces, debris, scale buildup, or coating issues.</p>");

            // Rough sections are ranked by baseline elevation, with a missing elevation treated as
            // 0 so that it sorts last. At most five appear, and no "more" link is written for the
            // rest.
            var topRoughSections = roughSections.OrderByDescending(s => s.BaselineElevationPercent ?? 0).Take(5).ToList();

            sb.AppendLine($@"                <table style=""width: 100%; margin-top: 12px; border-collapse: collapse; font-size: 0.9em;"">");
            sb.AppendLine($@"                    <thead>");
            sb.AppendLine($@"                        <tr style=""background: #FFE0B2;"">");
            sb.AppendLine($@"                            <th style=""padding: 6px 8px; text-align: left; border-bottom: 1px solid #FFB300;"">Section</th>");
            sb.AppendLine($@"                            <th style=""padding: 6px 8px; text-align: left; border-bottom: 1px solid #FFB300;"">Time</th>");
            sb.AppendLine($@"                            <th style=""padding: 6px 8px; text-align: left; border-bottom: 1px solid #FFB300;"">Est. Distance</th>");
            sb.AppendLine($@"                            <th style=""padding: 6px 8px; text-align: center; border-bottom: 1px solid #FFB300;"">Elevation</th>");
            sb.AppendLine($@"                            <th style=""padding: 6px 8px; text-align: left; border-bottom: 1px solid #FFB300;"">Indicators</th>");
            sb.AppendLine($@"                        </tr>");
            sb.AppendLine($@"                    </thead>");
            sb.AppendLine($@"                    <tbody>");

            foreach (var section in topRoughSections)
            {
                var timeStr = section.StartTime.ToString("HH:mm:ss");
                var distStr = FormatWeldDistance(section.StartWeldNumber, jointLengthForRough);
                // Elevation is shown as "+N%" with no decimals, or "--" when no elevation value
                // exists.
                var elevStr = section.BaselineElevationPercent.HasValue
                    ? $"+{section.BaselineElevationPercent:F0}%"
                    : "--";

                var indicators = new List<string>();
                // Each indicator appears only past its threshold: a weld-interval CV above 0.35,
                // spikes above 5 percent, or at least 3 spacing changes. For example, CV 0.40 with
                // 3% spikes and 1 change gives just "CV=0.40".
                if (section.WeldIntervalCV.HasValue && section.WeldIntervalCV > 0.35)
                    indicators.Add($"CV={section.WeldIntervalCV:F2}");
                if (section.SpikePercent > 5)
                    indicators.Add($"Spikes={section.SpikePercent:F0}%");
                if (section.SpacingChangeCount >= 3)
                    indicators.Add($"Features={section.SpacingChangeCount}");
                // When no indicator qualifies, the text falls back to "High elevation".
                var indicatorStr = indicators.Count > 0 ? string.Join(", ", indicators) : "High elevation";

                sb.AppendLine($@"                        <tr>");
                // Each row shows the section number, start time, weld-based distance, elevation
                // and indicator text, matching the five header columns.
                sb.AppendLine($@"                            <td style=""padding: 5px 8px; border-bottom: 1px solid #FFE0B2;"">#{section.SectionNumber}</td>");
                sb.AppendLine($@"                            <td style=""padding: 5px 8px; border-bottom: 1px solid #FFE0B2;"">{timeStr}</td>");
                sb.AppendLine($@"                            <td style=""padding: 5px 8px; border-bottom: 1px solid #FFE0B2;"">{distStr}</td>");
                sb.AppendLine($@"                            <td style=""padding: 5px 8px; border-bottom: 1px solid #FFE0B2; text-align: center; color: #E65100; font-weight: bold;"">{elevStr}</td>");
                sb.AppendLine($@"                            <td style=""padding: 5px 8px; border-bottom: 1px solid #FFE0B2; font-size: 0.85em; color: #666;"">{indicatorStr}</td>");
                sb.AppendLine($@"                        </tr>");
            }

            sb.AppendLine($@"                    </tbody>");
            sb.AppendLine($@"                </table>");
            sb.AppendLine($@"            </div>");
        }

        // Vibration overview charts
        if (pipelineSections.Count > 0)
        {
            // The vibration charts receive every pipeline section and every undismissed vibration
            // event, plus the optional joint length. They are drawn only when at least one section
            // exists.
            var jointLengthForVib = reportData.SpeedProfile?.JointLengthFeet;
            BuildVibrationOverviewCharts(sb, pipelineSections, vibrationEvents, jointLengthForVib);
        }

        // Include overview plots for vibration (accelerometer/gyro)
        if (options.IncludeOverviewPlots && options.IncludeAccelerometerPlots)
        {
            // The accelerometer figure needs both the overview flag and the accelerometer flag.
            // Its image path is relative, like the other plots.
            sb.AppendLine($@"            <figure class=""plot-figure"" style=""margin: 0;"">");
            sb.AppendLine($@"                <img src=""assets/plots/overview_accel.jpg"" alt=""Accelerometer Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" />");
            sb.AppendLine($@"                <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Accelerometer Profile - Shows pig vibration and impact events throughout the run</figcaption>");
            sb.AppendLine($@"            </figure>");
        }

        if (options.IncludeOverviewPlots && options.IncludeGyroscopePlots)
        {
            // The gyroscope figure has the same two-flag rule, and onerror hides it if the image
            // cannot be loaded.
            sb.AppendLine($@"            <figure class=""plot-figure"" style=""margin: 20px 0 0 0;"">");
            sb.AppendLine($@"                <img src=""assets/plots/overview_gyro.jpg"" alt=""Gyroscope Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" onerror=""this.parentElement.style.display='none'"" />");
            sb.AppendLine($@"                <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Gyroscope Profile - Angular rotation showing bends and rotational events</figcaption>");
            sb.AppendLine($@"            </figure>");
        }

        // The Appendix D pointer is written when either vibration events or pipeline sections
        // exist. The plots alone do not trigger it.
        if (vibrationEvents.Count > 0 || pipelineSections.Count > 0)
        {
            sb.AppendLine($@"            <p style=""color: #666; font-size: 0.9em; margin-top: 15px;""><a href=""#appendix-vibration"">See Appendix D</a> for detailed vibrational analysis and event details.</p>");
        }

        // Closes the Vibrational Profile subsection.
        sb.AppendLine($@"        </div>");

        // ===== SPEED PROFILE (at end of overview) =====
        var speedProfile = reportData.SpeedProfile;
        // The Speed Profile subsection needs a speed profile with at least one speed segment.
        // Without one, the section ends right after the vibration subsection.
        if (speedProfile != null && speedProfile.SpeedSegments.Count > 0)
        {
            sb.AppendLine($@"        <div class=""overview-subsection"" style=""margin-bottom: 30px;"">");
            sb.AppendLine($@"            <h3 style=""border-bottom: 2px solid #1976D2; padding-bottom: 8px;"">Speed Profile</h3>");

            // AI Summary for Speed Profile
            if (options.AISummaries.TryGetValue("SpeedProfile", out var speedSummary) && !string.IsNullOrWhiteSpace(speedSummary))
            {
                sb.AppendLine($@"            <div class=""ai-summary"" style=""margin-bottom: 20px; padding: 15px; background: linear-gradient(135deg, #f8f9ff 0%, #f0f4ff 100%); border-radius: 8px; border-left: 4px solid #5C6BC0;"">");
                sb.AppendLine($@"                <div style=""font-weight: 600; color: #3949AB; margin-bottom: 10px; display: flex; align-items: center;"">");
                sb.AppendLine($@"                    <span style=""margin-right: 8px;"">&#129302;</span>AI Analysis Summary");
                sb.AppendLine($@"                </div>");
                // The speed summary uses the "SpeedProfile" key with HttpUtility encoding.
                sb.AppendLine($@"                <p style=""margin: 0; line-height: 1.6; color: #37474F;"">{System.Web.HttpUtility.HtmlEncode(speedSummary)}</p>");
                sb.AppendLine($@"            </div>");
            }

            // The info box explains that speed comes from weld intervals. The following AppendLine
            // calls add more text inside the same div before it closes.
            sb.AppendLine($@"            <div class=""alert-info"" style=""background: #E3F2FD; padding: 15px; border-radius: 8px; border-left: 4px solid #1976D2; margin-bottom: 20px;"">");
            sb.AppendLine($@"                <strong>Estimation Method:</strong> Speed is estimated from weld detection intervals. Accuracy depends on consistent joint lengths, clear weld signatures, and device mounting. ");
            // With a joint length configured, its value is stated with no decimals. Without one,
            // the box tells the reader to configure it to get MPH figures.
            if (speedProfile.JointLengthFeet.HasValue)
            {
                sb.AppendLine($@"                Calculations assume a joint length of <strong>{speedProfile.JointLengthFeet:F0} ft</strong>.");
            }
            else
            {
                sb.AppendLine($@"                Configure joint length for MPH estimates.");
            }
            sb.AppendLine($@"            </div>");

            // Speed metrics
            sb.AppendLine($@"            <div class=""speed-metrics"" style=""display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 20px; margin-bottom: 20px;"">");
            // The weld count uses N0 formatting, which adds culture group separators, e.g. 1234
            // becomes "1,234" in an English culture.
            sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.8em; font-weight: bold; color: #1976D2;"">{reportData.WeldCount:N0}</span><span style=""color: #666;"">Welds Detected</span></div>");
            if (speedProfile.AverageIntervalSeconds.HasValue)
            {
                sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.8em; font-weight: bold;"">{speedProfile.AverageIntervalSeconds:F2}s</span><span style=""color: #666;"">Avg Weld Interval</span></div>");
            }
            // MPH cards need a profile with real units. Each of the average, max and min cards is
            // then added only if that value is present, so the grid holds between one and five
            // cards.
            if (speedProfile.HasRealUnits)
            {
                if (speedProfile.AverageSpeedMph.HasValue)
                    sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #E8F5E9; border-radius: 8px; border: 2px solid #4CAF50;""><span style=""display: block; font-size: 1.8em; font-weight: bold; color: #2E7D32;"">~{speedProfile.AverageSpeedMph:F1}</span><span style=""color: #666;"">Avg MPH (est.)</span></div>");
                if (speedProfile.MaxSpeedMph.HasValue)
                    sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #FFF8E1; border-radius: 8px;""><span style=""display: block; font-size: 1.8em; font-weight: bold; color: #E65100;"">~{speedProfile.MaxSpeedMph:F1}</span><span style=""color: #666;"">Max MPH (est.)</span></div>");
                if (speedProfile.MinSpeedMph.HasValue)
                    sb.AppendLine($@"                <div style=""text-align: center; padding: 15px; background: #f8f9fa; border-radius: 8px;""><span style=""display: block; font-size: 1.8em; font-weight: bold; color: #1565C0;"">~{speedProfile.MinSpeedMph:F1}</span><span style=""color: #666;"">Min MPH (est.)</span></div>");
            }
            sb.AppendLine($@"            </div>");

            // Speed chart
            sb.AppendLine($@"            <figure class=""plot-figure"" style=""margin: 0;"">");
            // The speed chart is always referenced when this subsection exists, whatever the plot
            // flags. onerror hides the figure if the image is missing.
            sb.AppendLine($@"                <img src=""assets/plots/overview_speed.jpg"" alt=""Speed Profile"" style=""width: 100%; border: 1px solid #eee; border-radius: 4px;"" onerror=""this.parentElement.style.display='none'"" />");
            sb.AppendLine($@"                <figcaption style=""color: #666; font-size: 0.85em; margin-top: 8px;"">Estimated Speed Profile - Derived from weld detection intervals (raw and smoothed)</figcaption>");
            sb.AppendLine($@"            </figure>");

            sb.AppendLine($@"        </div>");
        }

        // Closes the run-overview section opened at the start of the method.
        sb.AppendLine($@"    </section>");
    }
}
