/*
 * A write-only Json.NET converter for List<T> whose items are non-enumerable classes. It writes
 * each item through the serializer inside a JSON array. It switches the writer and serializer to
 * compact output when the list sits inside another array, and to indented output otherwise.
 * CanRead is false, so Json.NET reads such lists with its default handling and never calls
 * ReadJson.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class AdvancedJsonConverter : JsonConverter
{
    public override bool CanRead
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }

    public override bool CanConvert(Type objectType)
    {
        // Only a constructed List<T> matches: List<Bullet> is accepted, but List<int> is not (int
        // is not a class) and List<string> is not (string is IEnumerable).
        if (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type listType = objectType.GetGenericArguments().Single();
            if (listType.IsClass && !typeof(IEnumerable).IsAssignableFrom(listType))
            {
                return true;
            }
        }

        return false;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // WriteState.Array means the writer is already inside an array, so a nested list goes on
        // one line. The formatting set here stays on the writer and serializer after this call
        // returns.
        if (writer.WriteState == WriteState.Array)
        {
            writer.Formatting = Formatting.None;
            serializer.Formatting = Formatting.None;
        }
        else
        {
            writer.Formatting = Formatting.Indented;
            serializer.Formatting = Formatting.Indented;
        }

        // The items are written one by one, since serializing the list itself would come back to
        // this converter.
        writer.WriteStartArray();
        foreach (object item in (IEnumerable)value)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
