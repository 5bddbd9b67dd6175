/*
 * Runs the client side of a message protocol over a TCPManager. ToggleIOConnect connects with
 * retries, and a long-running background task waits on the manager's received signal and
 * dispatches parsed commands for setup, stream start, stream stop and abort. A timer sends a
 * heartbeat every five seconds on the error port. SendSetupInfo announces one channel entry per
 * tracked item and then swaps in a new IODataPointSetupSet. SendDataPoints frames only that
 * current set, so callers must fetch it again through GetIODataPointSet after each setup. Every
 * status change raises IOConnStatusChanged, and a lost connection disconnects and queues the view
 * model's ToggleIOConnect on the UI dispatcher.
 */
using PellaRen.Common.Models; 
using PellaRen.Common.ViewModels; 
using PellaRen.Common.Utilities;
using IO.MotionCommLib; 
using IO.MotionCommLib.Enum;
using IO.MotionCommLib.Messaging; 
using IO.MotionCommLib.Model; 
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Threading; 
using System.Threading.Tasks; 
using System.Windows; 
using System.Windows.Controls; 
using System.Windows.Documents; 
using Timer = System.Timers.Timer;

namespace PellaRen.Common.Managers
{
    /// <summary>
    /// Class that processes messages between the Client (EZMetrology App) and the Server (IO Manager). Implements the IO Message
    /// protocol.
    /// </summary>
    public class IOMessagingController
    {
       
        public static readonly uint DATA_BUFFER_LEN = 4 * 257;
        /// <summary>
        /// Set true by StartDataStream and false by StopDataStream; it decides whether a start or
        /// stop request is echoed back or answered with an abort error.
        /// </summary>
        public bool StreamData { get; set; }
        /// <summary>
        /// Set true on every status change and never cleared here.
        /// </summary>
        public bool LostTrackingTrigg { get; set; }
        private IOManConnStatus _ioManConnStatus;
        /// <summary>
        /// The setter acts only when the value really changes, so assigning the same status raises
        /// no event.
        /// </summary>
        public IOManConnStatus IOManConnStatus
        {
            get => _ioManConnStatus;
            set
            {
                if (_ioManConnStatus != value)
                {
                    _ioManConnStatus = value;
                    LostTrackingTrigg = true;
                    OnIOConnStatusChanged(new IOConnStatChangedEventArgs());
                }
            }
        }
        public event EventHandler<IOConnStatChangedEventArgs> IOConnStatusChanged;
        private readonly ManualResetEvent PROC_INCOMING_MESS_SIGNAL = new ManualResetEvent(false);
        /// <summary>
        /// Runs ProcessIncomingMessage, whose loop never returns.
        /// </summary>
        private Task _messProcTask;
        private TCPManager _tcpManager;
        private MessageParser _messageParser;
        /// <summary>
        /// Started in the constructor and again after each successful connect, and stopped by
        /// Disconnect.
        /// </summary>
        private Timer _heartBeatTimer;
        /// <summary>
        /// Shared by ToggleIOConnect and Disconnect; cancelling it aborts a pending connect and the
        /// listener started with its token. It stays null until the first connect attempt.
        /// </summary>
        private CancellationTokenSource _cancelTokenSrc;
        /// <summary>
        /// The numeric values 0 to 5 serve as array indexes in IODataPoint, so a point built with X
        /// has 1 slot, with Z 3 slots and with K 6 slots.
        /// </summary>
        public enum IODataPointValue
        {
            X,
            Y,
            Z,
            I,
            J,
            K
        }

        /// <summary>
        /// A fixed-size array of doubles whose length comes from the last value type. Reads out of
        /// range give NaN and writes out of range are ignored. Enumeration yields the slots in enum
        /// order, which is the order SendDataPoints writes them.
        /// </summary>
        public class IODataPoint : IEnumerable<double>
        {
            public IODataPoint(IODataPointValue lastValueType)
            {
                // For example, (int)K + 1 = 6 slots and (int)Z + 1 = 3 slots.
                this.data = new double[(int)lastValueType + 1];
                // NaN marks slots not yet written; SendDataPoints still sends them.
                this.FillWith(double.NaN);
            }

