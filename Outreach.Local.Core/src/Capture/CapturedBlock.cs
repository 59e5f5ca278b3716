namespace Outreach.Local.Core.Capture;

/// <summary>
/// One block of bytes as it left the reader. <see cref="ReceivedUtc"/> is when it arrived, not when it
/// was parsed, so a slow parser cannot smear time across blocks that were already timed.
/// </summary>
public readonly record struct CapturedBlock(DateTimeOffset ReceivedUtc, byte[] Bytes);
