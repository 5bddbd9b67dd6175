using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IO.MotionCommLib;
using IO.MotionCommLib.Enum;
using IO.MotionCommLib.Messaging;
using IOManager;
using PellaRen.Common;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using Xunit;

namespace PellaRen.Tests
{
    public class IOManagerLinkTests
    {
        // The link as IOMessagingController.ToggleIOConnect builds it (its error path names
        // MainViewModel, which Mono cannot load): server info from IOSettings, ports started, then
        // connected. The stand-in asks for the setup on the main port, answers the controller's
        // 5-second heartbeat there, and reads the tracking-lost abort.
        [Fact]
        public async Task ConnectsToTheStandInAndTradesMessages()
        {
            var settings = new IOSettings { IOManPortNum = FreeLoopbackPort() };
            using (var server = new IOManagerServer())
            {
                server.Start(settings.IOManPortNum);
                var tcp = new TCPManager();
                var io = new IOMessagingController(tcp);
                io.SetServerInfo(settings.IOManIPAddr, settings.IOManPortNum);
                io.StartPorts();
                Assert.Equal(PortStatus.Started, tcp.ServerPortConStatus);

                await tcp.RequestConnectionAsync(CancellationToken.None);
                Assert.Equal(PortStatus.Connected, tcp.ServerPortConStatus);
                Assert.Equal(PortStatus.Connected, tcp.ServerSetupPortConStatus);

                var parser = new MessageParser();
                Assert.Equal(Command.CMD_SETUP, Receive(tcp, parser).Header.Command);
                Assert.Equal(Command.CMD_HEARTBEAT, Receive(tcp, parser).Header.Command);

                io.SendLostTrackingMessage();
                Assert.True(SpinWait.SpinUntil(() => server.LastErrorCode == (short)ErrorCode.CMD_TRACKING_LOST, 5000));

                tcp.CloseConnection();
                Assert.Equal(PortStatus.Disconnected, tcp.ServerErrorPortConStatus);
            }
        }

        // Message handling: setup answered without channels when no session is active, stream started, only the setup's data points sent
        [Fact]
        public async Task AnswersSetupAndStreamStartAndStreamsOnlyTheSetupDataPoints()
        {
            App.ActiveSession = null;
            int port = FreeLoopbackPort();
            using (var server = new IOManagerServer())
            {
                server.Start(port);
                var tcp = new TCPManager();
                var io = new IOMessagingController(tcp);
                io.SetServerInfo("127.0.0.1", port);
                io.StartPorts();
                await tcp.RequestConnectionAsync(CancellationToken.None);
                // BeginListenForData's task names Application and MainViewModel (not loadable under Mono): its loop runs alone
                var listen = typeof(TCPManager).GetMethod("ListenForData", BindingFlags.NonPublic | BindingFlags.Instance);
                var listening = Task.Run(() => listen.Invoke(tcp, new object[] { new TCPManager.FoundMessageDel(new MessageParser().MessageLocation), CancellationToken.None }));

                Assert.True(SpinWait.SpinUntil(() => server.Streaming, 5000));
                // The controller sends its stream start before it sets StreamData.
                Assert.True(SpinWait.SpinUntil(() => io.StreamData, 5000));
                Assert.Empty(server.Channels);

                io.SendDataPoints(new IOMessagingController.IODataPointSet(), 1);
                io.SendDataPoints(io.GetIODataPointSet(), 2);
                Assert.True(SpinWait.SpinUntil(() => server.DataFrames > 0, 5000));
                Assert.False(SpinWait.SpinUntil(() => server.DataFrames > 1, 300));
                tcp.CloseConnection();
                await listening;
            }
        }

        // Rule: two frames that arrive in one read are both queued.
        [Fact]
        public async Task QueuesBothMessagesThatArriveInOneRead()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var tcp = new TCPManager { Server = new TcpClient() };
                await tcp.Server.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient peer = await listener.AcceptTcpClientAsync())
                {
                    var parser = new MessageParser();
                    byte[] Frame(Command c) => new MotionMessage { Header = new MessageHeader { Command = c,
                        StartCharSeq = "*", EndCharSeq = "~", MessageLength = MessageParser.MIN_MESSAGE_LENGTH } }.ToBytes();
                    byte[] both = Frame(Command.CMD_SETUP).Concat(Frame(Command.CMD_START_STREAM)).ToArray();
                    // Written before the loop listens, so one read takes both.
                    peer.GetStream().Write(both, 0, both.Length);
                    var cts = new CancellationTokenSource();
                    var listen = typeof(TCPManager).GetMethod("ListenForData", BindingFlags.NonPublic | BindingFlags.Instance);
                    var listening = Task.Run(() => listen.Invoke(tcp, new object[] { new TCPManager.FoundMessageDel(parser.MessageLocation), cts.Token }));
                    var got = new System.Collections.Generic.List<byte[]>();
                    Assert.True(SpinWait.SpinUntil(() => { got.AddRange(tcp.GetAllReceivedMessages()); return got.Count >= 2; }, 5000));
                    Assert.Equal(new[] { Command.CMD_SETUP, Command.CMD_START_STREAM }, got.Select(m => parser.ParseMessage(m).Header.Command).ToArray());
                    cts.Cancel();
                    tcp.CloseConnection();
                    await listening;
                }
            }
            finally { listener.Stop(); }
        }

        private static int FreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Reads the main port one byte at a time into a cleared buffer, as TCPManager's listen loop
        // frames it, until the parser finds one whole message.
        private static MotionMessage Receive(TCPManager tcp, MessageParser parser)
        {
            var buffer = new byte[TCPManager.DATA_BUFFER_LEN];
            tcp.Server.ReceiveTimeout = 10000;
            Tuple<int, int> location;
            int count = 0;
            do
            {
                Assert.Equal(1, tcp.Server.GetStream().Read(buffer, count++, 1));
                location = parser.MessageLocation(buffer);
            }
            while (location.Item2 < 0);
            return parser.ParseMessage(buffer.Skip(location.Item1).Take(location.Item2 - location.Item1 + 1).ToArray());
        }
    }
}
