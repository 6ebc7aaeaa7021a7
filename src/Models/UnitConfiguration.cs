using System; using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PigViewAnalytics.Core.Models
{
    /// <summary>
    /// Calibration constants for polynomial sensor conversion
    /// </summary>
    public record PolynomialCalibration(
        double B,  // Constant term (offset)
        double M,  // Linear coefficient (slope)
        double K,  // Quadratic coefficient
        double C,  // Cubic coefficient  
        double R,  // Quartic coefficient
        double P)  // Quintic coefficient
    {
        /// <summary>
        /// Calculate engineering value using the polynomial formula:
        /// B + M*input + K*input² + C*input³ + R*input⁴ + P*input⁵
        /// </summary>
        public double Calculate(double input)
        {
            // Each term is computed separately with Math.Pow. For example, B=1, M=2, K=0.5 and
            // input 2 give 1 + 4 + 2 = 7.
            return B + M * input + K * Math.Pow(input, 2) + C * Math.Pow(input, 3) +
                   R * Math.Pow(input, 4) + P * Math.Pow(input, 5);
        }

        /// <summary>
        /// Check if this is a simple linear calibration (all higher-order coefficients are zero)
        /// </summary>
        public bool IsLinear => K == 0 && C == 0 && R == 0 && P == 0;

        public override string ToString()
        {
            if (IsLinear)
            {
                // A zero offset is left out of the text, so B=0, M=2.5 prints "Linear: 2.5 *
                // input".
                return B == 0 ? $"Linear: {M:G6} * input" : $"Linear: {B:G6} + {M:G6} * input";
            }
            // Non-linear calibrations always print all six coefficients, including any that are
            // zero.
            return $"Polynomial: {B:G6} + {M:G6}*x + {K:G6}*x² + {C:G6}*x³ + {R:G6}*x⁴ + {P:G6}*x⁵";
        }
    }

    /// <summary>
    /// Configuration for a unit.
    /// </summary>
    public class UnitConfiguration
    {
        public string UnitName { get; set; } = string.Empty;
        /// <summary>
        /// The default is the identity polynomial (M=1, all others 0), so Calculate returns its
        /// input unchanged until a real calibration is assigned.
        /// </summary>
        public PolynomialCalibration Polynomial { get; set; } = new(0, 1, 0, 0, 0, 0);
        /// <summary>
        /// The calibration date is stamped in UTC when the object is built, not taken from the
        /// calibration source.
        /// </summary>
        public DateTime CalibrationDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Create UnitConfiguration from hardcoded sensor calibrations
        /// </summary>
        public static UnitConfiguration FromCalibration(SensorType sensorType, string unitName)
        {
            var calibration = SensorCalibrations.GetCalibration(sensorType, unitName);

            // A sensor with no calibration for this unit is an error and is never silently given
            // the identity polynomial.
            if (calibration == null)
            {
                throw new ArgumentException($"No calibration found for {sensorType} in {unitName}");
            }

            return new UnitConfiguration
            {
                UnitName = unitName,
                Polynomial = calibration,
                CalibrationDate = DateTime.UtcNow
            };
        }
    }
}
