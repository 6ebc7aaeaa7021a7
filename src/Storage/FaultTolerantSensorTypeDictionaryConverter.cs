using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Custom JSON converter for Dictionary&lt;SensorType, UnitConfiguration&gt;
/// that gracefully skips unknown sensor types instead of crashing.
/// This handles forward compatibility when new sensor types are added
/// but older project schemas don't recognize them.
/// </summary>
public class FaultTolerantSensorTypeDictionaryConverter : JsonConverter<Dictionary<SensorType, UnitConfiguration>>
{
    public override Dictionary<SensorType, UnitConfiguration> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dict = new Dictionary<SensorType, UnitConfiguration>();

        // The reader must be positioned on the StartObject token on entry, as System.Text.Json
        // does when it calls a converter.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected start of object");

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return dict;

            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected property name");

            // Keys are matched without regard to case. Numeric keys such as "3" also parse through
            // Enum.TryParse, even to values the enum does not define.
            string? keyString = reader.GetString();
            // Advances onto the value token; both the deserialize and the skip paths expect the
            // reader to be on the value's first token.
            reader.Read(); // Move to value

            // Try to parse the sensor type, skip if unrecognized
            if (keyString != null && Enum.TryParse<SensorType>(keyString, ignoreCase: true, out var sensorType))
            {
                var value = JsonSerializer.Deserialize<UnitConfiguration>(ref reader, options);
                // A null JSON value for a known key is dropped rather than stored as a null entry.
                if (value != null)
                {
                    // Indexer assignment means a duplicate key, including one differing only by
                    // case, keeps the last value.
                    dict[sensorType] = value;
                }
            }
            else
            {
                // Skip unknown sensor type and its value
                Console.WriteLine("[METADATA] Skipping unknown SensorType key: \"" + keyString + "\"");
                // Skip consumes the whole value, nested objects included, so the next Read lands
                // on the following property name.
                reader.Skip();
            }
        }

        // Reached only if input ends before EndObject.
        return dict;
    }

    public override void Write(
        Utf8JsonWriter writer, Dictionary<SensorType, UnitConfiguration> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        foreach (var kvp in value)
        {
            // Keys are written as enum names, which the case-insensitive parse in Read accepts
            // again.
            writer.WritePropertyName(kvp.Key.ToString());
            JsonSerializer.Serialize(writer, kvp.Value, options);
        }

        writer.WriteEndObject();
    }
}
