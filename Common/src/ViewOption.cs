namespace Common
{
    /// <summary>
    /// Provides the available methods for filtering the list of sessons 
    /// </summary>
    public enum ViewOption
    {
        /// <summary>
        /// Numbers give the filter order used in the selection list.
        /// </summary>
        BY_TYPE=0,
        BY_USER=1,
        BY_ALL=2
    }
}
