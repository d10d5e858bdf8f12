/*
 * Byte-sized flag set for lease ids, where Automated is bit 0 and None means no flags.
 */
namespace JALTENIA.UpdateClient.Service.Utilities;

[Flags]
public enum LeaseIdFlags : byte
{
    None = 0,
    Automated = 1
}
