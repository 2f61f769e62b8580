namespace ALBELOR.ES.Converters;

using Newtonsoft.Json;

/// <summary>
/// This converter ensures Guids are serialized in a consistent fashion for JSON
/// </summary>
public class AggregateIDConverter<T> : JsonConverter<AggregateID<T>>
{
    /// <summary>
    /// Placeholder c'tor to help with docs. You shouldn't have to make an instance of this class (you should normally use the static convert methods).
    /// </summary>
    public AggregateIDConverter() { ; }

    /// <summary>
    /// Read a Guid from JSON
    /// </summary>
    public override AggregateID<T> ReadJson(JsonReader reader, Type objectType, AggregateID<T> existingValue, bool hasExistingValue, JsonSerializer serializer)
        => new AggregateID<T>(Guid.Parse((string)reader.Value!));

    /// <summary>
    /// Write a guid as JSON
    /// </summary>
    public override void WriteJson(JsonWriter writer, AggregateID<T> value, JsonSerializer serializer)
        => writer.WriteValue(value.ID);
}
