/*
 * An exception that carries a short error code, also used as its message.
 */
namespace DALROTIX.Portal.Update;

public sealed class UpdateException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