            public double this[IODataPointValue identifier]
            {
                get
                {
                    int idIndex = (int)identifier;

                    // For example, reading I (index 3) from a 3-slot point returns NaN.
                    if (idIndex < 0 || idIndex >= this.data.Length)
                    {
                        return double.NaN;
                    }

                    return this.data[idIndex];
                }
                set
                {
                    int idIndex = (int)identifier;

                    if (idIndex >= 0 && idIndex < this.data.Length)
                    {
                        this.data[idIndex] = value;
                    }
                }
            }

            public void FillWith(double valueToFill)
            {
                for (int i = 0; i < this.data.Length; i++)
                    this.data[i] = valueToFill;
            }

            public IEnumerator<double> GetEnumerator() => this.data.AsEnumerable().GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.data.GetEnumerator();
            private readonly double[] data;
        }

        /// <summary>
        /// Points keyed by Guid. A lookup of an unknown id returns the shared JunkCollector instead
        /// of throwing, so writers can assign without checking membership. Enumeration follows the
        /// Dictionary's value order.
        /// </summary>
        public class IODataPointSet : IEnumerable<IODataPoint>
        {
            public IODataPoint this[Guid uniqueId]
            {
                get
                {
                    if (!this.dataPoints.ContainsKey(uniqueId))
                    {
                        // The junk point is one static instance shared by every set. Its X slot
                        // keeps the last value written through any unknown id, and it is never
                        // enumerated, so it is never sent.
                        return JunkCollector.Instance;
                    }

                    return this.dataPoints[uniqueId];
                }
            }
            /// <summary>
            /// Protected so that only subclasses can fill a set; a repeated id overwrites the
            /// earlier point.
            /// </summary>
            protected void Add(Guid uniqueId, IODataPoint pointToAdd) => this.dataPoints[uniqueId] = pointToAdd;
            /// <summary>
            /// The ValueCollection enumerator is a struct that implements
            /// IEnumerator&lt;IODataPoint&gt;, so this cast boxes it and succeeds.
            /// </summary>
            public IEnumerator<IODataPoint> GetEnumerator() => (IEnumerator<IODataPoint>)this.dataPoints.Values.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.dataPoints.Values.GetEnumerator();
            private sealed class JunkCollector : IODataPoint
            {
                /// <summary>
                /// The private constructor together with Instance gives a single one-slot point.
                /// </summary>
                private JunkCollector() : base(IODataPointValue.X) { }
                public static JunkCollector Instance = new JunkCollector();
            }
            private readonly Dictionary<Guid, IODataPoint> dataPoints = new Dictionary<Guid, IODataPoint>();
        }

        /// <summary>
        /// Private, so only this controller can build sets; outside code receives them typed as
        /// IODataPointSet and cannot add to them.
        /// </summary>
        private class IODataPointSetupSet : IODataPointSet
        {
            public new void Add(Guid uniqueId, IODataPoint pointToAdd) => base.Add(uniqueId, pointToAdd);
        }

        /// <summary>
        /// Replaced only at the end of a full SendSetupInfo, after the setup message has been sent.
        /// </summary>
        private IODataPointSetupSet _dataPointSetupSet;

        /// <summary>
        /// The timer and the message task start at once, before any connection exists; the
        /// heartbeat handler checks the error port itself.
        /// </summary>
        public IOMessagingController(TCPManager tcpManager)
        {
            this.IOManConnStatus = IOManConnStatus.Disconnected;
            this._tcpManager = tcpManager;
            this._messageParser = new MessageParser();
            this._heartBeatTimer = new Timer(5000); //5 seconds
            this._heartBeatTimer.Elapsed += HeartBeatTimer_Elapsed;
            this._heartBeatTimer.Start();
           
            // LongRunning asks for a dedicated thread, because the loop blocks on a wait handle
            // forever.
            this._messProcTask = new Task(ProcessIncomingMessage, TaskCreationOptions.LongRunning);
            this._messProcTask.Start();
            this._tcpManager.ConnectionLostEvent += _tcpManager_ConnectionLostEvent;
            this._dataPointSetupSet = new IODataPointSetupSet();
        }

