// Plain stand-in for the SpiderEye web-view library (a renderer): the handlers a page calls by name.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SpiderEye;

public class WindowBridge
{
    private readonly List<object> _handlers = new();

    public void AddHandler(object handler) => _handlers.Add(handler);

    /// <summary>Calls a parameterless method of the last handler of that type name, as a page does, and answers its result as JSON.</summary>
    public Task<string?> InvokeAsync(string handlerTypeName, string methodName)
    {
        var handler = _handlers.Last(h => h.GetType().Name == handlerTypeName);
        var result = handler.GetType().GetMethod(methodName)!.Invoke(handler, null);
        return Task.FromResult<string?>(JsonSerializer.Serialize(result));
    }
}
