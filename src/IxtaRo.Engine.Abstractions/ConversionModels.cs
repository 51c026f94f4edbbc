/*
 * Contract for converting a source file into a PDF or Word destination, plus an availability
 * probe.
 */
namespace IxtaRo.Engine.Abstractions;

public enum ConversionTarget
{
    Pdf,
    Word
}

public interface IDocumentConverter
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    Task ConvertAsync(string sourcePath, string destinationPath, ConversionTarget target, CancellationToken cancellationToken = default);
}
