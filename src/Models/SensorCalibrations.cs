/*
 * Provides a fixed lookup from each sensor type to the display units it supports and a
 * PolynomialCalibration for each of those units, read through three static helpers.
 * GetAvailableUnits lists a type's unit keys, GetDefaultUnit picks the first of them, and
 * GetCalibration fetches the entry for one type and unit pair. A type with no entry in the table
 * yields an empty unit list, a default unit of "raw" and a null calibration, so callers have to
 * handle the null case. The table is built once by the static initializer and the same instance is
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PigViewAnalytics.Core.Models;

/// <summary>
/// The Calibrations table passes six numbers to each PolynomialCalibration, and in every entry only
/// the first two are ever nonzero; Temperature is the only type whose first number is nonzero. Many
/// types carry identical sets, such as the three accelerometer axes, the three gyroscope axes, and
/// the Pressure, PressureChannel2, PressureLowRange and PressureChannel2LowRange types. Entries
/// keyed "raw" and the single "digital" entry all pass 0 and 1, and the 1f literals widen to
/// exactly 1.0. The field is readonly, but the dictionaries inside it are mutable, so a change made
/// by any caller alters what all three helpers return.
/// </summary>
public static class SensorCalibrations
{
    // Define available units for each sensor type
    public static readonly Dictionary<SensorType, Dictionary<string, PolynomialCalibration>> Calibrations = new()
    {
        [SensorType.AccelerometerX] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 0.0007324967142857143, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 0.0071784678, 0, 0, 0, 0)
        },
        
        [SensorType.AccelerometerY] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 0.0007324967142857143, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 0.0071784678, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerZ] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 0.0007324967142857143, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 0.0071784678, 0, 0, 0, 0)
        },
        
        [SensorType.GyroscopeX] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 0.06103696739623005, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, 0.0010652960464966447, 0, 0, 0, 0)
        },

        [SensorType.GyroscopeY] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 0.06103696739623005, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, 0.0010652960464966447, 0, 0, 0, 0)
        },

        [SensorType.GyroscopeZ] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 0.06103696739623005, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, 0.0010652960464966447, 0, 0, 0, 0)
        },
        
        [SensorType.Temperature] = new Dictionary<string, PolynomialCalibration>
        {
            ["°C"] = new PolynomialCalibration(-51.2, 0.003125, 0, 0, 0, 0),
            ["°F"] = new PolynomialCalibration(-60.16000000000001, 0.005625000000000001, 0, 0, 0, 0)
        },
        
        [SensorType.Pressure] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.044262760357061115, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 0.30518043793392846, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.003051804379339285, 0, 0, 0, 0)
        },

        [SensorType.PressureChannel2] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.044262760357061115, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 0.30518043793392846, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.003051804379339285, 0, 0, 0, 0)
        },
        
        [SensorType.PressureHighRange] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.22131380178530555, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 1.525902189669642, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.015259021896696421, 0, 0, 0, 0)
        },

        [SensorType.PressureChannel2HighRange] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.22131380178530555, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 1.525902189669642, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.015259021896696421, 0, 0, 0, 0)
        },

        [SensorType.PressureLowRange] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.044262760357061115, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 0.30518043793392846, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.003051804379339285, 0, 0, 0, 0)
        },
        
        [SensorType.PressureChannel2LowRange] = new Dictionary<string, PolynomialCalibration>
        {
            ["PSI"] = new PolynomialCalibration(0, 0.044262760357061115, 0, 0, 0, 0),
            ["kPa"] = new PolynomialCalibration(0, 0.30518043793392846, 0, 0, 0, 0),
            ["Bar"] = new PolynomialCalibration(0, 0.003051804379339285, 0, 0, 0, 0)
        },

        [SensorType.BatteryVoltage] = new Dictionary<string, PolynomialCalibration>
        {
            ["V"] = new PolynomialCalibration(0, 0.0105, 0, 0, 0, 0)
        },

        [SensorType.BatteryVoltageHighRate] = new Dictionary<string, PolynomialCalibration>
        {
            ["V"] = new PolynomialCalibration(0, 0.0105, 0, 0, 0, 0)
        },
        
        [SensorType.GeometrySensor] = new Dictionary<string, PolynomialCalibration>
        {
            ["in"] = new PolynomialCalibration(0, 0.01, 0, 0, 0, 0),
            ["mm"] = new PolynomialCalibration(0, 0.254, 0, 0, 0, 0),
            ["cm"] = new PolynomialCalibration(0, 0.0254, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerXFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerYFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerZFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.TiltAngle] = new Dictionary<string, PolynomialCalibration>
        {
            ["rad"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["deg"] = new PolynomialCalibration(0, 57.2957795, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },       
        
        [SensorType.ClockPosition] = new Dictionary<string, PolynomialCalibration>
        {
            ["rad"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["deg"] = new PolynomialCalibration(0, 57.2957795, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.GyroscopeXFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, Math.PI / 180.0, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.GyroscopeYFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, Math.PI / 180.0, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.GyroscopeZFiltered] = new Dictionary<string, PolynomialCalibration>
        {
            ["°/s"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["rad/s"] = new PolynomialCalibration(0, Math.PI / 180.0, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerXHighPass] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerYHighPass] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.AccelerometerZHighPass] = new Dictionary<string, PolynomialCalibration>
        {
            ["g"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["m/s²"] = new PolynomialCalibration(0, 9.80665, 0, 0, 0, 0),
            ["raw"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },

        [SensorType.DigitalSmartGauge] = new Dictionary<string, PolynomialCalibration>
        {
            ["digital"] = new PolynomialCalibration(0, 1, 0, 0, 0, 0)
        },
        
        [SensorType.PigSpeed] = new Dictionary<string, PolynomialCalibration>
        {
            ["mph"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["ft/s"] = new PolynomialCalibration(0, 1.467, 0, 0, 0, 0),
            ["m/s"] = new PolynomialCalibration(0, 0.447, 0, 0, 0, 0),
            ["km/h"] = new PolynomialCalibration(0, 1.609, 0, 0, 0, 0)
        },

        [SensorType.PigSpeedSmoothed] = new Dictionary<string, PolynomialCalibration>
        {
            ["mph"] = new PolynomialCalibration(0, 1f, 0, 0, 0, 0),
            ["ft/s"] = new PolynomialCalibration(0, 1.467, 0, 0, 0, 0),
            ["m/s"] = new PolynomialCalibration(0, 0.447, 0, 0, 0, 0),
            ["km/h"] = new PolynomialCalibration(0, 1.609, 0, 0, 0, 0)
        }
    };
    
    // Helper methods to get units and defaults
    public static string[] GetAvailableUnits(SensorType sensorType)
    {
        // ToArray copies the key set into a new array, so a caller may change the returned array
        // without touching the table. A sensor type with no entry gives an empty array rather than
        // null. For GeometrySensor the result holds four units, one of which is "raw"; for
        // BatteryVoltage it holds only "V".
        return Calibrations.TryGetValue(sensorType, out var units) ? units.Keys.ToArray() : Array.Empty<string>();
    }
    
    /// <summary>
    /// Returns a string that is never null: either a unit key from the table or the "raw" fallback.
    /// </summary>
    public static string GetDefaultUnit(SensorType sensorType)
    {
        // Goes through GetAvailableUnits, which copies the keys, so each call builds a small array
        // just to read its first element.
        var units = GetAvailableUnits(sensorType);
        // The default is whichever key the dictionary enumerates first. For BatteryVoltage, which
        // defines only "V", that is "V". A type missing from the table falls back to "raw", yet
        // GetCalibration returns null for that type with any unit, including "raw", because the
        // outer lookup already fails.
        return units.Length > 0 ? units[0] : "raw";
    }
    
    /// <summary>
    /// Returns null instead of throwing when either the sensor type or the unit is not found, so
    /// the result must be checked before it is used.
    /// </summary>
    public static PolynomialCalibration? GetCalibration(SensorType sensorType, string unit)
    {
        // Both lookups must succeed for an entry to come back. Unit keys are compared with the
        // dictionary's default string comparison, which is exact and case-sensitive, so "G" does
        // not find "g" and the degree sign passed in must be the same character as in the table.
        // Example: (Pressure, "kPa") finds an entry, while (DigitalSmartGauge, "raw") returns null
        // because that type only defines "digital". A null unit makes TryGetValue throw an
        // ArgumentNullException rather than return null.
        return Calibrations.TryGetValue(sensorType, out var units) && units.TryGetValue(unit, out var calibration) ? calibration : null;
    }
}