        /// <summary>
        /// Sends the EZMetrology data streams
        /// </summary>
        public void SendDataPoints(IODataPointSet dataPointSet, double timeStamp)
        {
            // A reference check: any set other than the current one, such as one fetched before
            // the last setup, is dropped without sending.
            if (dataPointSet != this._dataPointSetupSet)
            {
                return;
            }
            List<Byte> messToSend = new List<byte>();
            // Frame layout: '*', 'S', 'R', two length bytes, one float32 per slot of each point,
            // an 8-byte double timestamp, then '~'. BitConverter writes in the machine's byte
            // order.
            messToSend.Add(Convert.ToByte('*'));
            messToSend.Add(Convert.ToByte('S'));
            messToSend.Add(Convert.ToByte('R'));
            // Placeholder length bytes, overwritten once the frame size is known.
            messToSend.Add(BitConverter.GetBytes((short)0x00)[0]);
            messToSend.Add(BitConverter.GetBytes((short)0x00)[1]);
            foreach (IODataPoint p in dataPointSet)
            {
                // Each point writes every slot as a 4-byte float32, NaN included, so a 6-slot
                // point adds 24 bytes and a 3-slot point adds 12.
                messToSend.AddRange(p.SelectMany(val => BitConverter.GetBytes((float)val)));
            }
            // The timestamp stays a double, so it takes 8 bytes.
            messToSend.AddRange(BitConverter.GetBytes(timeStamp));
            messToSend.Add(Convert.ToByte('~'));

            // The length covers the whole frame including '*SR', the length bytes themselves and
            // '~'. For example, one 6-slot point gives 5 + 24 + 8 + 1 = 38 bytes. Frames over
            // 32767 bytes wrap when cast to short.
            short messLen = (short)messToSend.Count;
            // Back-fills the two length bytes at offsets 3 and 4.
            messToSend[3] = BitConverter.GetBytes((short)messLen)[0];
            messToSend[4] = BitConverter.GetBytes((short)messLen)[1];

            this._tcpManager.SendMessage(messToSend.ToArray());
        }

        /// <summary>
        /// Sends an abort-command message carrying the CMD_TRACKING_LOST error code on the error
        /// port. The extra 2 in the length counts the Int16 error code.
        /// </summary>
        public void SendLostTrackingMessage()
        {
            MessageHeader messageHeader = new MessageHeader()
            {
                Command = Command.CMD_ABORT_MESSAGE,
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
                MessageLength = (short)(MessageParser.MIN_MESSAGE_LENGTH + 2)
            };
            MessageContent messageContent = new MessageContent()
            {
                ErrorCode = (Int16)IO.MotionCommLib.Enum.ErrorCode.CMD_TRACKING_LOST
            };
            MotionMessage lostTrackingMessage = new MotionMessage()
            {
                Header = messageHeader,
                Content = messageContent
            };
            byte[] dataToSend = lostTrackingMessage.ToBytes();
            
            _tcpManager.SendMessageErrorPort(dataToSend);
        }
        
        /// <summary>
        /// Only stores the address and port; they take effect at the next StartPorts and connect.
        /// </summary>
        public void SetServerInfo(String iOManIPAddr, int iOManPortNum)
        {
            _tcpManager.ServerIPAddress = iOManIPAddr;
            _tcpManager.ServerPortNum = iOManPortNum;
        }

