namespace Common.Interfaces
{
    public interface INotificationService
    {
        /// <summary>
        /// Display a fail toast
        /// </summary>
        /// <param name="message">message for the toast</param>
        void NotifyFail(string message);

        /// <summary>
        /// Display a info toast
        /// </summary>
        /// <param name="message">message for the toast</param>
        void NotifyInfo(string message);

        /// <summary>
        /// Dispplay a success toast
        /// </summary>
        /// <param name="message">message for the toast</param>
        void NotifySuccess(string message);

        /// <summary>
        /// Display a warning toast
        /// </summary>
        /// <param name="message">message for the toast</param>
        void NotifyWarning(string message);
    }
}
