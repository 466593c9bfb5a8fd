namespace ObriNor.ViewModel
{
    /// <summary>
    /// A page told by the shell whenever the connection to the server is gained or lost.
    /// </summary>
    public interface IUpdateable
    {
        void Update(bool isConnected);
    }
}
