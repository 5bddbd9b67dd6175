/*
 * Keeps three TCP client connections to one host on consecutive ports and sends byte arrays on
 * each. A background task reads the first port and splits its stream into messages. A caller
 * creates the clients with StartPorts, connects them with RequestConnectionAsync, then calls
 * BeginListenForData with a callback that finds a message in the receive buffer. Each complete
 * message is copied into a locked list and MessageReceviedSignal is set; consumers take the whole
 * list with GetAllReceivedMessages. CloseConnection closes and nulls the clients, so StartPorts
 * must run again before reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;

namespace PellaRen.Common.Managers
{
    public class TCPManager
    {
        #region fields

        public string ServerIPAddress { get; set; }
        public int ServerPortNum { get; set; }
        public TcpClient Server { get; set; }
        public TcpClient ServerErrorPort { get; set; }
        public TcpClient ServerSetupPort { get; set; }
        public PortStatus ServerPortConStatus { get; set; }
        public PortStatus ServerErrorPortConStatus { get; set; }
        public PortStatus ServerSetupPortConStatus { get; set; }

        /// <summary>
        /// Set each time a message is queued and never reset here, so a waiter must reset it itself
        /// before draining the queue.
        /// </summary>
        public ManualResetEvent MessageReceviedSignal { get; private set; } = new ManualResetEvent(false);

        private CancellationTokenSource _listenForDataTaskCancTkSrc = new CancellationTokenSource();


        /// <summary>
        /// Completed messages waiting for GetAllReceivedMessages. The listener task writes this
        /// list and callers on other threads read it, so every access holds MESSAGE_BUFFER_LOCK.
        /// </summary>
        private List<byte[]> _messageBuffer = new List<byte[]>();
        private readonly object MESSAGE_BUFFER_LOCK = new object();
        public static readonly uint DATA_BUFFER_LEN = 1028;
        /// <summary>
        /// Receive buffer reused across reads; bytes left after a message are moved to its start. A
        /// message must fit in the 1028 bytes, because a full buffer with no complete message is
        /// discarded.
        /// </summary>
        private readonly byte[] _dataBuffer = new byte[DATA_BUFFER_LEN];

        private Task _listenForDataTask;


        #endregion

        #region constructor
        /// <summary>
        /// These defaults target the local machine, so the three ports are 13000, 13001 and 13002.
        /// </summary>
        public TCPManager()
        {
            ServerIPAddress = "127.0.0.1";
            ServerPortNum = 13000;
            ServerPortConStatus = PortStatus.Disconnected;
            ServerErrorPortConStatus = PortStatus.Disconnected;
            ServerSetupPortConStatus = PortStatus.Disconnected;
        }

        #endregion

        #region private/public methods

        /// <summary>
        /// Creates fresh, unconnected clients. RequestConnectionAsync connects whatever objects
        /// these properties hold.
        /// </summary>
        public void StartPorts()
        {
            Server = new TcpClient();
            ServerErrorPort = new TcpClient();
            ServerSetupPort = new TcpClient();
            ServerPortConStatus = PortStatus.Started;
            ServerErrorPortConStatus = PortStatus.Started;
            ServerSetupPortConStatus = PortStatus.Started;
        }



        /// <summary>
        /// With the clients nulled, the Send methods return without writing until StartPorts and
        /// RequestConnectionAsync run again.
        /// </summary>
        public void CloseConnection()
        {
            Server?.Close();
            ServerErrorPort?.Close();
            ServerSetupPort?.Close();
            ServerPortConStatus = PortStatus.Disconnected;
            ServerErrorPortConStatus = PortStatus.Disconnected;
            ServerSetupPortConStatus = PortStatus.Disconnected;
            Server = null;
            ServerErrorPort = null;
            ServerSetupPort = null;
        }







        /// <summary>
        /// Connects the ports one after another at ServerPortNum, +1 and +2, and marks each
        /// Connected only after its connect completes. If a connect throws, the ports not yet
        /// reached keep their earlier status.
        /// </summary>
        public async Task RequestConnectionAsync(CancellationToken ct)
        {
            Console.WriteLine($"Server Port Con Status: {ServerPortConStatus}");
            Console.WriteLine($"Server Error Port Con Status: {ServerErrorPortConStatus}");
            Console.WriteLine($"Server Setup Port Con Status: {ServerSetupPortConStatus}");

            await ConnectToServerAsync(Server, ct, ServerIPAddress, ServerPortNum);
            ServerPortConStatus = PortStatus.Connected;

            await ConnectToServerAsync(ServerErrorPort, ct, ServerIPAddress, ServerPortNum + 1);
            ServerErrorPortConStatus = PortStatus.Connected;

            await ConnectToServerAsync(ServerSetupPort, ct, ServerIPAddress, ServerPortNum + 2);
            ServerSetupPortConStatus = PortStatus.Connected;
        }




        /// <summary>
        /// Runs the read loop on a thread-pool task. Whatever the loop returns, streaming on the IO
        /// messaging controller is switched off. Only a -1 result, a failed read or a closed
        /// stream, goes on to the UI thread.
        /// </summary>
        public void BeginListenForData(FoundMessageDel msgLocCallback, CancellationToken ct)
        {
            _listenForDataTask = Task.Run(async () =>
            {

                int result = ListenForData(msgLocCallback, ct);
                AppManager.Current.IOMessagingController.StreamData = false;

                // If the connection is suddenly lost (SAC disconnected / Remote Agent lost connection / other exception), ListenForData should return -1
                if (result < 0)
                {
                    Console.WriteLine("Lost connection to IO Manager");

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {

                        // The toggle command is executed twice in a row on the UI dispatcher, not
                        // on this pool thread.
                        MainViewModel.Current.IOConnectToggleCommand.Execute(null);
                        MainViewModel.Current.IOConnectToggleCommand.Execute(null);


                    });
                }
            });
        }



        private async Task ConnectToServerAsync(TcpClient client, CancellationToken ct, string host, int port)
        {
            // Closing the client on cancellation aborts a pending ConnectAsync. The registration
            // is disposed on exit, so a later cancel cannot close a client that is already
            // connected.
            using (ct.Register(() => client.Close()))
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    await client.ConnectAsync(host, port);
                }

                catch (NullReferenceException) when (ct.IsCancellationRequested)
                {
                    // An exception caused by that close is raised as OperationCanceledException
                    // instead, because the filter only matches after cancellation was requested.
                    ct.ThrowIfCancellationRequested();
                    throw;
                }

                catch (ObjectDisposedException) when (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }



        /// <summary>
        /// Hands back all queued messages in arrival order and empties the queue in one locked
        /// step, so no message is returned twice. Gives an empty list when nothing is queued.
        /// </summary>
        public List<byte[]> GetAllReceivedMessages()
        {
            List<byte[]> sameThread = new List<byte[]>();

            lock (MESSAGE_BUFFER_LOCK)
            {
                sameThread.AddRange(_messageBuffer);
                _messageBuffer.Clear();

            }
            return sameThread;
        }





        public void SendMessage(byte[] message)
        {
            // Sending while disconnected does nothing.
            if (Server == null || !Server.Connected)
            {
                return;
            }

            try
            {
                Server.GetStream().Write(message, 0, message.Length);
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Socket disposed while trying to send (no one put a lock to protect this).");
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("Socket closed(?) while trying to send (no one put a lock to protect this).");
            }
        }





        public void SendMessageErrorPort(byte[] message)
        {
            // Only IOException is caught here; any other exception reaches the caller.
            if (ServerErrorPort == null || !ServerErrorPort.Connected)
            {
                return;
            }

            try
            {
                ServerErrorPort.GetStream().Write(message, 0, message.Length);
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("Socket closed while trying to send");
            }
        }





        public void SendMessageSetupPort(byte[] message)
        {
            if (ServerSetupPort == null || !ServerSetupPort.Connected)
            {
                return;
            }

            try
            {
                ServerSetupPort.GetStream().Write(message, 0, message.Length);
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("Socket closed while trying to send");
            }
        }





        /// <summary>
        /// Returns 0 when ct is cancelled and -1 when a read throws or the peer closes the stream;
        /// otherwise it loops without end. Each pass first asks the callback about bytes carried
        /// over from the last message and reads only if no complete message is there.
        /// </summary>
        private int ListenForData(FoundMessageDel msgLocCallback, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return 0;
            }

            int carry = 0;
            while (true)
            {
                // With no carry-over the buffer is empty, so (-1, -1) forces at least one read.
                Tuple<int, int> msgLoc = carry > 0 ? msgLocCallback(_dataBuffer) : new Tuple<int, int>(-1, -1);
                int nBytesRead = 0;
                int nBytesTotal = carry;
                int nBytesAvailable = _dataBuffer.Length - carry;
                bool workWithData = true;

                while (msgLoc.Item1 < 0 || msgLoc.Item2 < 0)
                {
                    try
                    {
                        // Appends after the bytes already held, limited to the free space left.
                        nBytesRead = Server.GetStream().Read(_dataBuffer, nBytesTotal, nBytesAvailable);
                    }
                    catch (System.IO.IOException ioe) when (ct.IsCancellationRequested)
                    {
                        Console.WriteLine(ioe);
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        return -1;
                    }

                    // The callback scans the whole buffer, so it sees held bytes and newly read
                    // bytes together.
                    msgLoc = msgLocCallback(_dataBuffer);

                    nBytesTotal += nBytesRead;
                    nBytesAvailable -= nBytesRead;

                    if (ct.IsCancellationRequested)
                    {
                        Array.Clear(_dataBuffer, 0, _dataBuffer.Length);
                        return 0;
                    }

                    // The buffer is full and still holds no message, so the loop exits and the
                    // data is discarded.
                    if (nBytesAvailable <= 0 && (msgLoc.Item1 < 0 || msgLoc.Item2 < 0))
                    {
                        workWithData = false;
                        break;
                    }

                    // A zero-byte read means the remote side closed the stream. This returns -1
                    // even if the callback has just found a message.
                    if (nBytesRead <= 0)
                    {
                        Array.Clear(_dataBuffer, 0, _dataBuffer.Length);
                        return -1;
                    }
                }

                if (!workWithData)
                {
                    Array.Clear(_dataBuffer, 0, _dataBuffer.Length);
                    // The buffer filled without a complete message, so all held bytes are dropped.
                    carry = 0;
                    continue;
                }

                // Indices are inclusive, so (2, 7) gives 6 bytes.
                int bufLen = msgLoc.Item2 - msgLoc.Item1 + 1;
                byte[] msgBuf = new byte[bufLen];
                Buffer.BlockCopy(_dataBuffer, msgLoc.Item1, msgBuf, 0, bufLen);

                if (ct.IsCancellationRequested)
                {
                    Array.Clear(_dataBuffer, 0, _dataBuffer.Length);
                    return 0;
                }

                lock (MESSAGE_BUFFER_LOCK)
                {
                    _messageBuffer.Add(msgBuf);
                }
                MessageReceviedSignal.Set();

                // Bytes after the message move to the front. For example, with 10 bytes held and a
                // message at (2, 7), carry = 10 - 8 = 2, so bytes 8 and 9 move to 0 and 1 and the
                // rest is zeroed.
                carry = Math.Max(0, nBytesTotal - (msgLoc.Item2 + 1));
                Buffer.BlockCopy(_dataBuffer, msgLoc.Item2 + 1, _dataBuffer, 0, carry);
                Array.Clear(_dataBuffer, carry, _dataBuffer.Length - carry);

                if (ct.IsCancellationRequested)
                {
                    return 0;
                }
            }
        }






        protected virtual void OnConnectionLostEvent(EventArgs e)
        {
            ConnectionLostEvent?.Invoke(this, e);
        }



        #endregion

        public event EventHandler<EventArgs> ConnectionLostEvent;

        /// <summary>
        /// Given the receive buffer, returns the inclusive start and end index of a complete
        /// message, or a negative item when no complete message is present yet.
        /// </summary>
        public delegate Tuple<int, int> FoundMessageDel(byte[] buffer);



    }
}
