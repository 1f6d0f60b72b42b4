/*
 * Splits a received buffer into a task type and a payload. The first four bytes are read as a
 * UInt32 in machine byte order, and the payload is the rest of byte_count. For example, byte_count
 * 10 gives 6 payload bytes.
 */
using System;

namespace Common.Models
{
    public class ResponseTask
    {
        private byte[] data;
        private TaskType task_type;
        public ResponseTask(byte[] bytes, int byte_count)
        {
            this.task_type = (TaskType)BitConverter.ToUInt32(bytes, 0);
            this.data = new byte[byte_count - 4];
            Array.Copy(bytes, 4, data, 0, byte_count - 4);
        }

        public byte[] GetData() { return data; }
        public TaskType GetTaskType() { return task_type; }
    }
}
