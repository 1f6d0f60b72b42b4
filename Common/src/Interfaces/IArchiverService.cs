namespace Common.Interfaces
{
    public interface IArchiverService
    {
        /// <summary>
        /// Checks the archiver synchronously and returns the result.
        /// </summary>
        bool Verify();

        /// <summary>
        /// The argument is the start time whose encryption key is requested.
        /// </summary>
        bool GetEncryptionKey (ulong s_date);

        /// <summary>
        /// Does the same check as Verify without waiting for it.
        /// </summary>
        void AsyncVerify();

        /// <summary>
        /// Handle the encryption key response
        /// </summary>
        /// <param name="response">encryption key</param>
        /// <returns>true for successful response handling</returns>
        bool HandleResponse(string response);
    }
}
