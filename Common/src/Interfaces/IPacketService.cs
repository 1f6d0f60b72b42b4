using Common.Models;
using System.Linq;

namespace Common.Interfaces
{
    /// <summary>
    /// Turns raw bytes from the server into a packet object.
    /// </summary>
    public interface IPacketService
    {
        /// <summary>
        /// Handle a byte response from the server containing an IPacket
        /// </summary>
        /// <param name="byte_stream">response byte array</param>
        /// <returns>an implementation of an IPacket</returns>
        ResponsePacket GetPacket(byte[] byte_stream);
    }
}