        /// <summary>
        /// Same message as SendLostTrackingMessage, but with the CMD_TRACKING_FOUND code.
        /// </summary>
        public void SendTrackingMessage()
        {
            MessageHeader messageHeader = new MessageHeader()
            {
                Command = Command.CMD_ABORT_MESSAGE,
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
                MessageLength = (short)(MessageParser.MIN_MESSAGE_LENGTH + 2)
            };
            MessageContent messageContent = new MessageContent()
            {
                ErrorCode = (Int16)IO.MotionCommLib.Enum.ErrorCode.CMD_TRACKING_FOUND
            };
            MotionMessage lostTrackingMessage = new MotionMessage()
            {
                Header = messageHeader,
                Content = messageContent
            };
            byte[] dataToSend = lostTrackingMessage.ToBytes();
            
            _tcpManager.SendMessageErrorPort(dataToSend);
        }

        public void StartPorts()
        {
            _tcpManager.StartPorts();
        }

        /// <summary>
        /// Branches on status. Disconnected starts the connect loop, Connected disconnects, and
        /// Connecting switches to Cancelling and cancels the token, which the pending loop then
        /// observes. A call while Cancelling does nothing.
        /// </summary>
        public async Task ToggleIOConnect(String ipAddr, int portNum)
        {
            if (this.IOManConnStatus == IOManConnStatus.Disconnected)
            {
                SetServerInfo(ipAddr, portNum);
                StartPorts();
                // A new token source for each connect sequence, replacing the previous one.
                this._cancelTokenSrc = new CancellationTokenSource();
                bool retry = true;
                // A SocketException leaves retry true, so the attempt repeats. Cancellation and
                // any other exception end the loop after Disconnect, and success ends it with the
                // listener running.
                do
                {
                    try
                    {
                        // Checked at the top of each pass, so a cancel that lands between attempts
                        // also ends the loop.
                        if (this._cancelTokenSrc.IsCancellationRequested)
                        {
                            Disconnect();
                            this.IOManConnStatus = IOManConnStatus.Disconnected;
                            break;
                        }
                        this.IOManConnStatus = IOManConnStatus.Connecting;
                        await _tcpManager.RequestConnectionAsync(this._cancelTokenSrc.Token);
                        this.IOManConnStatus = IOManConnStatus.Connected;
                        // Listening uses the parser's MessageLocation and the same token, so a
                        // later Cancel stops it. The heartbeat is restarted because Disconnect
                        // stops it.
                        this._tcpManager.BeginListenForData((this._messageParser.MessageLocation), this._cancelTokenSrc.Token);
                        this._heartBeatTimer.Start();
                        retry = false;
                    }
                    catch (OperationCanceledException) when (this._cancelTokenSrc.Token.IsCancellationRequested == true)
                    {
                        Console.WriteLine("Connect to server cancelled by the user");
                        Disconnect();
                        this.IOManConnStatus = IOManConnStatus.Disconnected;
                        break;
                    }
                    catch (System.Net.Sockets.SocketException se)
                    {
                        Console.WriteLine("Failed to connect to one of the port connections: " + se.Message);
                    }
                    catch (Exception ex)
                    {
                        Disconnect();
                        this.IOManConnStatus = IOManConnStatus.Disconnected;
                        retry = false;
                        // The window is blurred while the error message is shown and unblurred
                        // after it.
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Socket Error", "Error when attempting to connect to IO Manager: " + ex.Message);
                        WindowsBlurringEffects.UnBlurr();
                    }
                } while (retry == true);
            }
            else if (this.IOManConnStatus == IOManConnStatus.Connected)
            {
                this.Disconnect();
                this.IOManConnStatus = IOManConnStatus.Disconnected;
            }
            else if(this.IOManConnStatus == IOManConnStatus.Connecting)
            {
                // Cancelling is set first so that handlers see it; the loop sets Disconnected once
                // it observes the cancel.
                this.IOManConnStatus = IOManConnStatus.Cancelling;
                this._cancelTokenSrc?.Cancel();
            }
        }

        /// <summary>
        /// Cancels the token, closes the connection and stops the heartbeat, but leaves the status
        /// alone; every caller here sets Disconnected afterwards.
        /// </summary>
        public void Disconnect()
        {
            this._cancelTokenSrc.Cancel();
            this._tcpManager.CloseConnection();
            this._heartBeatTimer.Stop();
        }

