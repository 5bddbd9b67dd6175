// Stand-in for the IO Manager server (outside program, not available): listens on 127.0.0.1 on
// the main port and the two after it (error, setup), as TCPManager connects. On the main port it
// asks the client for its setup, then starts the stream once the setup reply comes; it answers
// heartbeats on the main port (the only one the client reads), keeps the last abort error code,
// the channels and whether streaming runs, and counts the data frames ("*SR") the client streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IO.MotionCommLib;
using IO.MotionCommLib.Enum;
using IO.MotionCommLib.Messaging;
using IO.MotionCommLib.Model;

namespace IOManager
{
    public class IOManagerServer : IDisposable
    {
        private readonly MessageParser _parser = new MessageParser();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly TcpClient[] _clients = new TcpClient[3];

        public short LastErrorCode { get; private set; }
        public Dictionary<string, List<MotionChannel>> Channels { get; private set; }
        public bool Streaming { get; private set; }
        public int DataFrames { get; private set; }

        public void Start(int port)
        {
            for (int i = 0; i < _clients.Length; i++)
            {
                var listener = new TcpListener(IPAddress.Loopback, port + i);
                listener.Start();
                _listeners.Add(listener);
                int portIndex = i;
                Task.Run(() => Accept(listener, portIndex));
            }
        }

        public void Stop()
        {
            _listeners.ForEach(listener => listener.Stop());
            _listeners.Clear();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client?.Close();
            }
        }

        public void Dispose() => Stop();

        private void Accept(TcpListener listener, int portIndex)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients[portIndex]?.Close();
                    _clients[portIndex] = client;
                }
                Console.WriteLine($"IO Manager: client on port {((IPEndPoint)listener.LocalEndpoint).Port}");
                if (portIndex == 0)
                    Send(Command.CMD_SETUP);
                Task.Run(() => Read(client));
            }
        }

        private void Read(TcpClient client)
        {
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(count));
                    Tuple<int, int> location;
                    while ((location = _parser.MessageLocation(buffer.ToArray())).Item2 >= 0)
                    {
                        Handle(buffer.GetRange(location.Item1, location.Item2 - location.Item1 + 1).ToArray());
                        buffer.RemoveRange(0, location.Item2 + 1);
                    }
                    if (location.Item1 < 0 || buffer.Count > short.MaxValue)
                        buffer.Clear();
                    else
                        buffer.RemoveRange(0, location.Item1);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void Handle(byte[] frame)
        {
            // Data frames are written by IOMessagingController.SendDataPoints without the library.
            if (frame[1] == 'S' && frame[2] == 'R')
            {
                DataFrames++;
                return;
            }
            MotionMessage message = _parser.ParseMessage(frame);
            Console.WriteLine($"IO Manager: {message?.Header.Command.ToString() ?? "unreadable frame"}");
            switch (message?.Header.Command)
            {
                case Command.CMD_HEARTBEAT:
                    Send(Command.CMD_HEARTBEAT);
                    break;
                case Command.CMD_ABORT_MESSAGE:
                    LastErrorCode = message.Content.ErrorCode;
                    break;
                case Command.CMD_SETUP:
                    Channels = message.Content.TrackerGroupInfo;
                    Send(Command.CMD_START_STREAM);
                    break;
                case Command.CMD_START_STREAM:
                    Streaming = true;
                    break;
                case Command.CMD_STOP_STREAM:
                    Streaming = false;
                    break;
            }
        }

        private void Send(Command command)
        {
            byte[] bytes = new MotionMessage()
            {
                Header = new MessageHeader()
                {
                    Command = command,
                    StartCharSeq = MessageParser.START_CHAR.ToString(),
                    EndCharSeq = MessageParser.END_CHAR.ToString(),
                    MessageLength = MessageParser.MIN_MESSAGE_LENGTH
                }
            }.ToBytes();
            lock (_clients)
            {
                try
                {
                    _clients[0]?.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                }
            }
        }
    }
}
