namespace Lanrelia.IO.Embedded.Units
{
    /// <summary>
    /// The quantity a unit measures; NotAssigned when the unit belongs to none of them.
    /// </summary>
    public enum PhysicalValue
    {
        NotAssigned,
        Current,
        Voltage,
        Mass,
        Temperature,
        DewPoint,
        Power,
        Volume,
        Pressure,
        Frequency,
        Time,
        Amplification,
        Humidity,
        Length,
        Number
    }
}