        /// <summary>
        /// Returns the current set; each completed setup replaces this instance.
        /// </summary>
        public IODataPointSet GetIODataPointSet()
        {
            return this._dataPointSetupSet;
        }

        /// <summary>
        /// Process all incoming IO messages. Kept on its own thread to watch and make sure it is always waiting.
        /// </summary>
        private void ProcessIncomingMessage()
        {
            while (true)
            {
                // The signal is reset before the messages are drained, so a message that arrives
                // during the drain sets it again and is picked up on the next pass.
                this._tcpManager.MessageReceviedSignal.WaitOne();
                // The signal is reset before the messages are drained, so a message that arrives
                // during the drain sets it again and is picked up on the next pass.
                this._tcpManager.MessageReceviedSignal.Reset();
                var messageList = this._tcpManager.GetAllReceivedMessages();
                // An empty list after the signal breaks into an attached debugger and otherwise
                // just waits again.
                if(messageList.Count == 0)
                {
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                    continue;
                }
                foreach(byte[] curMess in messageList)
                {
                    MotionMessage processedMess = this._messageParser.ParseMessage(curMess);
                    // Messages the parser returns as null are skipped.
                    if (processedMess == null) continue;
                    switch (processedMess.Header.Command)
                    {
                        case Command.CMD_SETUP:
                            // Setup errors, such as a duplicate channel name, are logged so that
                            // the loop keeps running.
                            try
                            {
                                SendSetupInfo();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Failed to send setup info: " + ex.Message);
                            }
                            break;
                        case Command.CMD_START_STREAM:
                            StartDataStream();
                            break;
                        case Command.CMD_STOP_STREAM:
                            StopDataStream();
                            break;
                        // An abort from the server only breaks into an attached debugger.
                        case Command.CMD_ABORT_MESSAGE:
                            if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                            break;
                    }
                }
            } 
        }

