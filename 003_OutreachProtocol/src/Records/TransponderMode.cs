namespace Outreach.Protocol.Records;

/// <summary>The transponder mode a record reports.</summary>
public enum TransponderMode : byte
{
    /// <summary>No mode reported.</summary>
    Unreported = 0,

    /// <summary>Active transponders.</summary>
    Active = 16,

    /// <summary>UHF transponders.</summary>
    Uhf = 17,
}
