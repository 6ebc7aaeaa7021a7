/*
 * Holds the JSON-serializable calibration settings: a mapping type (polynomial unless set), its
 * degree and coefficients, the input/output range it applies to, and metadata about who made it
 * and for which device. Each property is bound to a snake_case JSON key through JsonPropertyName.
 * Reference-typed members start non-null, so a document that leaves a key out still yields usable
 * empty values.
 */
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Models
{
    /// <summary>
    /// Input/output range for calibration mapping
    /// </summary>
    public class CalibrationRange
    {
        [JsonPropertyName("min_input")]
        public double MinInput { get; set; }
        
        [JsonPropertyName("max_input")]
        public double MaxInput { get; set; }
        
        [JsonPropertyName("min_output")]
        public double MinOutput { get; set; }
        
        [JsonPropertyName("max_output")]
        public double MaxOutput { get; set; }
    }

    /// <summary>
    /// Metadata about calibration creation and device information
    /// </summary>
    public class CalibrationMetadata
    {
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; } = string.Empty;
        
        [JsonPropertyName("date")]
        public string Date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        
        [JsonPropertyName("device_serial")]
        public string? DeviceSerial { get; set; }
        
        [JsonPropertyName("pipeline_type")]
        public string? PipelineType { get; set; }
        
        [JsonPropertyName("notes")]
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Complete calibration configuration for signal processing
    /// </summary>
    public class CalibrationConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "polynomial";
        
        [JsonPropertyName("degree")]
        public int Degree { get; set; }
        
        /// <summary>
        /// Starts as an empty array rather than null, so code can read Length without a null check
        /// when "coefficients" is absent; nothing here ties its length to Degree.
        /// </summary>
        [JsonPropertyName("coefficients")]
        public double[] Coefficients { get; set; } = Array.Empty<double>();
        
        /// <summary>
        /// A fresh range with all four bounds at 0.0 is used when "valid_range" is missing.
        /// </summary>
        [JsonPropertyName("valid_range")]
        public CalibrationRange ValidRange { get; set; } = new();
    }
}
