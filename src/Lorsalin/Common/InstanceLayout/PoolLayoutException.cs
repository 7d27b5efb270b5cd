namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// Thrown when a payload's layout cannot be routed into the pools.
/// </summary>
public sealed class PoolLayoutException : Exception
{
    public PoolLayoutException(string message) : base(message)
    {
    }
}
