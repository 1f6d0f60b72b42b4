/*
 * Bridges managed byte arrays and the native packet routines. Inputs are copied into unmanaged
 * memory or pinned with fixed, so the native code can read them and write its outputs through raw
 * pointers. The unmanaged copies are freed after each call. GetAudioPacket turns the native
 * outputs into an AudioPacket or returns null when the native size result is -1.
 * SetEncryptionKeyFromArchiver passes a key array and a derived key count to the native side.
 */
using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Common.Models
{
    /// <summary>
    /// Responsible for conversion between raw bytes arrays into an audio packet.
    /// If audio cannot be retrieved, it returns NULL
    /// </summary>
    internal class DLLPacketHelper
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public DLLPacketHelper()
        {
            log4net.Config.XmlConfigurator.Configure();
        }


        public void SetEncryptionKeyFromArchiver(byte[] keyFile)
        {
            int keyCount = 0;

            // An array shorter than 16 bytes leaves keyCount at 0, and the log line says default
            // keys are in use.
            if (keyFile.Length < 16)
            {
                logger.Info("Using default keys because no file received");
            }
            else
            {
                // Counts whole 32-byte blocks, and any remainder is dropped. For example, a
                // 512-byte array gives 16 and a 100-byte array gives 3.
                keyCount = keyFile.Length / 32;
                if (keyCount == 16)
                {
                    logger.Info("Audio using default encryption key file (16 keys only)");
                }
            }

            // The whole array is copied to unmanaged memory even when keyCount is 0. The memory is
            // freed right after the native call returns.
            IntPtr ptr = Marshal.AllocHGlobal(keyFile.Length);
            Marshal.Copy(keyFile, 0, ptr, keyFile.Length);
            PacketHandlerDLL.SetEncryptionKey(ptr, keyCount);
            Marshal.FreeHGlobal(ptr);
        }


        public unsafe AudioPacket GetAudioPacket(byte[] packetStream)
        {
            AudioPacket ap;
            // The native decoder reads this unmanaged copy of the packet rather than the managed
            // array.
            var inBuf = Marshal.AllocHGlobal(packetStream.Length);
            Marshal.Copy(packetStream, 0, inBuf, packetStream.Length);
            // Single-element arrays act as output slots: pinned below, they give the native call
            // stable addresses to write the session, sender, sequence, time, size and encryption
            // flag.
            ulong[] sender = new ulong[1];
            int[] decryption = new int[1];
            int[] decompressedSize = new int[1];
            ulong[] seqID = new ulong[1];
            ulong[] time = new ulong[1];
            ulong[] sessionID = new ulong[1];
            // Fixed-capacity output buffer that the native routine writes decompressed audio into;
            // only the first decomSize bytes are kept.
            byte[] decompressedAudio = new byte[30000];

            // Pinning stops the garbage collector from moving these arrays while native code holds
            // pointers into them.
            fixed (byte* ptr = decompressedAudio)
            {
                fixed (byte* buffer = packetStream)
                {
                    fixed (ulong* senderID = sender)
                    {
                        fixed (int* decrypt = decryption)
                        {
                            fixed (int* decomSize = decompressedSize)
                            {
                                fixed (ulong* sequenceID = seqID)
                                {
                                    fixed (ulong* t = time)
                                    {
                                        fixed (ulong* session = sessionID)
                                        {
                                            PacketHandlerDLL.DecompressAudio(inBuf, ptr, session, senderID, sequenceID, t, decomSize, decrypt);

                                            // The native call reports a failed decode by setting
                                            // the size to -1. The unmanaged input is freed before
                                            // returning null.
                                            if (*decomSize == -1)
                                            {
                                                Marshal.FreeHGlobal(inBuf);
                                                return null;
                                            }

                                            // Copies only the valid prefix; for example, a size of
                                            // 640 keeps the first 640 of the 30000 bytes in a new
                                            // array.
                                            ap = new AudioPacket(*session, *senderID, decompressedAudio.Take(*decomSize).ToArray(), *sequenceID, *t, *decrypt);
                                            Marshal.FreeHGlobal(inBuf);
                                            return ap;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Copies the string's UTF-16 characters into unmanaged memory and lets the native routine
        /// write into a pinned 100-byte buffer. That buffer is then read as text in the system
        /// default encoding.
        /// </summary>
        public unsafe void Encrypt(string password)
        {
            IntPtr passwordTemp = Marshal.AllocHGlobal(password.Length * sizeof(char));
            Marshal.Copy(password.ToArray(), 0, passwordTemp, password.Length);
            byte[] keyResult = new byte[100];
            fixed (byte* ptr = keyResult)
            {
                PacketHandlerDLL.encrypt(passwordTemp, ptr);
                var result = Encoding.Default.GetString(keyResult);
            }
            Marshal.FreeHGlobal(passwordTemp);
        }


    }


}
