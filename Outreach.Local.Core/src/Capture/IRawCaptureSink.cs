namespace Outreach.Local.Core.Capture;

/// <summary>Somewhere raw reader bytes can be written as they arrive.</summary>
public interface IRawCaptureSink : IDisposable
{
    /// <summary>
    /// A span cannot be kept past the call, so implementations must copy or write the bytes before
    /// returning.
    /// </summary>
    void Write(ReadOnlySpan<byte> bytes);
}
