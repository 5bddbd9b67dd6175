// Stand-in for the IO.MotionCommLib protocol library's parser (outside library, not available):
// finds whole frames in a receive buffer and reads them back into messages (layout in Messaging.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IO.MotionCommLib.Enum;
using IO.MotionCommLib.Messaging;
using IO.MotionCommLib.Model;

namespace IO.MotionCommLib
{
    public class MessageParser
    {
        public const char START_CHAR = '*';
        public const char END_CHAR = '~';
        public const int MIN_MESSAGE_LENGTH = 6;

        /// <summary>
        /// Inclusive start and end of the first whole frame, or -1 for what has not arrived. Bytes
        /// not yet received are zeros (TCPManager clears its buffer), so a zero length or end byte
        /// means "wait"; a start char whose frame does not close is skipped.
        /// </summary>
        public Tuple<int, int> MessageLocation(byte[] buffer)
        {
            int start = Array.IndexOf(buffer, (byte)START_CHAR);
            while (start >= 0 && start + 4 < buffer.Length)
            {
                int length = BitConverter.ToInt16(buffer, start + 3);
                int end = start + length - 1;
                if (length == 0 || (length >= MIN_MESSAGE_LENGTH && (end >= buffer.Length || buffer[end] == 0)))
                    break;
                if (length >= MIN_MESSAGE_LENGTH && buffer[end] == END_CHAR)
                    return Tuple.Create(start, end);
                start = Array.IndexOf(buffer, (byte)START_CHAR, start + 1);
            }
            return Tuple.Create(start, -1);
        }

        /// <summary>
        /// Returns null for anything that is not one whole frame of a known command.
        /// </summary>
        public MotionMessage ParseMessage(byte[] message)
        {
            if (message == null || message.Length < MIN_MESSAGE_LENGTH || message[0] != START_CHAR
                || message[message.Length - 1] != END_CHAR || BitConverter.ToInt16(message, 3) != message.Length)
                return null;
            var command = (Command)(message[1] << 8 | message[2]);
            if (!System.Enum.IsDefined(typeof(Command), command))
                return null;

            var header = new MessageHeader
            {
                Command = command,
                StartCharSeq = START_CHAR.ToString(),
                EndCharSeq = END_CHAR.ToString(),
                MessageLength = (short)message.Length
            };
            var content = new MessageContent();
            var reader = new BinaryReader(new MemoryStream(message, 5, message.Length - MIN_MESSAGE_LENGTH), Encoding.ASCII);
            try
            {
                if (command == Command.CMD_ABORT_MESSAGE)
                {
                    content.ErrorCode = reader.ReadInt16();
                }
                else if (command == Command.CMD_SETUP && reader.BaseStream.Length > 0)
                {
                    content.AngleConvention = reader.ReadString();
                    content.TrackerGroupInfo = new Dictionary<string, List<MotionChannel>>();
                    short slot = 0;
                    for (int groups = reader.ReadInt16(); groups > 0; groups--)
                    {
                        string name = reader.ReadString();
                        var channels = new List<MotionChannel>();
                        for (int count = reader.ReadInt16(); count > 0; count--)
                        {
                            channels.Add(new MotionChannel
                            {
                                Name = reader.ReadString(),
                                DataType = (MotionChannelDataType)System.Enum.Parse(typeof(MotionChannelDataType), reader.ReadString()),
                                Units = reader.ReadString()
                            });
                            if (reader.ReadInt16() != slot++)
                                return null;
                        }
                        content.TrackerGroupInfo.Add(name, channels);
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is ArgumentException || e is FormatException)
            {
                return null;
            }
            return new MotionMessage { Header = header, Content = content };
        }
    }
}
