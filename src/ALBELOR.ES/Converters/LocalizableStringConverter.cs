using ALBELOR.Sys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ALBELOR.ES.Converters;

/// <summary>
/// Converts between a LocalizableString and JSON
/// </summary>
/// <remarks>
/// One major assumption is that the string values won't have the same name as the
/// Languages enum.  If they did, then the `LocalizableString` would accidentally 
/// discard the value later assigned to the enum name. Any use case this attribute
/// is for is non-numeric, so it won't be a problem
/// </remarks>
public class LocalizableStringConverter : JsonConverter
{
    /// <summary>
    /// Indicates that deserialization is supported.
    /// </summary>
    public override bool CanRead => true;

    /// <summary>
    /// Distinct drops enum members that share a value, so each language is read once. Inside this
    /// class the name refers to this field, which is why the enum type is written as Sys.Languages.
    /// </summary>
    private static readonly Languages[] Languages = Enum.GetValues(typeof(Languages))
                                         .OfType<Languages>()
                                         .Distinct()
                                         .ToArray();

    /// <summary>
    /// Returns true if the specified objectType is a LocalizableString
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        // Only the exact type is claimed, so the LocalizableString[] paths in ReadJson and
        // WriteJson run only when a caller passes that type directly.
        return objectType == typeof(LocalizableString);
    }

    /// <summary>
    /// Called when reading the JSON. Note that deserialization is recursive.
    /// </summary>
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // If the current value is blank, we will skip the done on this object.
        if (reader.TokenType == JsonToken.Null)
            return null;

        // If this is an array, then we will use lin to read the objects in the array and
        // recall this method for every element on the array.
        if (objectType == typeof(LocalizableString[]) && reader.TokenType == JsonToken.StartArray)
        {
            // Remove the `StartArray` token from the stream...so we can use a simple `while` loop
            reader.Read();
            var items = new List<LocalizableString?>();
            // Each recursive call leaves the reader on the last token of its element, and the Read
            // below moves to the next element or to EndArray.
            while (reader.TokenType != JsonToken.EndArray)
            {
                var item = (LocalizableString?)ReadJson(reader, typeof(LocalizableString), null, serializer);
                items.Add(item);
                reader.Read();
            }

            // Remove any blank items
            return items.Where(l => l is not null).ToArray();
        }
        // We don't need to worry about JProperty objects (theoretically)
        // since those are handled by the `serializer`, which will end up calling
        // this method with non-null values.

        if (objectType != typeof(LocalizableString))
            return null;

        // Tokens other than string, object or array leave this null.
        LocalizableString? result = null;
        // The string is stored as-is under a single language, chosen by DefaultLocalizableString.
        if (reader.TokenType == JsonToken.String)
        {
            // If the string is json, then the object was likely serialized with
            // `SerializeObject` that had its own special converter. SO...
            // Serializing with `JsonConvert.SerializeObject(m.Name, new LocalizableStringConverter())`
            // Produces a string `{"en": "English Value", "fr": "French Value"}`...so
            // you would then get a string containing json for this object.

            var valueAsString = (string?)serializer.Deserialize(reader, typeof(string));

            // Now we need to turn the string into a `LocalizableString` wrapper.
            if (valueAsString is not null)
                result = DefaultLocalizableString(valueAsString);
        }
        else if (reader.TokenType == JsonToken.StartObject)
        {
            // We're dealing with an individual object `{"en": "English Value"}`

            var item = (JToken?)serializer.Deserialize(reader);
            result = ReadJToken(result, item);
        }
        else if (reader.TokenType == JsonToken.StartArray)
        {
            // Note that any arrays in this condition don't have `strings` as their children
            // since we're expecting a LocalizableString, therefore the clean way to do this
            // is our original method.
            // this would look like `[ {"en": "English Value"}, {"fr": "French Value"} ]`
            var arr = (JToken?)serializer.Deserialize(reader);
            if (arr is not null)
            {
                // Every element's values go into the same result, in array order, so
                // [{"en":"A"},{"fr":"B"}] yields one value with both languages.
                foreach (var item in arr.Children())
                {
                    result = ReadJToken(result, item);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Language order is the current language, then the default language, then English. A language
    /// set to Undefined is skipped.
    /// </summary>
    private static LocalizableString DefaultLocalizableString(string value)
        => (Local.CurrentLanguage != Sys.Languages.Undefined) ? LocalizableStringExtension.SetValue(null, Local.CurrentLanguage, value) :
            (Local.DefaultLanguage != Sys.Languages.Undefined) ? LocalizableStringExtension.SetValue(null, Local.DefaultLanguage, value) :
            LocalizableStringExtension.SetValue(null, Sys.Languages.English, value);

    /// <summary>
    /// Copies the outer reader's culture, date, float and depth settings, so a JObject reread
    /// through the new reader parses values the same way.
    /// </summary>
    public static JsonReader CopyReaderForObject(JsonReader reader, JObject jObject)
    {
        var jObjectReader = jObject.CreateReader();

        jObjectReader.Culture = reader.Culture;
        jObjectReader.DateFormatString = reader.DateFormatString;
        jObjectReader.DateParseHandling = reader.DateParseHandling;
        jObjectReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
        jObjectReader.FloatParseHandling = reader.FloatParseHandling;
        jObjectReader.MaxDepth = reader.MaxDepth;
        jObjectReader.SupportMultipleContent = reader.SupportMultipleContent;
        return jObjectReader;
    }

    /// <summary>
    /// Item must not be null. For each language the first non-blank match wins: enum name, then ISO
    /// code, then the numeric value as text. Blank or whitespace values count as absent. Returns
    /// null when ls was null and nothing matched.
    /// </summary>
    private static LocalizableString ReadJToken(LocalizableString? ls, JToken? item)
    {
        // We have different ways of determining the language code...
        // We start off with the open format, then switch to the stricter ones as a fallback.
        foreach (var lang in Languages)
        {
            // flexible: try enum name
            var enValueByName = (string?)item![lang.ToString()];
            if (!string.IsNullOrWhiteSpace(enValueByName))
            {
                ls = ls.SetValue(lang, enValueByName);
                continue;
            }

            // flexible: try ISO code
            var li = (LanguageInfo)lang;
            // The conversion yields null for languages without a LanguageInfo, and those fall
            // through to the numeric key.
            if (li is not null)
            {
                var enValueByCode = (string?)item[li.Code];
                if (!string.IsNullOrWhiteSpace(enValueByCode))
                {
                    ls = ls.SetValue(lang, enValueByCode);
                    continue;
                }
            }

            // strict: numeric index
            // (we want extensions to be able to select any enmum, not just the ones that conincide with the spec)
            var enValueByIndex = (string?)item[((int)lang).ToString()];
            if (!string.IsNullOrWhiteSpace(enValueByIndex))
            {
                ls = ls.SetValue(lang, enValueByIndex);
                continue;
            }
        }

        return ls!;
    }

    /// <summary>
    /// Called when writing JSON. Untested
    /// </summary>
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // This is a manual JSON write...
        // If it is a LocalizableString, then we simply manually print the string value.

        if (value is null)
        {
            // Null is written as an empty array, the same output as an empty LocalizableString.
            writer.WriteRawValue("[]");
            return;
        }

        var sb = new StringBuilder();

        if (value is LocalizableString localizableString)
        {
            sb.Append(WriteJsonLocalizableString(localizableString));
        }

        if (value is LocalizableString[] localizableStrings)
        {
            // Start the array
            sb.Append("[");

            // Write each LocalizableString...each string is wrapped in an object to hold it's language
            sb.Append(string.Join(",", localizableStrings.Select(WriteJsonLocalizableString)));

            // End the array
            sb.Append("]");
        }

        writer.WriteRawValue(sb.ToString());
    }

    /// <summary>
    /// Output shape is [{"en":"English Value"},{"fr":"French Value"}], which the StartArray branch
    /// of ReadJson reads back.
    /// </summary>
    private string WriteJsonLocalizableString(LocalizableString localizableString)
    {
        if (localizableString is null || localizableString.Count() == 0)
            return "[]";

        var sb = new StringBuilder();

        // Start the array
        sb.Append("[");
        // Add each IntlString on the Value list (well, the Value property)
        sb.Append(string.Join(",", localizableString.Select(WriteJsonLocalizedString)));

        // End the array
        sb.Append("]");

        return sb.ToString();
    }

    // This just creates a string for each IntlString value we have in the LocalizableString object.
    private string WriteJsonLocalizedString(LocalizableString.LocalizedString ls)
    {
        // The key is the ISO code when one exists, otherwise the enum name. ReadJToken accepts
        // both forms.
        var info = (Sys.LanguageInfo)ls.Language;

        // `\ls.Language\`
        if (info is null || string.IsNullOrWhiteSpace(info.Code))
            return "{" + JsonConvert.ToString(ls.Language.ToString()) + ":" + JsonConvert.ToString(ls.Value) + "}";

        // `{ls.Language.Code}`: `{ls.Value}`...
        // `{`en`: `English Value``
        return "{" + JsonConvert.ToString(info.Code) + ":" + JsonConvert.ToString(ls.Value) + "}";
    }
}
