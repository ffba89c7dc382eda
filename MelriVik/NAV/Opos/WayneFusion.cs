/*
 * Drives a forecourt controller over TCP by exchanging XML messages, each framed by a 4-byte
 * big-endian length and 2 flag bytes. It keeps an in-memory model of grades, fuelling points and
 * transactions and reports changes through three events. Initialize opens the socket, starts a
 * listener thread that reads frames and dispatches them by root element and type, logs on and
 * waits for the reply, and starts the heartbeat sending and checking threads. The first request
 * starts a chain in which each answer triggers the next request: mode table, product table,
 * dispenser configuration, then per-point state, mode and stored transactions. The forecourt model
 * is shared across threads under forecourtLock, the price table under priceDictionaryLock, and
 * socket writes under clientLock.
 */
using MelriVik.NAV.Opos.Forecourt_Objects;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Linq;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Command methods build one request from an embedded template, send it and return without
    /// waiting; the controller's answers and unsolicited messages arrive on the listener thread and
    /// update the model and raise the events. Members that the controller does not support return
    /// false or do nothing.
    /// </summary>
    public class WayneFusion : Device, IForecourt, IOposDevice, IDevice
    {
        /// <summary>
        /// IPAddress and Port must be set before Initialize, which connects to them and reuses them
        /// on every reconnect.
        /// </summary>
        public string IPAddress { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Stamped on every outgoing message as ApplicationSender, and with a leading "W" as
        /// WorkstationID; AuthorizeDispenser also sends it as ReservingDeviceId. It must be set
        /// before any message is sent.
        /// </summary>
        public string HardwareStationId { get; set; }
        public bool DeviceEnabled { get; }

        /// <summary>
        /// The events are raised on the listener thread or the drive-off thread while forecourtLock
        /// is held. A handler may call back into methods that take that lock on the same thread,
        /// since Monitor locks are reentrant, but a handler that waits on another thread needing
        /// the lock would stall message handling.
        /// </summary>
        public event EventHandler<NewTransactionEventArgs> OnNewTransaction;
        public event EventHandler<PumpStatusChangeEventArgs> OnPumpStatusChange;
        public event EventHandler<TransactionStatusChangeEventArgs> OnTransactionChange;

        object forecourtControlGUI;
        string hostName;
        /// <summary>
        /// Gates SendMessage: while false, every send is dropped without error. Connect sets it,
        /// and CheckHeartbeat clears it during a reconnect and sets it again afterwards.
        /// </summary>
        bool connected;
        /// <summary>
        /// Polled by the listener, heartbeat-sending and heartbeat-checking loops between
        /// iterations. CloseDevice sets it, and a reconnect sets it and then clears it before
        /// starting new threads.
        /// </summary>
        bool stopThreads;
        int terminalId;
        /// <summary>
        /// Written into RequestID or MessageID of each outgoing message, then incremented under
        /// clientLock, so concurrent senders get distinct values. Initialize resets it to 0.
        /// </summary>
        int requestId;
        /// <summary>
        /// Counts consecutive send failures and is reset by a successful write. A failure is logged
        /// only when more than four came before it: failures one to five only count, and the sixth
        /// consecutive failure (count 5) is the first one written to the log.
        /// </summary>
        int sendMessageErrorCount;
        /// <summary>
        /// The shared model of grades, fuelling points and their transactions. Read and write it
        /// only under forecourtLock.
        /// </summary>
        Forecourt_Objects.Forecourt forecourt;
        /// <summary>
        /// Local time of the last FDC_Ready message from the controller, read by CheckHeartbeat
        /// under heartBeatLock.
        /// </summary>
        DateTime lastReceivedHeartbeat;
        /// <summary>
        /// Serializes the stamping, id increment and stream write in SendMessage, so frames from
        /// different threads never interleave on the socket.
        /// </summary>
        object clientLock;
        /// <summary>
        /// Guards the forecourt model. Code that holds it may then take clientLock by sending, but
        /// SendMessage never takes forecourtLock, so the two locks are always taken in that order.
        /// </summary>
        protected object forecourtLock;
        object priceDictionaryLock;
        object heartBeatLock;
        protected object mostRecentTransInfoLock;

        //Connection variables

        TcpClient client;
        /// <summary>
        /// The network stream of the current TcpClient. The listener thread reads it without a lock
        /// and SendMessage writes it under clientLock; StartCommunicationWithController replaces it
        /// after a reconnect.
        /// </summary>
        Stream clientStm;
        /// <summary>
        /// Set by HandleLogOnMessageResponse on the listener thread when logon succeeds.
        /// StartCommunicationWithController waits on it and then resets it, so the next logon waits
        /// for a fresh reply.
        /// </summary>
        ManualResetEvent logOnSuccessfulEvent;
        ManualResetEvent totalsReceivedEvent;
        ManualResetEvent tgrReceivedEvent;

        /// <summary>
        /// The listener and heartbeat-sender threads are recreated on every successful reconnect;
        /// the checker thread is created once in Initialize.
        /// </summary>
        Thread listenerThread;
        Thread heartbeatThread;
        Thread checkHeartbeatThread;

        /// <summary>
        /// Price table: outer key is the price group (ModeNo), inner key is the grade (ProductNo),
        /// value is the unit price. LoadModeConfiguration creates the groups,
        /// LoadDispenserConfiguration fills only groups that already exist, and HandlePriceChange
        /// overwrites entries.
        /// </summary>
        Dictionary<int, Dictionary<int, decimal>> priceGroupGradePrice;

        /// <summary>
        /// A logger obtained under the name "hwst".
        /// </summary>
        private readonly Logger _logger;

        protected ConcurrentDictionary<int, FuellingPointTransaction> mostRecentTransInfo;
        /// <summary>
        /// The latest converted state of each pump, keyed by pump id and written on every state
        /// message, whether it came as a request reply or unsolicited.
        /// </summary>
        ConcurrentDictionary<int, FuellingPointState> pumpStates;

        /// <summary>
        /// Fails fast with an exception when NLog has no configuration loaded. It also points the
        /// logDir configuration variable at a folder under the common application data directory.
        /// It opens no connection; Initialize does that.
        /// </summary>
        public WayneFusion() : base()
        {
            DeviceType = DeviceTypes.Diamond.ToString();
            #region Logging configuration
            if (LogManager.Configuration == null)
            {
                throw new Exception("Logging configuration is missing. Unable to continue.");
            }

            _logger = LogManager.GetLogger("hwst");

            if (_logger == null)
            {
                throw new Exception("Failed to create logger. Unable to continue.");
            }

            LogManager.Configuration.Variables["logDir"] = Environment.GetFolderPath
               (Environment.SpecialFolder.CommonApplicationData) +
               @"\MelriVik\LS Hardware Station\hwstlog";
            #endregion
        }

        #region IFORECOURT METHODS
        /// <summary>
        /// Sends one authorization per point whose state is Calling. The lock is held across the
        /// loop, so the sends happen under forecourtLock and no state message can change the list
        /// while it is being walked.
        /// </summary>
        public void AuthorizeAllCallingFP()
        {
            lock (forecourtLock)
            {
                foreach (var fp in forecourt.FuellingPoints)
                {
                    if (fp.State == FuellingPointState.Calling)
                    {
                        FpAuthorize(fp.Id, HardwareStationId.ToString());
                    }
                }
            }
        }

        public bool CheckHealth(int level, out string result)
        {
            // Not available
            result = string.Empty;
            return false;
        }

        public bool ClaimDevice()
        {
            // Not available
            return false;
        }

        /// <summary>
        /// Only raises the stop flag. The loops end at their next check: the listener only checks
        /// between messages, so it stays blocked in a read until another frame arrives. The socket
        /// is not closed here.
        /// </summary>
        public bool CloseDevice()
        {
            stopThreads = true;
            return true;
        }

        /// <summary>
        /// Waits at most three seconds for the asynchronous connect and logs on timeout, leaving
        /// connected false. The parameters hide the hostName field. Initialize goes on to GetStream
        /// whatever the outcome, and TcpClient.GetStream throws InvalidOperationException on a
        /// socket that is not connected.
        /// </summary>
        public void Connect(string hostName, int port)
        {
            if (!client.BeginConnect(hostName, port, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
            {
                _logger.Error("Unable to connect to controller " + hostName + ":" + port);
            }
            else
            {
                connected = true;
            }
        }

        public bool DisableDevice()
        {
            // Not available
            return false;
        }

        public void Dispose()
        {
            
        }

        public void EmergencyStop()
        {
            // The StopForecourt template must contain POSdata/EmergencyStop; if it does not,
            // SelectSingleNode returns null and setting InnerText throws before anything is sent.
            XmlDocument xmlDoc = GetXml(IFSFMessageType.StopForecourt);
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/EmergencyStop").InnerText = "true";
            SendMessage(xmlDoc);
        }

        public void EmergencyStopRecall()
        {
            // The StartForecourt template is sent unchanged apart from what SendMessage stamps on
            // every message.
            XmlDocument xmlDoc = GetXml(IFSFMessageType.StartForecourt);
            SendMessage(xmlDoc);
        }

        public bool EnableDevice()
        {
            // Not available
            return false;
        }

        /// <summary>
        /// Passes 0 for both the amount and the volume limit. posId is not used, because
        /// SendMessage always stamps HardwareStationId as the sender.
        /// </summary>
        public void FpAuthorize(int fpId, string posId)
        {
            // Authorize the dispenser
            AuthorizeDispenser(fpId, 0, 0);
        }

        public void FpAuthorizeCancel(int fpId, string posId)
        {
            // Terminate a fueling task
            XmlDocument xmlDoc = GetXml(IFSFMessageType.TerminateFuelling);
            // Like FpClose, FpOpen, FpPauseFuelling and FpResumeFuelling, this only sets the
            // DeviceID attribute of the FP DeviceClass in its template; a template without that
            // node makes the call throw a NullReferenceException.
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']").Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            SendMessage(xmlDoc);
        }

        public void FpClearError(int fpId)
        {
            // Not available
        }

        public void FpClose(int fpId)
        {
            // Close the dispenser
            XmlDocument xmlDoc = GetXml(IFSFMessageType.CloseDevice);
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']").Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            SendMessage(xmlDoc);
        }

        public void FpEmergencyStop(int fpId)
        {
            // Not available
        }

        /// <summary>
        /// Recovery reopens the point with an OpenDevice request, since FpEmergencyStop sends
        /// nothing.
        /// </summary>
        public void FpEmergencyStopRecall(int fpId)
        {
            FpOpen(fpId);
        }

        public void FpOpen(int fpId)
        {
            // Open the dispenser
            XmlDocument xmlDoc = GetXml(IFSFMessageType.OpenDevice);
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']").Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            SendMessage(xmlDoc);
        }

        public void FpPauseFuelling(int fpId, string posId)
        {
            // Suspend the fueling task
            XmlDocument xmlDoc = GetXml(IFSFMessageType.SuspendFuelling);
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']").Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            SendMessage(xmlDoc);
        }

        /// <summary>
        /// Builds the authorization directly rather than through AuthorizeDispenser. ModeNo and
        /// ReleaseToken are left empty, only the given grade is released, and no ReservingDeviceId
        /// or FuellingType node is added. posId, transactionId and lineId are not used.
        /// </summary>
        public void FpPrepayAmount(int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId)
        {
            // Authorise dispenser
            XmlDocument xmlDoc = GetXml(IFSFMessageType.Authorize);
            XmlNode authMessage = xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']");
            authMessage.Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            // Invariant culture keeps the decimal point whatever the machine locale: an amount of
            // 12.5 is sent as "12.5", never as "12,5".
            authMessage.SelectSingleNode("MaxTrxAmount").InnerText = amount.ToString(CultureInfo.InvariantCulture);
            authMessage.SelectSingleNode("MaxTrxVolume").InnerText = "0";
            authMessage.SelectSingleNode("FuelMode").Attributes.GetNamedItem("ModeNo").Value = "";
            authMessage.SelectSingleNode("ReleasedProducts/Product").Attributes.GetNamedItem("ProductNo").Value = gradeId.ToString();
            authMessage.SelectSingleNode("LockFuelSaleTrx").InnerText = "false";
            authMessage.SelectSingleNode("ReleaseToken").InnerText = "";
            SendMessage(xmlDoc);
        }

        public void FpPrepayCancel(int fpId, string posId, decimal amount, int gradeId)
        {
            // Not available
        }

        /// <summary>
        /// Reserves nothing on the controller and always returns 0.
        /// </summary>
        public decimal FpPrepayReserve(int fpId, string posId, decimal amount, int gradeId)
        {
            return 0;
        }

        /// <summary>
        /// For example, FpPresetAmount(3, pos, 20m) sends DeviceID "3", MaxTrxAmount "20" and
        /// MaxTrxVolume "0", with the pump's active price group as ModeNo.
        /// </summary>
        public void FpPresetAmount(int fpId, string posId, decimal amount)
        {
            // Authorize dispenser with given amount (and no volume)
            AuthorizeDispenser(fpId, amount, 0);
        }

        public void FpPresetVolume(int fpId, string posId, decimal volume)
        {
            // Authorize dispenser with given volume (and no amount)
            AuthorizeDispenser(fpId, 0, volume);
        }

        public string FpReadError(int fpId)
        {
            // Not available
            return string.Empty;
        }

        public void FpResumeFuelling(int fpId, string posId)
        {
            // Resume the fueling task
            XmlDocument xmlDoc = GetXml(IFSFMessageType.ResumeFuelling);
            xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']").Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            SendMessage(xmlDoc);
        }

        public Forecourt_Objects.Forecourt GetForecourt()
        {
            // A copy taken under the lock: the caller serializes it while the controller's messages change the forecourt.
            lock (forecourtLock)
            {
                return JsonConvert.DeserializeObject<Forecourt_Objects.Forecourt>(JsonConvert.SerializeObject(forecourt));
            }
        }

        /// <summary>
        /// The order matters. Locks, collections and events must exist before the listener thread
        /// starts, because incoming messages use them at once. Connect must come before
        /// StartCommunicationWithController, which needs the stream, and the heartbeat checker
        /// starts before the first request so that a silent controller is noticed while the
        /// configuration chain is running.
        /// </summary>
        public void Initialize()
        {
            forecourt = new Forecourt_Objects.Forecourt();
            requestId = 0;
            sendMessageErrorCount = 0;
            stopThreads = false;
            mostRecentTransInfoLock = new object();
            clientLock = new object();
            forecourtLock = new object();
            priceDictionaryLock = new object();
            heartBeatLock = new object();
            priceGroupGradePrice = new Dictionary<int, Dictionary<int, decimal>>();
            mostRecentTransInfo = new ConcurrentDictionary<int, FuellingPointTransaction>();
            pumpStates = new ConcurrentDictionary<int, FuellingPointState>();
            // new DateTime() is DateTime.MinValue, so the first check 20 seconds later compares
            // against it unless an FDC_Ready message has arrived by then.
            lastReceivedHeartbeat = new DateTime();

            logOnSuccessfulEvent = new ManualResetEvent(false);
            totalsReceivedEvent = new ManualResetEvent(false);
            tgrReceivedEvent = new ManualResetEvent(false);

            // Initialise TCP/IP connection for communication with forecourt controller
            client = new TcpClient();
            Connect(IPAddress, Port);

            // Blocks for up to 8 seconds while waiting for the logon reply.
            StartCommunicationWithController();

            //before making initial requests, start the "check heartbeat thread" and if no heartbeat recieved after given time, try and reconnect
            checkHeartbeatThread = new Thread(new ThreadStart(CheckHeartbeat));
            checkHeartbeatThread.IsBackground = true;
            checkHeartbeatThread.Start();

            // Sends only the mode table request; each configuration answer then requests the next
            // step from the listener thread.
            SendInitialRequests();
        }

        public bool OpenDevice()
        {
            // Not available
            return false;
        }

        public void PrepayTransfer(int fromFpId, int toFpId)
        {
            // Not available
        }

        public bool ReleaseDevice()
        {
            // Not available
            return false;
        }

        public void TransactionClear(int fpId, int transSeqId, string posId)
        {
            XmlDocument xmlDoc = GetXml(IFSFMessageType.ClearFuelSaleTrx);
            XmlNode tclType = xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']");
            tclType.Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            tclType.Attributes.GetNamedItem("TransactionSeqNo").Value = transSeqId.ToString();
            SendMessage(xmlDoc);
        }

        public void TransactionLock(int fpId, int transSeqId, string posId)
        {
            XmlDocument xmlDoc = GetXml(IFSFMessageType.LockFuelSaleTrx);
            XmlNode tclType = xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']");
            tclType.Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            tclType.Attributes.GetNamedItem("TransactionSeqNo").Value = transSeqId.ToString();
            SendMessage(xmlDoc);
        }

        public void TransactionUnlock(int fpId, int transSeqId, string posId)
        {
            XmlDocument xmlDoc = GetXml(IFSFMessageType.UnLockFuelSaleTrx);
            XmlNode tclType = xmlDoc.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']");
            tclType.Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();
            tclType.Attributes.GetNamedItem("TransactionSeqNo").Value = transSeqId.ToString();
            SendMessage(xmlDoc);
        }

        public void Unreserve(int fpId)
        {
            // Not available
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// Every caller in this class holds forecourtLock, so the values copied into the event
        /// arguments are consistent with each other.
        /// </summary>
        private void PumpStatusChange(FuellingPoint fp)
        {
            PumpStatusChangeEventArgs a = new PumpStatusChangeEventArgs
            {
                PumpId = fp.Id,
                State = fp.State,
                PresetAmount = fp.PresetAmount,
                PresetVolume = fp.PresetVolume,
                DriveOff = fp.DriveOff,
                AvailableOperations = fp.AvailableOperations
            };
            OnPumpStatusChange(this, a);
        }

        /// <summary>
        /// PosId is the transaction's LockId as text, so after an unlock, which sets LockId to 0,
        /// handlers receive "0".
        /// </summary>
        private void TransactionStatusChange(FuellingPointTransaction fpt, FuellingPointTransactionOperation operation)
        {
            TransactionStatusChangeEventArgs a = new TransactionStatusChangeEventArgs
            {
                PumpId = fpt.FuellingPointId,
                TransSeqId = fpt.TransSeqId,
                PosId = fpt.LockId.ToString(),
                Operation = operation
            };
            OnTransactionChange(this, a);
        }

        /// <summary>
        /// Raised from CreateNewTransaction after the transaction has been added to its fuelling
        /// point, so handlers already find it in the model.
        /// </summary>
        private void NewTransaction(FuellingPointTransaction fpt)
        {
            NewTransactionEventArgs a = new NewTransactionEventArgs
            {
                FpTransaction = fpt
            };
            OnNewTransaction(this, a);
        }

        #endregion

        #region Initialisation
        /// <summary>
        /// Used for the first start and again after each reconnect. The listener must be running
        /// before LogOn is sent, or the reply would never be read and the wait below would always
        /// time out.
        /// </summary>
        void StartCommunicationWithController()
        {
            clientStm = client.GetStream();

            // Start listening for messages from forecourt controller
            listenerThread = new Thread(new ThreadStart(ReceiveMessages));
            listenerThread.IsBackground = true;
            listenerThread.Start();

            // Start logon process
            LogOn();

            // Waits 8000 ms for HandleLogOnMessageResponse to signal a successful logon. A reply
            // with any other result leaves the event unset, so it also ends in the timeout branch.
            bool logOnSuccessful = logOnSuccessfulEvent.WaitOne(8000);
            logOnSuccessfulEvent.Reset();

            // On failure no heartbeat sender is started; CheckHeartbeat keeps running and drives
            // any further attempt once the last received heartbeat is old enough.
            if (!logOnSuccessful)
            {
                _logger.Error("LogOn message to IFSF controller not successful");
                listenerThread.Abort();
            }
            else
            {
                _logger.Debug("Logged on to Forecourt controller");
                heartbeatThread = new Thread(new ThreadStart(SendHeartbeat));
                heartbeatThread.IsBackground = true;
                heartbeatThread.Start();
            }
        }

        /// <summary>
        /// Reads frames until stopped. Each frame is a 4-byte length in network byte order, 2 flag
        /// bytes that are read and ignored, then that many bytes of ASCII XML. After each
        /// successful message the retry budget goes back to 3. Consecutive exceptions use it up 3,
        /// 2, 1, 0, and the fourth one in a row ends the loop and the thread.
        /// </summary>
        void ReceiveMessages()
        {
            int triesLeft = 3;
            string exMsg = "";
            while (true)
            {
                try
                {
                    if (stopThreads)
                        break;
         
                    byte[] lenBytes = new byte[4];

                    ReadFully(lenBytes);

                    // BitConverter uses the machine's byte order, so on little-endian hosts the
                    // big-endian bytes are reversed first: 00 00 01 2C becomes 2C 01 00 00, which
                    // reads as 300.
                    if (BitConverter.IsLittleEndian)
                        lenBytes = lenBytes.Reverse().ToArray();

                    Int32 lenEBCDIC = BitConverter.ToInt32(lenBytes, 0);
                    if (lenEBCDIC < 0)
                        throw new InvalidDataException("Invalid message length " + lenEBCDIC);

                    byte[] flag = new byte[2];
                    ReadFully(flag);

                    string msg;
                    // The read buffer is at most 4096 bytes, so a large message is collected in
                    // chunks. A length of 0 gives an empty buffer, skips the loop and yields an
                    // empty string.
                    byte[] buffer = new byte[Math.Min(lenEBCDIC, 4096)];
                    using (MemoryStream received = new MemoryStream())
                    {
                        while (received.Length < lenEBCDIC)
                        {
                            // Never asks for more than the bytes left in this frame, so the next
                            // frame's header is not consumed by mistake.
                            int toRead = (int)Math.Min(buffer.Length, lenEBCDIC - received.Length);
                            int numBytesRead = clientStm.Read(buffer, 0, toRead);
                            if (numBytesRead == 0)
                                throw new EndOfStreamException("Connection closed while reading message");
                            received.Write(buffer, 0, numBytesRead);
                        }
                        msg = Encoding.ASCII.GetString(received.ToArray());
                    }
                    // Keeps the last message read, so that an error raised while handling it, or
                    // while reading the next frame, is logged together with it.
                    exMsg = msg;
                    // Now that we have the message we need to process it
                    if (!String.IsNullOrEmpty(msg))
                    {
                        HandleIncomingMessage(msg);
                    }
                    else
                    {
                        Console.WriteLine("Empty message received!!!");
                    }
                    triesLeft = 3;
                }
                catch (Exception ex)
                {
                    _logger.Error(exMsg);
                    _logger.Error(ex);
                    if (triesLeft == 0)
                        break;
                    triesLeft--;
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until the buffer is full. A
        /// return of 0 means the peer closed the connection, which becomes an EndOfStreamException
        /// and a failed try in the listener.
        /// </summary>
        private void ReadFully(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int numBytesRead = clientStm.Read(buffer, offset, buffer.Length - offset);
                if (numBytesRead == 0)
                    throw new EndOfStreamException("Connection closed while reading message");
                offset += numBytesRead;
            }
        }

        #endregion

        #region Send Messages

        /// <summary>
        /// The reply is dispatched through the RequestType "LogOn" to HandleLogOnMessageResponse.
        /// Like every send, it is dropped when connected is false.
        /// </summary>
        void LogOn()
        {
            XmlDocument logon = GetXml(IFSFMessageType.Logon);
            SendMessage(logon);
        }

        /// <summary>
        /// Only the first matching root type is patched. For example, posId "12" gives
        /// ApplicationSender "12" and WorkstationID "W12". A template whose root has neither name
        /// is left unchanged, and a missing attribute throws inside SendMessage's try block.
        /// </summary>
        void AddPOSIdToMessage(XmlDocument xmlDoc, string posId)
        {
            if (DoesXMLElementExist(xmlDoc, "ServiceRequest"))
            {
                XmlNode srType = xmlDoc.SelectSingleNode("ServiceRequest");

                srType.Attributes.GetNamedItem("ApplicationSender").Value = posId;
                srType.Attributes.GetNamedItem("WorkstationID").Value = "W" + posId;
            }
            else if (DoesXMLElementExist(xmlDoc, "POSMessage"))
            {
                XmlNode srType = xmlDoc.SelectSingleNode("POSMessage");
                srType.Attributes.GetNamedItem("ApplicationSender").Value = posId;
                srType.Attributes.GetNamedItem("WorkstationID").Value = "W" + posId;
            }
        }

        /// <summary>
        /// Does nothing when not connected. Otherwise it stamps the sender, id and UTC timestamp,
        /// frames the XML with a big-endian length and two zero flag bytes, and writes it in one
        /// call. Any exception is swallowed and only counted, so callers never learn that a send
        /// failed.
        /// </summary>
        protected void SendMessage(XmlDocument xmlDoc)
        {
            if (connected)
            {
                try
                {
                    AddPOSIdToMessage(xmlDoc, HardwareStationId.ToString());

                    lock (clientLock)
                    {
                        if (DoesXMLElementExist(xmlDoc, "ServiceRequest"))
                        {
                            XmlNode reqType = xmlDoc.SelectSingleNode("ServiceRequest");
                            // ServiceRequest templates carry the counter as RequestID, and
                            // POSMessage templates, such as the heartbeat, carry it as MessageID.
                            reqType.Attributes.GetNamedItem("RequestID").Value = requestId.ToString();
                            // The "s" format gives a sortable local-free text of the form
                            // yyyy-MM-ddTHH:mm:ss from the UTC clock.
                            reqType.SelectSingleNode("POSdata/POSTimeStamp").InnerText = DateTime.UtcNow.ToString("s");
                        }
                        else if (DoesXMLElementExist(xmlDoc, "POSMessage"))
                        {
                            XmlNode reqType = xmlDoc.SelectSingleNode("POSMessage");
                            reqType.Attributes.GetNamedItem("MessageID").Value = requestId.ToString();
                            reqType.SelectSingleNode("POSdata/POSTimeStamp").InnerText = DateTime.UtcNow.ToString("s");
                            bool isHeartbeat = reqType.Attributes.GetNamedItem("MessageType").Value == "POS_Ready";
                        }

                        requestId += 1;

                        String request = xmlDoc.InnerXml;

                        // Add busOffset len and flag bytes
                        byte[] lenBytes = BitConverter.GetBytes(request.Length);
                        byte[] f = new byte[2];
                        f[0] = 0;
                        f[1] = 0;

                        if (BitConverter.IsLittleEndian)
                            lenBytes = lenBytes.Reverse().ToArray();

                        byte[] msg = new ASCIIEncoding().GetBytes(request);

                        byte[] buf = new byte[lenBytes.Length + f.Length + msg.Length];
                        Buffer.BlockCopy(lenBytes, 0, buf, 0, lenBytes.Length);
                        Buffer.BlockCopy(f, 0, buf, lenBytes.Length, f.Length);
                        Buffer.BlockCopy(msg, 0, buf, lenBytes.Length + f.Length, msg.Length);

                        clientStm.Write(buf, 0, buf.Length);

                        sendMessageErrorCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    if (sendMessageErrorCount > 4)
                    {
                        _logger.Error(xmlDoc);
                        _logger.Error(ex);
                    }
                    sendMessageErrorCount++;
                }
            }
        }

        bool DoesXMLElementExistInNode(XmlNode node, string element)
        {
            string xPathString = "//" + element;

            return node.SelectSingleNode(xPathString) != null;
        }

        /// <summary>
        /// The "//" XPath matches an element of that name at any depth, while callers then select
        /// it only as the root element.
        /// </summary>
        bool DoesXMLElementExist(XmlDocument xDoc, string element)
        {
            string xPathString = "//" + element;

            return xDoc.SelectSingleNode(xPathString) != null;
        }

        string GetXmlString(XmlDocument doc)
        {
            var stringBuilder = new StringBuilder();

            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                Encoding = new UTF8Encoding()
            };
            using (var xmlWriter = XmlWriter.Create(stringBuilder, settings))
            {
                doc.Save(xmlWriter);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Loads a fresh document from an embedded resource on each call, so callers can patch it
        /// without affecting later messages. FPConfiguration and GetDispenserConfig load the same
        /// resource. A type with no case returns an empty document with no root, on which later
        /// SelectSingleNode calls return null. A missing resource gives a null stream, which the
        /// StreamReader constructor rejects with an ArgumentNullException.
        /// </summary>
        protected XmlDocument GetXml(IFSFMessageType messageType)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            StreamReader reader = null;
            XmlDocument xmlDoc = new XmlDocument();

            switch (messageType)
            {
                case IFSFMessageType.Heartbeat:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.POSReady.xml")))
                    {
                        xmlDoc.Load(reader);
                    }

                    break;
                case IFSFMessageType.Logon:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.LogOnRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.FPConfiguration:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetDSPConfigurationRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.LockFuelSaleTrx:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.LockFuelSaleTrxRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.UnLockFuelSaleTrx:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.UnlockFuelSaleTrxRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.ClearFuelSaleTrx:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.ClearFuelSaleTrx.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetFPStateRequest:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetFPStateRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.StopForecourt:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.StopForecourtRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.StartForecourt:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.StartForecourtRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.CloseDevice:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.CloseDeviceRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.OpenDevice:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.OpenDeviceRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.Authorize:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.AuthoriseFuelPointRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.TerminateFuelling:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.TerminateFuelingRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetAvailableFuelSaleTrxs:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetAvailableFuelSaleTrxs.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetFuelSalesTrxDetails:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetFuelSalesTrxDetails.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetModeTable:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetModeTableRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetProductTable:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetProductTableRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetDispenserConfig:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetDSPConfigurationRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetCountrySettings:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetCountrySettingsRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetFpModeRequest:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetFPFuelModeRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.SuspendFuelling:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.SuspendFuellingRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.ResumeFuelling:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.ResumeFuellingRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.ChangeFuelPrice:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.ChangeFuelPrice.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.ReserveFuellingPoint:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.ReserveFuelPoint.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.FreeFuellingPoint:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.FreeFuelPoint.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetTankData:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetTankDataRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetPumpTotals:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetTotalsRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                case IFSFMessageType.GetDispenserLimits:
                    using (reader = new StreamReader(assembly.GetManifestResourceStream("MelriVik.NAV.Opos.FDCMessageData.GetDSPLimitsRequest.xml")))
                    {
                        xmlDoc.Load(reader);
                    }
                    break;
                default:
                    break;
            }
            return xmlDoc;
        }
        #endregion

        #region HEARTBEAT
        /// <summary>
        /// Sends a POS_Ready message about every 10 seconds. Each one goes through SendMessage and
        /// so uses up a request id, and a stop request is noticed up to 10 seconds late.
        /// </summary>
        void SendHeartbeat()
        {
            while (true)
            {
                if (stopThreads)
                    break;

                XmlDocument xmlDoc = GetXml(IFSFMessageType.Heartbeat);

                SendMessage(xmlDoc);

                Thread.Sleep(10000); // Wait 10s between heartbeats
            }
        }

        /// <summary>
        /// Every 20 seconds it compares the last FDC_Ready time with now. On a stale heartbeat it
        /// tears down the connection and retries until a new one is made, then logs on again
        /// through StartCommunicationWithController. The configuration requests are not sent again,
        /// so the model keeps the points, grades and prices it already had.
        /// </summary>
        void CheckHeartbeat()
        {
            while (true)
            {
                if (stopThreads)
                    break;

                Thread.Sleep(20000);

                int timeDifference = 0;
                lock (heartBeatLock)
                {
                    // TimeSpan.Minutes is the minutes component of the difference (0 to 59), not
                    // the total. A 75-second gap gives 1 and triggers the reconnect; a 30-second
                    // gap gives 0 and does not.
                    timeDifference = (DateTime.Now - lastReceivedHeartbeat).Minutes;
                }
                if (timeDifference > 0)
                {
                    //try and if not reconnect 
                    connected = false;
                    stopThreads = true;
                    if (listenerThread != null)
                        listenerThread.Abort();
                    if (heartbeatThread != null)
                        heartbeatThread.Abort();
                    client.Close();
                    while (!connected)
                    {
                        client = new TcpClient();
                        // Each attempt uses a new TcpClient, because a closed client cannot
                        // connect again.
                        IAsyncResult connectResult = client.BeginConnect(IPAddress, Port, null, null);
                        bool reconnected = connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8));
                        if (reconnected)
                        {
                            try
                            {
                                client.EndConnect(connectResult);
                            }
                            catch (Exception)
                            {
                                // A refused attempt ends at once; it waits as long as one that times out.
                                reconnected = false;
                                Thread.Sleep(TimeSpan.FromSeconds(8));
                            }
                        }
                        if (!reconnected)
                        {
                            _logger.Error("Unable to connect to controller " + IPAddress + " :" + Port);
                            client.Close();
                        }
                        else
                        {
                            _logger.Error("Reconnected to Forecourt Controller, attempting to log on ...");
                            //reset everything                        
                            stopThreads = false;
                            connected = true;
                            StartCommunicationWithController();
                        }
                    }
                }
            }
        }
        #endregion

        #region Parse messages
        /// <summary>
        /// Starts the configuration chain: mode table, then product table, then dispenser
        /// configuration, then per-point state, mode and transactions.
        /// </summary>
        void SendInitialRequests()
        {
            XmlDocument getModeTable = GetXml(IFSFMessageType.GetModeTable);
            SendMessage(getModeTable);
        }

        /// <summary>
        /// Malformed XML makes LoadXml throw, which counts as a failed try in the listener loop.
        /// ServiceResponse messages are routed by their RequestType attribute and FDCMessage
        /// messages by MessageType; unknown values and other roots are ignored.
        /// </summary>
        void HandleIncomingMessage(string msg)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(msg);

            if (DoesXMLElementExist(doc, "ServiceResponse"))
            {
                string requestType = doc.SelectSingleNode("ServiceResponse").Attributes.GetNamedItem("RequestType").Value;

                switch (requestType)
                {
                    case "LogOn":
                        HandleLogOnMessageResponse(doc);
                        break;
                    case "GetDSPConfiguration":
                        LoadDispenserConfiguration(doc);
                        break;
                    case "GetProductTable":
                        LoadGradeConfiguration(doc);
                        break;
                    case "GetModeTable":
                        LoadModeConfiguration(doc);
                        break;
                    case "GetFPState":
                        UpdateFpState(doc);
                        break;
                    case "GetFuelSalesTrxDetails":
                        CreateInitialTransactions(doc);
                        break;
                    case "GetFPFuelMode":
                        UpdateFuellingPointMode(doc);
                        break;
                    default:
                        break;
                }
            }
            else if (DoesXMLElementExist(doc, "FDCMessage"))
            {
                string messageType = doc.SelectSingleNode("FDCMessage").Attributes.GetNamedItem("MessageType").Value;

                switch (messageType)
                {
                    case "FuelSaleTrx":
                        UpdateTransaction(doc);
                        break;
                    case "FPStateChange":
                        UpdatePumpState(doc);
                        break;
                    case "FuelPriceChange":
                        HandlePriceChange(doc);
                        break;
                    case "FDC_Ready":
                        HeartbeatReceivedFromFDC();
                        break;
                    default:
                        break;
                }
            }
        }
        
        /// <summary>
        /// Uses local time, the same clock CheckHeartbeat compares against.
        /// </summary>
        void HeartbeatReceivedFromFDC()
        {
            lock (heartBeatLock)
            {
                lastReceivedHeartbeat = DateTime.Now;
            }
        }
        
        /// <summary>
        /// Runs in three passes. It stores the price of each product in each known price group,
        /// then builds one fuelling point per FP DeviceClass with the grade of each nozzle, and
        /// then asks the controller for every point's state, mode and stored transactions. Grades
        /// must already exist, which the chain ensures because this request is sent only after the
        /// product table has been loaded.
        /// </summary>
        void LoadDispenserConfiguration(XmlDocument xml) // Part of initial requests
        {
            // Get grade prices from price groups
            foreach (XmlNode productNode in xml.SelectNodes("ServiceResponse/FDCdata/DeviceClass/Product"))
            {
                int gradeId = Convert.ToInt32(productNode.Attributes.GetNamedItem("ProductNo").Value);
                foreach (XmlNode priceNode in productNode.SelectNodes("FuelPrice"))
                {
                    int priceGroupId = Convert.ToInt32(priceNode.Attributes.GetNamedItem("ModeNo").Value);
                    // Parsed with en-US rules, so "1.459" is read as 1.459 on any machine. For
                    // example, Product 2 with FuelPrice ModeNo 1 stores priceGroupGradePrice[1][2]
                    // = 1.459.
                    decimal gradePrice = Convert.ToDecimal(priceNode.InnerText, new CultureInfo("en-us"));
                    lock (priceDictionaryLock)
                    {
                        // A price group that the mode table did not create is skipped, not added.
                        if (priceGroupGradePrice.ContainsKey(priceGroupId))
                        {
                            Dictionary<int, decimal> group = priceGroupGradePrice[priceGroupId];
                            if (group.ContainsKey(gradeId))
                                group[gradeId] = gradePrice;
                            else
                                group.Add(gradeId, gradePrice);
                        }
                    }
                }
            }
            foreach (XmlNode deviceClassNode in xml.SelectNodes("ServiceResponse/FDCdata/DeviceClass/DeviceClass[@Type='FP']"))
            {
                FuellingPoint fp = new FuellingPoint(Convert.ToInt32(deviceClassNode.Attributes.GetNamedItem("DeviceID").Value));
                foreach (XmlNode nozzleNode in deviceClassNode.SelectNodes("Nozzle"))
                {
                    //Since grade id and nozzle id will be the same in Hardware Station we don't really need to save nozzle number
                    Convert.ToInt32(nozzleNode.Attributes.GetNamedItem("NozzleNo").Value);
                    int nozzleProductId = Convert.ToInt32(nozzleNode.SelectSingleNode("ProductID").Attributes.GetNamedItem("ProductNo").Value);

                    lock (forecourtLock)
                    {
                        // Find the grade in the forecourt with the Id
                        fp.Grades.Add(forecourt.GetGradeById(nozzleProductId));
                    }
                }
                lock (forecourtLock)
                {
                    forecourt.FuellingPoints.Add(fp);
                }
            }
            // Get Fp States
            lock (forecourtLock)
            {
                // The sends happen while forecourtLock is held, taking clientLock inside it, in
                // the usual lock order.
                foreach (FuellingPoint fp in forecourt.FuellingPoints)
                {
                    XmlDocument getFpState = GetXml(IFSFMessageType.GetFPStateRequest);
                    getFpState.SelectSingleNode("ServiceRequest/POSdata/DeviceClass").Attributes.GetNamedItem("DeviceID").Value = fp.Id.ToString();
                    SendMessage(getFpState);

                    // Get Fp Mode
                    XmlDocument getFpMode = GetXml(IFSFMessageType.GetFpModeRequest);
                    getFpMode.SelectSingleNode("ServiceRequest/POSdata/DeviceClass").Attributes.GetNamedItem("DeviceID").Value = fp.Id.ToString();
                    SendMessage(getFpMode);

                    XmlDocument getTrxs = GetXml(IFSFMessageType.GetFuelSalesTrxDetails);
                    // "*" is sent as the TransactionSeqNo, so the request is not limited to one
                    // sequence number.
                    getTrxs.SelectSingleNode("ServiceRequest/POSdata/DeviceClass").Attributes.GetNamedItem("TransactionSeqNo").Value = "*";
                    getTrxs.SelectSingleNode("ServiceRequest/POSdata/DeviceClass").Attributes.GetNamedItem("DeviceID").Value = fp.Id.ToString();
                    SendMessage(getTrxs);
                }
            }
        }
        /// <summary>
        /// The outer indexer throws KeyNotFoundException for a price group that
        /// LoadModeConfiguration did not create, while the inner assignment adds or replaces the
        /// grade's price. The exception is rethrown to the listener, where it counts as a failed
        /// try and the rest of the message is not applied.
        /// </summary>
        void HandlePriceChange(XmlDocument xml)
        {
            try
            {
                foreach (XmlNode productNode in xml.SelectNodes("FDCMessage/FDCdata/Product"))
                {
                    int gradeId = Convert.ToInt32(productNode.Attributes.GetNamedItem("ProductNo").Value);
                    foreach (XmlNode fuelModeNode in productNode.SelectNodes("FuelMode"))
                    {
                        int priceGroupId = Convert.ToInt32(fuelModeNode.Attributes.GetNamedItem("ModeNo").Value);
                        // NewPrice is parsed with en-US rules, the same as the configured prices.
                        decimal gradeNewPrice = Convert.ToDecimal(fuelModeNode.SelectSingleNode("NewPrice").InnerText, new CultureInfo("en-us"));
                        lock (priceDictionaryLock)
                        {
                            priceGroupGradePrice[priceGroupId][gradeId] = gradeNewPrice;
                        }
                       
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Adds one Grade per product in the table, and only then requests the dispenser
        /// configuration, so nozzle lookups in LoadDispenserConfiguration can find these grades.
        /// </summary>
        void LoadGradeConfiguration(XmlDocument xml) // part of initial requests
        {
            foreach (XmlNode productNode in xml.SelectNodes("ServiceResponse/FDCdata/FuelProducts/Product"))
            {
                int gradeId = Convert.ToInt32(productNode.Attributes.GetNamedItem("ProductNo").Value);
                string gradeName = productNode.Attributes.GetNamedItem("ProductName").Value;
                Grade newGrade = new Grade(gradeId, gradeName);

                lock (forecourtLock)
                {
                    forecourt.Grades.Add(newGrade);
                }
            }
            XmlDocument getDispenserConfig = GetXml(IFSFMessageType.GetDispenserConfig);
            SendMessage(getDispenserConfig);
        }

        /// <summary>
        /// Stores the point's current ModeNo as its active price group, which AuthorizeDispenser
        /// later sends as the FuelMode of an authorization.
        /// </summary>
        void UpdateFuellingPointMode(XmlDocument xml)
        {
            XmlNode deviceClassNode = xml.SelectSingleNode("ServiceResponse/FDCdata/DeviceClass[@Type='FP']");
            int priceGroupId;

            lock (forecourtLock)
            {
                FuellingPoint fp = forecourt.GetFuellingPointById(Convert.ToInt32(deviceClassNode.Attributes.GetNamedItem("DeviceID").Value));
                priceGroupId = Convert.ToInt32(deviceClassNode.SelectSingleNode("FuelMode").Attributes.GetNamedItem("ModeNo").Value);
                fp.ActivePriceGroupId = priceGroupId;
            }
        }

        /// <summary>
        /// Each ModeNo gets a new, empty grade-price dictionary, so a repeated mode table answer
        /// discards the prices stored for that group. ModeName is read but not kept. The product
        /// table request comes after the price groups are set up.
        /// </summary>
        void LoadModeConfiguration(XmlDocument xml) // part of initial requests
        {
            foreach (XmlNode priceGroupNode in xml.SelectNodes("ServiceResponse/FDCdata/FuelMode"))
            {
                int priceGroupId = Convert.ToInt32(priceGroupNode.Attributes.GetNamedItem("ModeNo").Value);
                string priceGroupName = priceGroupNode.Attributes.GetNamedItem("ModeName").Value;

                lock (priceDictionaryLock)
                {
                    Dictionary<int, decimal> gradePrice = new Dictionary<int, decimal>();
                    if (priceGroupGradePrice.ContainsKey(priceGroupId))
                    {
                        priceGroupGradePrice[priceGroupId] = gradePrice;
                    }
                    else
                    {
                        priceGroupGradePrice.Add(priceGroupId, gradePrice);
                    }
                }
            }
            XmlDocument getProductTable = GetXml(IFSFMessageType.GetProductTable);
            SendMessage(getProductTable);
        }

        /// <summary>
        /// Handles an unsolicited FPStateChange message. UpdateFpState applies the same steps to
        /// the reply to a GetFPState request; only the root path differs.
        /// </summary>
        void UpdatePumpState(XmlDocument xml)
        {
            XmlNode deviceClassNode = xml.SelectSingleNode("FDCMessage/FDCdata/DeviceClass[@Type='FP']");
            int pumpNo = Convert.ToInt32(deviceClassNode.Attributes.GetNamedItem("DeviceID").Value);
            string pumpStateNo = deviceClassNode.SelectSingleNode("DeviceState").InnerText;
            string pumpLocker = deviceClassNode.SelectSingleNode("LockingApplicationSender").InnerText;

            // The locking sender only matters for FDC_READY, where a non-empty value turns
            // Available into Reserved.
            FuellingPointState newLSState = ConvertIFSFStateToLSState(pumpStateNo, pumpLocker);

            // Update concurrent dictionary state
            pumpStates.AddOrUpdate(
                pumpNo,
                newLSState,
                (key, existingVal) =>
                {
                    return newLSState;
                });

            // The state, the list of operations and the event are applied under one lock, so
            // handlers see a state and an operation list that match.
            lock (forecourtLock)
            {
                // Update physical forecourt state
                FuellingPoint fp = forecourt.GetFuellingPointById(pumpNo);
                fp.State = newLSState;
                SetAvailableFuellingPointOperations(fp);
                PumpStatusChange(fp); // Update POS for pump state
            }
        }

        /// <summary>
        /// Builds a model transaction from each FP entry in the reply to a transaction details
        /// request, skipping entries whose ErrorCode is not ERRCD_OK, and then starts a background
        /// drive-off check thread.
        /// </summary>
        void CreateInitialTransactions(XmlDocument xml) // Part of initial requests
        {
            XmlNodeList transactions = xml.SelectNodes("ServiceResponse/FDCdata/DeviceClass[@Type='FP']");

            foreach (XmlNode t in transactions)
            {
                if (t.SelectSingleNode("ErrorCode").InnerText != "ERRCD_OK")
                    continue;//don't do anything, can't read that transaction

                lock (forecourtLock)
                {
                    CreateNewTransaction(t);
                }
            }

            Thread driveoffCheckThread = new Thread(new ThreadStart(CheckDriveOff));
            driveoffCheckThread.IsBackground = true;
            driveoffCheckThread.Start();
        }

        /// <summary>
        /// Only an OverallResult of exactly "Success" releases the waiter in
        /// StartCommunicationWithController; anything else leaves it to time out after 8 seconds.
        /// </summary>
        void HandleLogOnMessageResponse(XmlDocument xml)
        {
            if (xml.SelectSingleNode("ServiceResponse").Attributes.GetNamedItem("OverallResult").Value == "Success")
            {
                logOnSuccessfulEvent.Set();
            }
        }

        /// <summary>
        /// Every 5 seconds it marks a point as a drive-off and raises a pump event for each of its
        /// transactions whose EndTime is old enough. The event repeats on every pass while such a
        /// transaction stays in the model, and nothing here sets DriveOff back to false.
        /// </summary>
        void CheckDriveOff()
        {
            while (true)
            {
                lock (forecourtLock)
                {
                    foreach (FuellingPoint p in forecourt.FuellingPoints)
                    {
                        foreach (FuellingPointTransaction t in p.Transactions)
                        {
                            // Minutes is the 0-to-59 minutes component of the age: a transaction
                            // that ended 12 minutes ago gives 12 and is flagged, one that ended 9
                            // minutes ago gives 9 and is not.
                            if ((DateTime.Now - t.EndTime).Minutes >= 10)
                            {
                                p.DriveOff = true;
                                PumpStatusChange(p);
                            }
                        }
                    }
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Same steps as UpdatePumpState, applied to the reply to a GetFPState request sent during
        /// configuration.
        /// </summary>
        void UpdateFpState(XmlDocument xml)
        {
            XmlNode deviceClassNode = xml.SelectSingleNode("ServiceResponse/FDCdata/DeviceClass[@Type='FP']");
            int pumpNo = Convert.ToInt32(deviceClassNode.Attributes.GetNamedItem("DeviceID").Value);
            string pumpStateNo = deviceClassNode.SelectSingleNode("DeviceState").InnerText;
            string pumpLocker = deviceClassNode.SelectSingleNode("LockingApplicationSender").InnerText;

            FuellingPointState newLSState = ConvertIFSFStateToLSState(pumpStateNo, pumpLocker);

            // Update concurrent dictionary state
            pumpStates.AddOrUpdate(
               pumpNo,
               newLSState,
               (key, existingVal) =>
               {
                   return newLSState;
               });

            lock (forecourtLock)
            {
                // Update physical forecourt state
                FuellingPoint fp = forecourt.GetFuellingPointById(pumpNo);
                fp.State = newLSState;
                SetAvailableFuellingPointOperations(fp);
                PumpStatusChange(fp); // Update POS for pump state
            }
        }

        /// <summary>
        /// Shared by FpAuthorize and the two preset methods. It fills the authorization template
        /// with the amount and volume limits and the point's active price group, then appends
        /// ReservingDeviceId and FuellingType. The point must already exist in the model, since its
        /// ActivePriceGroupId is read to fill the template.
        /// </summary>
        void AuthorizeDispenser(int fpId, decimal amount, decimal volume)
        {
            XmlDocument authoriseDispenser = GetXml(IFSFMessageType.Authorize);
            XmlNode authMessage = authoriseDispenser.SelectSingleNode("ServiceRequest/POSdata/DeviceClass[@Type='FP']");
            authMessage.Attributes.GetNamedItem("DeviceID").Value = fpId.ToString();

            XmlNode maxamount = authMessage.SelectSingleNode("MaxTrxAmount");
            XmlNode volumeV = authMessage.SelectSingleNode("MaxTrxVolume");

            authMessage.SelectSingleNode("FuelMode").Attributes.GetNamedItem("ModeNo").Value = forecourt.GetFuellingPointById(fpId).ActivePriceGroupId.ToString();
            maxamount.InnerText = amount.ToString(CultureInfo.InvariantCulture);
            volumeV.InnerText = volume.ToString(CultureInfo.InvariantCulture);
            // Clearing ReleasedProducts removes any product element in the template, so no product
            // list is sent with the authorization.
            authMessage.SelectSingleNode("ReleasedProducts").InnerXml = "";
            authMessage.SelectSingleNode("LockFuelSaleTrx").InnerText = "false";
            authMessage.SelectSingleNode("ReleaseToken").InnerText = "00";

            #region Additional nodes
            XmlNode reservingDeviceId = authoriseDispenser.CreateNode(XmlNodeType.Element, "ReservingDeviceId", null);
            reservingDeviceId.InnerText = HardwareStationId.ToString();
            // The new elements are appended as clones, so the copies are what end up in the
            // document.
            authMessage.AppendChild(reservingDeviceId.Clone());

            XmlNode fuellingType = authoriseDispenser.CreateNode(XmlNodeType.Element, "FuellingType", null);
            // The enum is sent as its numeric value, not its name.
            fuellingType.InnerText = Convert.ToInt32(TransactionType.Fuelling).ToString();
            authMessage.AppendChild(fuellingType.Clone());
            #endregion

            SendMessage(authoriseDispenser);
        }

        /// <summary>
        /// Applies one transaction state message. A Locked or Payable transaction unknown to the
        /// model is created, which raises NewTransaction but no status event. A known Locked one
        /// records its locker, a known Payable one is unlocked, and a known Cleared one is removed;
        /// each of these raises one status event. Other states and unknown Cleared transactions are
        /// ignored.
        /// </summary>
        void UpdateTransaction(XmlDocument xml)
        {
            XmlNode t = xml.SelectSingleNode("FDCMessage/FDCdata/DeviceClass[@Type='FP']");

            int fpId = Convert.ToInt32(t.Attributes.GetNamedItem("DeviceID").Value);
            int transSeqNo = Convert.ToInt32(t.Attributes.GetNamedItem("TransactionSeqNo").Value);
            // The lookup is done before any lock is taken, while the changes below run under
            // forecourtLock.
            FuellingPointTransaction fpt = forecourt.GetFuellingPointTransactionById(fpId, transSeqNo);
            string transactionStatus = t.SelectSingleNode("State").InnerText;
            switch (transactionStatus)
            {
                case "Locked":
                    lock (forecourtLock)
                    {
                        if (fpt == null)
                        {
                            CreateNewTransaction(t);
                            return;
                        }
                        // Convert.ToInt32 requires LockingApplicationSender to be numeric, or the
                        // message fails in the listener.
                        int lockingDeviceId = Convert.ToInt32(t.SelectSingleNode("LockingApplicationSender").InnerText);
                        fpt.LockId = lockingDeviceId;
                        TransactionStatusChange(fpt, FuellingPointTransactionOperation.Lock);
                    }
                    break;

                case "Cleared":
                    lock (forecourtLock)
                    {
                        if (fpt != null)
                        {
                            forecourt.GetFuellingPointById(fpId).Transactions.Remove(fpt);
                            TransactionStatusChange(fpt, FuellingPointTransactionOperation.Clear);
                        }
                    }
                    break;

                case "Payable":
                    lock (forecourtLock)
                    {
                        if (fpt == null)//a new transaction is made in Hardware Station, the HS transaction is being cleared and the Fusion needs to tell it a new trans has been made.
                        {
                            CreateNewTransaction(t);
                            return;
                        }
                        else
                        {
                            fpt.LockId = 0;
                            TransactionStatusChange(fpt, FuellingPointTransactionOperation.Unlock);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region STATE MACHINE
        /// <summary>
        /// Maps the controller's state text to the model's states. For example, ("FDC_READY", "")
        /// gives Available and ("FDC_READY", "5") gives Reserved. FDC_REQUESTED also gives
        /// Available, both suspended states give Suspended, and unlisted text gives Unknown. No
        /// input produces Error or ErrorRecoveryClose.
        /// </summary>
        FuellingPointState ConvertIFSFStateToLSState(string state, string pumpLocker)
        {
            switch (state)
            {
                case "FDC_CLOSED":
                    return FuellingPointState.Closed;
                case "FDC_READY":
                    if (string.IsNullOrEmpty(pumpLocker))
                        return FuellingPointState.Available;
                    else
                        return FuellingPointState.Reserved;
                case "FDC_STARTED":
                    return FuellingPointState.Started;
                case "FDC_REQUESTED":
                    return FuellingPointState.Available;
                case "FDC_FUELLING":
                    return FuellingPointState.Pumping;
                case "FDC_SUSPENDED_STARTED":
                    return FuellingPointState.Suspended;
                case "FDC_SUSPENDED_FUELLING":
                    return FuellingPointState.Suspended;
                case "FDC_CALLING":
                    return FuellingPointState.Calling;
                case "FDC_AUTHORISED":
                    return FuellingPointState.Authorized;
                default:
                    return FuellingPointState.Unknown;
            }
        }

        /// <summary>
        /// Rebuilds the list from the state alone. States with no case here, such as Reserved,
        /// Started and Unknown, leave it empty. Any exception is swallowed, which can also leave
        /// the list cleared.
        /// </summary>
        void SetAvailableFuellingPointOperations(FuellingPoint fuellingPoint)
        {
            try
            {
                fuellingPoint.AvailableOperations.Clear();
                
                switch (fuellingPoint.State)
                {
                    case FuellingPointState.Closed:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.Open);
                        break;
                    case FuellingPointState.Available:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.Asign);
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.TransCorrection);
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.FinalCorrection);
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.Unasign);
                        break;
                    case FuellingPointState.Calling:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.Asign);
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.TransCorrection);
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.FinalCorrection);
                        break;
                    case FuellingPointState.Authorized:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.Close);
                        break;
                    case FuellingPointState.Pumping:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.LinkTransaction);
                        break;
                    case FuellingPointState.Suspended:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.CorrectionContinue);
                        break;
                    case FuellingPointState.Error:
                        // In the Error state, the PaymentRequired substate chooses recovery by
                        // closing; without it, recovery opens the point.
                        if (fuellingPoint.SubStates.Contains(FuellingPointSubstate.PaymentRequired))
                        {
                            fuellingPoint.AvailableOperations.Add(FuellingPointOperation.ErrorRecoveryClose);
                        }
                        else
                        {
                            fuellingPoint.AvailableOperations.Add(FuellingPointOperation.ErrorRecoveryOpen);
                        }
                        break;
                    case FuellingPointState.ErrorRecoveryClose:
                        fuellingPoint.AvailableOperations.Add(FuellingPointOperation.ErrorRecoveryClose);
                        break;
                    case FuellingPointState.Unknown:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers must hold forecourtLock, as both callers in this class do. Every element read
        /// here must be present, or a NullReferenceException ends the handling of the message.
        /// ModeNo fills both ServiceModeId and PriceGroupId.
        /// </summary>
        void CreateNewTransaction(XmlNode t)
        {
            CultureInfo enUsCulture = new CultureInfo("en-us");
            string auth = t.SelectSingleNode("AuthorisationApplicationSender").InnerText;
            FuellingPointTransaction fpt = new FuellingPointTransaction();
            fpt.FuellingPointId = Convert.ToInt32(t.Attributes.GetNamedItem("DeviceID").Value);
            fpt.TransSeqId = Convert.ToInt32(t.Attributes.GetNamedItem("TransactionSeqNo").Value);
            // Only a Locked transaction takes its LockId from the message; otherwise it stays at
            // its default.
            if (t.SelectSingleNode("State").InnerText == "Locked")
                fpt.LockId = Convert.ToInt32(t.SelectSingleNode("LockingApplicationSender").InnerText);
            fpt.ServiceModeId = Convert.ToInt32(t.SelectSingleNode("FuelMode").Attributes.GetNamedItem("ModeNo").Value);
            fpt.PriceGroupId = Convert.ToInt32(t.SelectSingleNode("FuelMode").Attributes.GetNamedItem("ModeNo").Value);
            fpt.Grade = forecourt.GetGradeById(Convert.ToInt32(t.SelectSingleNode("ProductNo").InnerText));
            // Amounts, volume and unit price are parsed with en-US rules, while the timestamps
            // below use the current culture of Convert.ToDateTime.
            fpt.Amount = Convert.ToDecimal(t.SelectSingleNode("Amount").InnerText, enUsCulture);
            fpt.Volume = Convert.ToDecimal(t.SelectSingleNode("Volume").InnerText, enUsCulture);
            fpt.Price = Convert.ToDecimal(t.SelectSingleNode("UnitPrice").InnerText, enUsCulture);
            fpt.StartTime = Convert.ToDateTime(t.SelectSingleNode("StartTimeStamp").InnerText);
            fpt.EndTime = Convert.ToDateTime(t.SelectSingleNode("EndTimeStamp").InnerText);
            // PresetAmount is set only when MaxTrxAmount has text, so an empty element leaves it
            // at its default.
            if (!String.IsNullOrEmpty(t.SelectSingleNode("MaxTrxAmount").InnerText))
            {
                fpt.PresetAmount = Convert.ToDecimal(t.SelectSingleNode("MaxTrxAmount").InnerText, enUsCulture);
            }

            // Added to the point before the event is raised, so handlers already find it in the
            // model.
            forecourt.GetFuellingPointById(fpt.FuellingPointId).Add(fpt);

            NewTransaction(fpt);
        }
        #endregion

        #region Custom Device Property implementation
        /// <summary>
        /// Explicit interface implementations that forward to the Device base class through base,
        /// so callers using the interfaces get the base behavior.
        /// </summary>
        string IOposDevice.GetPropertiesText()
        {
            return base.GetPropertiesText();
        }
        Dictionary<string, string> IOposDevice.GetPropertiesDictionary()
        {
            return base.GetPropertiesDictionary();
        }
        string IOposDevice.GetDeviceType()
        {
            return base.GetDeviceType();
        }
        string IOposDevice.GetDeviceName()
        {
            return base.GetDeviceName();
        }
        string IOposDevice.GetDeviceID()
        {
            return base.GetDeviceID();
        }
        bool IOposDevice.IsVirtual()
        {
            return base.IsVirtual();
        }
        void IOposDevice.SetDeviceID(string deviceID)
        {
            base.SetDeviceID(deviceID);
        }

        string IDevice.DeviceID
        {
            get
            {
                return base.DeviceID;
            }
            set
            {
                base.DeviceID = value;
            }
        }

        string IDevice.DeviceName
        {
            get
            {
                return base.DeviceName;
            }
            set
            {
                base.DeviceName = value;
            }
        }

        /// <summary>
        /// Read-only through IDevice; the constructor sets the value through the base class
        /// property.
        /// </summary>
        string IDevice.DeviceType
        {
            get
            {
                return base.DeviceType;
            }
        }

        int IDevice.BinaryConversion
        {
            get
            {
                return base.BinaryConversion;
            }
            set
            {
                base.BinaryConversion = value;
            }
        }

        int IDevice.ClaimTimeout
        {
            get
            {
                return base.ClaimTimeout;
            }
            set
            {
                base.ClaimTimeout = value;
            }
        }

        string IDevice.CustomPropertiesProfile
        {
            get
            {
                return base.CustomPropertiesProfile;
            }
            set
            {
                base.CustomPropertiesProfile = value;
            }
        }

        string IDevice.DebugFile
        {
            get
            {
                return base.DebugFile;
            }
            set
            {
                base.DebugFile = value;
            }
        }

        void IDevice.ClearErrorInformation()
        {
            base.ClearErrorInformation();
        }
        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            base.SetCustomPropertiesProfile(propertiesProfileID);
        }
        void IDevice.AddCustomProperties(List<MelriVik.NAV.Opos.Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }
        List<MelriVik.NAV.Opos.Objects.CustomProperty> IDevice.MyCustomProperties()
        {
            return base.MyCustomProperties();
        }
        #endregion
    }
}
