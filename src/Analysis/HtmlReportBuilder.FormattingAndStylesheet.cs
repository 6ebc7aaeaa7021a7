/*
 * Turns weld numbers into approximate pipeline distances, draws a pig orientation compass as
 * inline SVG, supplies the report's CSS as one string, and builds a timezone suffix for displayed
 * times. A distance is the weld number times the joint length in feet, divided by 5280 to get
 * miles. Miles are shown once the relevant distance reaches 0.1 mile (528 ft); shorter distances
 * are shown in feet. FormatWeldWithDistance builds on FormatWeldDistance, while the range
 * formatter does its own arithmetic. The SVG's class attribute and the stylesheet's
 * .orientation-svg rule must keep the same name for the compass to be centred.
 */
using System.Text;
using System.Web;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Builds comprehensive HTML reports from analysis results.
/// </summary>
public partial class HtmlReportBuilder
{
    #region Mileage & Distance Helpers
    
    /// <summary>
    /// Formats a weld distance in both feet and miles based on joint length.
    /// </summary>
    private static string FormatWeldDistance(int weldNumber, double? jointLengthFeet)
    {
        // An unknown joint length or a weld number of zero or less yields an empty string, so
        // callers can append the result unconditionally and get no distance text.
        if (!jointLengthFeet.HasValue || weldNumber <= 0)
            return "";
        
        // Worked example: weld 12 with 40 ft joints gives 480 ft, or about 0.0909 mi, which is
        // under 0.1, so the result is " (~480 ft)". Weld 200 at 40 ft gives 8000 ft, or about
        // 1.515 mi, so the result is " (~1.52 mi)".
        var distanceFeet = weldNumber * jointLengthFeet.Value;
        // 5280 is feet per mile, so the 0.1 mile cutoff below sits at 528 ft.
        var distanceMiles = distanceFeet / 5280.0;
        
        // Show miles for longer distances, feet otherwise
        if (distanceMiles >= 0.1)
            return $" (~{distanceMiles:F2} mi)";
        else
            return $" (~{distanceFeet:F0} ft)";
    }
    
    /// <summary>
    /// Formats a weld number with distance for display.
    /// </summary>
    private static string FormatWeldWithDistance(int weldNumber, double? jointLengthFeet)
    {
        // Checked here as well because FormatWeldDistance returns "" for non-positive welds, which
        // would otherwise produce "#0" instead of the "--" placeholder.
        if (weldNumber <= 0)
            return "--";
        
        // The result carries its own leading space, or is empty when the joint length is unknown,
        // so the output is either "#12 (~480 ft)" or just "#12".
        var distStr = FormatWeldDistance(weldNumber, jointLengthFeet);
        // No separator is added here; the space before the parenthesis comes from
        // FormatWeldDistance.
        return $"#{weldNumber}{distStr}";
    }
    
    /// <summary>
    /// Formats a weld range with distance for display.
    /// </summary>
    private static string FormatWeldRangeWithDistance(int startWeld, int endWeld, double? jointLengthFeet)
    {
        // Without a joint length only the raw weld numbers are shown. Neither value is checked for
        // sign or order, so zero or reversed ranges pass through as given.
        if (!jointLengthFeet.HasValue)
            return $"{startWeld}-{endWeld}";
        
        // Worked example: welds 10 to 20 at 40 ft give 400 to 800 ft, or about 0.0758 to 0.1515
        // mi.
        var startFeet = startWeld * jointLengthFeet.Value;
        var endFeet = endWeld * jointLengthFeet.Value;
        // Both ends are converted so that whichever unit is chosen below can be printed for the
        // start and the end alike.
        var startMiles = startFeet / 5280.0;
        var endMiles = endFeet / 5280.0;
        
        // Only the range end picks the unit, so both ends share one unit. In the example above,
        // 0.1515 mi is at least 0.1, giving "10-20 (0.08-0.15 mi)" even though the start alone
        // would have been shown in feet. Unlike the single-weld format, there is no "~" and no
        // leading space.
        if (endMiles >= 0.1)
            return $"{startWeld}-{endWeld} ({startMiles:F2}-{endMiles:F2} mi)";
        else
            return $"{startWeld}-{endWeld} ({startFeet:F0}-{endFeet:F0} ft)";
    }
    