        /// <summary>
        /// Send list of tracker channels to IO Manager on Setup Port
        /// </summary>
        private void SendSetupInfo()
        {
            // Builds one channel entry for each tracked item, sums MessageLength by hand from
            // string lengths and fixed per-item counts, sends the message on the setup port and
            // then installs the new data point set.
            MessageHeader messageHeader = new MessageHeader()
            {
                Command = Command.CMD_SETUP,
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
            };
            MessageContent messageContent = new MessageContent()
            {
               AngleConvention = "xyz",
               TrackerGroupInfo = new Dictionary<string, List<MotionChannel>>()
            };
            MotionMessage motionMessage = new MotionMessage()
            {
                Header = messageHeader,
                Content = messageContent
            };

            // With no session, no acquisition or no groups, a header-only message of fixed length
            // 13 with an empty TrackerGroupInfo is sent, and the previous data point set stays
            // current.
            if (App.ActiveSession == null
                || App.ActiveSession.ActiveAcquisition == null
                || App.ActiveSession.ActiveAcquisition.TrackerGroupCollection.Count == 0)
            {
                messageHeader.MessageLength = 13;
                byte[] dataToSend = motionMessage.ToBytes();
                this._tcpManager.SendMessageSetupPort(dataToSend);
                return;
            }

            var trackerGroups = App.ActiveSession.ActiveAcquisition.TrackerGroupCollection;
            var trackers = App.ActiveSession.ActiveAcquisition.TrackerCollection;
            // The length tally starts at the bare message size.
            int stringCharSeqPrefixLen = MessageParser.MIN_MESSAGE_LENGTH;
            IODataPointSetupSet updatedDataPointSetupSet = new IODataPointSetupSet();
            // GroupJoin acts as a left outer join: every group appears, with a null definition
            // when no TGDefinitions entry matches, and only the first match is used.
            foreach ((TrackerGroup group, TrackerGroupDefinition definition) in trackerGroups
                                                                               .GroupJoin(App.ActiveSession.TGDefinitions,
                                                                                          trackerGroup => trackerGroup.Id,
                                                                                          definition => definition.TrackerGroupId,
                                                                                          (trackerGroup, definitions) => (trackerGroup, definitions.FirstOrDefault())))
            {
                // Adds a fixed 3 for each channel entry.
                stringCharSeqPrefixLen += 3;
                var listOfChannels = new List<MotionChannel>();
                int motionChannelNameST = "mm".Length;
                int angleChannelNameST = "rad".Length;
                // "float32" is 7 characters, "mm" 2 and "rad" 3; a fixed 5 more is counted for
                // each channel.
                int dataTypeST = nameof(MotionChannelDataType.float32).Length;
                int unitPrefixsT = 5;
                MotionChannel motionChannelX = new MotionChannel()
                {
                    Name = "X",
                    DataType = MotionChannelDataType.float32,
                    Units = "mm"
                };
                
                MotionChannel motionChannelY = new MotionChannel()
                {
                    Name = "Y",
                    DataType = MotionChannelDataType.float32,
                    Units = "mm"
                };
                
                MotionChannel motionChannelZ = new MotionChannel()
                {
                    Name = "Z",
                    DataType = MotionChannelDataType.float32,
                    Units = "mm"
                };
                listOfChannels.Add(motionChannelX);
                listOfChannels.Add(motionChannelY);
                listOfChannels.Add(motionChannelZ);
                // Three "mm" units add 3 × 2 = 6.
                stringCharSeqPrefixLen += motionChannelNameST * 3;
                // A non-cloud group gives one entry with six channels, X Y Z I J K, plus one
                // 6-slot point keyed by the group Id. For a group named "Tool" the tally rises by
                // 3 + 6 + 9 + 4 + 30 + 42 + 6 = 100.
                if (group.Type != TrackerGroupType.Cloud)
                {
                    // The name is the definition's first tracked object name, or the group name
                    // when there is none.
                    var trackerGroupName = definition?.TrackedObjectNames.Values.FirstOrDefault() ?? group.Name;
                    MotionChannel motionChannelI = new MotionChannel()
                    {
                        Name = "I",
                        DataType = MotionChannelDataType.float32,
                        Units = "rad"
                    };
                    MotionChannel motionChannelJ = new MotionChannel()
                    {
                        Name = "J",
                        DataType = MotionChannelDataType.float32,
                        Units = "rad"
                    };
                    MotionChannel motionChannelK = new MotionChannel()
                    {
                        Name = "K",
                        DataType = MotionChannelDataType.float32,
                        Units = "rad"
                    };
                    listOfChannels.Add(motionChannelI);
                    listOfChannels.Add(motionChannelJ);
                    listOfChannels.Add(motionChannelK);
                    stringCharSeqPrefixLen += angleChannelNameST * 3;
                    stringCharSeqPrefixLen += trackerGroupName.Length;
                    stringCharSeqPrefixLen += unitPrefixsT * listOfChannels.Count;
                    stringCharSeqPrefixLen += dataTypeST * listOfChannels.Count;
                    stringCharSeqPrefixLen += listOfChannels.Sum(ch => ch.Name.Length);
                    // Dictionary.Add throws if two entries resolve to the same name; the exception
                    // reaches the setup catch, and the old set stays current.
                    messageContent.TrackerGroupInfo.Add(trackerGroupName, listOfChannels);
                    updatedDataPointSetupSet.Add(group.Id, new IODataPoint(IODataPointValue.K));                    
                }
                else // It is a registration point cloud, so all trackerID should report their point location
                {
                    string cloudItemName;
                    // The reference item takes name 0 from the definition, otherwise the group
                    // name.
                    if (definition == null || !definition.TrackedObjectNames.TryGetValue(0, out cloudItemName)) cloudItemName = group.Name;
                    // For a reference named "Ref" the tally rises by 3 + 6 + 3 + 15 + 21 + 3 = 51.
                    stringCharSeqPrefixLen += cloudItemName.Length;
                    stringCharSeqPrefixLen += unitPrefixsT * listOfChannels.Count;
                    stringCharSeqPrefixLen += dataTypeST * listOfChannels.Count;
                    stringCharSeqPrefixLen += listOfChannels.Sum(ch => ch.Name.Length);

                    messageContent.TrackerGroupInfo.Add(cloudItemName, listOfChannels);
                    // The first tracker id is the reference and gets a 3-slot point keyed by that
                    // tracker id, not by the group Id; ListOfTrackerID must hold at least one id.
                    updatedDataPointSetupSet.Add(group.ListOfTrackerID[0], new IODataPoint(IODataPointValue.Z));
                    // Get the list of non-reference trackers in this group if this is a cloud
                    (Guid Id, string Name)[] targetsInGroup = group.ListOfTrackerID
                                                                   .Skip(1)
                                                                   .Join(trackers, id => id, tracker => tracker.Id, (id, tracker) => (tracker.Id, tracker.Name))
                                                                   .ToArray();
                    // Name i + 1 applies to position i of the joined array, so positions are
                    // counted after unmatched ids have been dropped.
                    if (definition != null)
                    {
                        int count = targetsInGroup.Length;
                        for (int i = 0; i < count; i++)
                        {
                            // Assigning to .Name works because each array element is a mutable
                            // ValueTuple held in place.
                            if (definition.TrackedObjectNames.TryGetValue(i + 1, out cloudItemName)) targetsInGroup[i].Name = cloudItemName;
                        }
                    }
                    // Each target gets its own XYZ entry and its own 3-slot point keyed by its
                    // tracker id.
                    foreach ((Guid id, string name) in targetsInGroup)
                    {
                        listOfChannels = new List<MotionChannel>();
                        motionChannelX = new MotionChannel()
                        {
                            Name = "X",
                            DataType = MotionChannelDataType.float32,
                            Units = "mm"
                        };
                        motionChannelY = new MotionChannel()
                        {
                            Name = "Y",
                            DataType = MotionChannelDataType.float32,
                            Units = "mm"
                        };
                        motionChannelZ = new MotionChannel()
                        {
                            Name = "Z",
                            DataType = MotionChannelDataType.float32,
                            Units = "mm"
                        };
                        listOfChannels.Add(motionChannelX);
                        listOfChannels.Add(motionChannelY);
                        listOfChannels.Add(motionChannelZ);
                        stringCharSeqPrefixLen += 3;
                        stringCharSeqPrefixLen += motionChannelNameST * 3;
                        stringCharSeqPrefixLen += name.Length;
                        stringCharSeqPrefixLen += unitPrefixsT * listOfChannels.Count;
                        stringCharSeqPrefixLen += dataTypeST * listOfChannels.Count;
                        stringCharSeqPrefixLen += listOfChannels.Sum(ch => ch.Name.Length);
                        messageContent.TrackerGroupInfo.Add(name, listOfChannels);
                        updatedDataPointSetupSet.Add(id, new IODataPoint(IODataPointValue.Z));
                    }
                }
            }
            // Adds a fixed 6 to close the tally.
            stringCharSeqPrefixLen += 6;
            // The Int16 cast wraps for tallies above 32767.
            motionMessage.Header.MessageLength = (Int16)stringCharSeqPrefixLen;
            byte[] dataToSendFinal = motionMessage.ToBytes();
            this._tcpManager.SendMessageSetupPort(dataToSendFinal);
            // The swap happens only after a send without exceptions, so an exception anywhere
            // above leaves the old set current.
            this._dataPointSetupSet = updatedDataPointSetupSet;
        }

