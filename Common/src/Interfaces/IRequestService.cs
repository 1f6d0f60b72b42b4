namespace Common.Interfaces
{
    public interface IRequestService
    {
        /// <summary>
        /// Perform a get all users udp request to the UDP responder
        /// </summary>
        /// <param name="token">the user token</param>
        void GetAllUsers(string token);

        /// <summary>
        /// Perform a get session by user udp request
        /// </summary>
        /// <param name="token">the user token</param>
        /// <param name="user_id">the user id</param>
        /// <param name="s_time">the start time</param>
        /// <param name="e_time">the end time</param>
        void GetSessionsByUser(string token, ulong user_id, ulong s_time, ulong e_time);

        /// <summary>
        /// Perform a get bursts by user udp request to the UDP responder
        /// </summary>
        /// <param name="token">the user token</param>
        /// <param name="session_id">the session id</param>
        /// <param name="type">the session type</param>
        /// <param name="recipient_id">the recipient id</param>
        /// <param name="s_time">the start time</param>
        /// <param name="e_time">the end time</param>
        /// <param name="user_id">the user id</param>
        void GetBurstsByUser(string token, ulong session_id, SESSION_TYPE type, ulong recipient_id, ulong s_time, ulong e_time,ulong user_id);

        /// <summary>
        /// Perform a get sessions by date udp request 
        /// </summary>
        /// <param name="token">the user token</param>
        /// <param name="s_time">the start time</param>
        /// <param name="e_time">the end time</param>
        void GetSessionsByDates(string token, ulong s_time, ulong e_time);

        /// <summary>
        /// Perform a get all bursts by session udp request
        /// </summary>
        /// <param name="token">user token</param>
        /// <param name="session_id">session id</param>
        /// <param name="type">session type</param>
        /// <param name="s_time">start time</param>
        /// <param name="e_time">end time</param>
        /// <param name="recipient_id">recipient id</param>
        void GetBurstsFromOneSessionRecord(string token, ulong session_id, SESSION_TYPE type, ulong s_time, ulong e_time, ulong recipient_id);
    }
}
