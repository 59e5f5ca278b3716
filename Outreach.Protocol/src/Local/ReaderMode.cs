namespace Outreach.Protocol.Local;

/// <summary>A slave reader's mode.</summary>
public enum ReaderMode
{
    /// <summary>Not reported or not recognised.</summary>
    Unknown = 0,

    /// <summary>Active transponders.</summary>
    Active = 1,

    /// <summary>UHF transponders.</summary>
    Uhf = 2,
}