    #endregion

    #region Orientation SVG Visualization
    
    /// <summary>
    /// Generates a compass-style SVG visualization for pig orientation.
    /// Shows pig body rotation (top dead center) and clock position indicator.
    /// </summary>
    /// <param name="tiltAngle">Pig tilt angle in degrees</param>
    /// <param name="clockPosition">Clock position indicator (0-360, like a clock face)</param>
    /// <returns>SVG HTML string</returns>
    private static string GenerateOrientationSvg(double? tiltAngle, double? clockPosition)
    {
        // Both readings are required; with either missing the caller gets an empty string and can
        // simply omit the graphic.
        if (!tiltAngle.HasValue || !clockPosition.HasValue)
        {
            return string.Empty;
        }
        
        // SVG rotate() takes degrees, so the tilt value is passed through unconverted.
        double tiltDegrees = tiltAngle.Value;
        // Math.Sin and Math.Cos take radians, so only the clock position is converted. The tilt
        // stays in degrees because SVG rotate() expects degrees.
        double clockRad = clockPosition.Value * Math.PI / 180.0;
        
        // Generate SVG with:
        // - Outer circle representing the pig
        // - Inner indicator showing clock position
        var svg = new StringBuilder();
        // The 120-unit viewBox is drawn at 140 px, scaling everything by about 1.17. The drawing
        // is centred at (60,60); the outline radius of 55 leaves a 5-unit margin on each side.
        svg.AppendLine("<svg class=\"orientation-svg\" width=\"140\" height=\"140\" viewBox=\"0 0 120 120\">");
        
        // Background circle (pig cross-section)
        svg.AppendLine("  <circle cx=\"60\" cy=\"60\" r=\"55\" fill=\"none\" stroke=\"#E0E0E0\" stroke-width=\"2\"/>");
        
        // Horizontal reference line
        svg.AppendLine("  <line x1=\"10\" y1=\"60\" x2=\"110\" y2=\"60\" stroke=\"#666\" stroke-width=\"1\" stroke-dasharray=\"3,3\" opacity=\"0.5\"/>");
        
        // Pig body representation (rectangle rotated by tilt angle)
        svg.AppendLine(FormattableString.Invariant($"  <g transform=\"rotate({tiltDegrees:F1}, 60, 60)\">"));
        // The rectangle spans x 30–90 and y 45–75, so its centre is exactly the rotation origin
        // (60,60) and it spins in place. At zero tilt, the arrowhead's tip at (95,60) points along
        // +x. Because the SVG y axis points down, positive tilt turns it clockwise on screen.
        svg.AppendLine("    <rect x=\"30\" y=\"45\" width=\"60\" height=\"30\" rx=\"5\" ry=\"5\" fill=\"#2196F3\" stroke=\"#1565C0\" stroke-width=\"2\"/>");
        svg.AppendLine("    <polygon points=\"85,55 95,60 85,65\" fill=\"#1565C0\"/>"); // Arrow head
        // Closing the group ends the rotation, so the clock dot, centre point and marker drawn
        // after it stay fixed in the unrotated frame.
        svg.AppendLine("  </g>");
        
        // Clock position indicator (orange dot)
        double clockX = 60 + 55 * Math.Sin(clockRad);
        // The y term is subtracted because SVG y grows downward, which puts 0 at the top and makes
        // positions run clockwise. Trace: 0 gives (60,5), the top where the marker line sits; 90
        // gives (115,60); 180 gives (60,115); 270 gives (5,60). The dot sits on the outline circle
        // of radius 55.
        double clockY = 60 - 55 * Math.Cos(clockRad);
        // Invariant formatting keeps a '.' decimal separator whatever the thread culture, since
        // SVG attribute values do not accept a comma. The rotate() value above is formatted the
        // same way for the same reason.
        svg.AppendLine(FormattableString.Invariant($"  <circle cx=\"{clockX:F1}\" cy=\"{clockY:F1}\" r=\"6\" fill=\"#FF9800\" stroke=\"#EF6C00\" stroke-width=\"1\"/>"));
        
        // Center point
        svg.AppendLine("  <circle cx=\"60\" cy=\"60\" r=\"3\" fill=\"#9E9E9E\"/>");
        
        // Labels
        svg.AppendLine("  <line x1=\"60\" y1=\"5\" x2=\"60\" y2=\"12\" stroke=\"#9E9E9E\" stroke-width=\"2\"/>"); // TDC marker
        
        svg.AppendLine("</svg>");
        
        // The result is a bare <svg> fragment with no XML declaration, meant to be embedded
        // directly in the report's HTML. Every interpolated value is numeric, so no escaping is
        // applied.
        return svg.ToString();
    }
    
