namespace Common
{
    /// <summary>
    /// Holds the index values for all required fields in a UDP request
    /// </summary>
    public enum FIELDS
    {
        /// <summary>
        /// Each value is a fixed index into the UDP request fields; changing one shifts what the
        /// server reads.
        /// </summary>
        SESSION_ID=0,
        TIME_START=1,
        TOKEN=2,
        COMMAND=3,
        USERNAME=4,
        PASSWORD=5,
        USERSFILTER=6,
        FILTERS=7,
        SEQUENCE=8,
        TYPE=9,
        TIME_END=10,
        RECIPIENT_ID=11,
        USER_ID=12,
        VERSION=13,
        SPANS=14
    }
}
