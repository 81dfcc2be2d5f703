namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// An instance connection bound to one client's databases.
    /// </summary>
    public interface IClientConnection : IInstanceConnection
    {
        int ClientNo { get; }
    }
}