    #endregion

    /// <summary>
    /// Gets the CSS stylesheet for HTML reports.
    /// </summary>
    public static string GetStylesheet()
    {
        // A verbatim string holds the whole stylesheet, so any double quote added to it must be
        // doubled; font names use single quotes to avoid this. Colours come from the :root custom
        // properties, and the class names must match those emitted elsewhere in the report markup.
        // The print block forces the header colour with print-color-adjust and controls page
        // breaks. Below 768px wide, the header, table of contents and summary grids collapse to a
        // single column.
        return @"
/* PigView Analytics Report Stylesheet */

:root {
    --color-primary: #1976D2;
    --color-primary-dark: #1565C0;
    --color-success: #4CAF50;
    --color-warning: #FF9800;
    --color-danger: #F44336;
    --color-info: #2196F3;
    --color-text: #333333;
    --color-text-light: #666666;
    --color-border: #E0E0E0;
    --color-bg: #FAFAFA;
    --color-bg-alt: #FFFFFF;
}

* {
    box-sizing: border-box;
}

body {
    font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
    line-height: 1.6;
    color: var(--color-text);
    background: var(--color-bg);
    margin: 0;
    padding: 0;
}

/* Header */
.report-header {
    background: linear-gradient(135deg, var(--color-primary) 0%, var(--color-primary-dark) 100%);
    color: white;
    padding: 40px;
    display: flex;
    justify-content: space-between;
    align-items: flex-start;
    flex-wrap: wrap;
    gap: 20px;
}

.header-logo {
    flex-shrink: 0;
    text-align: center;
}

.company-logo {
    height: 60px;
    width: auto;
    filter: brightness(0) invert(1);
}

.company-name {
    font-size: 1.1rem;
    font-weight: 600;
    margin-top: 8px;
    letter-spacing: 0.5px;
    text-transform: uppercase;
}

.header-client-logo {
    flex-shrink: 0;
    text-align: center;
    display: flex;
    align-items: center;
}

.client-logo {
    height: 60px;
    width: auto;
    max-width: 180px;
    object-fit: contain;
    border-radius: 4px;
    background: rgba(255,255,255,0.9);
    padding: 4px 8px;
}

.header-content h1 {
    margin: 0 0 10px 0;
    font-size: 2.5rem;
    font-weight: 300;
}

.header-content h2 {
    margin: 0;
    font-size: 1.5rem;
    font-weight: 400;
    opacity: 0.9;
}

.header-info {
    background: rgba(255, 255, 255, 0.15);
    border-radius: 8px;
    padding: 15px 20px;
}

.info-table {
    border-collapse: collapse;
}

.info-table th, .info-table td {
    padding: 5px 15px 5px 0;
    text-align: left;
    border: none;
}

.info-table th {
    font-weight: 500;
    opacity: 0.9;
}

/* Table of Contents */
.table-of-contents {
    background: var(--color-bg-alt);
    padding: 30px 40px;
    border-bottom: 1px solid var(--color-border);
}

.table-of-contents h2 {
    margin: 0 0 15px 0;
    font-size: 1.2rem;
    color: var(--color-text-light);
}

.table-of-contents ul {
    list-style: none;
    padding: 0;
    margin: 0;
    columns: 2;
}

.table-of-contents li {
    margin-bottom: 8px;
}

.table-of-contents ul ul {
    columns: 1;
    margin-left: 20px;
    margin-top: 8px;
}

.table-of-contents a {
    color: var(--color-primary);
    text-decoration: none;
}

.table-of-contents a:hover {
    text-decoration: underline;
}

/* Sections */
.report-section {
    background: var(--color-bg-alt);
    margin: 20px;
    padding: 30px 40px;
    border-radius: 8px;
    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.1);
}

.report-section h2 {
    color: var(--color-primary);
    border-bottom: 2px solid var(--color-primary);
    padding-bottom: 10px;
    margin-top: 0;
}

/* Appendix Sections */
.appendix-section {
    background: var(--color-bg-alt);
    margin: 20px;
    padding: 30px 40px;
    border-radius: 8px;
    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.1);
}

