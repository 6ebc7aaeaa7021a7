/*
 * Writes the introduction, equipment, data quality, run overview, stoppage summary and stoppage
 * detail sections of the HTML report, each into a shared StringBuilder. Each builder appends one
 * complete section element, so the caller decides the order of sections in the page. The builders
 * mix fixed descriptive text with values from ReportData and ReportExportOptions, and
 * user-supplied strings pass through EscapeHtml before insertion. Optional blocks appear only when
 * their source values are present. The summary and detail builders apply the same dismissal
 * filter, so summary rows and detail cards cover the same stoppages in the same order.
 */
using System;
using System.Linq;
using System.Text;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Methods for building the introduction, equipment, data quality, run overview, and stoppage sections of the HTML report.
    /// </summary>
    public partial class HtmlReportBuilder
    {
        /// <summary>
        /// Appends section 2: a sentence giving the recording window and optional recipient, a
        /// fixed paragraph about the sensors, and an optional pipeline details table built from the
        /// export options.
        /// </summary>
        private void BuildIntroductionSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            sb.AppendLine("    <section id=\"introduction\" class=\"report-section\">");
            sb.AppendLine("        <h2>2. Introduction</h2>");
            sb.AppendLine("        <p>");
            
            // Get timezone suffix for data timestamps
            string tzSuffix = GetTimezoneSuffix(options);
            
            // Both timestamps use the month name, day and four-digit year, then 24-hour time, and
            // both carry the same timezone suffix from GetTimezoneSuffix, so start and end read in
            // one zone.
            sb.Append($"This report provides detailed analysis of pipeline data collected from {reportData.DataStartTime:MMMM d, yyyy} at {reportData.DataStartTime:HH:mm:ss}{tzSuffix} ");
            sb.Append($"to {reportData.DataEndTime:MMMM d, yyyy} at {reportData.DataEndTime:HH:mm:ss}{tzSuffix}");
            // A null, empty or whitespace-only PreparedFor leaves out the " for ..." clause. The
            // closing period and paragraph tag below are written either way, so the sentence
            // always ends properly.
            if (!string.IsNullOrWhiteSpace(options.PreparedFor))
                sb.Append($" for {EscapeHtml(options.PreparedFor)}");
            sb.AppendLine(".</p>");
            sb.AppendLine("        <p>");
            sb.Append("Comprehensive analysis of 3-axis accelerometer, 3-axis gyroscope, pressure, and temperature data ");
            sb.Append("is provided, including identification of stoppages, pipeline bends, pig orientation changes, and operational events. ");
            sb.Append("The data logger was launched with a pig and traversed the pipeline section, recording sensor data ");
            sb.Append("throughout the run.");
            sb.AppendLine("</p>");

            // Pipeline details table
            if (options.PipelineDiameterInches.HasValue || options.PipelineLengthMiles.HasValue ||
                options.LaunchLatitude.HasValue || options.ReceiveLatitude.HasValue)
            {
                // Only diameter, length, launch latitude or receive latitude can open this table,
                // so a pipeline name alone produces no table. A location row needs both its
                // latitude and longitude, so a latitude with no longitude opens the table but adds
                // no row for that point.
                sb.AppendLine("        <h3>Pipeline Details</h3>");
                sb.AppendLine("        <table class=\"info-table\">");
                if (!string.IsNullOrWhiteSpace(options.PipelineName))
                    sb.AppendLine($"            <tr><th>Pipeline Section</th><td>{EscapeHtml(options.PipelineName)}</td></tr>");
                if (options.PipelineDiameterInches.HasValue)
                    sb.AppendLine($"            <tr><th>Nominal Diameter</th><td>{options.PipelineDiameterInches:F1} inches</td></tr>");
                // The kilometre figure is the miles value times 1.60934, formatted to two
                // decimals; for example, 2.5 miles becomes "2.50 miles (4.02 km)".
                if (options.PipelineLengthMiles.HasValue)
                    sb.AppendLine($"            <tr><th>Section Length</th><td>{options.PipelineLengthMiles:F2} miles ({options.PipelineLengthMiles * 1.60934:F2} km)</td></tr>");
                // Coordinates are printed to six decimal places with a degree sign, and no
                // hemisphere letter is added; the sign of the value stands as given.
                if (options.LaunchLatitude.HasValue && options.LaunchLongitude.HasValue)
                    sb.AppendLine($"            <tr><th>Launch Location</th><td>{options.LaunchLatitude:F6}°, {options.LaunchLongitude:F6}°</td></tr>");
                if (options.ReceiveLatitude.HasValue && options.ReceiveLongitude.HasValue)
                    sb.AppendLine($"            <tr><th>Receive Location</th><td>{options.ReceiveLatitude:F6}°, {options.ReceiveLongitude:F6}°</td></tr>");
                sb.AppendLine("        </table>");
            }

            sb.AppendLine("    </section>");
        }

        #region Section 3: Equipment & Sensors

        /// <summary>
        /// Appends section 3: an optional product image, a device description, an optional
        /// specification table, then four fixed sensor cards in which only the pressure and
        /// temperature units vary with the report data.
        /// </summary>
        private void BuildEquipmentSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            // The image block needs a non-null, non-empty byte array. The bytes are not written
            // here; only a reference to a fixed relative path is emitted.
            var hasEquipmentImage = options.EquipmentImageData != null && options.EquipmentImageData.Length > 0;
            // The chosen name is reused in the image alt text, the caption, the description
            // sentence and the first row of the spec table, so any change to the fallback affects
            // all four places.
            var productName = !string.IsNullOrWhiteSpace(options.ProductName)
                ? options.ProductName
                : "IxroLor 544 Data Logger";

            sb.AppendLine("    <section id=\"equipment\" class=\"report-section\">");
            sb.AppendLine("        <h2>3. Equipment &amp; Sensors</h2>");

            // Equipment overview with image
            sb.AppendLine("        <div class=\"equipment-overview\">");
            if (hasEquipmentImage)
            {
                sb.AppendLine("            <div class=\"equipment-image\">");
                // The img tag points at assets/equipment.png relative to the report page, so the
                // image shows only if a file exists at that path beside the HTML.
                sb.AppendLine($"                <img src=\"assets/equipment.png\" alt=\"{EscapeHtml(productName)}\" />");
                sb.AppendLine($"                <p class=\"caption\">{EscapeHtml(productName)}</p>");
                sb.AppendLine("            </div>");
            }

            sb.AppendLine("            <div class=\"equipment-description\">");
            sb.AppendLine("                <p>");
            // Only the product name in this sentence varies, and it is escaped; the rest of the
            // description is fixed text.
            sb.Append($"Data was collected using a IxroLor North America {EscapeHtml(productName)} ");
            sb.Append("with dual-use capability as both a data logger and electromagnetic transmitter. ");
            sb.Append("This device records 3-axis accelerometer, 3-axis gyroscope, pressure, and temperature data ");
            sb.Append("to internal memory while also producing 22 Hz electromagnetic signals for pig tracking.");
            sb.AppendLine("</p>");
            
            // The spec table appears when at least one of serial number, hardware revision or
            // firmware revision is non-blank. Once it appears, the Product row is always first,
            // followed only by the fields that are present.
            if (!string.IsNullOrWhiteSpace(options.SerialNumber) || !string.IsNullOrWhiteSpace(options.HardwareRevision) || !string.IsNullOrWhiteSpace(options.FirmwareRevision))
            {
                sb.AppendLine("                <table class=\"equipment-specs\">");
                sb.AppendLine($"                    <tr><th>Product</th><td>{EscapeHtml(productName)}</td></tr>");
                if (!string.IsNullOrWhiteSpace(options.SerialNumber))
                    sb.AppendLine($"                    <tr><th>Serial Number</th><td>{EscapeHtml(options.SerialNumber)}</td></tr>");
                if (!string.IsNullOrWhiteSpace(options.HardwareRevision))
                    sb.AppendLine($"                    <tr><th>Hardware Revision</th><td>{EscapeHtml(options.HardwareRevision)}</td></tr>");
                if (!string.IsNullOrWhiteSpace(options.FirmwareRevision))
                    sb.AppendLine($"                    <tr><th>Firmware Revision</th><td>{EscapeHtml(options.FirmwareRevision)}</td></tr>");
                sb.AppendLine("                </table>");
            }
            sb.AppendLine("            </div>");
            sb.AppendLine("        </div>");

            // Sensor descriptions
            sb.AppendLine("        <div class=\"equipment-card\">");
            // The sensor cards are fixed prose. Their rates, ranges and resolutions are constant
            // text and are not computed from the data.
            sb.AppendLine("            <h3>3.1 Accelerometer</h3>");
            sb.AppendLine("            <p>");
            // These strings are literal HTML, so the sup tags and entity-like characters go out as
            // markup and are not escaped.
            sb.Append("Accelerometer data is collected on 3 axes (X, Y, Z) at 16 bits with a full-scale value of ±20 times ");
            sb.Append("the force of gravity (20G). Resolution on any axis is therefore 6.1×10<sup>-4</sup>G. ");
            sb.Append("Data is sampled at 471,225 samples per second on all 3 axes.");
            sb.AppendLine("</p>");
            sb.AppendLine("            <p>");
            sb.Append("Accelerometer data is used to track the orientation of the pig in the pipeline, identify stoppages, ");
            sb.Append("and measure levels of vibration and shock. High vibration levels may indicate debris in the line ");
            sb.Append("or difficult pipeline sections. Accelerometer data can also identify weld features, enabling ");
            sb.Append("calculation of time difference between welds for speed profile determination.");
            sb.AppendLine("</p>");
            sb.AppendLine("        </div>");

            sb.AppendLine("        <div class=\"equipment-card\">");
            sb.AppendLine("            <h3>3.2 Gyroscope</h3>");
            sb.AppendLine("            <p>");
            sb.Append("Gyroscope data is collected on 3 axes at 16 bits with a full-scale value of ±2000 degrees per second. ");
            sb.Append("Resolution on any axis is therefore 0.061 degrees per second. ");
            sb.Append("Data is sampled at 471,225 samples per second on all 3 axes.");
            sb.AppendLine("</p>");
            sb.AppendLine("            <p>");
            sb.Append("Gyroscope data is used to identify rotational features such as bends, ");
            sb.Append("pig rotation within the pipeline, and pipeline orientation changes.");
            sb.AppendLine("</p>");
            sb.AppendLine("        </div>");

            sb.AppendLine("        <div class=\"equipment-card\">");
            sb.AppendLine("            <h3>3.3 Pressure</h3>");
            sb.AppendLine("            <p>");
            sb.Append("Pressure data is collected using a 16-bit sensor with data sampled at 117,806 samples per second ");
            sb.Append("(4× less than high-rate sensors). ");
            // The pressure unit comes straight from the report data, matching the unit label used
            // in the stoppage summary table header.
            sb.Append($"Values in this report are displayed in {reportData.PressureUnit}.");
            sb.AppendLine("</p>");
            sb.AppendLine("            <p>");
            sb.Append("Pressure data provides a historical record of operational conditions within the pipeline during the run. ");
            sb.Append("Pressure changes can help identify features or areas where the pig may have had difficulty traversing, ");
            sb.Append("as well as launch and receive events.");
            sb.AppendLine("</p>");
            sb.AppendLine("        </div>");

            sb.AppendLine("        <div class=\"equipment-card\">");
            sb.AppendLine("            <h3>3.4 Temperature</h3>");
            sb.AppendLine("            <p>");
            sb.Append("Temperature data is collected at 11,781 samples per second (40× less than high-rate sensors). ");
            sb.Append($"Values in this report are displayed in {reportData.TemperatureUnit}.");
            sb.AppendLine("</p>");
            sb.AppendLine("            <p>");
            sb.Append("Temperature data provides environmental context and can indicate external conditions ");
            sb.Append("or heat generated during the pig's traverse through the pipeline.");
            sb.AppendLine("</p>");
            sb.AppendLine("        </div>");

            sb.AppendLine("    </section>");
        }

        #endregion

        #region Section 4: Data Quality

        /// <summary>
        /// Appends section 4 as a grid of cards: recording coverage, sensor availability, an
        /// optional data gap card and an optional analysis error card.
        /// </summary>
        private void BuildDataQualitySection(StringBuilder sb, ReportData reportData)
        {
            sb.AppendLine("    <section id=\"data-quality\" class=\"report-section\">");
            sb.AppendLine("        <h2>4. Data Quality</h2>");

            sb.AppendLine("        <div class=\"quality-grid\">");
            
            // Time range card
            sb.AppendLine("            <div class=\"quality-card\">");
            sb.AppendLine("                <h3>Data Coverage</h3>");
            sb.AppendLine("                <table class=\"metrics-table\">");
            // These timestamps use a year-first sortable format with no timezone suffix, unlike
            // the introduction sentence.
            sb.AppendLine($"                    <tr><td>Recording Start</td><td>{reportData.DataStartTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
            sb.AppendLine($"                    <tr><td>Recording End</td><td>{reportData.DataEndTime:yyyy-MM-dd HH:mm:ss}</td></tr>");
            sb.AppendLine($"                    <tr><td>Total Duration</td><td>{FormatDuration(reportData.DataDuration)}</td></tr>");
            sb.AppendLine("                </table>");
            sb.AppendLine("            </div>");

            // Sensor availability
            sb.AppendLine("            <div class=\"quality-card\">");
            sb.AppendLine("                <h3>Sensor Status</h3>");
            sb.AppendLine("                <table class=\"metrics-table\">");
            var hasAccel = reportData.HasAccelerometerData;
            // Pressure counts as available if the report flags it or if any stoppage, dismissed or
            // not, has an average pressure. The same rule applies to temperature on the next line.
            var hasPressure = reportData.HasPressureData || reportData.Stoppages.Any(s => s.AveragePressure.HasValue);
            var hasTemp = reportData.HasTemperatureData || reportData.Stoppages.Any(s => s.AverageTemperature.HasValue);
            // Gyroscope counts as available when the flag is set or at least one bend was counted,
            // even if HasGyroscopeData is false.
            var hasGyro = reportData.HasGyroscopeData || reportData.BendCount > 0; // Bends imply gyro data
            
            // Each row picks a CSS class and a label together from one flag: true gives status-ok
            // with "Available", false gives status-na with "N/A".
            sb.AppendLine($"                    <tr><td>Accelerometer</td><td class=\"{(hasAccel ? "status-ok" : "status-na")}\">{(hasAccel ? "Available" : "N/A")}</td></tr>");
            sb.AppendLine($"                    <tr><td>Gyroscope</td><td class=\"{(hasGyro ? "status-ok" : "status-na")}\">{(hasGyro ? "Available" : "N/A")}</td></tr>");
            sb.AppendLine($"                    <tr><td>Pressure</td><td class=\"{(hasPressure ? "status-ok" : "status-na")}\">{(hasPressure ? "Available" : "N/A")}</td></tr>");
            sb.AppendLine($"                    <tr><td>Temperature</td><td class=\"{(hasTemp ? "status-ok" : "status-na")}\">{(hasTemp ? "Available" : "N/A")}</td></tr>");
            sb.AppendLine("                </table>");
            sb.AppendLine("            </div>");

            // Data gap information
            if (reportData.DataGapCount > 0)
            {
                // More than three gaps switch the card to the errors style; for example, 4 gaps
                // give "quality-card errors" and 3 give "quality-card".
                var gapCardClass = reportData.DataGapCount > 3 ? "quality-card errors" : "quality-card";
                sb.AppendLine($"            <div class=\"{gapCardClass}\">");
                sb.AppendLine($"                <h3>Data Gaps Detected</h3>");
                // The headline count and total come from DataGapCount and TotalGapDuration, while
                // the table rows below come from the DataGaps list.
                sb.AppendLine($"                <p style=\"margin-bottom: 10px;\"><strong>{reportData.DataGapCount}</strong> gap(s) totaling <strong>{FormatDuration(reportData.TotalGapDuration)}</strong> of missing data.</p>");
                
                // Show gap table (limit to the first 10 by start time)
                if (reportData.DataGaps.Count <= 10)
                {
                    // With ten or fewer entries in DataGaps, every gap is listed, ordered by start
                    // time, with no "showing first" note.
                    sb.AppendLine("                <table class=\"metrics-table\" style=\"font-size: 0.9em;\">");
                    sb.AppendLine("                    <tr><th>Time</th><th>Duration</th></tr>");
                    foreach (var gap in reportData.DataGaps.OrderBy(g => g.StartTime))
                    {
                        // Gap times show month, day and time without a year, and durations are
                        // rounded to one decimal; for example, 12.34 seconds prints as "12.3s".
                        sb.AppendLine($"                    <tr><td>{gap.StartTime:MM-dd HH:mm:ss}</td><td>{gap.DurationSeconds:F1}s</td></tr>");
                    }
                    sb.AppendLine("                </table>");
                }
                else
                {
                    // Past ten entries, the note reports the total from DataGapCount and the table
                    // keeps the ten earliest by start time; for example, 14 gaps print "Showing
                    // first 10 of 14 gaps:" followed by 10 rows.
                    sb.AppendLine($"                <p style=\"font-size: 0.9em; color: #666;\">Showing first 10 of {reportData.DataGapCount} gaps:</p>");
                    sb.AppendLine("                <table class=\"metrics-table\" style=\"font-size: 0.9em;\">");
                    sb.AppendLine("                    <tr><th>Time</th><th>Duration</th></tr>");
                    foreach (var gap in reportData.DataGaps.OrderBy(g => g.StartTime).Take(10))
                    {
                        sb.AppendLine($"                    <tr><td>{gap.StartTime:MM-dd HH:mm:ss}</td><td>{gap.DurationSeconds:F1}s</td></tr>");
                    }
                    sb.AppendLine("                </table>");
                }
                sb.AppendLine("            </div>");
            }

            // Errors/warnings
            if (reportData.Errors.Count > 0)
            {
                // Error strings are listed in collection order, each escaped, and the card is left
                // out entirely when there are none.
                sb.AppendLine("            <div class=\"quality-card errors\">");
                sb.AppendLine("                <h3>Analysis Errors</h3>");
                sb.AppendLine("                <ul>");
                foreach (var error in reportData.Errors)
                {
                    sb.AppendLine($"                    <li>{EscapeHtml(error)}</li>");
                }
                sb.AppendLine("                </ul>");
                sb.AppendLine("            </div>");
            }

            // Closes the quality-grid div opened at the top of the section, after all the optional
            // cards.
            sb.AppendLine("        </div>");
            sb.AppendLine("    </section>");
        }

        #endregion

        #region Section 5: Run Overview

        /// <summary>
        /// Appends section 5: a speed profile card when segments exist, then either overview plot
        /// figures or a note that plots are excluded.
        /// </summary>
        private void BuildRunOverviewSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            sb.AppendLine("    <section id=\"run-overview\" class=\"report-section\">");
            sb.AppendLine("        <h2>5. Run Overview</h2>");

            // Speed profile summary
            if (reportData.SpeedProfile != null && reportData.SpeedProfile.SpeedSegments.Count > 0)
            {
                // The speed card needs a non-null profile with at least one segment. Within it,
                // each statistic appears only when its own values are present, and styles are
                // inline.
                var sp = reportData.SpeedProfile;
                sb.AppendLine("        <div class=\"overview-card\" style=\"background: #f8f9fa; padding: 20px; border-radius: 8px; margin-bottom: 20px;\">");
                sb.AppendLine("            <h3 style=\"margin-top: 0;\">Speed Profile</h3>");
                sb.AppendLine("            <div class=\"stat-grid\" style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px;\">");
                
                // Always show interval data (this is the primary speed measurement)
                if (sp.AverageIntervalSeconds.HasValue)
                {
                    sb.AppendLine("                <div class=\"stat-item\" style=\"text-align: center;\">");
                    // The average interval prints to two decimals; for example, 3.456 seconds
                    // shows as "3.46s".
                    sb.AppendLine($"                    <span class=\"stat-value\" style=\"display: block; font-size: 1.8em; font-weight: bold; color: #1976D2;\">{sp.AverageIntervalSeconds:F2}s</span>");
                    sb.AppendLine("                    <span class=\"stat-label\" style=\"color: #666;\">Avg Weld Interval</span>");
                    sb.AppendLine("                </div>");
                }
                // The range block needs both the minimum and the maximum and prints them to one
                // decimal as "min - max".
                if (sp.MaxIntervalSeconds.HasValue && sp.MinIntervalSeconds.HasValue)
                {
                    sb.AppendLine("                <div class=\"stat-item\" style=\"text-align: center;\">");
                    sb.AppendLine($"                    <span class=\"stat-value\" style=\"display: block; font-size: 1.8em; font-weight: bold; color: #666;\">{sp.MinIntervalSeconds:F1}s - {sp.MaxIntervalSeconds:F1}s</span>");
                    sb.AppendLine("                    <span class=\"stat-label\" style=\"color: #666;\">Interval Range</span>");
                    sb.AppendLine("                </div>");
                }
                // Mph estimates need both HasRealUnits and a joint length. Otherwise a prompt to
                // configure the joint length replaces the whole mph block.
                if (sp.HasRealUnits && sp.JointLengthFeet.HasValue)
                {
                    // MPH row - emphasize as estimate
                    sb.AppendLine("                <div style=\"grid-column: span 2; border-left: 3px solid #1976D2; padding-left: 15px; margin-left: 10px;\">");
                    // The joint length prints with no decimals; for example, 40.0 feet reads
                    // "based on 40 ft joint".
                    sb.AppendLine($"                    <div style=\"font-size: 0.85em; color: #666; margin-bottom: 8px;\">Estimated Speed (based on {sp.JointLengthFeet:F0} ft joint)</div>");
                    sb.AppendLine("                    <div style=\"display: flex; gap: 30px;\">");
                    // Each mph figure is shown separately when it has a value, with a "~" prefix
                    // and one decimal, so a missing maximum hides only that figure.
                    if (sp.AverageSpeedMph.HasValue)
                        sb.AppendLine($"                        <div><span style=\"font-size: 1.5em; font-weight: bold;\">~{sp.AverageSpeedMph:F1}</span> <span style=\"color: #666;\">mph avg</span></div>");
                    if (sp.MaxSpeedMph.HasValue)
                        sb.AppendLine($"                        <div><span style=\"font-size: 1.5em; font-weight: bold;\">~{sp.MaxSpeedMph:F1}</span> <span style=\"color: #666;\">mph max</span></div>");
                    if (sp.MinSpeedMph.HasValue)
                        sb.AppendLine($"                        <div><span style=\"font-size: 1.5em; font-weight: bold;\">~{sp.MinSpeedMph:F1}</span> <span style=\"color: #666;\">mph min</span></div>");
                    sb.AppendLine("                    </div>");
                    sb.AppendLine("                </div>");
                }
                else
                {
                    sb.AppendLine("                <div class=\"stat-item\" style=\"text-align: center; font-style: italic; color: #999;\">");
                    sb.AppendLine("                    <span>Configure joint length for mph estimates</span>");
                    sb.AppendLine("                </div>");
                }
                sb.AppendLine("            </div>");
                sb.AppendLine("        </div>");
            }

            // Overview plots
            if (options.IncludeOverviewPlots)
            {
                // With overview plots on but both the pressure and accelerometer flags off, an
                // empty plot container is written.
                sb.AppendLine("        <div class=\"plot-container\">");
                if (options.IncludePressurePlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\">");
                    // The figures point at fixed relative JPEG paths under assets/plots, which
                    // must exist beside the report for the images to load.
                    sb.AppendLine("                <img src=\"assets/plots/overview_pressure.jpg\" alt=\"Pressure Overview\" />");
                    sb.AppendLine("                <figcaption>Pressure Profile - Full Run</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                if (options.IncludeAccelerometerPlots)
                {
                    sb.AppendLine("            <figure class=\"plot-figure\">");
                    sb.AppendLine("                <img src=\"assets/plots/overview_accel.jpg\" alt=\"Accelerometer Overview\" />");
                    sb.AppendLine("                <figcaption>Accelerometer Profile - Full Run</figcaption>");
                    sb.AppendLine("            </figure>");
                }
                sb.AppendLine("        </div>");
            }
            else
            {
                // This note depends only on IncludeOverviewPlots, whatever the pressure and
                // accelerometer plot flags are set to.
                sb.AppendLine("        <p class=\"no-plots\">Overview plots not included in this report.</p>");
            }

            sb.AppendLine("    </section>");
        }

        #endregion

        #region Section 6: Stoppage Summary

        /// <summary>
        /// Appends section 6: a table with one row per non-dismissed stoppage, or a no-data message
        /// when none remain.
        /// </summary>
        private void BuildStoppageSummarySection(StringBuilder sb, ReportData reportData)
        {
            sb.AppendLine("    <section id=\"stoppage-summary\" class=\"report-section\">");
            sb.AppendLine("        <h2>6. Stoppage Summary</h2>");

            // Dismissed stoppages are removed while the order of reportData.Stoppages is kept; no
            // sorting happens here.
            var stoppages = reportData.Stoppages.Where(s => !s.IsDismissed).ToList();

            if (stoppages.Count == 0)
            {
                // This message also appears when stoppages were detected but all of them were
                // dismissed.
                sb.AppendLine("        <p class=\"no-data\">No stoppages detected in this run.</p>");
            }
            else
            {
                sb.AppendLine("        <table class=\"stoppage-table\">");
                sb.AppendLine("            <thead>");
                sb.AppendLine("                <tr>");
                sb.AppendLine("                    <th>#</th>");
                sb.AppendLine("                    <th>Type</th>");
                sb.AppendLine("                    <th>Start Time</th>");
                sb.AppendLine("                    <th>End Time</th>");
                sb.AppendLine("                    <th>Duration</th>");
                // The unit labels go in the column headers, and each cell holds only the number to
                // one decimal.
                sb.AppendLine($"                    <th>Avg Pressure ({reportData.PressureUnit})</th>");
                sb.AppendLine($"                    <th>Avg Temp ({reportData.TemperatureUnit})</th>");
                sb.AppendLine("                    <th>Notes</th>");
                sb.AppendLine("                </tr>");
                sb.AppendLine("            </thead>");
                sb.AppendLine("            <tbody>");

                foreach (var stop in stoppages)
                {
                    // The row CSS class and the type label come from helpers that take the whole
                    // stoppage and its Classification respectively.
                    var rowClass = GetStoppageRowClass(stop);
                    var typeLabel = GetStoppageTypeLabel(stop.Classification);

                    sb.AppendLine($"                <tr class=\"{rowClass}\">");
                    // The number links to the fragment "stoppage-N", which resolves only if an
                    // element with that id exists elsewhere in the page.
                    sb.AppendLine($"                    <td><a href=\"#stoppage-{stop.StoppageNumber}\">{stop.StoppageNumber}</a></td>");
                    sb.AppendLine($"                    <td>{typeLabel}</td>");
                    // Times and duration use the Effective values, not the raw detected values,
                    // and the times are shown without a year.
                    sb.AppendLine($"                    <td>{stop.EffectiveStartTime:MM-dd HH:mm:ss}</td>");
                    sb.AppendLine($"                    <td>{stop.EffectiveEndTime:MM-dd HH:mm:ss}</td>");
                    sb.AppendLine($"                    <td>{FormatDuration(stop.EffectiveDuration)}</td>");
                    // A missing average prints "N/A" instead of an empty cell; a value such as
                    // 812.46 prints as "812.5".
                    sb.AppendLine($"                    <td>{(stop.AveragePressure.HasValue ? $"{stop.AveragePressure:F1}" : "N/A")}</td>");
                    sb.AppendLine($"                    <td>{(stop.AverageTemperature.HasValue ? $"{stop.AverageTemperature:F1}" : "N/A")}</td>");
                    // Null notes become an empty string before escaping, so the cell is always
                    // present and the column count stays at eight.
                    sb.AppendLine($"                    <td class=\"notes\">{EscapeHtml(stop.Notes ?? "")}</td>");
                    sb.AppendLine("                </tr>");
                }

                sb.AppendLine("            </tbody>");
                sb.AppendLine("        </table>");
            }

            sb.AppendLine("    </section>");
        }

        #endregion

        #region Section 7: Stoppage Details

        /// <summary>
        /// Appends section 7 with one detail card per non-dismissed stoppage.
        /// </summary>
        private void BuildStoppageDetailsSection(StringBuilder sb, ReportData reportData, ReportExportOptions options)
        {
            sb.AppendLine("    <section id=\"stoppage-details\" class=\"report-section\">");
            sb.AppendLine("        <h2>7. Stoppage Details</h2>");

            // Get stoppages that were not dismissed
            var stoppages = reportData.Stoppages.Where(s => !s.IsDismissed).ToList();

            // Detail cards for each stoppage
            foreach (var stop in stoppages)
            {
                // The same dismissal filter and order as the summary keep these cards in step with
                // the summary rows. With no stoppages, only the heading is written, with no
                // message.
                BuildStoppageDetailCard(sb, stop, options, reportData);
            }

            // Closes the section even when no cards were written.
            sb.AppendLine("    </section>");
        }

        #endregion
    }
}
