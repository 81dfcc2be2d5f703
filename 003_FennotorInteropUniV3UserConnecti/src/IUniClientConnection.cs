namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// A client connection that also holds the host's client session.
    /// </summary>
    public interface IUniClientConnection : IClientConnection
    {
    }
}
