// Stand-in for the IO.MotionCommLib protocol library's messages (outside library, not available).
// A frame is: start char, two command letters, the Int16 frame length (little-endian, whole frame),
// the content, zero padding up to the length the header states, end char. Content: an abort carries
// its Int16 error code; a setup reply carries the angle convention, the Int16 group count, and per
// group its name and Int16 channel count, per channel its name, data type, units (each a string with
// a one-byte length) and its Int16 slot in a data frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IO.MotionCommLib.Enum;
using IO.MotionCommLib.Model;

namespace IO.MotionCommLib.Messaging
{
    public class MessageHeader
    {
        public Command Command { get; set; }
        public string StartCharSeq { get; set; }
        public string EndCharSeq { get; set; }
        public short MessageLength { get; set; }
    }

    public class MessageContent
    {
        public short ErrorCode { get; set; }
        public string AngleConvention { get; set; }
        public Dictionary<string, List<MotionChannel>> TrackerGroupInfo { get; set; }
    }

    public class MotionMessage
    {
        public MessageHeader Header { get; set; }
        public MessageContent Content { get; set; }

        public byte[] ToBytes()
        {
            var content = new MemoryStream();
            var writer = new BinaryWriter(content, Encoding.ASCII);
            if (Header.Command == Command.CMD_ABORT_MESSAGE)
            {
                writer.Write(Content.ErrorCode);
            }
            else if (Header.Command == Command.CMD_SETUP && Content?.TrackerGroupInfo != null)
            {
                writer.Write(Content.AngleConvention);
                writer.Write((short)Content.TrackerGroupInfo.Count);
                short slot = 0;
                foreach (KeyValuePair<string, List<MotionChannel>> group in Content.TrackerGroupInfo)
                {
                    writer.Write(group.Key);
                    writer.Write((short)group.Value.Count);
                    foreach (MotionChannel channel in group.Value)
                    {
                        writer.Write(channel.Name);
                        writer.Write(channel.DataType.ToString());
                        writer.Write(channel.Units);
                        writer.Write(slot++);
                    }
                }
            }
            writer.Flush();
            byte[] start = Encoding.ASCII.GetBytes(Header.StartCharSeq);
            byte[] end = Encoding.ASCII.GetBytes(Header.EndCharSeq);
            int padding = Header.MessageLength - start.Length - 4 - (int)content.Length - end.Length;
            if (padding < 0)
                throw new InvalidOperationException($"The message needs {-padding} bytes more than its MessageLength of {Header.MessageLength}.");

            var bytes = new List<byte>(start) { (byte)((int)Header.Command >> 8), (byte)Header.Command };
            bytes.AddRange(BitConverter.GetBytes(Header.MessageLength));
            bytes.AddRange(content.ToArray());
            bytes.AddRange(new byte[padding]);
            bytes.AddRange(end);
            return bytes.ToArray();
        }
    }
}

namespace IO.MotionCommLib.Model
{
    public class MotionChannel
    {
        public string Name { get; set; }
        public MotionChannelDataType DataType { get; set; }
        public string Units { get; set; }
    }
}
