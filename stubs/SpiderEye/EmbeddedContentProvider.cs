// Plain stand-in for the SpiderEye web-view library (a renderer): pages served from the entry assembly's embedded resources.
using System.IO;
using System.Reflection;

namespace SpiderEye;

public class EmbeddedContentProvider(string folder)
{
    /// <summary>The resource below the folder at that URL path ("/index.html" or "index.html"), null when there is none.</summary>
    public string? GetContent(string url)
    {
        var assembly = Assembly.GetEntryAssembly();
        var name = $"{assembly?.GetName().Name}.{folder}.{url.TrimStart('/')}".Replace('/', '.');
        using var stream = assembly?.GetManifestResourceStream(name);
        return stream == null ? null : new StreamReader(stream).ReadToEnd();
    }
}
