// Stand-in for the maker's ALBELOR.JsonConverters library (not served by any registry): DateOnly and TimeOnly as ISO text.
using System.Globalization;
using Newtonsoft.Json;

namespace ALBELOR.JsonConverters;

/// <summary> Writes a value as ISO text ("O" format) and parses it back; the Nullable form also writes and reads null. </summary>
public abstract class IsoTextJsonConverter<T>(Func<string, T> parse) : JsonConverter<T>
{
    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
        => reader.Value switch
        {
            null => default,
            DateTime dateTime => parse(dateTime.ToString("O", CultureInfo.InvariantCulture)),
            var text => parse(Convert.ToString(text, CultureInfo.InvariantCulture)!)
        };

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

public class TimeOnlyJsonConverter() : IsoTextJsonConverter<TimeOnly>(ParseTime)
{
    internal static TimeOnly ParseTime(string text) => TimeOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture));
}

public class NullableTimeOnlyJsonConverter() : IsoTextJsonConverter<TimeOnly?>(text => TimeOnlyJsonConverter.ParseTime(text));

public class DateOnlyJsonConverter() : IsoTextJsonConverter<DateOnly>(ParseDate)
{
    internal static DateOnly ParseDate(string text) => DateOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture));
}

public class NullableDateOnlyJsonConverter() : IsoTextJsonConverter<DateOnly?>(text => DateOnlyJsonConverter.ParseDate(text));
