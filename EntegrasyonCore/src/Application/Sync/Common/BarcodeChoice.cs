namespace Entegrasyon.Core.Application.Sync.Common;

/// <summary>
/// Secilen barkod ve varsa secimle ilgili uyari.
/// </summary>
public sealed record BarcodeChoice(string Barcode, string? Warning);
