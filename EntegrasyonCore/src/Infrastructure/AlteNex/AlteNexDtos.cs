namespace Entegrasyon.Core.Infrastructure.AlteNex
{
    /// <summary>
    /// One entry of a AlteNex save response for a single barcode, carrying its code, request code
    /// and error flag.
    /// </summary>
    public sealed record SaveResult(string Barcode, int Code, int RequestCode, bool Error, string Message);

    public sealed record VersionInfo(string Version, string InstallerLocation);
}
