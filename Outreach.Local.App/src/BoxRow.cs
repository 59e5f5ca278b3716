namespace Outreach.Local.App;

/// <summary>
/// The tag of a grid row that stands for one box behind a slot. Rows are found again by value, so
/// two tags for the same slot and box are equal.
/// </summary>
internal sealed record BoxRow(int SlotNumber, string DeviceMac);
