// Stand-in for the maker's ALBELOR.JsonConverters library (not served by any registry): DateOnly and TimeOnly as ISO text.
using System.Globalization;
using Newtonsoft.Json;

namespace ALBELOR.JsonConverters;

/// <summary> Writes a value as ISO text ("O" format) and parses it back; the Nullable form also writes and reads null. </summary>
public abstract class IsoTextJsonConverter<T>(Func<string, T> parse) : JsonConverter<T>
{
    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
        => reader.Value is null ? default : parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!);

    public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
    {
        if (value is IFormattable formattable)
        {
            writer.WriteValue(formattable.ToString("O", CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteNull();
        }
    }
}

public class TimeOnlyJsonConverter() : IsoTextJsonConverter<TimeOnly>(text => TimeOnly.ParseExact(text, "O", CultureInfo.InvariantCulture));

public class NullableTimeOnlyJsonConverter() : IsoTextJsonConverter<TimeOnly?>(text => TimeOnly.ParseExact(text, "O", CultureInfo.InvariantCulture));

public class DateOnlyJsonConverter() : IsoTextJsonConverter<DateOnly>(text => DateOnly.ParseExact(text, "O", CultureInfo.InvariantCulture));

public class NullableDateOnlyJsonConverter() : IsoTextJsonConverter<DateOnly?>(text => DateOnly.ParseExact(text, "O", CultureInfo.InvariantCulture));
