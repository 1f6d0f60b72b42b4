using System;

namespace Common.Models
{
    /// <summary>
    /// Represents the minimal information required on the burst.
    /// Burst is always of Server duration, and may be silent or actual audio.
    /// </summary>
    public class Burst : IComparable<Burst>
    {
        public ulong time_start { get; set; }
        public ulong time_end { get; set; }
        public string talker_name { get; set; }
        public ulong sender_id { get; set; }
        public int talker_priority { get; set; }
        public string sequence_id { get; set; }
        public int index { get; set; }
        public bool isSilent { get; set; }
        /// <summary>
        /// time_end must not precede time_start, because ulong subtraction would wrap to a huge
        /// value.
        /// </summary>
        public ulong duration
        {
            get
            {
                return time_end - time_start;
            }
        }

    
        /// <summary>
        /// Orders by time_start only, so bursts with equal starts compare equal whatever their
        /// other fields. A null other throws.
        /// </summary>
        public int CompareTo(Burst other)
        {
            if (this.time_start > other.time_start)
            {
                return 1;
            }
            else if (this.time_start < other.time_start)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
