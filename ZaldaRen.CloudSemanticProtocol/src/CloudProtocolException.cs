/*
 * Exception that carries a short protocol error code.
 */
namespace ZaldaRen.CloudSemanticProtocol;

public sealed class CloudProtocolException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