.appendix-section h2.appendix-header {
    color: var(--color-primary);
    border-bottom: 2px solid var(--color-primary);
    padding-bottom: 10px;
    margin-top: 0;
    margin-bottom: 15px;
}

.appendix-section h3 {
    margin-top: 30px;
    margin-left: 0;
    padding-left: 10px;
    border-left: 3px solid var(--color-primary);
}

.appendix-section .stoppage-detail {
    margin-left: 0;
}

.launch-receive-section {
    background: linear-gradient(135deg, #E8F5E9 0%, #C8E6C9 100%);
    border: 2px solid #4CAF50;
    border-radius: 12px;
    padding: 25px;
    margin-bottom: 30px;
}

.launch-receive-section h3 {
    color: #2E7D32;
    margin: 0 0 20px 0;
    padding-left: 0;
    border-left: none;
}

.launch-receive-grid {
    display: grid;
    grid-template-columns: 1fr 1fr;
    gap: 25px;
}

.launch-event-card, .receive-event-card {
    background: white;
    border-radius: 8px;
    padding: 20px;
    box-shadow: 0 2px 8px rgba(0,0,0,0.1);
}

.launch-event-card {
    border-left: 4px solid #4CAF50;
}

.receive-event-card {
    border-left: 4px solid #F44336;
}

.event-card-header {
    display: flex;
    align-items: center;
    gap: 10px;
    margin-bottom: 15px;
}

.event-card-header h4 {
    margin: 0;
    color: #333;
}

.event-card-header .badge {
    padding: 4px 12px;
    border-radius: 12px;
    font-size: 0.8em;
    font-weight: bold;
}

.badge-launch {
    background: #E8F5E9;
    color: #2E7D32;
}

.badge-receive {
    background: #FFEBEE;
    color: #C62828;
}

/* Summary Grid */
.summary-grid, .quality-grid {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(300px, 1fr));
    gap: 20px;
    margin-top: 20px;
}

.summary-card, .quality-card {
    background: var(--color-bg);
    border: 1px solid var(--color-border);
    border-radius: 8px;
    padding: 20px;
}

.summary-card h3, .quality-card h3 {
    margin: 0 0 15px 0;
    font-size: 1.1rem;
    color: var(--color-text-light);
}

.summary-card.alerts {
    border-color: var(--color-warning);
    background: #FFF8E1;
}

.quality-card.errors {
    border-color: var(--color-danger);
    background: #FFEBEE;
}

/* Executive Narrative */
.executive-narrative {
    background: #F5F5F5;
    border-left: 4px solid var(--color-primary);
    padding: 20px 25px;
    margin-bottom: 25px;
    border-radius: 0 8px 8px 0;
}

.executive-narrative p {
    margin: 0 0 15px 0;
    line-height: 1.7;
    font-size: 1.05rem;
}

.executive-narrative p:last-child {
    margin-bottom: 0;
}

/* Equipment Overview */
.equipment-overview {
    display: flex;
    gap: 30px;
    align-items: flex-start;
    margin-bottom: 25px;
}

