namespace Setup.Core.Errors;

/// <summary>
/// A downloaded payload does not match the hash it was announced with.
/// </summary>
public sealed class PayloadCorruptException : Exception
{
    public PayloadCorruptException(string message) : base(message)
    {
    }
}
