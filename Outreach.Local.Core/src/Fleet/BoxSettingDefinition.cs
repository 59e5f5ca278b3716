namespace Outreach.Local.Core.Fleet;

/// <summary>One box setting: its wire code, display label, value kind and menu group.</summary>
public sealed record BoxSettingDefinition(byte Code, string Label, BoxSettingKind Kind, string Group);