.equipment-image {
    flex-shrink: 0;
    text-align: center;
}

.equipment-image img {
    max-width: 280px;
    height: auto;
    border-radius: 8px;
    box-shadow: 0 2px 8px rgba(0,0,0,0.15);
}

.equipment-image .caption {
    margin-top: 10px;
    font-size: 0.9rem;
    color: var(--color-text-light);
    font-style: italic;
}

.equipment-description {
    flex: 1;
}

.equipment-description p {
    line-height: 1.7;
    margin: 0 0 15px 0;
}

.equipment-specs {
    margin-top: 15px;
    border-collapse: collapse;
}

.equipment-specs th, .equipment-specs td {
    padding: 6px 15px 6px 0;
    text-align: left;
    border-bottom: 1px solid var(--color-border);
}

.equipment-specs th {
    color: var(--color-text-light);
    font-weight: 500;
    width: 140px;
}

/* Equipment Cards */
.equipment-card {
    background: var(--color-bg);
    border: 1px solid var(--color-border);
    border-radius: 8px;
    padding: 20px 25px;
    margin-bottom: 20px;
}

.equipment-card h3 {
    margin: 0 0 15px 0;
    font-size: 1.15rem;
    color: var(--color-primary);
}

.equipment-card p {
    margin: 0 0 12px 0;
    line-height: 1.6;
}

.equipment-card p:last-child {
    margin-bottom: 0;
}

/* Metrics Table */
.metrics-table {
    width: 100%;
    border-collapse: collapse;
}

.metrics-table td {
    padding: 8px 0;
    border-bottom: 1px solid var(--color-border);
}

.metrics-table td:last-child {
    text-align: right;
    font-weight: 500;
}

.metrics-table td.value.warning {
    color: var(--color-warning);
}

.metrics-table .status-ok {
    color: var(--color-success);
}

.metrics-table .status-na {
    color: var(--color-text-light);
}

/* Alert List */
.alert-list {
    list-style: none;
    padding: 0;
    margin: 0;
}

.alert-list li {
    padding: 8px 12px;
    margin-bottom: 8px;
    border-radius: 4px;
    font-size: 0.95rem;
}

.alert-warning {
    background: #FFF3E0;
    border-left: 4px solid var(--color-warning);
}

.alert-critical {
    background: #FFEBEE;
    border-left: 4px solid var(--color-danger);
}

.alert-info {
    background: #E3F2FD;
    border-left: 4px solid var(--color-info);
}

/* Data Tables - common styling for all report tables */
.stoppage-table, .bend-table, .vibration-table, .feature-table, .data-table, .section-table, .shock-table {
    width: 100%;
    border-collapse: collapse;
    margin-top: 20px;
    border: 1px solid #ccc;
}

.stoppage-table th, .stoppage-table td,
.bend-table th, .bend-table td,
.vibration-table th, .vibration-table td,
.feature-table th, .feature-table td,
.data-table th, .data-table td,
.section-table th, .section-table td,
.shock-table th, .shock-table td {
    padding: 10px 12px;
    text-align: center;
    border: 1px solid #ddd;
}

.stoppage-table th, .bend-table th, .vibration-table th, .feature-table th, .data-table th, .section-table th, .shock-table th {
    background: #f5f5f5;
    font-weight: 600;
    color: var(--color-text-light);
    border-bottom: 2px solid #ccc;
}

.stoppage-table tr:hover, .bend-table tr:hover, .vibration-table tr:hover, .feature-table tr:hover, .data-table tr:hover, .section-table tr:hover, .shock-table tr:hover {
    background: #F5F5F5;
}

.stoppage-table .notes, .bend-table .notes {
    max-width: 200px;
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
    color: var(--color-text-light);
    font-size: 0.9rem;
    text-align: left;
}

.row-launcher, .row-receiver {
    background: #E8F5E9;
}

.row-warning {
    background: #FFF8E1;
}

.row-danger {
    background: #FFEBEE;
    border-left: 3px solid #C62828;
}

