namespace Outreach.Protocol.Local;

/// <summary>
/// A chip read as the dongle streams it to another program.
/// </summary>
public readonly record struct LocalChipRead
{
    /// <summary>
    /// Record sequence number as streamed by the dongle.
    /// </summary>
    public uint RecordNo { get; init; }

    /// <summary>
    /// The chip code as sent; no length, prefix character, or padding is
    /// assumed about this value.
    /// </summary>
    public string ChipCode { get; init; }

    /// <summary>
    /// Paired with Milliseconds to form ReadTime; both go to OutreachTime.ToDateTime.
    /// </summary>
    public uint Seconds { get; init; }
    public ushort Milliseconds { get; init; }

    /// <summary>
    /// Loop and Rssi are kept as sent, with no range enforced here.
    /// </summary>
    public int Loop { get; init; }
    public int Rssi { get; init; }

    /// <summary>
    /// Set for reads replayed from stored data rather than live.
    /// </summary>
    public bool IsRewind { get; init; }

    /// <summary>
    /// On an MT dongle, a wakeup count; otherwise a flag, see
    /// <see cref="IsUhf"/>.
    /// </summary>
    public int WakeCountOrFlag { get; init; }

    /// <summary><c>True</c> only when <see cref="WakeCountOrFlag"/> is <c>1</c>.</summary>
    public bool IsUhf => WakeCountOrFlag == 1;

    /// <summary>
    /// MT/active dongle: battery voltage. RFID dongle: channel.
    /// </summary>
    public int BatteryOrChannel { get; init; }

    /// <summary>
    /// Terminal that logged this read.
    /// </summary>
    public uint LogId { get; init; }

    /// <summary>
    /// The text of this read's source MAC tag; empty when the line carried
    /// none.
    /// </summary>
    public string SourceMac { get; init; }

    /// <summary>The dongle's local clock — <see cref="Seconds"/> plus <see cref="Milliseconds"/>.</summary>
    public DateTime ReadTime => OutreachTime.ToDateTime(Seconds, Milliseconds);
}
