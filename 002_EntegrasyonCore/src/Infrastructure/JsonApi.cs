using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Entegrasyon.Core.Infrastructure;

/// <summary>
/// Durum dosyalarının ve istemcilerin ortak JSON ayarları. DateOnly "yyyy-MM-dd" yazılır;
/// dönüştürücü olmadan 0001-01-01 olarak geri okunur.
/// </summary>
public static class JsonApi
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new DateOnlyConverter() } };

    private sealed class DateOnlyConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
