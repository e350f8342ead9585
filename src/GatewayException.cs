/*
 * An exception type pairing a message with an integer status, fixed at construction.
 */
namespace DorroBex;

public sealed class GatewayException : Exception
{
    public int Status { get; private set; }
    public GatewayException(int status, string message) : base(message) => Status = status;
}
