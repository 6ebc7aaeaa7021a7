using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Models;

/// <summary>
/// Represents geometry sensor calibration data loaded from JSON files
/// </summary>
public class GeometryCalibration
{
    /// <summary>
    /// Device type identifier (e.g., "736", "738")
    /// </summary>
    [JsonPropertyName("device_type")]
    public string DeviceType { get; set; } = string.Empty;
    
    /// <summary>
    /// Human-readable description of the calibration
    /// </summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Version of the calibration file format
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";
    
    /// <summary>
    /// Target units for converted measurements (inches, millimeters, centimeters)
    /// </summary>
    [JsonPropertyName("units")]
    public string Units { get; set; } = "inches";
    
    /// <summary>
    /// Calibration coefficients and polynomial configuration
    /// </summary>
    [JsonPropertyName("calibration")]
    public CalibrationConfig Calibration { get; set; } = new();
    
    /// <summary>
    /// Additional metadata about the calibration
    /// </summary>
    [JsonPropertyName("metadata")]
    public CalibrationMetadata Metadata { get; set; } = new();
    
    /// <summary>
    /// Gets the units enumeration for easier processing
    /// </summary>
    [JsonIgnore]
    public GeometryUnits UnitsEnum 
    { 
        // Parsing ignores case and accepts either the full name or the short form, so "MM", "mm"
        // and "Millimeters" all map to the same value. Any unrecognised text falls back to inches
        // instead of throwing.
        get 
        {
            return Units.ToLowerInvariant() switch
            {
                "millimeters" or "mm" => GeometryUnits.Millimeters,
                "centimeters" or "cm" => GeometryUnits.Centimeters,
                "inches" or "in" => GeometryUnits.Inches,
                _ => GeometryUnits.Inches // Default fallback
            };
        }
        // The setter always writes the full lower-case name, so a JSON file that said "mm" will
        // contain "millimeters" once it is saved again.
        set
        {
            Units = value switch
            {
                GeometryUnits.Millimeters => "millimeters",
                GeometryUnits.Centimeters => "centimeters",
                GeometryUnits.Inches => "inches",
                _ => "inches"
            };
        }
    }
    
    /// <summary>
    /// Gets the calibration type enumeration
    /// </summary>
    [JsonIgnore]
    public CalibrationType TypeEnum
    {
        // Only "linear" is recognised explicitly. Every other value, including an empty string,
        // reads as polynomial.
        get
        {
            return Calibration.Type.ToLowerInvariant() switch
            {
                "linear" => CalibrationType.Linear,
                "polynomial" => CalibrationType.Polynomial,
                _ => CalibrationType.Polynomial
            };
        }
        // The setter writes straight into the nested Calibration object, so the JSON "type" field
        // changes with it.
        set
        {
            Calibration.Type = value switch
            {
                CalibrationType.Linear => "linear",
                CalibrationType.Polynomial => "polynomial",
                _ => "polynomial"
            };
        }
    }
    
    /// <summary>
    /// Applies the calibration to convert raw sensor values to engineering units
    /// </summary>
    /// <param name="rawValue">Raw sensor value</param>
    /// <returns>Calibrated measurement in target units</returns>
    public double ApplyCalibration(double rawValue)
    {
        // With an empty coefficient array the raw value passes through unchanged, so callers
        // cannot tell calibrated output from uncalibrated output.
        if (Calibration.Coefficients.Length == 0)
            return rawValue; // No calibration applied
            
        // Check input range
        if (rawValue < Calibration.ValidRange.MinInput || rawValue > Calibration.ValidRange.MaxInput)
        {
            // Negative values are outside the operational range
            if (rawValue < 0)
                return double.NaN;
            
            // Clamp to valid range
            rawValue = Math.Min(Math.Max(rawValue, Calibration.ValidRange.MinInput), Calibration.ValidRange.MaxInput);
        }
        
        // Apply polynomial: result = c0 + c1*x + c2*x² + c3*x³...
        double result = 0;
        for (int i = 0; i < Calibration.Coefficients.Length; i++)
        {
            // Coefficient i multiplies x to the power i, so index 0 is the offset. For example,
            // {1, 2, 0.5} at x = 4 gives 1 + 8 + 8 = 17. Math.Pow(x, 0) is 1 even when x is 0, so
            // the offset is always applied.
            result += Calibration.Coefficients[i] * Math.Pow(rawValue, i);
        }
        
        // Out-of-range input is handled before this point. A negative reading returns NaN. Any
        // other reading outside the range is clamped to the nearest bound, so the curve is never
        // extrapolated past MaxInput.
        return result;
    }
    
