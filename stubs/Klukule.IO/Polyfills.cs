// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
// An attribute netstandard2.0 lacks; the compiler recognises it by name, so callers get the nullable flow of TryGetValue.
namespace System.Diagnostics.CodeAnalysis;

[AttributeUsage(AttributeTargets.Parameter)]
internal sealed class NotNullWhenAttribute : Attribute
{
    public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

    public bool ReturnValue { get; }
}
