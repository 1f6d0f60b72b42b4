namespace Common
{
    /// <summary>
    /// Provides an enum description of the priority that each session can have
    /// </summary>
    public enum SESSION_PRIORITY
    {
        /// <summary>
        /// ANY (-1) acts as a filter choice and is not a stored priority. EMERGENCY is 5, above
        /// URGENT.
        /// </summary>
        ANY=-1,
        NONE=0,
        LOW=1,
        NORMAL=2,
        HIGH=3,
        URGENT=4,
        EMERGENCY=5
    }
}
