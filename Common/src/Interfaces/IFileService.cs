namespace Common.Interfaces
{
    public interface IFileService
    {
        /// <summary>
        /// Write the binary to be played to the audio output wav file
        /// </summary>
        /// <param name="path">the file write path</param>
        /// <param name="binary">the binary file</param>
        void WriteBinary(string path, byte[] binary);

        /// <summary>
        /// Read the binary from a file 
        /// </summary>
        /// <param name="path">file path</param>
        /// <returns>binanry from file</returns>
        byte[] GetBinary(string path);

        /// <summary>
        /// Delete data in a file
        /// </summary>
        /// <param name="path">file path</param>
        void ClearFile(string path);

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="path"></param>
        void DeleteFile(string path);

        /// <summary>
        /// Convert a binary to a wav file
        /// </summary>
        /// <param name="bin_path">file path of the binary file</param>
        /// <param name="wav_path">file path of the wav file to be written</param>
        /// <returns>true for successful conversion</returns>
        bool BinToWavFile(string bin_path, string wav_path);

        /// <summary>
        /// write the combined file for a request
        /// </summary>
        /// <param name="path">file path</param>
        void CreateWavFile(string path, byte[] binary);

        /// <summary>
        /// Builds the file name for one talker's burst from the session and its start time.
        /// </summary>
        string FormatBurstFilePath(string talker, string sessionName, SESSION_TYPE type, ulong start);

        /// <summary>
        /// Builds the file name for a whole call, with no talker in it.
        /// </summary>
        string FormatCallFilePath(string sessionName, SESSION_TYPE type, ulong start);
    }
}
