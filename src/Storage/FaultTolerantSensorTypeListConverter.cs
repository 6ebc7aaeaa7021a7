using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Custom JSON converter for List&lt;SensorType&gt; that gracefully skips
/// unknown sensor types instead of crashing.
/// This handles forward compatibility when new sensor types are added
/// but older project schemas don't recognize them.
/// </summary>
public class FaultTolerantSensorTypeListConverter : JsonConverter<List<SensorType>>
{
    public override List<SensorType> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = new List<SensorType>();

        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Expected start of array");

        // Ends on EndArray or at the end of input. Tokens that are neither strings nor numbers,
        // such as null or nested values, are passed over without a message.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                string? sensorTypeString = reader.GetString();
                
                // String names match without regard to case; numeric strings parse too, even when
                // undefined.
                if (sensorTypeString != null && Enum.TryParse<SensorType>(sensorTypeString, ignoreCase: true, out var sensorType))
                {
                    list.Add(sensorType);
                }
                else
                {
                    // Log but continue - project still loads with known sensor types
                    Console.WriteLine("[METADATA] Skipping unknown SensorType: \"" + sensorTypeString + "\"");
                }
            }
            else if (reader.TokenType == JsonTokenType.Number)
            {
                // Handle case where enum might be serialized as number
                int value = reader.GetInt32();
                // Numeric entries, unlike string ones, are checked against the defined enum
                // values.
                if (Enum.IsDefined(typeof(SensorType), value))
                {
                    list.Add((SensorType)value);
                }
                else
                {
                    Console.WriteLine($"[METADATA] Skipping unknown SensorType numeric value: {value}");
                }
            }
        }

        return list;
    }

    public override void Write(
        Utf8JsonWriter writer, List<SensorType> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var sensorType in value)
        {
            // Write as string for better readability and compatibility
            writer.WriteStringValue(sensorType.ToString());
        }
        writer.WriteEndArray();
    }
}