    /// <summary>
    /// Gets a string representation of the calibration equation
    /// </summary>
    /// <returns>Human-readable calibration equation</returns>
    public string GetEquationString()
    {
        if (Calibration.Coefficients.Length == 0)
            return "y = x (no calibration)";
            
        var terms = new List<string>();
        
        // Terms are built from the highest power down, so the text reads in conventional order,
        // for example "y = 0.50x^2 + 2.00x + 1.00".
        for (int i = Calibration.Coefficients.Length - 1; i >= 0; i--)
        {
            double coeff = Calibration.Coefficients[i];
            // Coefficients smaller than 1e-10 in magnitude are dropped from the text only.
            // ApplyCalibration still uses them.
            if (Math.Abs(coeff) < 1e-10) continue; // Skip negligible coefficients
            
            string term = "";
            string sign = coeff >= 0 ? "+" : "-";
            double absCoeff = Math.Abs(coeff);
            
            if (i == 0)
            {
                term = absCoeff.ToString("F2");
            }
            else if (i == 1)
            {
                // A coefficient of exactly 1 prints as a bare "x". Any other value is rounded to
                // two decimals, so 0.004 shows as "0.00x" even though it is not skipped.
                term = absCoeff == 1 ? "x" : $"{absCoeff:F2}x";
            }
            else
            {
                term = absCoeff == 1 ? $"x^{i}" : $"{absCoeff:F2}x^{i}";
            }
            
            // The first term gets no leading "+". If the first term is negative, it reads "y =  -
            // ..." with the sign kept.
            if (terms.Count == 0 && coeff >= 0)
            {
                terms.Add(term);
            }
            else
            {
                terms.Add(" " + sign + " " + term);
            }
        }
        
        // "y = 0" is returned when every coefficient was negligible, which differs from the
        // empty-array text above.
        return terms.Count > 0 ? "y = " + string.Join("", terms) : "y = 0";
    }
    
    /// <summary>
    /// Converts a value between different unit systems
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <param name="fromUnits">Source units</param>
    /// <param name="toUnits">Target units</param>
    /// <returns>Converted value</returns>
    public static double ConvertUnits(double value, GeometryUnits fromUnits, GeometryUnits toUnits)
    {
        // Every conversion goes through millimetres. For example, 2 in becomes 50.8 mm, and 50.8
        // mm becomes 5.08 cm. An undefined enum value is treated as millimetres on either side.
        if (fromUnits == toUnits) return value;
        
        // Convert to millimeters first (base unit)
        double millimeters = fromUnits switch
        {
            GeometryUnits.Millimeters => value,
            GeometryUnits.Centimeters => value * 10,
            GeometryUnits.Inches => value * 25.4,
            _ => value
        };
        
        // Convert from millimeters to target units
        return toUnits switch
        {
            GeometryUnits.Millimeters => millimeters,
            GeometryUnits.Centimeters => millimeters / 10,
            GeometryUnits.Inches => millimeters / 25.4,
            _ => millimeters
        };
    }
    
    /// <summary>
    /// Gets the display abbreviation for the units
    /// </summary>
    /// <param name="units">Geometry units</param>
    /// <returns>Unit abbreviation for display</returns>
    public static string GetUnitAbbreviation(GeometryUnits units)
    {
        return units switch
        {
            GeometryUnits.Millimeters => "mm",
            GeometryUnits.Centimeters => "cm",
            GeometryUnits.Inches => "in",
            _ => "units"
        };
    }
    
    /// <summary>
    /// Gets the full display name for the units
    /// </summary>
    /// <param name="units">Geometry units</param>
    /// <returns>Full unit name for display</returns>
    public static string GetUnitDisplayName(GeometryUnits units)
    {
        return units switch
        {
            GeometryUnits.Millimeters => "Millimeters",
            GeometryUnits.Centimeters => "Centimeters", 
            GeometryUnits.Inches => "Inches",
            _ => "Unknown"
        };
    }
}
