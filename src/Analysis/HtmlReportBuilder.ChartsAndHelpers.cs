/*
 * Writes HTML fragments for a pipeline inspection report into a caller-supplied StringBuilder:
 * vibration charts along the pipeline, a technical appendix, and one detail card per stoppage,
 * plus small label, class and formatting helpers. Both chart builders follow the same path: order
 * sections by SectionNumber, thin them to about 400 points, turn each section's nullable metrics
 * into JavaScript literals, then emit canvas elements followed by an inline script that builds
 * Chart.js charts on those canvas ids. The script calls `new Chart`, so Chart.js must be loaded on
 * the page before the script runs. The helpers are static and stateless, and the card and appendix
 * builders call them for labels, CSS classes, durations and HTML escaping.
 */
using System.Text;
using System.Web;

namespace PigViewAnalytics.Core.Analysis;

public partial class HtmlReportBuilder
{
    /// <summary>
    /// Emits a three-panel summary row: median with P10/P90 bands and a dashed overall average,
    /// maximum acceleration, and elevation-from-average bars. Canvas ids are fixed strings, so
    /// calling this twice on one page would give duplicate ids and the second script's
    /// getElementById calls would find the first canvases. The vibrationEvents argument is not read
    /// in this body.
    /// </summary>
    private void BuildVibrationOverviewCharts(StringBuilder sb, List<PipelineSection> sections, List<VibrationEvent> vibrationEvents, double? jointLengthFeet)
    {
        // No markup at all is written for a null or empty list, so the heading and canvases only
        // appear when there is data to plot.
        if (sections == null || sections.Count == 0)
            return;

        // Ordering by SectionNumber makes the x axis run along the pipeline no matter what order
        // the caller passed the sections in.
        var sorted = sections.OrderBy(s => s.SectionNumber).ToList();

        // Downsample
        if (sorted.Count > 400)
        {
            // A fractional step spreads the kept points evenly over the run. For example, 1000
            // sections give a step of 2.5, so i takes 0, 2.5, 5, 7.5 and the kept indices are 0,
            // 2, 5, 7, which is about 400 points. Lists of 400 or fewer are kept whole.
            var step = sorted.Count / 400.0;
            var sampled = new List<PipelineSection>();
            // Truncating i with the (int) cast keeps every index below sorted.Count, because the
            // loop stops once i reaches the count.
            for (double i = 0; i < sorted.Count; i += step)
                sampled.Add(sorted[(int)i]);
            sorted = sampled;
        }

        // These lists run in parallel: position k in each one describes the same sampled section,
        // which is what lets the charts share one labels array.
        var labels = new List<string>();
        var baselineData = new List<string>();
        var maxData = new List<string>();
        var p90Data = new List<string>();
        var p10Data = new List<string>();
        var elevationData = new List<string>();
        var roughIndices = new List<int>();

        foreach (var s in sorted)
        {
            string lbl;
            // The label becomes a distance in miles when a joint length is known and the section
            // has a positive start weld. For example, weld 1056 × 40 ft / 5280 = 8.0, shown as
            // "8.0". Otherwise the label falls back to "S" plus the section number.
            if (jointLengthFeet.HasValue && s.StartWeldNumber > 0)
            {
                var dist = s.StartWeldNumber * jointLengthFeet.Value / 5280.0;
                lbl = $"{dist:F1}";
            }
            else
            {
                lbl = $"S{s.SectionNumber}";
            }
            labels.Add(lbl);
            // Invariant formatting keeps '.' as the decimal separator. A culture that uses ','
            // would split one value into two elements of the emitted JS array. A missing value
            // becomes the literal null, which Chart.js leaves as a gap.
            baselineData.Add(s.MedianAccelerometerG.HasValue ? FormattableString.Invariant($"{s.MedianAccelerometerG:F4}") : "null");
            maxData.Add(s.MaxAccelerometerG.HasValue ? FormattableString.Invariant($"{s.MaxAccelerometerG:F4}") : "null");
            p90Data.Add(s.P90AccelerometerG.HasValue ? FormattableString.Invariant($"{s.P90AccelerometerG:F4}") : "null");
            p10Data.Add(s.P10AccelerometerG.HasValue ? FormattableString.Invariant($"{s.P10AccelerometerG:F4}") : "null");
            elevationData.Add(s.BaselineElevationPercent.HasValue ? FormattableString.Invariant($"{s.BaselineElevationPercent:F1}") : "null");
            // The index is the section's position in the sampled list, so it lines up with the
            // data arrays and not with the original section numbering.
            if (s.IsRoughSection) roughIndices.Add(sorted.IndexOf(s));
        }

        var c1 = "overviewBaselineChart"; var c2 = "overviewPeakChart"; var c3 = "overviewElevationChart";

        sb.AppendLine("            <div style=\"margin: 20px 0 30px 0; page-break-inside: avoid;\">");
        sb.AppendLine("                <h4 style=\"margin-bottom: 15px;\">Vibration Trends Along Pipeline</h4>");
        sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px;\">");
        sb.AppendLine("                    <div style=\"background: #fff; padding: 15px; border-radius: 8px; border: 1px solid #ddd; height: 280px; overflow: hidden;\">");
        sb.AppendLine("                        <h5 style=\"margin: 0 0 10px 0; color: #1976D2; font-size: 0.9em;\">Baseline Vibration</h5>");
        sb.AppendLine($"                        <div style=\"position: relative; height: 220px;\"><canvas id=\"{c1}\"></canvas></div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div style=\"background: #fff; padding: 15px; border-radius: 8px; border: 1px solid #ddd; height: 280px; overflow: hidden;\">");
        sb.AppendLine("                        <h5 style=\"margin: 0 0 10px 0; color: #C62828; font-size: 0.9em;\">Peak Vibration (Shocks)</h5>");
        sb.AppendLine($"                        <div style=\"position: relative; height: 220px;\"><canvas id=\"{c2}\"></canvas></div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div style=\"background: #fff; padding: 15px; border-radius: 8px; border: 1px solid #ddd; height: 280px; overflow: hidden;\">");
        sb.AppendLine("                        <h5 style=\"margin: 0 0 10px 0; color: #E65100; font-size: 0.9em;\">Elevation from Average</h5>");
        sb.AppendLine($"                        <div style=\"position: relative; height: 220px;\"><canvas id=\"{c3}\"></canvas></div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                </div>");
        sb.AppendLine("                <script>");
        sb.AppendLine("                (function() {");
        // Each label is wrapped in single quotes to form a JS string literal. The numeric arrays
        // are joined as-is because their entries are already numbers or null.
        sb.AppendLine($"                    const labels = [{string.Join(", ", labels.Select(l => "'" + l + "'"))}];");
        sb.AppendLine($"                    const baselineData = [{string.Join(", ", baselineData)}];");
        sb.AppendLine($"                    const maxData = [{string.Join(", ", maxData)}];");
        sb.AppendLine($"                    const p90Data = [{string.Join(", ", p90Data)}];");
        sb.AppendLine($"                    const p10Data = [{string.Join(", ", p10Data)}];");
        sb.AppendLine($"                    const elevationData = [{string.Join(", ", elevationData)}];");
        sb.AppendLine($"                    const roughIndices = [{string.Join(", ", roughIndices)}];");

