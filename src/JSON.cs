/*
 * Wraps a JSON parser for string-keyed dictionaries. Text from a string, a file or a stream is
 * parsed into a top-level dictionary, and every load path goes through DeserializeString.
 * Dictionaries are written back as UTF-8 JSON, with SaveToFile going through SaveToStream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using MiniJSON;
using UnityEngine;

public class JSON
{
    public static Dictionary<string, object> DeserializeString(string jsonString, bool throwExceptions = false)
    {
        // The cast yields null both when parsing fails and when the top-level value is not an
        // object, such as an array, so both cases are reported the same way.
        Dictionary<string, object> dict = Json.Deserialize(jsonString) as Dictionary<string, object>;
        if (dict == null)
        {
            // With throwExceptions false the failure is only logged and null is returned, so
            // callers must check for null.
            if (throwExceptions)
                throw new System.Exception($"Failed to deserialize JSON:\n{jsonString}");
            else
                UnityEngine.Debug.LogError($"Failed to deserialize JSON:\n{jsonString}");
        }
        return dict;
    }

    public static Dictionary<string, object> LoadFromFile(string path, bool throwExceptions = false)
    {
        var textAsset = File.ReadAllText(path);
        return DeserializeString(textAsset, throwExceptions);
    }

    public static Dictionary<string, object> LoadFromStream(Stream stream, bool throwExceptions = false)
    {
        var reader = new StreamReader(stream);
        // Reads from the stream's current position to its end.
        var textAsset = reader.ReadToEnd();
        return DeserializeString(textAsset, throwExceptions);
    }

    public static string Serialize(object obj)
    {
        var text = Json.Serialize(obj);
        return text;
    }

    public static void SaveToStream(Stream stream, Dictionary<string, object> dictionary)
    {
        var text = Serialize(dictionary);
        // GetBytes emits no byte order mark, so only the JSON text itself is written.
        UTF8Encoding utf8 = new UTF8Encoding();
        var data = utf8.GetBytes(text);
        stream.Write(data, 0, data.Length);
    }

    public static void SaveToFile(string path, Dictionary<string, object> dictionary)
    {
        // The using block disposes the writer even if serializing throws.
        using(AtomicFileWriter writer = AtomicFileWriter.Open(path))
        {
            SaveToStream(writer, dictionary);
        }
    }
}
