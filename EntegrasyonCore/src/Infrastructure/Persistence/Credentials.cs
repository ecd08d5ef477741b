namespace Entegrasyon.Core.Infrastructure.Persistence;

/// <summary>
/// Ayarlar penceresinde girilen hesap bilgileri; VisitorId ilk aktarımda bir kez üretilir.
/// </summary>
public sealed record Credentials(
    string FarmazonUser,
    string FarmazonPassword,
    string AlteNexNick,
    string AlteNexPassword,
    bool Demo,
    string? VisitorId = null);