.row-info {
    background: #E3F2FD;
}

.row-major {
    font-weight: 500;
}

.row-critical {
    background: #FFEBEE;
}

.row-post-receive {
    background: #F5F5F5;
}

/* Disclaimer/Notice Boxes */
.disclaimer-box {
    background: #FFF3E0;
    border-left: 4px solid #FF9800;
    padding: 15px 20px;
    margin: 20px 0;
    border-radius: 0 4px 4px 0;
}

.disclaimer-box.info {
    background: #E3F2FD;
    border-left-color: #2196F3;
}

.disclaimer-box h4 {
    margin: 0 0 10px 0;
    color: #E65100;
    font-size: 1rem;
}

.disclaimer-box.info h4 {
    color: #1565C0;
}

.disclaimer-box p {
    margin: 8px 0;
    font-size: 0.95rem;
    line-height: 1.5;
}

.disclaimer-box p:last-child {
    margin-bottom: 0;
}

/* Parameter Table */
.parameter-table {
    width: auto;
    border-collapse: collapse;
    margin: 15px 0;
}

.parameter-table td {
    padding: 8px 20px 8px 0;
    border-bottom: 1px solid var(--color-border);
}

.parameter-table td:first-child {
    font-weight: 500;
    color: var(--color-text-light);
}

.detection-parameters {
    margin-top: 20px;
    padding-top: 20px;
    border-top: 1px solid var(--color-border);
}

/* Stoppage Detail Cards */
.stoppage-detail {
    border: 1px solid var(--color-border);
    border-radius: 8px;
    margin-bottom: 30px;
    overflow: hidden;
    page-break-inside: avoid;
}

.stoppage-detail h3 {
    margin: 0;
    padding: 15px 20px;
    background: var(--color-bg);
    border-bottom: 1px solid var(--color-border);
}

.stoppage-detail.severity-normal h3 {
    background: #E8F5E9;
    border-color: var(--color-success);
}

.stoppage-detail.severity-warning h3 {
    background: #FFF8E1;
    border-color: var(--color-warning);
}

.stoppage-detail.severity-critical h3 {
    background: #FFEBEE;
    border-color: var(--color-danger);
}

.stoppage-info {
    padding: 20px;
}

.detail-table {
    width: auto;
    border-collapse: collapse;
}

.detail-table th, .detail-table td {
    padding: 6px 20px 6px 0;
    text-align: left;
    border: none;
}

.detail-table th {
    font-weight: 500;
    color: var(--color-text-light);
}

.detail-table .modified {
    color: var(--color-info);
    font-style: italic;
}

.stoppage-notes {
    margin-top: 15px;
    padding: 15px;
    background: var(--color-bg);
    border-radius: 4px;
}

.stoppage-notes h4 {
    margin: 0 0 10px 0;
    font-size: 0.9rem;
    color: var(--color-text-light);
}

.stoppage-notes p {
    margin: 0;
    white-space: pre-wrap;
}

/* Plots */
.plot-container, .stoppage-plots {
    display: flex;
    flex-direction: column;
    gap: 20px;
    margin-top: 20px;
}

.plot-figure {
    margin: 0;
    background: white;
    border: 1px solid var(--color-border);
    border-radius: 4px;
    overflow: hidden;
}

.plot-figure img {
    width: 100%;
    height: auto;
    display: block;
}

.plot-figure figcaption {
    padding: 10px 15px;
    background: var(--color-bg);
    font-size: 0.9rem;
    color: var(--color-text-light);
    text-align: center;
}

.no-plots, .no-data {
    color: var(--color-text-light);
    font-style: italic;
    padding: 20px;
    text-align: center;
    background: var(--color-bg);
    border-radius: 4px;
}

/* Orientation Display */
.stoppage-content {
    display: flex;
    gap: 20px;
    padding: 20px;
    flex-wrap: wrap;
}

.orientation-display {
    flex: 0 0 180px;
    background: #E3F2FD;
    border: 2px solid #1976D2;
    border-radius: 8px;
    padding: 15px;
    text-align: center;
}

