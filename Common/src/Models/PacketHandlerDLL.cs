using System;
using System.Runtime.InteropServices;

namespace Common.Models
{
    /// <summary>
    /// Native imports; the named DLLs must be found by the process when they are first called.
    /// </summary>
    static class PacketHandlerDLL
    {
        /// <summary>
        /// Import the c++ functions for creating packet objects from the packet array
        /// </summary>
        /// <param name="streamArray">the packet array</param>
        /// <param name="out_audio">the out parameter that holds the audio from the packet array</param>
        /// <param name="sessionID">stores the session id from the packet array in an out parameter</param>
        /// <param name="senderID">stores the sender id from the packet array in an out parameter</param>
        /// <param name="seqId">stores the sequence number from the packet array in an out parameter</param>
        /// <param name="time">stores the packet time from the packet array in an out parameter</param>
        /// <param name="size">stores the size of the audio stream in an out parameter</param>
        /// <param name="is_encrypted">flags the packet as encrypted or not</param>
        [DllImport("PacketHandler.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void DecompressAudio(IntPtr streamArray, byte* out_audio, ulong* sessionID, ulong* senderID, ulong* seqId, ulong* time, int* size, int* is_encrypted);

        /// <summary>
        /// keyCount gives how many keys are read from keys.
        /// </summary>
        [DllImport("PacketHandler.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetEncryptionKey(IntPtr keys, int keyCount);

        /// <summary>
        /// out_key must point to a buffer large enough for the output; the int returned is the
        /// native result.
        /// </summary>
        [DllImport("OpenSSLEncypt.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern int encrypt(IntPtr password, byte* out_key);
    }
}
