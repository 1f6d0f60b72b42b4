using Common.Models;

namespace Common.Interfaces
{
    public interface IUDPService
    {
        /// <summary>
        /// Sends a request packet over UDP.
        /// </summary>
        void Send(RequestPacket msg);

        /// <summary>
        /// Start receiving from the UDP socket asynchronously
        /// </summary>
        void BeginReceiveThread();

        /// <summary>
        /// Get the UDP sequence number
        /// </summary>
        /// <returns>the sequence number</returns>
        int GetSequenceNum();

        /// <summary>
        /// Reset the UDP sequence number
        /// </summary>
        void ResetSequenceNumber();

        /// <summary>
        /// Start the UDP service
        /// </summary>
        /// <returns>true if successful UDP initialization</returns>
        bool StartService();

        /// <summary>
        /// Close the UDP service
        /// </summary>
        void StopService();
    }
}
