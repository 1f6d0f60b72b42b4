namespace Common.Interfaces
{
    /// <summary>
    /// Logs the user in against the server.
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// Login the user
        /// </summary>
        /// <param name="user">username</param>
        /// <param name="password">password</param>
        void Login(string user, string password);

        /// <summary>
        /// Must be called before Login so that the login replies are picked up.
        /// </summary>
        void SubscribeToEvents();
    }
}
