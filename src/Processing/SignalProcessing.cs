/*
 * Provides stateful second-order IIR low-pass and high-pass filters, plus stateless helpers that
 * turn accelerometer readings into angles. Each filter computes its five coefficients once in the
 * constructor. It then keeps the last two inputs and outputs, so samples must be fed to
 * ProcessSample in stream order. Call Reset before reusing an instance on unrelated data. The
 * angle helpers return radians, which RadiansToDegrees converts for display.
 */
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Processing;

/// <summary>
/// Signal processing functions
/// </summary>
public static class SignalProcessing
{
    /// <summary>
    /// Butterworth low-pass filter implementation
    /// </summary>
    public class ButterworthLowPassFilter
    {
        /// <summary>
        /// Feed-forward (_a*) and feedback (_b*) coefficients of the difference equation, fixed
        /// once the constructor has run.
        /// </summary>
        private readonly double _a0, _a1, _a2, _b1, _b2;
        /// <summary>
        /// The previous two inputs and outputs, with _x1 and _y1 the newest; they start at zero, so
        /// early outputs ramp up from zero rather than starting at the input level.
        /// </summary>
        private double _x1, _x2, _y1, _y2;

        /// <summary>
        /// The coefficients come from a prewarped bilinear transform, and the gain at DC is exactly
        /// one because the numerator sum 4·_a0 equals 1 + _b1 + _b2. With the defaults, omegaC =
        /// tan(π·2/476) ≈ 0.0132.
        /// </summary>
        public ButterworthLowPassFilter(double sampleRate = 476.0, double cutoffFreq = 2.0)
        {
            // Second-order Butterworth filter design
            double omegaC = Math.Tan(Math.PI * cutoffFreq / sampleRate);
            double omegaC2 = omegaC * omegaC;
            double sqrt2 = Math.Sqrt(2.0);
            
            double denominator = 1 / (1 + sqrt2 * omegaC + omegaC2);
            
            _a0 = omegaC2 * denominator;
            _a1 = 2 * _a0;
            _a2 = _a0;
            _b1 = 2 * (omegaC2 - 1) * denominator;
            _b2 = (1 - sqrt2 * omegaC + omegaC2) * denominator;
            
            _x1 = _x2 = _y1 = _y2 = 0;
        }

        public double ProcessSample(double input)
        {
            // Direct form I, with the feedback terms subtracted to match the sign convention of
            // _b1 and _b2.
            double output = _a0 * input + _a1 * _x1 + _a2 * _x2 - _b1 * _y1 - _b2 * _y2;
            
            _x2 = _x1;
            _x1 = input;
            _y2 = _y1;
            _y1 = output;
            
            return output;
        }

        public void Reset()
        {
            _x1 = _x2 = _y1 = _y2 = 0;
        }
    }

    /// <summary>
    /// Butterworth high-pass filter implementation
    /// </summary>
    public class ButterworthHighPassFilter
    {
        private readonly double _a0, _a1, _a2, _b1, _b2;
        private double _x1, _x2, _y1, _y2;

        public ButterworthHighPassFilter(double sampleRate = 476.0, double cutoffFreq = 12.0)
        {
            double omegaC = Math.Tan(Math.PI * cutoffFreq / sampleRate);
            double omegaC2 = omegaC * omegaC;
            double sqrt2 = Math.Sqrt(2.0);
            
            double denominator = 1 / (1 + sqrt2 * omegaC + omegaC2);
            
            // The denominator is the same as the low-pass one, but the numerator 1, −2, 1 sums to
            // zero. A constant input therefore decays to zero output, while signals near half the
            // sample rate pass at unity gain.
            _a0 = denominator;
            _a1 = -2 * _a0;
            _a2 = _a0;
            _b1 = 2 * (omegaC2 - 1) * denominator;
            _b2 = (1 - sqrt2 * omegaC + omegaC2) * denominator;
            
            _x1 = _x2 = _y1 = _y2 = 0;
        }

        public double ProcessSample(double input)
        {
            double output = _a0 * input + _a1 * _x1 + _a2 * _x2 - _b1 * _y1 - _b2 * _y2;
            
            _x2 = _x1;
            _x1 = input;
            _y2 = _y1;
            _y1 = output;
            
            return output;
        }

        public void Reset()
        {
            _x1 = _x2 = _y1 = _y2 = 0;
        }
    }


    /// <summary>
    /// Calculate tilt angle from filtered accelerometer data
    /// </summary>
    public static double CalculateTiltAngle(double accelXFiltered, double accelYFiltered, double accelZFiltered)
    {
        // The result lies in [−π/2, π/2]; it is 0 when X is zero and ±π/2 when Y and Z are both
        // zero.
        double horizontalMagnitude = Math.Sqrt(accelYFiltered * accelYFiltered + accelZFiltered * accelZFiltered);
        return Math.Atan2(accelXFiltered, horizontalMagnitude);
    }

    /// <summary>
    /// Calculate clock position from filtered accelerometer data
    /// </summary>
    public static double CalculateClockPosition(double accelYFiltered, double accelZFiltered)
    {
        // Negated so the angle runs the opposite way: Y = 1, Z = 0 gives −π/2, and Y = 0 with Z >
        // 0 gives zero.
        return -Math.Atan2(accelYFiltered, accelZFiltered);
    }

    /// <summary>
    /// Convert radians to degrees
    /// </summary>
    public static double RadiansToDegrees(double radians)
    {
        return radians * 180.0 / Math.PI;
    }

    /// <summary>
    /// Convert degrees to radians
    /// </summary>
    public static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }
}
