using System.Text.Json;
using System.Text.Json.Nodes;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// A JSON settings file edited as a tree. Keys are kept flat, e.g. "UpdateClient:HttpPort" at the top level.
/// A missing or empty file reads as an empty object.
/// </summary>
public class JsonConfigFile
{
    private static readonly JsonSerializerOptions s_writeOptions = new() { WriteIndented = true };

    public JsonObject Root { get; }

    private JsonConfigFile(JsonObject root)
    {
        Root = root;
    }

    public static async Task<JsonConfigFile> ReadAsync(FileReference file)
    {
        var text = FileReference.Exists(file) ? await File.ReadAllTextAsync(file.FullName) : "";
        if (string.IsNullOrWhiteSpace(text))
            return new JsonConfigFile(new JsonObject());

        var root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return new JsonConfigFile(root!.AsObject());
    }

    public async Task WriteAsync(FileReference file)
    {
        DirectoryReference.CreateDirectory(file.Directory);
        await FileReference.WriteAllTextAsync(file, Root.ToJsonString(s_writeOptions));
    }
}
