namespace FuturesTester.Data.MotiveWave;

/// <summary>The MotiveWave tick event file format a file was decoded from.</summary>
public enum MwTickFormat
{
    /// <summary>QSHF96, fixed records; the side is inferred from the book.</summary>
    V96,
    /// <summary>QSHF98, self describing records carrying the side.</summary>
    V98,
}