        /// <summary>
        /// Start the data stream
        /// </summary>
        private void StartDataStream()
        {
           
            // If a stream is already running, the reply is an abort carrying STREAM_STARTED, with
            // 2 extra length bytes for the code. Otherwise CMD_START_STREAM is echoed and
            // StreamData is set. Both replies go on the setup port.
            MotionMessage mess = new MotionMessage();
            mess.Header = new MessageHeader()
            {
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
                MessageLength = (short)MessageParser.MIN_MESSAGE_LENGTH
            };
            if (this.StreamData == true)
            {
                mess.Content = new MessageContent()
                {
                    ErrorCode = (Int16)IO.MotionCommLib.Enum.ErrorCode.STREAM_STARTED
                };
                mess.Header.Command = Command.CMD_ABORT_MESSAGE;
                mess.Header.MessageLength = (short)(MessageParser.MIN_MESSAGE_LENGTH + 2);                
                byte[] dataToSend = mess.ToBytes();
                this._tcpManager.SendMessageSetupPort(dataToSend);
            }
            else
            {
                mess.Header.Command = Command.CMD_START_STREAM;
                byte[] dataToSend = mess.ToBytes();
                this._tcpManager.SendMessageSetupPort(dataToSend);
                this.StreamData = true;
            }
        }

