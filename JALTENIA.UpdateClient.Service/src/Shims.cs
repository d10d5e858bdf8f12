/*
 * Shared enums: how a session authenticated, and the available UI theme variants.
 */
namespace JALTENIA.UpdateClient.Service;

/// <summary>
/// AuthMethod
/// </summary>
public enum AuthMethod
{
  Anonymous,
  ServiceAccount,
  Interactive,
}

public enum TorvorioThemeVariant
{
  Colorful,
  Muted,
  Dark
}
