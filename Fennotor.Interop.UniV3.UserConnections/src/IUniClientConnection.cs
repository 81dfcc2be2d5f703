namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// A client connection that also holds the host's client session.
    /// </summary>
    public interface IUniClientConnection : IClientConnection
    {
        string GetLayout(string name, string type, int userMode = -1, int branchType = -1);
    }
}
