/*
 * Wraps the native packet helper so callers get decoded audio packets or null instead of
 * exceptions. The constructor tries to create the helper, and key updates and packet decoding both
 * go through that single instance. TryConvert builds on GetPacket and turns its null result into a
 * false return, and a hex formatter is provided for byte arrays.
 */
using System;
using System.Reflection;
using System.Security;
using log4net;

namespace Common.Models
{
    public sealed class AudioPacketHandler
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DLLPacketHelper DLLHelper;

        public AudioPacketHandler()
        {
            // If the helper's constructor throws, the error is logged and DLLHelper stays null
            // rather than failing construction of this handler.
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                DLLHelper = new DLLPacketHelper();
            }
            catch (Exception e)
            {
                logger.Error("DLL Error: " + e);
            }
        }

        public void UpdateEncryptionKey(byte[] key)
        {
            // The null-conditional call makes a key update do nothing when the helper could not be
            // created.
            DLLHelper?.SetEncryptionKeyFromArchiver(key);
        }

        /// <summary>
        /// This attribute lets the catch block see corrupted-state exceptions such as access
        /// violations raised inside native code on .NET Framework.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public AudioPacket GetPacket(byte[] bytes)
        {
            try
            {
                // With a null helper this throws NullReferenceException, which the catch turns
                // into a logged null result.
                return DLLHelper.GetAudioPacket(bytes);
            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }

        }
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public bool TryConvert(byte[] bytes,out AudioPacket audio)
        {
            try
            {
                audio = GetPacket(bytes);
                // GetPacket reports every failure as null, so a null here means decoding failed.
                if (audio == null)
                    return false;
                return true;

            }
            catch (Exception e)
            {
                logger.Error("Audio packet conversion failed" + e);
                audio = null;
                return false;
            }
        }

        /// <summary>
        /// Produces uppercase hex with the dashes removed; for example, bytes 0x0A and 0xFF give
        /// "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }



    }
}
