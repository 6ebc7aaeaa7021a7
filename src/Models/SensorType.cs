namespace PigViewAnalytics.Core.Models;

/// <summary>
/// Sensor channels of a project. Each one is stored as its own .bin file. Values follow the
/// order of the calibration table in SensorCalibrations; project files may store them by number.
/// </summary>
public enum SensorType
{
    AccelerometerX,
    AccelerometerY,
    AccelerometerZ,
    GyroscopeX,
    GyroscopeY,
    GyroscopeZ,
    Temperature,
    Pressure,
    PressureChannel2,
    PressureHighRange,
    PressureChannel2HighRange,
    PressureLowRange,
    PressureChannel2LowRange,
    BatteryVoltage,
    BatteryVoltageHighRate,
    GeometrySensor,
    AccelerometerXFiltered,
    AccelerometerYFiltered,
    AccelerometerZFiltered,
    TiltAngle,
    ClockPosition,
    GyroscopeXFiltered,
    GyroscopeYFiltered,
    GyroscopeZFiltered,
    AccelerometerXHighPass,
    AccelerometerYHighPass,
    AccelerometerZHighPass,
    DigitalSmartGauge,
    PigSpeed,
    PigSpeedSmoothed
}