        // The average covers only sections with a median value and is 0 when none have one. For
        // example, medians 0.02 and 0.04 give 0.0300, which is drawn as a flat dashed line by
        // mapping every label to that value.
        var validB = sorted.Where(s => s.MedianAccelerometerG.HasValue).Select(s => s.MedianAccelerometerG!.Value).ToList();
        var avgB = validB.Count > 0 ? validB.Average() : 0;
        // The whole script sits inside an immediately invoked function, so its consts stay local
        // and do not clash with other inline scripts on the page.
        sb.AppendLine($"                    new Chart(document.getElementById('{c1}'), {{");
        sb.AppendLine("                        type: 'line',");
        sb.AppendLine("                        data: { labels: labels, datasets: [");
        sb.AppendLine("                            { label: 'P90', data: p90Data, borderColor: '#FF9800', borderWidth: 1.5, pointRadius: 0, tension: 0.3 },");
        sb.AppendLine("                            { label: 'Median', data: baselineData, borderColor: '#1976D2', backgroundColor: 'rgba(25,118,210,0.15)', fill: true, borderWidth: 2, pointRadius: 1, tension: 0.3 },");
        sb.AppendLine("                            { label: 'P10', data: p10Data, borderColor: '#4CAF50', borderWidth: 1.5, pointRadius: 0, tension: 0.3 },");
        sb.AppendLine(FormattableString.Invariant($"                            {{ label: 'Avg', data: labels.map(() => {avgB:F4}), borderColor: '#999', borderDash: [5,5], borderWidth: 1, pointRadius: 0 }}"));
        sb.AppendLine("                        ]},");
        sb.AppendLine("                        options: { responsive: true, maintainAspectRatio: false, animation: false,");
        sb.AppendLine("                            plugins: { legend: { display: true, position: 'top', labels: { boxWidth: 10, padding: 6, font: { size: 8 } } } },");
        sb.AppendLine("                            scales: { x: { title: { display: true, text: 'Distance (mi)' }, ticks: { maxTicksLimit: 6 } }, y: { title: { display: true, text: 'g' }, beginAtZero: true } }");
        sb.AppendLine("                        }");
        sb.AppendLine("                    });");
        sb.AppendLine($"                    new Chart(document.getElementById('{c2}'), {{");
        sb.AppendLine("                        type: 'line',");
        sb.AppendLine("                        data: { labels: labels, datasets: [");
        sb.AppendLine("                            { label: 'Max (g)', data: maxData, borderColor: '#C62828', backgroundColor: 'rgba(198,40,40,0.1)', fill: true, borderWidth: 1.5, pointRadius: 0, tension: 0.3 }");
        sb.AppendLine("                        ]},");
        sb.AppendLine("                        options: { responsive: true, maintainAspectRatio: false, animation: false,");
        sb.AppendLine("                            plugins: { legend: { display: false } },");
        sb.AppendLine("                            scales: { x: { title: { display: true, text: 'Distance (mi)' }, ticks: { maxTicksLimit: 6 } }, y: { title: { display: true, text: 'g' }, beginAtZero: true } }");
        sb.AppendLine("                        }");
        sb.AppendLine("                    });");
        sb.AppendLine($"                    new Chart(document.getElementById('{c3}'), {{");
        sb.AppendLine("                        type: 'bar',");
        sb.AppendLine("                        data: { labels: labels, datasets: [{ label: 'Elevation %', data: elevationData,");
        // Bars are coloured by elevation band: null is grey, above 50 is red, above 20 is dark
        // orange, above 0 is orange, and zero or negative is green. For example, 35 falls in the
        // dark orange band.
        sb.AppendLine("                            backgroundColor: elevationData.map(v => { if(v===null) return '#ccc'; if(v>50) return '#C62828'; if(v>20) return '#E65100'; if(v>0) return '#FFA726'; return '#66BB6A'; }),");
        sb.AppendLine("                            borderRadius: 2, barPercentage: 0.9 }]},");
        sb.AppendLine("                        options: { responsive: true, maintainAspectRatio: false, animation: false,");
        sb.AppendLine("                            plugins: { legend: { display: false } },");
        sb.AppendLine("                            scales: { x: { title: { display: true, text: 'Distance (mi)' }, ticks: { maxTicksLimit: 6 } }, y: { title: { display: true, text: '%' } } }");
        sb.AppendLine("                        }");
        sb.AppendLine("                    });");
        sb.AppendLine("                })();");
        sb.AppendLine("                </script>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// A larger two-panel variant: median baseline against its overall average, and
    /// elevation-from-average bars, with rough sections marked as orange points. It downsamples,
    /// labels and formats values the same way as the overview charts, but its labels carry a " mi"
    /// suffix and it uses its own canvas ids.
    /// </summary>
    private void BuildVibrationTrendCharts(StringBuilder sb, List<PipelineSection> sections, double? jointLengthFeet)
    {
        // An empty or null list writes nothing, matching the overview builder.
        if (sections == null || sections.Count == 0)
            return;

        var sorted = sections.OrderBy(s => s.SectionNumber).ToList();

        // Downsample for charts if too many sections
        if (sorted.Count > 400)
        {
            // This uses the same fractional-step thinning as the overview, so both sets of charts
            // sample the same sections for the same input.
            var step = sorted.Count / 400.0;
            var sampled = new List<PipelineSection>();
            for (double i = 0; i < sorted.Count; i += step)
                sampled.Add(sorted[(int)i]);
            sorted = sampled;
        }

        var labels = new List<string>();
        var baselineData = new List<string>();
        var elevationData = new List<string>();
        var roughIndices = new List<int>();

        foreach (var s in sorted)
        {
            string lbl;
            // The distance label is computed as in the overview (weld number × joint length /
            // 5280), with " mi" appended. For example, weld 264 with 40 ft joints gives "2.0 mi".
            if (jointLengthFeet.HasValue && s.StartWeldNumber > 0)
            {
                var distMi = s.StartWeldNumber * jointLengthFeet.Value / 5280.0;
                lbl = $"{distMi:F1} mi";
            }
            else
            {
                lbl = $"S{s.SectionNumber}";
            }
            labels.Add(lbl);
            baselineData.Add(s.MedianAccelerometerG.HasValue ? FormattableString.Invariant($"{s.MedianAccelerometerG:F4}") : "null");
            elevationData.Add(s.BaselineElevationPercent.HasValue ? FormattableString.Invariant($"{s.BaselineElevationPercent:F1}") : "null");
            // This records positions in the sampled list, and the emitted script compares them
            // with the point index to colour rough sections.
            if (s.IsRoughSection) roughIndices.Add(sorted.IndexOf(s));
        }

        var canvasId1 = "baselineChart";
        var canvasId2 = "elevationChart";

        sb.AppendLine("            <div style=\"margin: 30px 0; page-break-inside: avoid;\">");
        sb.AppendLine("                <h4 style=\"margin-bottom: 20px;\">Vibration Trends Along Pipeline</h4>");
        sb.AppendLine("                <p style=\"color: #666; margin-bottom: 15px;\">These charts show how baseline vibration and elevation from average vary along the pipeline distance. Spikes or sustained elevations may indicate problem areas.</p>");
        sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(2, 1fr); gap: 20px;\">");
        sb.AppendLine("                    <div style=\"background: #fff; padding: 20px; border-radius: 8px; border: 1px solid #ddd; height: 320px; overflow: hidden;\">");
        sb.AppendLine("                        <h5 style=\"margin: 0 0 15px 0; color: #1976D2;\">Baseline Vibration vs Distance</h5>");
        sb.AppendLine($"                        <div style=\"position: relative; height: 250px; width: 100%;\"><canvas id=\"{canvasId1}\"></canvas></div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div style=\"background: #fff; padding: 20px; border-radius: 8px; border: 1px solid #ddd; height: 320px; overflow: hidden;\">");
        sb.AppendLine("                        <h5 style=\"margin: 0 0 15px 0; color: #E65100;\">Elevation from Average vs Distance</h5>");
        sb.AppendLine($"                        <div style=\"position: relative; height: 250px; width: 100%;\"><canvas id=\"{canvasId2}\"></canvas></div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                </div>");
        sb.AppendLine("                <script>");
        sb.AppendLine("                (function() {");
        // The JS consts are declared before the Chart constructors because the dataset options
        // below refer to them by name.
        sb.AppendLine($"                    const labels = [{string.Join(", ", labels.Select(l => $"'{l}'"))}];");
        sb.AppendLine($"                    const baselineData = [{string.Join(", ", baselineData)}];");
        sb.AppendLine($"                    const elevationData = [{string.Join(", ", elevationData)}];");
        sb.AppendLine($"                    const roughIndices = [{string.Join(", ", roughIndices)}];");

        // Compute average for baseline
        var validBaselines = sorted.Where(s => s.MedianAccelerometerG.HasValue).Select(s => s.MedianAccelerometerG!.Value).ToList();
        // Sections with no median are skipped, and the fallback of 0 puts the dashed reference
        // line on the axis when no section has data.
        var avgBaseline = validBaselines.Count > 0 ? validBaselines.Average() : 0;

        sb.AppendLine($"                    const ctx1 = document.getElementById('{canvasId1}').getContext('2d');");
        sb.AppendLine("                    new Chart(ctx1, {");
        sb.AppendLine("                        type: 'line',");
        sb.AppendLine("                        data: {");
        sb.AppendLine("                            labels: labels,");
        sb.AppendLine("                            datasets: [{");
        sb.AppendLine("                                label: 'Baseline (g)',");
        sb.AppendLine("                                data: baselineData,");
        sb.AppendLine("                                borderColor: '#1976D2',");
        sb.AppendLine("                                backgroundColor: 'rgba(25, 118, 210, 0.1)',");
        sb.AppendLine("                                fill: true,");
        sb.AppendLine("                                tension: 0.3,");
        sb.AppendLine("                                pointRadius: 3,");
        // Points whose index appears in roughIndices are drawn orange and the rest blue. For
        // example, roughIndices [3] colours only the fourth point.
        sb.AppendLine("                                pointBackgroundColor: baselineData.map((v, i) => roughIndices.includes(i) ? '#E65100' : '#1976D2')");
        sb.AppendLine("                            }, {");
        sb.AppendLine("                                label: 'Average',");
        // The server-side average is written into the script as an invariant literal and repeated
        // once per label, so it forms a horizontal line across the chart.
        sb.AppendLine(FormattableString.Invariant($"                                data: labels.map(() => {avgBaseline:F4}),"));
        sb.AppendLine("                                borderColor: '#999',");
        sb.AppendLine("                                borderDash: [5, 5],");
        sb.AppendLine("                                pointRadius: 0,");
        sb.AppendLine("                                fill: false");
        sb.AppendLine("                            }]");
        sb.AppendLine("                        },");
        sb.AppendLine("                        options: {");
        sb.AppendLine("                            responsive: true,");
        sb.AppendLine("                            maintainAspectRatio: false,");
        sb.AppendLine("                            animation: false,");
        sb.AppendLine("                            plugins: {");
        sb.AppendLine("                                legend: { display: true, position: 'top' },");
        // Index mode with intersect false shows both datasets' values for the hovered x position,
        // so the pointer does not have to sit exactly on a point.
        sb.AppendLine("                                tooltip: { mode: 'index', intersect: false }");
        sb.AppendLine("                            },");
        sb.AppendLine("                            scales: {");
        sb.AppendLine("                                x: { title: { display: true, text: 'Distance' }, ticks: { maxTicksLimit: 15, maxRotation: 45 } },");
        sb.AppendLine("                                y: { title: { display: true, text: 'Baseline (g)' }, beginAtZero: true }");
        sb.AppendLine("                            }");
        sb.AppendLine("                        }");
        sb.AppendLine("                    });");

        sb.AppendLine($"                    const ctx2 = document.getElementById('{canvasId2}').getContext('2d');");
        sb.AppendLine("                    new Chart(ctx2, {");
        sb.AppendLine("                        type: 'bar',");
        sb.AppendLine("                        data: {");
        sb.AppendLine("                            labels: labels,");
        sb.AppendLine("                            datasets: [{");
        sb.AppendLine("                                label: 'Elevation (%)',");
        sb.AppendLine("                                data: elevationData,");
        // This uses the same elevation colour bands as the overview bar chart, so a given
        // percentage gets the same colour in both.
        sb.AppendLine("                                backgroundColor: elevationData.map((v, i) => {");
        sb.AppendLine("                                    if (v === null) return '#ccc';");
        sb.AppendLine("                                    if (v > 50) return '#C62828';");
        sb.AppendLine("                                    if (v > 20) return '#E65100';");
        sb.AppendLine("                                    if (v > 0) return '#FFA726';");
        sb.AppendLine("                                    return '#66BB6A';");
        sb.AppendLine("                                }),");
        sb.AppendLine("                                borderRadius: 2,");
        sb.AppendLine("                                barPercentage: 0.9,");
        sb.AppendLine("                                categoryPercentage: 0.9");
        sb.AppendLine("                            }]");
        sb.AppendLine("                        },");
        sb.AppendLine("                        options: {");
        sb.AppendLine("                            responsive: true,");
        sb.AppendLine("                            maintainAspectRatio: false,");
        sb.AppendLine("                            animation: false,");
        sb.AppendLine("                            plugins: {");
        sb.AppendLine("                                legend: { display: false },");
        // Null entries show "N/A" in the tooltip, and numbers show one decimal with a percent
        // sign, for example 12.345 shows as "12.3%".
        sb.AppendLine("                                tooltip: { callbacks: { label: (ctx) => ctx.raw !== null ? ctx.raw.toFixed(1) + '%' : 'N/A' } }");
        sb.AppendLine("                            },");
        sb.AppendLine("                            scales: {");
        sb.AppendLine("                                x: { title: { display: true, text: 'Distance' }, ticks: { maxTicksLimit: 15, maxRotation: 45 } },");
        sb.AppendLine("                                y: { title: { display: true, text: 'Elevation from Avg (%)' } }");
        sb.AppendLine("                            }");
        sb.AppendLine("                        }");
        sb.AppendLine("                    });");
        sb.AppendLine("                })();");
        sb.AppendLine("                </script>");
        sb.AppendLine("            </div>");
    }
    /// <summary>
    /// Writes the appendix section: sensor availability, the recording window and duration, an
    /// optional data-gap warning, an optional equipment table, and a methodology list. Sensor lines
    /// read only the Has…Data flags, and each shows "Active" or "No Data".
    /// </summary>
    private void BuildTechnicalAppendix(StringBuilder sb, ReportData reportData, ReportExportOptions options)
    {
        sb.AppendLine("    <section id=\"appendix-technical\" class=\"appendix-section\">");
        sb.AppendLine("        <h2 class=\"appendix-header\">Technical Reference</h2>");
        sb.AppendLine("        <p style=\"color: #666; margin-bottom: 20px;\">Equipment specifications, data quality information, and methodology.</p>");

        // Data quality
        sb.AppendLine("        <h3>Data Quality</h3>");
        sb.AppendLine("        <div class=\"quality-grid\" style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 15px; margin-bottom: 30px;\">");
        sb.AppendLine("            <div style=\"background: #f8f9fa; padding: 15px; border-radius: 8px;\">");
        sb.AppendLine("                <h4 style=\"margin: 0 0 10px 0;\">Sensor Status</h4>");
        sb.AppendLine($"                <div>Accelerometer: <strong>{(reportData.HasAccelerometerData ? "Active" : "No Data")}</strong></div>");
        sb.AppendLine($"                <div>Gyroscope: <strong>{(reportData.HasGyroscopeData ? "Active" : "No Data")}</strong></div>");
        sb.AppendLine($"                <div>Pressure: <strong>{(reportData.HasPressureData ? "Active" : "No Data")}</strong></div>");
        sb.AppendLine($"                <div>Temperature: <strong>{(reportData.HasTemperatureData ? "Active" : "No Data")}</strong></div>");
        sb.AppendLine("            </div>");
        sb.AppendLine("            <div style=\"background: #f8f9fa; padding: 15px; border-radius: 8px;\">");
        sb.AppendLine("                <h4 style=\"margin: 0 0 10px 0;\">Recording</h4>");
        // Start and end use a fixed year-month-day 24-hour pattern, and the duration goes through
        // FormatDuration.
        sb.AppendLine($"                <div>Start: <strong>{reportData.DataStartTime:yyyy-MM-dd HH:mm:ss}</strong></div>");
        sb.AppendLine($"                <div>End: <strong>{reportData.DataEndTime:yyyy-MM-dd HH:mm:ss}</strong></div>");
        sb.AppendLine($"                <div>Duration: <strong>{FormatDuration(reportData.DataDuration)}</strong></div>");
        sb.AppendLine("            </div>");
        sb.AppendLine("        </div>");

        // Data gaps
        if (reportData.DataGapCount > 0)
        {
            sb.AppendLine("        <div class=\"alert-banner warning\" style=\"background: #FFF8E1; padding: 15px; border-radius: 8px; border-left: 4px solid #FFB300; margin-bottom: 20px;\">");
            sb.AppendLine($"            <strong>Data Gaps Detected:</strong> {reportData.DataGapCount} gap{(reportData.DataGapCount > 1 ? "s" : "")} totaling {reportData.TotalGapDuration.TotalSeconds:F1} seconds.");
            sb.AppendLine("        </div>");
        }

        // Equipment details
        if (!string.IsNullOrWhiteSpace(options.ProductName) || !string.IsNullOrWhiteSpace(options.SerialNumber))
        {
            sb.AppendLine("        <h3>Equipment</h3>");
            sb.AppendLine("        <table class=\"equipment-table\" style=\"width: auto; margin-bottom: 20px;\">");
            if (!string.IsNullOrWhiteSpace(options.ProductName))
                sb.AppendLine($"            <tr><th>Model</th><td>{EscapeHtml(options.ProductName)}</td></tr>");
            if (!string.IsNullOrWhiteSpace(options.SerialNumber))
                sb.AppendLine($"            <tr><th>Serial Number</th><td>{EscapeHtml(options.SerialNumber)}</td></tr>");
            sb.AppendLine("        </table>");
        }

        sb.AppendLine("        <h3>Analysis Parameters</h3>");
        sb.AppendLine("        <p style=\"color: #666;\">This report was generated using IxroLor Analytics software. Analysis methodology includes:</p>");
        sb.AppendLine("        <ul style=\"color: #666;\">");
        sb.AppendLine("            <li>Stoppage detection based on accelerometer magnitude thresholds</li>");
        // The bend and weld methodology lines are listed only when the report actually contains
        // bends or welds. The stoppage line is always listed.
        if (reportData.Bends.Count > 0)
            sb.AppendLine("            <li>Bend detection using gyroscope angular displacement integration</li>");
        if (reportData.WeldCount > 0)
            sb.AppendLine("            <li>Weld detection using filtered accelerometer vibration patterns</li>");
        sb.AppendLine("        </ul>");

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Writes one stoppage as an article: a timing and conditions table, an optional orientation
    /// graphic, optional notes and an optional accelerometer image. The element id is idPrefix
    /// followed by the stoppage number, for example "stoppage-7", so passing a different prefix
    /// gives a distinct id when the same stoppage is written more than once.
    /// </summary>
    private void BuildStoppageDetailCard(
        StringBuilder sb,
        Stoppage stoppage,
        ReportExportOptions options,
        ReportData reportData,
        string idPrefix = "stoppage-")
    {
        // The heading label and the severity CSS class both come from the classification. The
        // class also depends on duration for mid-run stoppages.
        var typeLabel = GetStoppageTypeLabel(stoppage.Classification);
        var severityClass = GetStoppageSeverityClass(stoppage);

        // Get unit strings from report data
        var pressureUnit = reportData.PressureUnit;
        // Units are read from the report data and appended after the pressure and temperature
        // figures.
        var tempUnit = reportData.TemperatureUnit;

        sb.AppendLine($"        <article id=\"{idPrefix}{stoppage.StoppageNumber}\" class=\"stoppage-detail {severityClass}\" style=\"margin-bottom: 25px; border: 1px solid #eee; border-radius: 8px; padding: 20px;\">");
        sb.AppendLine($"            <h4 style=\"margin-top: 0;\">Stoppage #{stoppage.StoppageNumber} - {typeLabel}</h4>");
        sb.AppendLine("            <div style=\"display: grid; grid-template-columns: 1fr 1fr; gap: 20px;\">");

        // Details
        sb.AppendLine("                <div>");
        sb.AppendLine("                    <table class=\"detail-table\" style=\"width: 100%;\">");
        // The "Effective" start, end and duration values are the ones shown in the table.
        sb.AppendLine($"                        <tr><th>Start Time</th><td>{stoppage.EffectiveStartTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
        sb.AppendLine($"                        <tr><th>End Time</th><td>{stoppage.EffectiveEndTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
        sb.AppendLine($"                        <tr><th>Duration</th><td>{FormatDuration(stoppage.EffectiveDuration)}</td></tr>");
        // Pressure and temperature rows are left out when the stoppage has no value for them.
        if (stoppage.AveragePressure.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Pressure</th><td>{stoppage.AveragePressure:F2} {pressureUnit}</td></tr>");
        if (stoppage.AverageTemperature.HasValue)
            sb.AppendLine($"                        <tr><th>Avg Temperature</th><td>{stoppage.AverageTemperature:F1} {tempUnit}</td></tr>");
        // The P0 format shows the confidence fraction as a whole percentage, for example 0.87 as
        // roughly "87%".
        sb.AppendLine($"                        <tr><th>Confidence</th><td>{stoppage.Confidence:P0}</td></tr>");
        sb.AppendLine("                    </table>");
        sb.AppendLine("                </div>");

        // Orientation visualization
        if (stoppage.TiltAngle.HasValue || stoppage.ClockPosition.HasValue)
        {
            sb.AppendLine("                <div style=\"text-align: center;\">");
            var orientationSvg = GenerateOrientationSvg(
                stoppage.TiltAngle,
                stoppage.ClockPosition);
            if (!string.IsNullOrEmpty(orientationSvg))
                sb.AppendLine(orientationSvg);
            sb.AppendLine("                </div>");
        }

        sb.AppendLine("            </div>");

        // Notes
        if (!string.IsNullOrWhiteSpace(stoppage.Notes))
        {
            sb.AppendLine("            <div style=\"margin-top: 15px; padding: 10px; background: #f8f9fa; border-radius: 4px;\">");
            // Free-text notes are HTML-encoded, so markup characters in them appear literally.
            sb.AppendLine($"                <strong>Notes:</strong> {EscapeHtml(stoppage.Notes)}");
            sb.AppendLine("            </div>");
        }

        // Inline plots for this stoppage
        if (options.IncludeStoppagePlots && options.IncludeAccelerometerPlots)
        {
            sb.AppendLine("            <div style=\"margin-top: 20px;\">");
            sb.AppendLine("                <h5 style=\"margin: 0 0 10px 0; color: #666;\">Accelerometer Profile</h5>");
            // The D3 format pads the number to three digits, so stoppage 7 points to
            // stoppage_007_accel.jpg. If the file fails to load, onerror hides the whole plot
            // block, including its heading and caption.
            sb.AppendLine($"                <img src=\"assets/plots/stoppage_{stoppage.StoppageNumber:D3}_accel.jpg\" alt=\"Stoppage {stoppage.StoppageNumber} Accelerometer\" style=\"width: 100%; border: 1px solid #eee; border-radius: 4px;\" onerror=\"this.parentElement.style.display='none'\" />");
            sb.AppendLine("                <p style=\"color: #888; font-size: 0.85em; margin-top: 5px;\">Accelerometer data showing vibration and impact forces during this event</p>");
            sb.AppendLine("            </div>");
        }

        sb.AppendLine("        </article>");
    }

    #region Helper Methods

    /// <summary>
    /// Maps event types to display text, and any unlisted value gives "Unknown".
    /// </summary>
    private static string GetVibrationEventTypeLabel(VibrationEventType eventType)
    {
        return eventType switch
        {
            VibrationEventType.ShockEvent => "Shock/Impact",
            VibrationEventType.HighShock => "High Shock",
            VibrationEventType.ElevatedVibration => "Elevated Vibration",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// A null input becomes an empty string, so callers always get a string back.
    /// </summary>
    private static string EscapeHtml(string text)
    {
        return HttpUtility.HtmlEncode(text ?? "");
    }

    /// <summary>
    /// TotalHours is truncated rather than wrapped at 24, so 26 hours shows as "26h …". For
    /// example, 1:30:05 gives "1h 30m 5s", 2:05 gives "2m 5s", and 42.5 seconds gives "42.5s".
    /// Negative spans fail both checks and use the seconds form.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalHours >= 1)
            return $"{(int)duration.TotalHours}h {duration.Minutes}m {duration.Seconds}s";
        if (duration.TotalMinutes >= 1)
            return $"{duration.Minutes}m {duration.Seconds}s";
        return $"{duration.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Gives display names per classification, with "Mid-Run Stoppage" for the plain Stoppage value
    /// and "Unknown" otherwise.
    /// </summary>
    private static string GetStoppageTypeLabel(StoppageType type)
    {
        return type switch
        {
            StoppageType.Launcher => "Launcher",
            StoppageType.Receiver => "Receiver",
            StoppageType.Stoppage => "Mid-Run Stoppage",
            StoppageType.PostReceive => "Post-Receive",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Table row CSS class. A mid-run stoppage of one minute or more is "row-critical" and a
    /// shorter one is "row-warning", for example 45 s gives warning and 60 s gives critical.
    /// Unknown classifications get an empty class.
    /// </summary>
    private static string GetStoppageRowClass(Stoppage stoppage)
    {
        return stoppage.Classification switch
        {
            StoppageType.Launcher => "row-launcher",
            StoppageType.Receiver => "row-receiver",
            StoppageType.Stoppage => stoppage.Duration.TotalMinutes >= 1 ? "row-critical" : "row-warning",
            StoppageType.PostReceive => "row-post-receive",
            _ => ""
        };
    }

    /// <summary>
    /// Card severity class. Launcher, receiver and post-receive are always normal, mid-run
    /// stoppages use the same one-minute split as the row class, and other values give an empty
    /// string.
    /// </summary>
    private static string GetStoppageSeverityClass(Stoppage stoppage)
    {
        return stoppage.Classification switch
        {
            StoppageType.Launcher => "severity-normal",
            StoppageType.Receiver => "severity-normal",
            StoppageType.Stoppage => stoppage.Duration.TotalMinutes >= 1 ? "severity-critical" : "severity-warning",
            StoppageType.PostReceive => "severity-normal",
            _ => ""
        };
    }

    #endregion
}