        /// <summary>
        /// Stop the data stream
        /// </summary>
        private void StopDataStream()
        {
            // Mirrors StartDataStream: a running stream is stopped with an echoed CMD_STOP_STREAM,
            // and otherwise an abort carrying STREAM_NOT_STARTED is sent.
            MotionMessage mess = new MotionMessage();
            mess.Header = new MessageHeader()
            {
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
                MessageLength = (short)MessageParser.MIN_MESSAGE_LENGTH
            };
            if (this.StreamData == true)
            {
                mess.Header.Command = Command.CMD_STOP_STREAM;
                byte[] dataToSend = mess.ToBytes();
                this._tcpManager.SendMessageSetupPort(dataToSend);
                this.StreamData = false;
            }
            else
            {
                mess.Content = new MessageContent()
                {
                    ErrorCode = (Int16)IO.MotionCommLib.Enum.ErrorCode.STREAM_NOT_STARTED
                };
                mess.Header.Command = Command.CMD_ABORT_MESSAGE;
                mess.Header.MessageLength = (short)(MessageParser.MIN_MESSAGE_LENGTH + 2);
                byte[]dataToSend = mess.ToBytes();
                this._tcpManager.SendMessageSetupPort(dataToSend);
            }
        }



        /// <summary>
        /// Send the Heatbeat signal on the Error Port
        /// </summary>
        private void SendHeartbeatSignal()
        {
            // A heartbeat is a header-only message of the bare minimum length with empty content,
            // sent on the error port.
            MessageHeader messageHeader = new MessageHeader()
            {
                Command = Command.CMD_HEARTBEAT,
                StartCharSeq = MessageParser.START_CHAR.ToString(),
                EndCharSeq = MessageParser.END_CHAR.ToString(),
                MessageLength = (short)MessageParser.MIN_MESSAGE_LENGTH
            };
            MessageContent messageContent = new MessageContent(); //Empty Content
            MotionMessage motionMessage = new MotionMessage()
            {
                Header = messageHeader,
                Content = messageContent
            };

            byte[] dataToSend = motionMessage.ToBytes();
            this._tcpManager.SendMessageErrorPort(dataToSend);
        }

        private void HeartBeatTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread every 5 seconds and does nothing unless the error port exists
            // and is connected.
            if (this._tcpManager.ServerErrorPort != null && this._tcpManager.ServerErrorPort.Connected)
            {
                SendHeartbeatSignal();
            }
        }

        /// <summary>
        /// Disconnects, sets Disconnected, then queues IOViewModel.ToggleIOConnect on the UI
        /// dispatcher without waiting for it.
        /// </summary>
        private void _tcpManager_ConnectionLostEvent(object sender, EventArgs e)
        {
            this.Disconnect();
            this.IOManConnStatus = IOManConnStatus.Disconnected;
            Application.Current.Dispatcher.InvokeAsync<Task>(MainViewModel.Current.IOViewModel.ToggleIOConnect);
        }

        /// <summary>
        /// Overridable raise point; with no subscribers the null-conditional call does nothing.
        /// </summary>
        protected virtual void OnIOConnStatusChanged(IOConnStatChangedEventArgs eventArgs)
        {
            IOConnStatusChanged?.Invoke(this, eventArgs);
        }
    }
}
