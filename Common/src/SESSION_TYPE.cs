namespace Common
{
    /// <summary>
    /// Provides an enum description of the different session types available
    /// </summary>
    public enum SESSION_TYPE
    {
        /// <summary>
        /// Values match server codes with gaps at 5, 6 and 9; ANY (8) is a filter choice rather
        /// than a real session type.
        /// </summary>
        OTHER=0,
        CONFERENCE=1,
        RADIO=2,
        ADHOC = 3,
        PRIVATE_GROUP=4,
        ONE_TO_ONE=7,
        ANY=8,
        GR_BROADCAST=10,
        BROADCAST=11
    }
}
