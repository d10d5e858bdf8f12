namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// A new lease's id: its flags as two hex digits, then 32 hex digits of a random Guid.
/// </summary>
public readonly struct LeaseId(LeaseIdFlags flags, Guid id)
{
    public static LeaseId Generate(LeaseIdFlags flags) => new(flags, Guid.NewGuid());

    public override string ToString() => $"{(byte)flags:x2}{id:N}";
}
