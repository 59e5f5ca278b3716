namespace Outreach.Local.Core.Export;

/// <summary>A named format that turns a read into a line of export text.</summary>
public interface IExportPreset
{
    string Name { get; }

    string Description { get; }

    /// <summary>Whether this preset can represent the read at all.</summary>
    bool CanWrite(ExportRead read);

    /// <summary>
    /// Call this only for a read where CanWrite returned true.
    /// </summary>
    string Write(ExportRead read, ChipCodeBase codeBase);
}
