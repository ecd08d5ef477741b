/*
 * Shared serializer options for the clients, the stub server and StateStore's files, together with
 * the base-address lookup and the one send helper every client call goes through.
 */
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Entegrasyon.Core.Infrastructure;

/// <summary>
/// Durum dosyalarının ve istemcilerin ortak JSON ayarları ve istek gönderimi. DateOnly
/// "yyyy-MM-dd" yazılır; dönüştürücü olmadan 0001-01-01 olarak geri okunur.
/// </summary>
public static class JsonApi
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; relaxed escaping writes
    /// Turkish letters such as ş unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new DateOnlyConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Sunucu adresi programın App.config appSettings'inden; yoksa bu makinedeki yedek.</summary>
    public static Uri Address(string setting)
        => new(ConfigurationManager.AppSettings[setting] ?? "http://127.0.0.1:5080/" + setting.Replace("Url", "").ToLowerInvariant() + "/");

    /// <summary>Gövdeyi JSON olarak gönderir, yanıtı okur; 401 <paramref name="unauthorized"/> ile atılır.</summary>
    public static async Task<T> SendAsync<T>(HttpClient http, HttpRequestMessage request, object? body,
        Func<string, Exception> unauthorized, CancellationToken ct)
    {
        // Without a body no content is attached, as for GET calls.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Options), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        // The reply is read before the status checks, so the exceptions below carry the server's
        // text.
        var text = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw unauthorized(text);
        // Other failures throw HttpRequestException with the numeric status code, a colon and the
        // body.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{(int)response.StatusCode}: {text}");
        // A reply of JSON null returns null despite the operator; an empty body throws
        // JsonException.
        return JsonSerializer.Deserialize<T>(text, Options)!;
    }

    private sealed class DateOnlyConverter : JsonConverter<DateOnly>
    {
        /// <summary>
        /// Only the exact yyyy-MM-dd form is read; anything else throws FormatException.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
