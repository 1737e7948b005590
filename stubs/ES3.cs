// Stand-in for Easy Save 3: one JSON file per save file name, at ES3Settings(path).FullPath, which is
// Application.persistentDataPath joined with the path. Each key holds its value as JSON (System.Text.Json, public
// fields only). Not the library's code; written from the plug-in's callers.
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

public static class ES3
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        IncludeFields = true,
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
    };

    /// <summary>Objects keep their fields only, so computed properties (a vector's normalized copy) are not written.</summary>
    static void FieldsOnly(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        for (int i = info.Properties.Count - 1; i >= 0; i--)
            if (!(info.Properties[i].AttributeProvider is FieldInfo)) info.Properties.RemoveAt(i);
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var path = new ES3Settings(filePath).FullPath;
        var keys = Read(path) ?? new JsonObject();
        keys[key] = JsonSerializer.SerializeToNode(value, Options);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, keys.ToJsonString(Options));
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        var keys = Read(new ES3Settings(filePath).FullPath);
        if (keys == null || !keys.TryGetPropertyValue(key, out var node)) return defaultValue;
        return node.Deserialize<T>(Options);
    }

    public static bool FileExists(string filePath) => File.Exists(new ES3Settings(filePath).FullPath);

    static JsonObject Read(string path) => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null;
}

public class ES3Settings
{
    public string path;

    public ES3Settings(string path) { this.path = path; }

    /// <summary>An absolute path stays as it is; a relative one lies under Application.persistentDataPath.</summary>
    public string FullPath
    {
        get
        {
            if (Path.IsPathRooted(path)) return path;
            return Path.Combine(UnityEngine.Application.persistentDataPath, path);
        }
    }
}
