namespace IxtaRo.Engine.Abstractions;

/// <summary>Printer page orientation.</summary>
public enum PrintOrientation
{
    /// <summary>
    /// Portrait is the first member and so the enum's default, which means an unset orientation
    /// reads as portrait.
    /// </summary>
    Portrait,
    Landscape,
}

/// <summary>A printer known to the local OS print spooler.</summary>
public sealed record PrinterInfo(string Name, bool IsDefault, string Status);

/// <summary>
/// Options shared by every print backend.
/// </summary>
public sealed record PrintOptions(
    string PrinterName,
    int Copies,
    string PageRange,
    string PaperSize,
    PrintOrientation Orientation,
    bool Collate);
