namespace Common
{
    /// <summary>
    /// Provides states of the response service
    /// </summary>
    public enum status
    {
        /// <summary>
        /// The values are not in numeric order: success is 1 and refreshToken is 2.
        /// </summary>
        error = -1,
        failed = 0,
        refreshToken = 2,
        success = 1
    }
}
