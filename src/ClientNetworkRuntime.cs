namespace codelanguage
{
    /// <summary>
    /// Compatibility name for ClientNetworkSession.
    /// </summary>
    public class ClientNetworkRuntime : ClientNetworkSession
    {
        /// <summary>
        /// Parameterless form; all four base constructor arguments are passed as null.
        /// </summary>
        public ClientNetworkRuntime() : base(null, null, null, null)
        {
        }
    }
}