.orientation-display h4 {
    margin: 0 0 10px 0;
    font-size: 0.9rem;
    color: var(--color-text);
}

.orientation-svg {
    display: block;
    margin: 0 auto 10px;
}

.orientation-values {
    display: flex;
    flex-direction: column;
    gap: 4px;
    font-size: 0.85rem;
}

.orientation-values .tilt {
    color: #7B1FA2;
    font-weight: 600;
}

.orientation-values .clock {
    color: #F57C00;
    font-weight: 600;
}

.orientation-values .label {
    color: var(--color-text-light);
    font-weight: normal;
}

/* Bend Analysis Section */
.summary-statistics {
    background: var(--color-bg);
    padding: 20px;
    border-radius: 8px;
    margin-bottom: 20px;
}

.stat-grid {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(150px, 1fr));
    gap: 15px;
    margin-top: 15px;
}

.stat-item {
    background: white;
    padding: 15px;
    border-radius: 8px;
    text-align: center;
    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.1);
}

.stat-value {
    display: block;
    font-size: 2rem;
    font-weight: 700;
    color: var(--color-primary);
}

.stat-label {
    display: block;
    font-size: 0.85rem;
    color: var(--color-text-light);
    margin-top: 5px;
}

.bend-distribution {
    background: var(--color-bg);
    padding: 20px;
    border-radius: 8px;
    margin-top: 20px;
}

.distribution-chart {
    margin-top: 15px;
}

.distribution-row {
    display: flex;
    align-items: center;
    margin-bottom: 10px;
}

.distribution-label {
    width: 120px;
    font-size: 0.9rem;
    color: var(--color-text);
}

.distribution-bar-container {
    flex: 1;
    display: flex;
    align-items: center;
    gap: 10px;
}

.distribution-bar {
    height: 24px;
    background: linear-gradient(90deg, var(--color-primary), #64B5F6);
    border-radius: 4px;
    min-width: 4px;
}

.distribution-count {
    font-size: 0.9rem;
    font-weight: 600;
    color: var(--color-text);
    min-width: 30px;
}

/* Footer */
.report-footer {
    text-align: center;
    padding: 30px;
    color: var(--color-text-light);
    font-size: 0.9rem;
    border-top: 1px solid var(--color-border);
    margin-top: 40px;
}

.report-footer p {
    margin: 5px 0;
}

/* Print Styles */
@media print {
    body {
        background: white;
    }
    
    .report-header {
        background: var(--color-primary);
        -webkit-print-color-adjust: exact;
        print-color-adjust: exact;
    }
    
    .report-section {
        box-shadow: none;
        margin: 10px 0;
        page-break-inside: avoid;
    }
    
    .table-of-contents {
        page-break-after: always;
    }
    
    .stoppage-detail {
        page-break-inside: avoid;
    }
    
    .plot-figure {
        page-break-inside: avoid;
    }
}

/* Responsive */
@media (max-width: 768px) {
    .report-header {
        flex-direction: column;
    }
    
    .table-of-contents ul {
        columns: 1;
    }
    
    .summary-grid, .quality-grid {
        grid-template-columns: 1fr;
    }
    
    .stoppage-table {
        font-size: 0.85rem;
    }
    
    .stoppage-table th, .stoppage-table td {
        padding: 8px 10px;
    }
}
";
    }
    
    /// <summary>
    /// Helper to get timezone suffix for display.
    /// </summary>
    private static string GetTimezoneSuffix(ReportExportOptions options)
    {
        // The label is taken from the export options as given; null, empty or whitespace-only
        // values mean no suffix at all.
        var tzLabel = options.TimezoneLabel;
        if (!string.IsNullOrWhiteSpace(tzLabel))
        {
            // The leading space lets callers append the result directly after a formatted time,
            // e.g. "14:05" plus " UTC", with no extra separator logic.
            return " " + tzLabel;
        }
        // An empty string rather than null is returned, so concatenation at call sites never needs
        // a null check.
        return "";
    }
}
