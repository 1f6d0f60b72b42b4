namespace Common
{
    /// <summary>
    /// specifies the reason that a application restart
    /// is being requested.
    /// </summary>
    public enum RestartReason
    {
        /// <summary>
        /// Numbered from 1 in order, with LANGUAGE_CHANGE being 6.
        /// </summary>
        MULTI_LOGINS=1,
        UPGRADE,
        CRASH,
        LOGOUT,
        INACTIVITY,
        LANGUAGE_CHANGE
    }
}
