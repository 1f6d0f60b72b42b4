/*
 * Holds one decoded audio frame with its session, sender, sequence and time values. The
 * constructor stores them as given and turns an integer flag into a boolean.
 */
namespace Common.Models
{
    public class AudioPacket
    {
        public byte[] audio { get; set; }
        public ulong sessionID { get; set; }
        public ulong senderID { get; set; }
        public ulong sequenceID { get; set; }
        public ulong time { get; set; }
        public bool is_encrypted { get; set; }

        public AudioPacket(ulong session, ulong sender, byte[] decompressed_audio, ulong seqID, ulong t, int enc)
        {
            audio = decompressed_audio;
            senderID = sender;
            sessionID = session;
            sequenceID = seqID;
            time = t;
            // Only exactly 1 marks the packet as encrypted; 0, 2, -1 or any other value gives
            // false.
            if (enc == 1)
                is_encrypted = true;
            else
                is_encrypted = false;
        }
    }
}
