namespace Common
{
    /// <summary>
    /// Respnse service task types
    /// </summary>
    public enum TaskType
    {
        /// <summary>
        /// Large values with no shown meaning; keep them exactly as they are because tasks are
        /// sorted by them.
        /// </summary>
        Control = 30101995,
        Audio = 551991,
        Download = 4121993
    }
}
