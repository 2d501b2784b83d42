/*
 * Keeps one TCP link to a door or elevator access controller. It turns the controller's byte
 * frames into events and matches replies to the commands sent to it. Connect opens the socket,
 * posts a read and starts OnTimerEvent, a loop that checks the link every few seconds and
 * reconnects when IsConnected fails. Each completed read goes to ParseBytes, which joins split
 * frames, checks checksums, acknowledges record and heartbeat frames and raises their events, and
 * queues every other frame in _ListResponseFrames, where SendCommandWithResponse polls for a
 * match. ConnectionStatus, Socket, timeSinceReceived and IsSyncing are shared by all these paths,
 * and the batch uploads set IsSyncing for their whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Instruction;
using static Instruction.Helpers;

namespace IxviLio.Backup
{
    /// <summary>
    /// One instance serves one controller endpoint. Reads, parsing and the status loop all run on
    /// pool threads, so every event below can be raised off the caller's thread. The instance can
    /// be connected again after Disconnect or Dispose, because TryConnect builds a new Socket on
    /// each attempt.
    /// </summary>
    public class AccessControlSocket
    {
        #region Const

        /// <summary>
        /// Each instance has its own wait handles, so a connect, disconnect or send on one
        /// controller signals only its own wait.
        /// </summary>
        private AutoResetEvent connectDone = new AutoResetEvent(false);
        /// <summary>
        /// Reset and then waited on for up to 10 seconds by Disconnect, and set by
        /// DisconnectCallback once the disconnect completes.
        /// </summary>
        private AutoResetEvent disconnectDone = new AutoResetEvent(false);
        /// <summary>
        /// Reset before each BeginSend in Send and set by SendCallback. The heartbeat reply sent
        /// from the status loop also completes through SendCallback, so it sets this handle too.
        /// </summary>
        private AutoResetEvent sendDone = new AutoResetEvent(false);
        // One ParseBytes call at a time works on the shared frame list.
        private readonly SemaphoreSlim parseGate = new SemaphoreSlim(1, 1);
        // The start of a frame that the last read cut off, joined to the next read.
        private readonly List<byte> pendingBytes = new List<byte>();

        #endregion

        #region Event Handlers

        /// <summary>
        /// Carries a snapshot of ControllerID and ConnectionStatus. It is raised on Disabled
        /// transitions, on every reconnect attempt of the status loop and when Disconnect completes
        /// cleanly.
        /// </summary>
        public event EventHandler<TimeOutResponse> ControllerTimedOut;


        protected virtual void OnControllerTimedOut(TimeOutResponse e)
        {
            // event has subscribers
            ControllerTimedOut?.Invoke(this, e);
        }

        /// <summary>
        /// Receives the raw bytes of each read before they are parsed, so one call can hold part of
        /// a frame or several frames.
        /// </summary>
        public event EventHandler<byte[]> DataReceived;

        protected virtual void OnDataReceived(byte[] e)
        {
            // event has subscribers
            DataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raised once for each chunk the controller accepted during SendBatchDoorCards or
        /// SendBatchElevatorCards.
        /// </summary>
        public event EventHandler<BatchCountEventResponse> BatchCardUploadStatus;

        protected virtual void OnBatchCardUploadStatus(BatchCountEventResponse e)
        {
            // event has subscribers
            BatchCardUploadStatus?.Invoke(this, e);
        }

        /// <summary>
        /// True only when the batch loop emptied its card list. Cancellation, too many retries or
        /// an exception give false.
        /// </summary>
        public event EventHandler<bool> BatchCardUploadComplete;

        protected virtual void OnBatchCardUploadComplete(bool e)
        {
            // event has subscribers
            BatchCardUploadComplete?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from ParseAlarmRecord after the alarm frame has already been acknowledged.
        /// </summary>
        public event EventHandler<AlarmEventResponse> AlarmEvent;

        protected virtual void OnAlarmEvent(AlarmEventResponse e)
        {
            // event has subscribers
            AlarmEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Carries a DoorCardSwipeEventResponse or an ElevatorCardSwipeEventResponse, chosen by
        /// DeviceType in ParseCardSwipeRecord.
        /// </summary>
        public event EventHandler<CardSwipeEventResponse> CardSwipeEvent;

        protected virtual void OnCardSwipeEvent(CardSwipeEventResponse e)
        {
            // event has subscribers
            CardSwipeEvent?.Invoke(this, e);
        }

        public event EventHandler<CardStateEventResponse> CardStateEvent;

        protected virtual void OnCardStateEvent(CardStateEventResponse e)
        {
            // event has subscribers
            CardStateEvent?.Invoke(this, e);
        }

        /// <summary>
        /// ParseControllerState raises this with a DoorControllerHeartbeat or an
        /// ElevatorControllerHeartbeat. A heartbeat whose parsing throws raises nothing.
        /// </summary>
        public event EventHandler<HeartbeatResponse> Heartbeat;
        protected virtual void OnHeartbeat(HeartbeatResponse e)
        {
            // event has subscribers
            Heartbeat?.Invoke(this, e);
        }

        /// <summary>
        /// Raised for a reply frame whose single data byte is 0x06. The same frame is also queued
        /// for a waiting SendCommandWithResponse.
        /// </summary>
        public event EventHandler<Frame> SuccessfulResponse;

        protected virtual void OnSuccessfulResponse(Frame e)
        {
            // event has subscribers
            SuccessfulResponse?.Invoke(this, e);
        }

        /// <summary>
        /// Raised for a reply frame whose single data byte is 0x15. That frame is queued as well.
        /// </summary>
        public event EventHandler<Frame> UnsuccessfulResponse;

        protected virtual void OnUnsuccessfulResponse(Frame e)
        {
            // event has subscribers
            UnsuccessfulResponse?.Invoke(this, e);
        }

        public event EventHandler<string> Error;

        protected virtual void OnError(string e)
        {
            // event has subscribers
            Error?.Invoke(this, e);
        }

        public event EventHandler<ConnectionState> ConnectionStatusChanged;
        /// <summary>
        /// Called from the ConnectionStatus setter only when the value actually changes.
        /// </summary>
        protected virtual void OnConnectionStatus(ConnectionState e)
        {
            ConnectionStatusChanged?.Invoke(this, e);
        }

        #endregion

        #region Accessors

        /// <summary>
        /// ParseControllerState overwrites this on every heartbeat: a ControllerFunctions for door
        /// controllers, a boxed int batch size for elevator controllers. The batch uploads refuse
        /// to run until it holds the matching type.
        /// </summary>
        public object Tag { get { return _tag; } set { _tag = value; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>
        /// The event fires before the new value is stored, so a handler that reads ConnectionStatus
        /// still sees the old state.
        /// </summary>
        public ConnectionState ConnectionStatus { get { return _connectionStatus; } set { if (_connectionStatus != value) { OnConnectionStatus(value); } _connectionStatus = value; } }
        /// <summary>
        /// Set to true for the length of a batch upload. While it is true the status loop does
        /// nothing, and card state, swipe and alarm frames are dropped without acknowledgement.
        /// </summary>
        public bool IsSyncing { get; set; }
        /// <summary>
        /// Needs a live socket and a verified frame within the last 30 seconds. For example, if the
        /// last heartbeat was parsed 31 seconds ago, this is false even though the TCP link is up.
        /// Each call polls the socket and can block for about a millisecond.
        /// </summary>
        public bool IsConnected { get { return IsSocketConnected() && timeSinceReceived.ElapsedMilliseconds < 30000; } }

        #endregion

        #region Properties

        public ControllerTypeEnum DeviceType { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        /// <summary>
        /// Set from heartbeats only. Door controllers give one application byte as the major part;
        /// elevator controllers give four bytes.
        /// </summary>
        public System.Version Version { get; private set; }
        /// <summary>
        /// Set from heartbeat bytes as ASCII characters. It stays null until a heartbeat long
        /// enough to carry them arrives.
        /// </summary>
        public string Serial { get; private set; }

        public int ControllerID { get { return _controllerId; } }
        /// <summary>
        /// Read by SendCommandWithResponse each time it waits for a reply.
        /// </summary>
        public byte ControllerAddress { get { return _controllerAddress; } }

        #endregion

        #region Fields

        /// <summary>
        /// Frames being assembled and waiting for dispatch. Only ParseBytes touches this list, and
        /// only while it holds parseGate.
        /// </summary>
        List<WorkingFrame> response = new List<WorkingFrame>();
        /// <summary>
        /// Unclaimed reply frames. ParseBytes adds to it and SendCommandWithResponse removes from
        /// it under a lock on the list, and ResponseFrame scans it in a polling loop.
        /// </summary>
        List<Frame> _ListResponseFrames = new List<Frame>();

        /// <summary>
        /// True while a BeginReceive is believed outstanding. Receive posts a read only when this
        /// is false, and a read that completes clears it.
        /// </summary>
        private bool _isWaitingToReceive = false;
        private object _tag;
        private bool _enabled;
        private int _controllerId;
        private byte _controllerAddress;
        /// <summary>
        /// Restarted by each verified frame and by a successful connect. Its elapsed time drives
        /// the 30 second rule in IsConnected.
        /// </summary>
        private Stopwatch timeSinceReceived;
        /// <summary>
        /// Shown only in the door heartbeat log text.
        /// </summary>
        public int OEMCode = 23456;
        /// <summary>
        /// The status loop keeps running while this is true. StopTimer clears it, so the loop ends
        /// after finishing its current pass.
        /// </summary>
        private bool _statusTimerEnabled;
        /// <summary>
        /// True from the first pass of the status loop until the loop exits. StartTimer will not
        /// start a second loop while it is set.
        /// </summary>
        private bool isTimerRunning;
        /// <summary>
        /// Replaced by ConnectCallback on every connect attempt, even one that fails.
        /// </summary>
        private Socket Socket;
        private ConnectionState _connectionStatus;
        /// <summary>
        /// Set by the reconnect branches of the status loop so that the pass re-enables the loop
        /// and skips the usual 5 second pause.
        /// </summary>
        private bool restartAfterDisposing;
        private bool _isParseLoopRunning;
        #endregion

        /// <summary>
        /// Socket class
        /// </summary>
        /// <param name="ip">IP Address</param>
        /// <param name="port">TCP Port Number</param>
        /// <param name="type">Controller Type</param>
        /// <param name="controllerId">The Association ID from the Database</param>
        public AccessControlSocket(string ip, int port, ControllerTypeEnum type, bool enabled = true, int controllerId = 0, byte controllerAddress = 0)
        {
            // Construction only stores settings. No socket is created until Connect is called.
            timeSinceReceived = new Stopwatch();
            Enabled = enabled;
            _controllerId = controllerId;
            _controllerAddress = controllerAddress;

            IPAddress ipAddress;
            //Validate the IP Address and then set the ip and port
            if (IPAddress.TryParse(ip, out ipAddress))
            {
                // DeviceType is assigned only when the address parses, so a constructor that
                // throws never leaves a half-set instance to the caller.
                DeviceType = type;
                try
                {
                    EndPoint = new IPEndPoint(ipAddress, port);
                }
                catch (Exception e)
                {
                    // IPEndPoint throws for a port outside 0 to 65535; for example, 70000 lands
                    // here. The new exception carries the caught exception's InnerException rather
                    // than the caught exception.
                    throw new Exception("Cannot Parse Endpoint", e.InnerException);
                }
            }
            else
            {
                // Host names such as "controller.local" are not resolved; only literal IPv4 or
                // IPv6 text passes TryParse.
                throw new Exception("Invalid IP Address");
            }
        }
        #region Class Methods

        /// <summary>
        /// Stops the receive stopwatch and the status loop, then ends the link. The two groups sit
        /// in separate try blocks, so a failure in the first does not skip the disconnect. The
        /// status loop's catch path calls this before it reconnects.
        /// </summary>
        public void Dispose()
        {
            try
            {
                timeSinceReceived.Stop();
                StopTimer();
            }
            catch { }

            try
            {
                Disconnect();

                if (Socket != null)
                {
                    // Only the field is cleared here; ending the link is left to the Disconnect
                    // call above.
                    Socket = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Later events and TimeOutResponse objects carry the new ID. Events already raised keep
        /// the old one.
        /// </summary>
        public void UpdateControllerID(int controllerId)
        {
            _controllerId = controllerId;
        }

        /// <summary>
        /// Affects only replies waited for after this call.
        /// </summary>
        public void UpdateControllerAddress(byte controllerAddress)
        {
            _controllerAddress = controllerAddress;
        }

        /// <summary>
        /// The returned task carries any exception to the awaiting caller. A reconnect happens
        /// only if the old socket was connected and the controller is enabled. Otherwise the new
        /// endpoint is used on the next Connect.
        /// </summary>
        public async Task UpdateControllerNetwork(string ipAddress, int port)
        {
            //Validate the IP Address and then set the ip and port
            if (IPAddress.TryParse(ipAddress, out var address))
            {
                // The new endpoint is stored before any reconnect, so even when no reconnect
                // happens, the next Connect uses it.
                try
                {
                    EndPoint = new IPEndPoint(address, port);
                }
                catch (Exception e)
                {
                    throw new Exception("Cannot Parse Endpoint", e.InnerException);
                }

                // A socket that exists but is not connected is not reconnected here.
                if (Socket != null && Socket.Connected)
                {
                    Disconnect();

                    if (Enabled)
                    {
                        await Connect();
                    }
                }
            }
            else
            {
                throw new Exception("Invalid IP Address");
            }
        }

        /// <summary>
        /// OnTimerEvent is async void, so this returns at the loop's first await while the loop
        /// keeps running on its own.
        /// </summary>
        private void StartTimer()
        {
            if (!isTimerRunning)
            {
                Logging.Log($"Starting Timer", Logging.LoggingLevel.Info);
                OnTimerEvent();
            }
        }

        /// <summary>
        /// Only the flag is cleared, and the running loop sees it at the top of its next pass.
        /// Until then isTimerRunning stays true, so a StartTimer in between does nothing.
        /// </summary>
        private void StopTimer()
        {
            if (_statusTimerEnabled || isTimerRunning)
            {
                Logging.Log($"Stopping Timer", Logging.LoggingLevel.Info);
                _statusTimerEnabled = false;
            }
        }

        /// <summary>
        /// Each pass handles one case. A disabled controller is disconnected and reported once as
        /// Disabled. Unread data with a read marked as posted causes a reply and a fresh read. A
        /// dead link is reconnected. A link still connecting gets a short wait. A healthy link
        /// resets the offline count. Nothing is done while IsSyncing is true. The loop then waits 5
        /// seconds unless a reconnect happened.
        /// </summary>
        private async void OnTimerEvent(int delay = 1000)
        {
            if (isTimerRunning || _statusTimerEnabled)
            {
                return;
            }

            _statusTimerEnabled = true;
            // Counts reconnect attempts in a row. Attempts 1 to 11 raise it from 0 to 11, and from
            // the 12th consecutive attempt on, each one first waits an extra 15 seconds. It is
            // local, so a loop started again begins at zero.
            int offlineCount = 0;

            while (_statusTimerEnabled)
            {
                isTimerRunning = true;
                // Cleared on each pass so that only a reconnect made in this pass re-enables the
                // loop.
                restartAfterDisposing = false;

                try
                {
                    // Enabled was turned off while the link was still live, so the link is ended
                    // first.
                    if (!Enabled && IsConnected)
                    {
                        Disconnect();

                        if (ConnectionStatus != ConnectionState.Disabled)
                        {
                            ConnectionStatus = ConnectionState.Disabled;
                            OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                        }
                    }
                    else if (!Enabled)
                    {
                        if (ConnectionStatus != ConnectionState.Disabled)
                        {
                            ConnectionStatus = ConnectionState.Disabled;
                            OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                        }
                    }
                    else if (!IsSyncing)
                    {
                        // Socket?.Available is int is false only when Socket is null. The branch
                        // runs when bytes sit unread while the flag still says a read is posted.
                        if (Socket?.Available is int && Socket?.Available > 0 && _isWaitingToReceive)
                        {
                            _isWaitingToReceive = false;

                            try
                            {
                                // A fixed reply, unlike AckHeartbeat, which copies header bytes
                                // from the frame it answers.
                                byte[] HeartbeatAck = new byte[] { 0x02, 0x00, 0x56, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 };
                                // This send goes around Send, so there is no Enabled check, no
                                // reconnect and no wait on sendDone, and any exception is
                                // swallowed.
                                Socket?.BeginSend(HeartbeatAck, 0, HeartbeatAck.Length, 0, new AsyncCallback(SendCallback), Socket);
                            }
                            catch
                            {
                            }

                            // Receive posts a new read only because the flag was cleared just
                            // above.
                            Receive();
                        }
                        else if (!IsConnected)
                        {
                            // Backs off once more than 10 attempts have failed in a row.
                            if (offlineCount > 10)
                            {
                                await Task.Delay(15000);
                            }
                            else
                            {
                                offlineCount++;
                            }

                            // Connect calls StopTimer and then StartTimer, and StartTimer does
                            // nothing while this loop is running. The explicit StartTimer and
                            // restartAfterDisposing below let the loop continue after the Connect
                            // call has cleared _statusTimerEnabled.
                            Disconnect();
                            OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                            await Task.Delay(5000);
                            await Connect();
                            await Task.Delay(2000);

                            StartTimer();
                            restartAfterDisposing = true;
                        }
                        else if (ConnectionStatus == ConnectionState.Connecting)
                        {
                            // Gives a pending connect time to finish. Connect set Connecting and
                            // cleared _statusTimerEnabled, so this branch also re-enables the
                            // loop.
                            await Task.Delay(3000);

                            StartTimer();
                            restartAfterDisposing = true;
                        }
                        else
                        {
                            // Reached only when the link is live and ConnectionStatus is not
                            // Connecting.
                            offlineCount = 0;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception in a pass ends in a full Dispose, a 15 second pause and a
                    // fresh Connect. The same re-enable steps as the reconnect branch keep the
                    // loop alive after Dispose has stopped it.
                    Logging.Log(e.ToString(), Logging.LoggingLevel.Error);

                    Dispose();

                    OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                    await Task.Delay(15000);
                    await Connect();
                    await Task.Delay(5000);

                    StartTimer();
                    restartAfterDisposing = true;
                }

                // Setting the flag back to true undoes the StopTimer made inside Connect or
                // Dispose during this pass.
                if (restartAfterDisposing)
                {
                    _statusTimerEnabled = true;
                }
                else
                {
                    await Task.Delay(5000);
                }
            }

            // Reached only after StopTimer, Connect or Dispose has cleared _statusTimerEnabled and
            // no reconnect branch has set it again.
            isTimerRunning = false;
        }

        /// <summary>
        /// Reads a non-public Socket property through reflection. If the runtime's Socket has no
        /// such property, GetProperty returns null and the call throws.
        /// </summary>
        public static bool SocketIsDisposed(Socket s)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty;
            bool readonlyproperty = (bool)s.GetType().GetProperty("CleanedUp", flags).GetValue(s, null);
            return readonlyproperty;
        }

        /// <summary>
        /// This is the usual Poll idiom. Poll reports "readable" both when data is waiting and when
        /// the peer has closed; only readable with nothing to read counts as disconnected. A null
        /// socket or any exception also counts as disconnected.
        /// </summary>
        private bool IsSocketConnected()
        {
            // Any exception, including one from a socket already disposed, makes the link count as
            // down.
            try
            {
                if (Socket == null)
                {
                    return false;
                }

                // Poll runs first, so data that arrives during its wait is seen below. The pending
                // read can take that data before Available is read, so a closed link must also
                // poll readable a second time with nothing to read.
                bool readable = Socket?.Poll(1000, SelectMode.SelectRead) ?? false;
                var Available = false;
                if (Socket?.Available is int)
                {
                    if (Socket?.Available > 0)
                    {
                        Available = true;
                    }
                }

                // Poll waits up to 1000 microseconds, so every IsConnected check can block for
                // about 1 ms. Readable with nothing to read is a closed link; readable with data
                // waiting is not.
                return !(readable && !Available && Socket.Poll(0, SelectMode.SelectRead) && Socket.Available == 0) && (Socket?.Connected != false);
            }
            catch (ObjectDisposedException ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// The whole body runs on the thread pool. It returns quietly when a connect is already in
        /// progress, the link is already up or the controller is disabled. The finally block calls
        /// StartTimer on every path, but that call starts the loop only when no loop is currently
        /// inside a pass.
        /// </summary>
        public async Task Connect()
        {
            await Task.Run(() =>
            {
                #region Try//Catch/Finally

                try
                {
                    // Restart and then Stop leave the elapsed time near zero and frozen.
                    // IsConnected's 30 second rule therefore cannot fail on an old value, and it
                    // depends only on the socket until a frame restarts the stopwatch.
                    timeSinceReceived.Restart();
                    timeSinceReceived.Stop();
                    // Ends the status loop after its current pass, so the loop does not run its
                    // own reconnect while this one is running.
                    StopTimer();

                    // A second Connect during a pending one returns without creating another
                    // socket.
                    if (ConnectionStatus == ConnectionState.Connecting)
                    {
                        return;
                    }

                    if (IsConnected)
                    {
                        Logging.Log($"{EndPoint} - Already connected!", Logging.LoggingLevel.Warn);
                        return;
                    }
                    if (!Enabled)
                    {
                        Logging.Log($"{EndPoint} - Controller is not enabled!", Logging.LoggingLevel.Warn);
                        ConnectionStatus = ConnectionState.Disabled;
                        return;
                    }
                    // This status stays until ParseBytes sees a verified frame, which is the only
                    // place that sets Connected. Until then, Send treats the link as not ready and
                    // reconnects.
                    ConnectionStatus = ConnectionState.Connecting;

                    // Blocks for at most about one second waiting for ConnectCallback.
                    TryConnect();

                    // Socket here is whatever ConnectCallback last stored. If the callback has not
                    // run yet, it is still the previous socket.
                    if (Socket != null && Socket.Connected)
                    {
                        timeSinceReceived.Restart();
                        // Cleared so that a read left pending on an earlier socket does not stop a
                        // read from being posted on the new one.
                        _isWaitingToReceive = false;
                        Receive();                
                    }
                }
                catch (Exception e)
                {
                    Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
                }
                finally
                {
                    StartTimer();
                }

                #endregion
            });
        }

        /// <summary>
        /// A new socket is made for each attempt. The Socket field is assigned in ConnectCallback,
        /// not here, so a callback that arrives after the 1 second wait still replaces the field
        /// later.
        /// </summary>
        private void TryConnect()
        {
            Socket client = null;
            #region Try/Catch/Finally

            try
            {
                connectDone.Reset();

                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                Logging.Log($"{EndPoint} - Connecting", Logging.LoggingLevel.Info);
                client.BeginConnect(EndPoint, new AsyncCallback(ConnectCallback), client);
                // The wait's result is ignored, and Connect checks Socket.Connected afterwards
                // instead.
                connectDone.WaitOne(1000);
            }
            catch (Exception)
            {
                Logging.Log($"{EndPoint} - Error connecting", Logging.LoggingLevel.Error);
                if (client != null)
                {
                    Logging.Log($"{EndPoint} - Disposing", Logging.LoggingLevel.Warn);
                    // Reached only when creating the socket or BeginConnect throws; a connect that
                    // fails later is handled in ConnectCallback.
                    client.Dispose();
                }
            }
            finally
            {
            }

            #endregion
        }

        /// <summary>
        /// The field is replaced before the check, so a failed attempt leaves Socket pointing at
        /// the new, unconnected socket. If the cast or EndConnect throws, connectDone is never set
        /// and TryConnect waits out its full second.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket = (Socket)ar.AsyncState;

                if (Socket != null && Socket.Connected)
                {
                    // Complete the connection.                
                    Socket.EndConnect(ar);

                    // Signal that the connection has been made.                
                    Logging.Log($"{Socket.RemoteEndPoint} - Connected", Logging.LoggingLevel.Info);
                }

                // Also set when the socket reports not connected, so TryConnect returns early in
                // that case too.
                connectDone.Set();
            }
            catch (Exception)
            {
                ConnectionStatus = ConnectionState.Disconnected;
                Logging.Log($"{EndPoint} - No connection could be made to target", Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// A snapshot taken when the event is raised; later changes to the instance do not show in
        /// it.
        /// </summary>
        public class TimeOutResponse
        {
            public ConnectionState State { get; set; }
            public int ControllerID { get; set; }

            public TimeOutResponse(int controllerId, ConnectionState state)
            {
                State = state;
                ControllerID = controllerId;
            }
        }

        /// <summary>
        /// The link is ended only when IsConnected holds, and otherwise only ConnectionStatus is
        /// updated. For example, if the socket still reports connected but no frame has arrived for
        /// over 30 seconds, neither branch runs and the status stays Disconnecting.
        /// </summary>
        public void Disconnect()
        {
            #region Try/Catch

            try
            {
                ConnectionStatus = ConnectionState.Disconnecting;
                // Stopping keeps the elapsed time, so the IsConnected check below still uses the
                // time since the last frame.
                timeSinceReceived.Stop();
                // The start of a frame cut off on this link is not joined to the next link's data.
                pendingBytes.Clear();

                if (IsConnected)
                {
                    disconnectDone.Reset();

                    StopTimer();
                    // The true argument asks for a socket that can be reused after disconnecting.
                    Socket.BeginDisconnect(true, new AsyncCallback(DisconnectCallback), Socket);
                    // Waits up to 10 seconds on the calling thread, which can be the status loop
                    // or a pool thread.
                    disconnectDone.WaitOne(10000);

                    // The disconnect did not finish in time, so both directions are shut down and
                    // the state is reported as Error.
                    if (Socket.Connected)
                    {
                        ConnectionStatus = ConnectionState.Error;
                        Logging.Log($"{EndPoint} - Error disconnecting", Logging.LoggingLevel.Warn);
                        Socket.Shutdown(SocketShutdown.Both);
                    }
                    else
                    {
                        ConnectionStatus = ConnectionState.Disconnected;
                        // The only place outside the status loop that raises ControllerTimedOut
                        // for a normal disconnect.
                        OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                        Logging.Log($"{EndPoint} - Disconnected", Logging.LoggingLevel.Info);
                    }
                }
                else if (Socket != null && !Socket.Connected)
                {
                    ConnectionStatus = ConnectionState.Disconnected;
                }
            }
            catch (Exception)
            {
                ConnectionStatus = ConnectionState.Error;
                Logging.Log($"{EndPoint} - Error disconnecting", Logging.LoggingLevel.Warn);
            }

            #endregion
        }

        /// <summary>
        /// EndDisconnect is called only when the socket already reports not connected.
        /// disconnectDone is set either way, unless an exception is thrown first.
        /// </summary>
        private void DisconnectCallback(IAsyncResult ar)
        {
            #region Try/Catch

            try
            {
                Socket handler = (Socket)ar.AsyncState;

                if (handler != null && !handler.Connected)
                {
                    handler.EndDisconnect(ar);

                    Logging.Log($"{handler.RemoteEndPoint} - Connected", Logging.LoggingLevel.Info);
                }
                disconnectDone.Set();
            }
            catch (Exception e)
            {
                Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion
        }

        /// <summary>
        /// Async void: callers cannot await it, and any exception is only logged. On a link that is
        /// up and Connected it runs straight through BeginSend and blocks up to 2 seconds on
        /// sendDone before returning. Otherwise it disconnects, reconnects, waits 1 second and
        /// gives up if the status is still not Connected.
        /// </summary>
        protected async void Send(byte[] byteData)
        {
            #region Try/Catch

            try
            {
                if (Socket != null)
                {
                    if (!Enabled)
                    {
                        Logging.Log($"{EndPoint} - Not enabled: Cannot send data!", Logging.LoggingLevel.Warn);
                        return;
                    }

                    // Just after a connect, ConnectionStatus is still Connecting until a frame is
                    // parsed, so a send at that point goes through this reconnect.
                    if (!IsConnected || ConnectionStatus != ConnectionState.Connected)
                    {
                        Disconnect();
                        await Connect();

                        await Task.Delay(1000);
                    }

                    // Checked again after the reconnect, because Connect can return without a
                    // working link.
                    if (Socket == null || Socket?.Connected != true || ConnectionStatus != ConnectionState.Connected)
                    {
                        Logging.Log($"{EndPoint} - Not connected to socket: Cannot send data!", Logging.LoggingLevel.Warn);
                        return;
                    }
                    sendDone.Reset();
                    Socket?.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), Socket);

                    Logging.Log($"{EndPoint} - Sending (hex): {BitConverter.ToString(byteData)}", Logging.LoggingLevel.Debug);
                    // The wait's result is ignored, so a send still pending after 2 seconds is not
                    // reported here.
                    sendDone.WaitOne(2000);
                }
                else
                {
                    Logging.Log($"{EndPoint} - Not connected to socket: Cannot send data!", Logging.LoggingLevel.Warn);
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion
        }

        private void SendCallback(IAsyncResult ar)
        {
            #region Try/Catch

            try
            {
                // Retrieve the socket from the state object.                
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.                
                int bytesSent = client.EndSend(ar);

                // Completes both the sends from Send and the fixed heartbeat reply sent by the
                // status loop.
                Logging.Log($"{EndPoint} - Sent {bytesSent} bytes", Logging.LoggingLevel.Debug);
                sendDone.Set();
            }
            catch (Exception e)
            {
                Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion
        }

        /// <summary>
        /// Fire and forget: no reply is waited for, and a null payload is ignored.
        /// </summary>
        public void SendInstruction(Payload cmd)
        {
            if (cmd == null)
            {
                return;
            }

            Logging.Log($"{EndPoint} - Sending command: {cmd.Description}", Logging.LoggingLevel.Debug);
            Send(cmd.Data);
        }

        /// <summary>
        /// Repeats the send while no reply arrives and IsConnected holds, waiting 3 seconds after
        /// each miss. The retries &gt; 5 test ends the loop only after one more send, so a link
        /// that stays up gets at most seven sends. On failure the same payload comes back, so the
        /// caller must check Response.
        /// </summary>
        public async Task<Payload> SendInstructionWithResponse(Payload function, TimeSpan? timeout = null)
        {
            #region Try/Catch
            try
            {
                int retries = 0;
                bool exit = false;
                while (!exit)
                {
                    if (retries > 5)
                    {
                        exit = true;
                    }

                    // SendCommandWithResponse sets Response on the payload it was given and
                    // returns that same object.
                    var result = await SendCommandWithResponse(function, timeout);

                    if (result.Response == null)
                    {
                        // A dropped link stops the retries at once rather than waiting out the
                        // remaining attempts.
                        if (!IsConnected)
                        {
                            exit = true;
                        }
                        else
                        {
                            retries++;
                            await Task.Delay(3000);
                        }
                    }
                    else
                    {
                        retries = 0;
                        exit = true;
                        function = result;
                    }
                    await Task.Delay(1);
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
    #endregion
        return function;
        }

        /// <summary>
        /// A null command is returned as null without sending. Data[2] is the instruction and
        /// Data[4] the door, at the same positions ParseBytes reads as Command and Door in a
        /// received header.
        /// </summary>
        private async Task<Payload> SendCommandWithResponse(Payload cmd, TimeSpan? timeout = null)
        {
            if (cmd != null)
            {
                Logging.Log($"{EndPoint} - Sending command: {cmd.Description}", Logging.LoggingLevel.Debug);

                // Replies to this command that no one claimed (late or unasked) are dropped, so
                // only a reply to this send can match. So is any reply that has waited longer than
                // this command's wait, as no one can still be waiting for it.
                lock (_ListResponseFrames)
                    _ListResponseFrames.RemoveAll(x => x == null || Equals(x.Instruction, (InstructionLookup)cmd.Data[2]) || DateTime.Now - x.TimeStamp > (timeout ?? TimeSpan.FromMilliseconds(2000)));
                // When the link is up and Connected, this returns only after the send completes or
                // its 2 second wait ends, so the reply wait below starts after the bytes have gone
                // out.
                Send(cmd.Data);

                // The same 2 second default used by the purge above.
                if (timeout == null)
                    timeout = TimeSpan.FromMilliseconds(2000);

                // If the link dropped, no wait happens and Response keeps its earlier value.
                if (IsConnected)
                {
                    // For example, with the 2 second default, a reply that is queued 2.5 seconds
                    // after the send is not matched, and index stays -1.
                    int index = await ResponseFrame((TimeSpan)timeout, (InstructionLookup)cmd.Data[2], cmd.Data[1], ControllerAddress, cmd.Data[4]);

                    if (index > -1)
                    {
                        lock (_ListResponseFrames)
                        {
                            // Removed once claimed, so a later send of the same instruction cannot
                            // take this reply again.
                            cmd.Response = _ListResponseFrames[index];
                            _ListResponseFrames.RemoveAt(index);
                        }
                    }
                }
            }

            return cmd;
        }

        /// <summary>
        /// Busy-polls on a pool thread with no pause until a match or the timeout. Door controllers
        /// match on instruction and door, and elevator controllers on instruction only. Any other
        /// DeviceType never matches and always waits out the full timeout, returning -1.
        /// </summary>
        private async Task<int> ResponseFrame(TimeSpan timeout, InstructionLookup cmd, byte trackingByte, byte address, byte door)
        {
            bool exit = false;
            int index = -1;

            await Task.Run(() =>
            {
                var sw = new Stopwatch();
                sw.Start();

                while (!exit)
                {
                    #region Try/Catch

                    try
                    {
                        if (_ListResponseFrames != null && _ListResponseFrames.Count > 0)
                        {
                            if (DeviceType == ControllerTypeEnum.Door)
                            {
                                index = _ListResponseFrames.FindIndex(x => x != null && (InstructionLookup)x?.Instruction == cmd && x?.OrganisedData.Door == door);
                            }
                            else if (DeviceType == ControllerTypeEnum.Elevator)
                            {
                                index = _ListResponseFrames.FindIndex(x => x != null && (InstructionLookup)x?.Instruction == cmd);
                            }
                        }

                        if (index > -1)
                        {
                            Logging.Log($"{EndPoint} - Response Retrieved: {sw.Elapsed}", Logging.LoggingLevel.Debug);
                            sw.Stop();
                            exit = true;
                        }

                        // Also checked in the pass that found a match, where it only stops the
                        // loop again and keeps the found index.
                        if (sw.Elapsed > timeout)
                        {
                            Logging.Log($"{EndPoint} - Response Timed Out", Logging.LoggingLevel.Warn);
                            sw.Stop();
                            exit = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }

                    #endregion
                }

                sw.Stop();
            });

            return index;
        }

        #endregion

        #region Received Instructions

        /// <summary>
        /// Each read gets its own 256 byte buffer, so a longer frame arrives across several reads
        /// and is joined through pendingBytes in ParseBytes.
        /// </summary>
        private void Receive()
        {
            #region Try/Catch

            try
            {
                StateObject state = new StateObject();
                state.workSocket = Socket;
                
                // Keeps at most one read posted through this method at a time.
                if (!_isWaitingToReceive)
                {
                    _isWaitingToReceive = true;
                    Socket?.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
            }
            catch (Exception ex)
            {
                // Cleared so that a later Receive can try again.
                _isWaitingToReceive = false;
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion
        }

        /// <summary>
        /// A read of zero bytes means the peer closed the link. The flag is cleared, no new read is
        /// posted, and IsConnected fails on a later check.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            #region try/catch

            try
            {
                StateObject state = (StateObject)ar.AsyncState;

                Socket client = state.workSocket;
                // This return leaves _isWaitingToReceive set, so no read is posted again until
                // Connect or the status loop clears the flag.
                if (client == null || (client != null && client.Connected == false))
                {
                    return;
                }

                int bytesRead = client.EndReceive(ar);

                _isWaitingToReceive = false;

                if (bytesRead > 0)
                {
                    // The bytes are copied out before parsing, so handlers get exactly the bytes
                    // read.
                    OnDataReceived(state.buffer.Take(bytesRead).ToArray());

                    // ParseBytes is started without waiting, so the next read can complete while
                    // earlier bytes are still waiting on parseGate.
                    try
                    {
                        // A frame split across reads is joined by ParseBytes.
                        // ParseBytes is async void, so only errors thrown before its first await
                        // reach this catch.
                        ParseBytes(state.buffer.Take(bytesRead).ToArray());
                    }
                    catch (Exception ex)
                    {
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }
                }
                // After any data the next read is posted, whether or not more bytes are waiting.
                if (bytesRead > 0 && Socket != null && Socket.Connected)
                {
                    // Posted after the parse has started, not after it has finished.
                    Receive();
                }
            }
            catch (Exception ex)
            {
                _isWaitingToReceive = false;
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion
        }

        /// <summary>
        /// Holds the buffer and socket for one read, passed to ReceiveCallback as the async state.
        /// </summary>
        private class StateObject
        {
            // Client socket.            
            public Socket workSocket = null;
            // Size of receive buffer.            
            public const int BufferSize = 256;
            // Receive buffer.            
            public byte[] buffer = new byte[BufferSize];
            public List<byte> _buffer = new List<byte>();
        }

        /// <summary>
        /// Builds an 11 byte reply. Bytes 1 to 4 are copied from the heartbeat's raw frame, or fall
        /// back to 0 and, for byte 2, the same 0x56 that the dispatch switch matches. The checksum
        /// goes at index 11 - 2 = 9, before the final 0x03. Acknowledged is set as soon as Send
        /// returns, not when the controller confirms anything.
        /// </summary>
        private Frame AckHeartbeat(Frame frame)
        {
            #region Try/Catch

            try
            {
                var sendBytes = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 };

                sendBytes[1] = (byte)(frame.RawFrame?[1] ?? 0);
                sendBytes[2] = (byte)(frame.RawFrame?[2] ?? 0x56);
                sendBytes[3] = (byte)(frame.RawFrame?[3] ?? 0);
                sendBytes[4] = (byte)(frame.RawFrame?[4] ?? 0);
                sendBytes[sendBytes.Length - 2] = CalculateChecksum(sendBytes, -2);

                Logging.Log($"{EndPoint} - Sending Heartbeat Acknowledgement", Logging.LoggingLevel.Info);
                Send(sendBytes);

                frame.Acknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion

            return frame;
        }

        /// <summary>
        /// Replies with a 10 byte frame: header bytes 1 to 4 copied from the record, the record's
        /// serial from Data[9] at index 7, and the checksum at index 8. Any missing byte throws
        /// into the catch, and the frame is then returned with Acknowledged still false.
        /// </summary>
        private Frame AckAlarm(Frame frame)
        {
            #region Try/Catch

            try
            {
                byte serial = frame.Data[9];
                var sendBytes = new byte[] { 0x02,
                                                frame.RawFrame[1],
                                                frame.RawFrame[2],
                                                frame.RawFrame[3],
                                                frame.RawFrame[4],
                                                0x01, 0x00, serial,
                                                0x00, 0x03 };

                sendBytes[sendBytes.Length - 2] = CalculateChecksum(sendBytes, -2);

                Logging.Log($"{EndPoint} - Sending Alarm Acknowledgement", Logging.LoggingLevel.Info);
                Send(sendBytes);

                frame.Acknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion

            return frame;
        }

        /// <summary>
        /// Elevator records carry their serial at Data[16] and door records at Data[13], the same
        /// positions ParseCardSwipeRecord reads as Serial.
        /// </summary>
        private Frame AckSwipe(Frame frame)
        {
            #region Try/Catch

            try
            {
                byte serial = (DeviceType == ControllerTypeEnum.Elevator) ? frame.Data[16] : frame.Data[13];
                var sendBytes = new byte[] { 0x02,
                                                frame.RawFrame[1],
                                                frame.RawFrame[2],
                                                frame.RawFrame[3],
                                                frame.RawFrame[4],
                                                0x01, 0x00, serial,
                                                0x00, 0x03 };

                sendBytes[sendBytes.Length - 2] = CalculateChecksum(sendBytes, -2);

                Logging.Log($"{EndPoint} - Sending Card Swipe Acknowledgement", Logging.LoggingLevel.Info);

                Send(sendBytes);

                frame.Acknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion

            return frame;
        }

        /// <summary>
        /// The serial comes from Data[3], which ParseCardStateRecord also reports as the record
        /// serial.
        /// </summary>
        private Frame AckState(Frame frame)
        {
            #region try/catch

            try
            {
                byte serial = (byte)frame.Data[3];
                var sendBytes = new byte[] { 0x02,
                                                frame.RawFrame[1],
                                                frame.RawFrame[2],
                                                frame.RawFrame[3],
                                                frame.RawFrame[4],
                                                0x01, 0x00, serial,
                                                0x00, 0x03 };

                sendBytes[sendBytes.Length - 2] = CalculateChecksum(sendBytes, -2);

                Logging.Log($"{EndPoint} - Sending Card State Acknowledgement", Logging.LoggingLevel.Info);

                Send(sendBytes);

                frame.Acknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            #endregion

            return frame;
        }

        /// <summary>
        /// Locked is true while ParseBytes is still filling in the frame.
        /// </summary>
        public class WorkingFrame
        {
            public Frame Frame { get; set; }
            public bool Locked { get; set; }
        }

        /// <summary>
        /// Async void, so callers never see its errors, which are only logged. It holds parseGate
        /// for the whole pass, including both loops and their 1 ms awaits.
        /// </summary>
        private async void ParseBytes(byte[] recvBytes)
        {
            // Serializes passes, so response and pendingBytes are never changed by two passes at
            // once.
            await parseGate.WaitAsync();
            #region Try/Catch
            try
            {
                // The remains of an unfinished frame from the last read come first, followed by
                // the new bytes.
                List<byte> listBuffer = new List<byte>(pendingBytes);
                pendingBytes.Clear();
                listBuffer.AddRange(recvBytes);

                // Every step awaits a 1 ms delay while still holding the gate, including steps
                // that drop a single stray byte.
                while (listBuffer.Count > 0)
                {
                    // A byte that is not 0x02 is dropped one byte at a time, so the next start
                    // marker is found; a frame cut off at the end of a read waits for the next.
                    if (listBuffer[0] == 0x02 && listBuffer.Count > 7 && listBuffer.Count >= 9 + listBuffer[6])
                    {
                        // A frame is a 7 byte header, n data bytes with n taken from header byte
                        // 6, and a 2 byte trailer, so it needs 9 + n bytes. For example, with n =
                        // 3, 12 bytes are taken; with only 11 bytes, the buffer goes to
                        // pendingBytes instead.
                        List<byte> currentBuffer = new List<byte>();

                        response.Add(new WorkingFrame()
                        {
                            Frame = new Frame() { Header = listBuffer.GetRange(0, 7).ToArray() },
                            Locked = true
                        });
                        currentBuffer.AddRange(listBuffer.GetRange(0, 7).ToArray());
                        listBuffer.RemoveRange(0, 7);

                        if (response.Last().Frame.Header != null)
                        {
                            // The last header byte is header byte 6, the same length the outer
                            // check used.
                            byte dataLength = response.Last().Frame.Header.Last();

                            // The outer check leaves at least 2 + n bytes here, so this test and
                            // the trailer test below pass for every frame that reaches them.
                            if (listBuffer.Count > dataLength)
                            {
                                response.Last().Frame.Data = listBuffer.GetRange(0, (dataLength)).ToArray();
                                currentBuffer.AddRange(listBuffer.GetRange(0, (dataLength)).ToArray());
                                listBuffer.RemoveRange(0, (dataLength));

                                if (listBuffer.Count > 1)
                                {
                                    response.Last().Frame.Trailer = listBuffer.GetRange(0, 2).ToArray();
                                    currentBuffer.AddRange(listBuffer.GetRange(0, 2).ToArray());
                                    listBuffer.RemoveRange(0, 2);

                                    response.Last().Frame.OrganisedData = new Frame.Structure
                                    {
                                        Random = response.Last().Frame.Header[1],
                                        Command = response.Last().Frame.Header[2],
                                        Address = response.Last().Frame.Header[3],
                                        Door = response.Last().Frame.Header[4],
                                        LengthL = response.Last().Frame.Header[5],
                                        LengthH = response.Last().Frame.Header[6],
                                        Data = response.Last().Frame.Data,
                                        Checksum = response.Last().Frame.Trailer[0]
                                    };

                                    // The checksum is computed over all 9 + n bytes of the frame,
                                    // and only trailer byte 0 is compared with it.
                                    response.Last().Frame.IsVerified = (CalculateChecksum(currentBuffer.ToArray(), -2) == response.Last().Frame.OrganisedData.Checksum);

                                    // Frames that fail the check keep RawFrame and Instruction
                                    // null, which is exactly what the drain loop tests for when it
                                    // discards them.
                                    if (response.Last().Frame.IsVerified)
                                    {
                                        response.Last().Frame.RawFrame = currentBuffer.ToArray();

                                        // Both controller types map the command byte the same way.
                                        // Any other DeviceType leaves Instruction null even on a
                                        // verified frame.
                                        if (DeviceType == ControllerTypeEnum.Door)
                                        {
                                            response.Last().Frame.Instruction = (InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }
                                        else if (DeviceType == ControllerTypeEnum.Elevator)
                                        {
                                            response.Last().Frame.Instruction = (InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }
                                    }
                                }
                            }
                        }
                        // Unlocked here before the drain loop runs, so this pass never sees a
                        // locked frame.
                        response.Last().Locked = false;
                    }
                    else if (listBuffer[0] == 0x02)
                    {
                        // Everything from the marker to the end is kept. For example, 0x02
                        // followed by five more bytes waits for the next read to complete the
                        // frame.
                        pendingBytes.AddRange(listBuffer);
                        break;
                    }
                    else
                    {
                        // Bytes before a start marker, such as the tail of a frame that failed to
                        // parse, are dropped one at a time.
                        listBuffer.RemoveAt(0);
                    }
                    await Task.Delay(1);
                }

                // This drains assembled frames oldest first. Unverified frames are discarded.
                // Verified frames mark the link as live and Connected, then go to their handler.
                // Calls run one at a time, each read's after the one before.
                while (response.Count > 0)
                {
                    // Always takes the head of the list, and each branch below removes the frame
                    // it handles.
                    var item = response.Take(1).Count() > 0 ? response[0] : null;

                    if (item == null)
                    {
                        break;
                    }

                    // An unverified frame is removed once unlocked; each pass above unlocks the
                    // frames it built before this loop runs.
                    if (!item.Frame.IsVerified && item.Frame.Instruction == null && item.Frame.RawFrame == null)
                    {
                        if (response.Count > 0 && !item.Locked)
                        {
                            response.Remove(item);
                        }
                    }
                    else if (item.Frame.IsVerified && !item.Frame.Acknowledged)
                    {
                        // A verified frame of any kind counts as proof the link is alive, and this
                        // is the only place that sets Connected.
                        timeSinceReceived.Restart();
                        ConnectionStatus = ConnectionState.Connected;
                        // Taken off the list before dispatch, so a handler that throws doesn't
                        // leave it at the head.
                        response.Remove(item);

                        // Card state, swipe and alarm frames are acknowledged and parsed only when
                        // no batch upload is running, and are dropped otherwise. Heartbeats are
                        // always answered. Every other command is treated as a reply to a sent
                        // command.
                        switch (item.Frame.OrganisedData.Command)
                        {
                            case 0x52:
                                if (!IsSyncing)
                                {
                                    item.Frame = AckState(item.Frame);
                                    ParseCardStateRecord(item.Frame);
                                }
                                break;

                            case 0x53:
                                if (!IsSyncing)
                                {
                                    item.Frame = AckSwipe(item.Frame);
                                    ParseCardSwipeRecord(item.Frame);
                                }
                                break;

                            case 0x54:
                                if (!IsSyncing)
                                {
                                    item.Frame = AckAlarm(item.Frame);
                                    ParseAlarmRecord(item.Frame);
                                }
                                break;

                            case 0x56:
                                item.Frame = AckHeartbeat(item.Frame);
                                ParseControllerState(item.Frame);
                                break;

                            default:
                                // Stamped so that SendCommandWithResponse can purge replies that
                                // have waited longer than its timeout.
                                item.Frame.TimeStamp = DateTime.Now;
                                lock (_ListResponseFrames)
                                    _ListResponseFrames.Add(item.Frame);
                                // LengthH is header byte 6, the same byte ParseBytes used as the
                                // data length, so this branch covers replies with exactly one data
                                // byte. Longer replies, such as batch upload answers, are queued
                                // but raise neither event.
                                if (item.Frame.OrganisedData.LengthH == 0x01)
                                {
                                    if (item.Frame.OrganisedData.Data[0] == 0x06) //CHR(6) ASCII.
                                    {
                                        item.Frame.Acknowledged = true;
                                        Logging.Log($"{EndPoint} - {item.Frame.Instruction}: Success", Logging.LoggingLevel.Info);
                                        OnSuccessfulResponse(item.Frame);
                                    }
                                    else if (item.Frame.OrganisedData.Data[0] == 0x15) //CHR(21) ASCII.
                                    {
                                        item.Frame.Acknowledged = false;
                                        Logging.Log($"{EndPoint} - {item.Frame.Instruction}: Failed", Logging.LoggingLevel.Warn);
                                        OnUnsuccessfulResponse(item.Frame);
                                    }
                                }
                                break;
                        }

                    }
                    await Task.Delay(1);
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
            finally
            {
                parseGate.Release();
            }
            #endregion
        }

        /// <summary>
        /// Reads a heartbeat frame into the controller's features and lock, relay and contact
        /// states, stores them in Tag and raises Heartbeat. Door and elevator controllers use
        /// different byte layouts, chosen by DeviceType. Any other type only logs an empty string.
        /// </summary>
        private void ParseControllerState(Frame e)
        {
            #region Switch

            if (e.Data == null)
            {
                return;
            }

            var sb = new StringBuilder();

            switch (DeviceType)
            {
                case ControllerTypeEnum.Door:
                    #region TryLogic Block

                    try
                    {
                        if (e.Data == null)
                        {
                            return;
                        }

                        // GetDatetime takes second first, so Data[1] to Data[6] hold the year
                        // offset from 2000, month, day, hour, minute and second. An impossible
                        // date turns into DateTime's default value instead of throwing.
                        var dateTime = GetDatetime(e.Data[6], e.Data[5], e.Data[4], e.Data[3], e.Data[2], e.Data[1] + 2000);
                        var serialByte = Convert.ToByte(e.Data[19] & 0xFF);
                        var version = Convert.ToByte(e.Data[20] & 0xFF);
                        var doorBits = e.Data[7];
                        var doorCountByte = e.Data[10];
                        var appVersion = e.Data[18];
                        // Data[10] holds feature bits that count only when the application byte
                        // Data[18] is at least 0x51. For example, 0b00001001 with application byte
                        // 0x52 sets the card validity and 0b00001000 flags.
                        var cardAccessVaild = appVersion >= 0x51 && ((doorCountByte & 0b00000001) == 0b00000001);
                        var customerCode = appVersion >= 0x51 && ((doorCountByte & 0b00000010) == 0b00000010);
                        var pinBytes = appVersion >= 0x51 && ((doorCountByte & 0b00001000) == 0b00001000);
                        var nameFunction = appVersion >= 0x51 && ((doorCountByte & 0b00010000) == 0b00010000);
                        var cardOrPin = appVersion >= 0x51 && ((doorCountByte & 0b00100000) == 0b00100000);

                        // From application byte 0x5A on, the controller states its own batch size
                        // in Data[8]. Otherwise the size comes from the flags. For example, card
                        // validity together with the 0b00001000 flag gives 20, and no flags give
                        // 45.
                        var maxBatchCardUpload = 25;
                        if (appVersion >= 0x5A)
                        {
                            maxBatchCardUpload = e.Data[8];
                        }
                        else if (cardAccessVaild)
                        {
                            if (pinBytes)
                            {
                                maxBatchCardUpload = 20;
                            }
                            else
                            {
                                maxBatchCardUpload = 30;
                            }
                        }
                        else if (pinBytes)
                        {
                            maxBatchCardUpload = 30;
                        }
                        else
                        {
                            maxBatchCardUpload = 45;
                        }

                        if (System.Version.TryParse(appVersion.ToString() + ".0.0.0", out var applicationVersion))
                        {
                            Version = applicationVersion;
                        }

                        var doorCount = e.Data[11];

                        // More than four doors ends the link, but parsing still goes on with this
                        // frame.
                        if (doorCount > 4)
                        {
                            Disconnect();
                        }

                        var functions = new ControllerFunctions
                        {
                            DoorCount = doorCount,
                            MaxBatchCardUpload = maxBatchCardUpload,
                            CardValidity = cardAccessVaild,
                            NameFunction = pinBytes,
                            PinHas4Bytes = nameFunction,
                            CardOrPin = cardOrPin,
                            DoorContactState = new List<DoorContactEnum>(),
                            DoorRelayState = new List<RelayEnum>(),
                            DoorLockState = new List<DoorLockEnum>()
                        };

                        // BitArray built from an int lists bit 0 first, and Length = 8 keeps only
                        // the low byte. door[0] to door[3] are therefore the low nibble of
                        // Data[7], and door[4] to door[7] the high nibble.
                        BitArray doorBitsArray = new BitArray(new int[] { doorBits })
                        {
                            Length = 8
                        };
                        var door = new bool[doorBitsArray.Count];
                        doorBitsArray.CopyTo(door, 0);

                        sb.AppendLine($"\nAccess Controller Heartbeat: {dateTime.ToString("d/MM/yyyy h:mm:ss")}");
                        sb.AppendLine($"    ========================");
                        sb.AppendLine($"\tController Door Count: {doorCount}");
                        sb.AppendLine($"\tMax Batch Card Upload {maxBatchCardUpload}");

                        sb.AppendLine($"\tSerial No: {Serial}");
                        sb.AppendLine($"\tVersion: {Version}");
                        sb.AppendLine($"\tOEM Code: {OEMCode.ToString()}");

                        sb.AppendLine();
                        if (functions.CardValidity)
                        {
                            sb.AppendLine($"\tCard Validity");
                        }
                        if (customerCode)
                        {
                            sb.AppendLine($"\tCustomer Code");
                        }
                        if (functions.NameFunction)
                        {
                            sb.AppendLine($"\tName Function");
                        }
                        if (functions.PinHas4Bytes)
                        {
                            sb.AppendLine($"\tPIN has 4 bytes");
                        }
                        if (functions.CardOrPin)
                        {
                            sb.AppendLine($"\tCard or PIN");
                        }
                        sb.AppendLine($"    -----------------------");

                        for (int i = 0; i < doorCount; i++)
                        {
                            // Door 1 reads bit 4. For example, Data[7] = 0x30 shows doors 1 and 2
                            // as Locked. With five doors, i = 4 reads door[8], past the eight
                            // entries, and the exception goes to the outer catch, so no Heartbeat
                            // is raised.
                            sb.AppendLine("\tDoor " + (i + 1).ToString() + " State: " + (door[i + 4] ? "Locked" : "Unlocked"));
                            functions.DoorLockState.Add(door[i + 4] ? DoorLockEnum.LockController : DoorLockEnum.UnlockController);
                        }
                        sb.AppendLine($"    -----------------------");

                        // Relay states use the low nibble of Data[12], with bit 0 for door 1.
                        BitArray doorRelayBitsArray = new BitArray(new int[] { e.Data[12] })
                        {
                            Length = 8
                        };
                        bool[] doorRelay = new bool[doorRelayBitsArray.Count];
                        doorRelayBitsArray.CopyTo(doorRelay, 0);

                        for (int i = 0; i < doorCount; i++)
                        {
                            sb.AppendLine($"\tDoor Relay {i + 1}: {(doorRelay[i] ? "Active" : "Off")}");
                            functions.DoorRelayState.Add(doorRelay[i] ? RelayEnum.Activate : RelayEnum.Deactivate);
                        }
                        sb.AppendLine($"    -----------------------");
                        try
                        {
                            // Needs at least 27 data bytes, for the six serial characters at
                            // Data[21] to Data[26].
                            if (e.Data.Length > 26)
                            {
                                var serialBytes = new byte[6];
                                Array.ConstrainedCopy(e.Data, 21, serialBytes, 0, 6);
                                Serial = Encoding.ASCII.GetString(serialBytes);
                            }

                            // Reversing the bits makes tempDoorStates[i] equal to bit 7 - i of
                            // Data[27]. Door 1 is read at i = 4, which is bit 3, and door 4 at bit
                            // 0.
                            if (e.Data.Length > 27)
                            {
                                BitArray doorMonitorBitArray = new BitArray(new int[] { e.Data[27] })
                                {
                                    Length = 8
                                };
                                bool[] doorStates = new bool[doorMonitorBitArray.Count];
                                doorMonitorBitArray.CopyTo(doorStates, 0);

                                var tempDoorStates = doorStates.Reverse().ToList();

                                for (int i = 4; i < doorCount + 4; i++)
                                {
                                    sb.AppendLine($"\tDoor Contact {i + 1}: {(door[i] ? "Open" : "Closed")}");
                                    functions.DoorContactState.Add(tempDoorStates[i] ? DoorContactEnum.Open : DoorContactEnum.Closed);
                                }
                                functions.DoorMonitoring = true;
                            }
                            else
                            {
                                // Short heartbeats take contacts from the low nibble of Data[7],
                                // where a set bit means Closed.
                                for (int i = 0; i < doorCount; i++)
                                {
                                    sb.AppendLine($"\tDoor Contact {i + 1}: {(door[i] ? "Closed" : "Open")}");
                                    functions.DoorContactState.Add(door[i] ? DoorContactEnum.Closed : DoorContactEnum.Open);
                                }
                            }
                            sb.AppendLine($"    -----------------------");
                        }
                        catch (Exception ex)
                        {
                            Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                        }

                        // Replaced on every door heartbeat, and SendBatchDoorCards reads it to
                        // size its chunks.
                        Tag = functions;

                        OnHeartbeat(new DoorControllerHeartbeat
                        {
                            ControllerID = ControllerID,
                            Time = dateTime,
                            ControllerFunctions = functions
                        });
                    }
                    catch (Exception ex)
                    {
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }
                    #endregion

                    break;

                case ControllerTypeEnum.Elevator:
                    #region TryLogic Block
                    try
                    {
                        if (e.Data == null)
                        {
                            return;
                        }

                        var dateTime = GetDatetime(e.Data[6], e.Data[5], e.Data[4], e.Data[3], e.Data[2], e.Data[1] + 2000);

                        // Used when the heartbeat does not give a batch size above 1.
                        var maxBatchUpload = 1;
                        // Eight bytes give 64 floor bits in order. Floor k is bit (k - 1) % 8 of
                        // Data[9 + (k - 1) / 8]; for example, floor 10 is bit 1 of Data[10].
                        var floorStatus = new int[] { e.Data[9], e.Data[10], e.Data[11], e.Data[12], e.Data[13], e.Data[14], e.Data[15], e.Data[16] };
                        var floorStatusBitArray = new List<bool>();

                        for (int i = 0; i < floorStatus.Length; i++)
                        {
                            BitArray doorRelayBitsArray = new BitArray(new int[] { floorStatus[i] })
                            {
                                Length = 8
                            };
                            bool[] doorRelay = new bool[doorRelayBitsArray.Count];
                            doorRelayBitsArray.CopyTo(doorRelay, 0);

                            floorStatusBitArray.AddRange(doorRelay);
                        }

                        // Any value other than 0x06 in Data[17] ends the link, and the rest of the
                        // heartbeat is still parsed and raised.
                        if (e.Data.Count() > 17 && e.Data[17] != 0x06)
                        {
                            Disconnect();
                        }

                        if (e.Data.Count() > 18 && e.Data[18] > 1)
                        {
                            maxBatchUpload = e.Data[18];
                        }

                        // Four bytes give a four-part version. For example, bytes 1, 2, 3, 4 give
                        // 1.2.3.4.
                        if (e.Data.Count() > 28 && System.Version.TryParse(string.Join(".", e.Data[25], e.Data[26], e.Data[27], e.Data[28]).ToString(), out var applicationVersion))
                        {
                            Version = applicationVersion;
                        }

                        // Each of Data[29] to Data[34] is taken as one character.
                        if (e.Data.Count() > 34)
                        {
                            string serial = String.Join("",(char)e.Data[29], (char)e.Data[30], (char)e.Data[31], (char)e.Data[32], (char)e.Data[33], (char)e.Data[34]);
                            Serial = serial;
                        }

                        sb.AppendLine($"\nElevator Controller Heartbeat: {dateTime.ToString("d/MM/yyyy h:mm:ss")}");
                        sb.AppendLine($"    ========================");
                        sb.AppendLine($"\tMax Batch Card Upload {maxBatchUpload}");
                        sb.AppendLine($"\tSerial No: {Serial}");
                        sb.AppendLine($"\tVersion: {Version}");
                        sb.AppendLine();

                        var elevatorRelayState = new List<RelayEnum>();
                        for (int i = 0; i < floorStatusBitArray.Count; i++)
                        {
                            elevatorRelayState.Add(floorStatusBitArray[i] ? RelayEnum.Activate : RelayEnum.Deactivate);

                            if (floorStatusBitArray[i])
                            {
                                sb.AppendLine($"Elevator Floor Status [{i + 1}]: {(floorStatusBitArray[i] ? "Active" : "Disabled")}");
                            }
                        }

                        // Stored as a boxed int, which is the type SendBatchElevatorCards requires
                        // in Tag.
                        Tag = maxBatchUpload;

                        OnHeartbeat(new ElevatorControllerHeartbeat
                        {
                            ControllerID = ControllerID,
                            Time = dateTime,
                            ElevatorRelayState = elevatorRelayState,
                            MaxBatchCardUpload = maxBatchUpload
                        });
                    }
                    catch (Exception ex)
                    {
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }
                    #endregion

                    break;
            }

            Logging.Log(sb.ToString(), Logging.LoggingLevel.Debug);
            #endregion
        }

        /// <summary>
        /// Logs a card state record and raises no event. The card ID is two bytes, low byte first:
        /// Data[0] = 0x34 and Data[1] = 0x12 give 0x1234, or 4660.
        /// </summary>
        private void ParseCardStateRecord(Frame e)
        {
            StringBuilder sb = new StringBuilder();

            var cardID = ((e.Data[0]) + (e.Data[1] * 256));
            // Any nonzero byte counts as true.
            var cardState = Convert.ToBoolean((e.Data[2]));
            var serial = e.Data[3];
            var numberOfRecords = e.Data[4];

            sb.AppendLine($"Anti-Pass Status");
            sb.AppendLine($"\tCard ID: {cardID}");
            sb.AppendLine($"\tCard State: {cardState}");
            sb.AppendLine($"\tRecord Serial: {serial}");
            sb.AppendLine($"\tRecords To Follow: {numberOfRecords}");

            Logging.Log(sb.ToString(), Logging.LoggingLevel.Debug);
        }

        /// <summary>
        /// Decodes a swipe record by DeviceType and raises CardSwipeEvent with the matching
        /// response type. Other device types only log an empty string. A record shorter than its
        /// layout throws to ParseBytes' catch after the swipe has already been acknowledged.
        /// </summary>
        private void ParseCardSwipeRecord(Frame e)
        {
            #region Switch

            StringBuilder sb = new StringBuilder();

            if (DeviceType == ControllerTypeEnum.Door)
            {
                #region Data Byte Index
                /*
                    OrganisedData[0] - CardID Byte 1
                    OrganisedData[1] - CardID Byte 2
                    OrganisedData[2] - CardID Byte 3
                    OrganisedData[3] - CardID Byte 4
                    OrganisedData[4] - Second
                    OrganisedData[5] - Minute
                    OrganisedData[6] - Hour
                    OrganisedData[7] - Day
                    OrganisedData[8] - Month
                    OrganisedData[9] - Year
                    OrganisedData[10] - EventID
                    OrganisedData[11] - DoorNumber
                    OrganisedData[12] - NumbersOfEventFollowing
                    OrganisedData[13] - Serial
                 */
                #endregion

                var cardNumber = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { e.Data[3], e.Data[2], e.Data[1], e.Data[0] }), 16);
                // The door path gives the helper the card bytes in reverse order, with Data[3]
                // first, while the elevator path below keeps Data[0] first.
                DateTime eventDataTime = GetDatetime(e.Data[4], e.Data[5], e.Data[6], e.Data[7], e.Data[8], (e.Data[9] + 2000));
                int eventID = e.Data[10];
                int doorNumber = e.Data[11];
                int totalEvents = e.Data[12];
                int serial = e.Data[13];

                sb.AppendLine($"Card Swipe: {eventDataTime.ToString("d/MM/yyyy h:mm:ss")}");
                sb.AppendLine($"\tDoor: {doorNumber}");
                sb.AppendLine($"\t Card#: {cardNumber} ---> {eventID}");
                sb.AppendLine($"\tRecord Serial: {serial}");
                sb.AppendLine($"\tRecords To Follow: {totalEvents}");

                OnCardSwipeEvent(new DoorCardSwipeEventResponse
                {
                    CardNumber = cardNumber,
                    ControllerID = ControllerID,
                    DoorNumber = doorNumber,
                    EventID = eventID,
                    EventsToFollow = totalEvents,
                    Time = eventDataTime,
                    Serial = serial
                });
            }
            else if (DeviceType == ControllerTypeEnum.Elevator)
            {
                #region Data Byte Index
                /*
                        OrganisedData[0] - CardID Byte 1
                        OrganisedData[1] - CardID Byte 2
                        OrganisedData[2] - CardID Byte 3
                        OrganisedData[3] - CardID Byte 4
                        OrganisedData[4] - Second
                        OrganisedData[5] - Minute
                        OrganisedData[6] - Hour
                        OrganisedData[7] - Day
                        OrganisedData[8] - Month
                        OrganisedData[9] - Year
                        OrganisedData[10] - EventID
                        OrganisedData[11] - FloorID
                        OrganisedData[12] - Direction
                        OrganisedData[13] - Reader
                        OrganisedData[14] - IsAlarmRecord
                        OrganisedData[15] - RecordToFollow
                        OrganisedData[16] - Serial
                    */
                #endregion

                var cardNumber = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { e.Data[0], e.Data[1], e.Data[2], e.Data[3] }), 16);
                // Same date layout as door records. The fields after EventID differ: floor,
                // direction, reader and an alarm flag come before the count and serial.
                DateTime eventDataTime = GetDatetime(e.Data[4], e.Data[5], e.Data[6], e.Data[7], e.Data[8], (e.Data[9] + 2000));
                int eventID = e.Data[10];
                int floorID = e.Data[11];
                int totalEvents = e.Data[15];
                int serial = e.Data[16];
                int direction = e.Data[12];
                int reader = e.Data[13];
                int isAlarmRecord = e.Data[14];

                sb.AppendLine($"\nCard Swipe: {eventDataTime.ToString("d/MM/yyyy h:mm:ss")}");
                sb.AppendLine($"\tFloor: {floorID}");
                sb.AppendLine($"\tCard#: {cardNumber} ---> {eventID}");
                sb.AppendLine($"\tDirection: {direction}");
                sb.AppendLine($"\tReader: {reader}");
                sb.AppendLine($"\tIs Alarm Record: {isAlarmRecord}");
                sb.AppendLine($"\tRecord Serial: {serial}");
                sb.AppendLine($"\tRecords To Follow: {totalEvents}");

                OnCardSwipeEvent(new ElevatorCardSwipeEventResponse
                {
                    CardNumber = cardNumber,
                    ControllerID = ControllerID,
                    FloorNumber = floorID,
                    EventID = eventID,
                    EventsToFollow = totalEvents,
                    Time = eventDataTime,
                    Serial = serial,
                    Direction = direction,
                    Reader = reader,
                    IsAlarmRecord = isAlarmRecord
                });
            }

            Logging.Log(sb.ToString(), Logging.LoggingLevel.Debug);
            #endregion
        }

        /// <summary>
        /// Data[0] to Data[5] hold second, minute, hour, day, month and the year offset from 2000,
        /// followed by event, door, records to follow and the serial that AckAlarm has already
        /// echoed.
        /// </summary>
        private void ParseAlarmRecord(Frame e)
        {
            StringBuilder sb = new StringBuilder();

            DateTime eventDataTime = GetDatetime(e.Data[0], e.Data[1], e.Data[2], e.Data[3], e.Data[4], (e.Data[5] + 2000));
            int eventID = e.Data[6];
            int doorNumber = e.Data[7];
            int totalEvents = e.Data[8];
            int serial = e.Data[9];

            sb.AppendLine($"Alarm Status: {eventDataTime.ToString("d/MM/yyyy h:mm:ss")}");
            sb.AppendLine($"\tDoor: {doorNumber}");
            sb.AppendLine($"\tEvent# {eventID}");
            sb.AppendLine($"\tRecord Serial: {serial}");
            sb.AppendLine($"\tRecords To Follow: {totalEvents}");

            OnAlarmEvent(new AlarmEventResponse
            {
                ControllerID = ControllerID,
                DoorNumber = doorNumber,
                EventID = eventID,
                EventsToFollow = totalEvents,
                Serial = serial,
                Time = eventDataTime
            });

            Logging.Log(sb.ToString(), Logging.LoggingLevel.Debug);
        }

        #endregion
        #region Batch Upload Cards

        /// <summary>
        /// Sends the cards in chunks of the size from the last door heartbeat. For example, 50
        /// cards with a size of 20 go as 20, 20 and 10 at positions 1, 21 and 41, with instruction
        /// counts 1, 2 and 3. A chunk counts as accepted only when the reply has exactly three data
        /// bytes and byte 1 equals the instruction count.
        /// </summary>
        public async Task<bool> SendBatchDoorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (DeviceType != ControllerTypeEnum.Door)
            {
                return false;
            }

            // Tag holds ControllerFunctions only after a door heartbeat has been parsed.
            if (Tag == null || !(Tag is ControllerFunctions))
            {
                return false;
            }

            var functions = (Tag as ControllerFunctions);
            var tempCards = new List<CardDetails>();
            tempCards.AddRange(cards);
            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;
            // Pauses the status loop and record handling, so the controller's replies to the
            // upload are not mixed with acknowledgements.
            IsSyncing = true;
            while (tempCards.Count > 0)
            {
                #region Try/Catch

                try
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }

                    // A chunk rejected four times in a row stops the upload. Each of those
                    // attempts already includes the retries in SendInstructionWithResponse.
                    if (retries > 3)
                    {
                        IsSyncing = false;
                        OnBatchCardUploadComplete(false);
                        return false;
                    }

                    var maxUpload = 18;
                    maxUpload = functions.MaxBatchCardUpload;

                    var cardsToUpload = tempCards.Take(maxUpload).ToList();

                    var function = Card.BatchDoorCards(cardsToUpload, functions, cardPosition, instructionCount);
                    var response = await SendInstructionWithResponse(function);

                    // Uploaded reports the last data byte of the controller's reply, not the
                    // number of cards sent.
                    if (response.Response != null && response.Response.Data != null && response.Response.Data.Count() == 3 && response.Response.Data[1] == instructionCount)
                    {
                        OnBatchCardUploadStatus(new BatchCountEventResponse
                        {
                            Uploaded = response.Response.OrganisedData.Data.Last(),
                            ControllerID = ControllerID
                        });
                        retries = 0;
                        cardPosition += cardsToUpload.Count;
                        instructionCount++;

                        // Advances past exactly the cards just sent, or clears the list on the
                        // last chunk.
                        if (tempCards.Count >= maxUpload)
                        {
                            tempCards.RemoveRange(0, maxUpload);
                        }
                        else
                        {
                            tempCards.RemoveRange(0, tempCards.Count);
                        }
                    }
                    else
                    {
                        retries++;
                        await Task.Delay(200);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    IsSyncing = false;
                    OnBatchCardUploadComplete(false);
                    return false;
                }

                #endregion
            }

            // Runs after success and after cancellation alike. Disconnect and Connect start the
            // link again from scratch before the result is reported.
            await Task.Delay(1000);
            Disconnect();
            await Task.Delay(2000);
            await Connect();

            if (tempCards.Count == 0)
            {
                IsSyncing = false;
                OnBatchCardUploadComplete(true);
                return true;
            }
            else
            {
                IsSyncing = false;
                OnBatchCardUploadComplete(false);
                return false;
            }
        }

        /// <summary>
        /// Works like SendBatchDoorCards, with the chunk size taken from the int in Tag. For
        /// example, 100 cards with a size of 40 go as 40, 40 and 20, and only the last chunk is
        /// flagged as the last section.
        /// </summary>
        public async Task<bool> SendBatchElevatorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (DeviceType != ControllerTypeEnum.Elevator)
            {
                return false;
            }

            if (Tag == null || !(Tag is int))
            {
                return false;
            }

            var tempCards = new List<CardDetails>();
            tempCards.AddRange(cards);
            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;
            bool isLastSection = false;
            IsSyncing = true;
            while (tempCards.Count > 0)
            {
                #region Try/Catch

                try
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }

                    if (retries > 3)
                    {
                        IsSyncing = false;
                        OnBatchCardUploadComplete(false);
                        return false;
                    }

                    var maxUpload = 40;
                    maxUpload = (int)Tag;

                    // Remaining cards equal to the chunk size also count as the last section,
                    // because that chunk empties the list.
                    if (tempCards.Count > maxUpload)
                    {
                        isLastSection = false;
                    }
                    else
                    {
                        isLastSection = true;
                    }

                    var cardsToUpload = tempCards.Take(maxUpload).ToList();

                    var function = Card.BatchElevatorCards(cardsToUpload, isLastSection, cardPosition, instructionCount);
                    var response = await SendInstructionWithResponse(function);

                    if (response.Response != null && response.Response.Data != null && response.Response.Data.Count() == 3 && response.Response.Data[1] == instructionCount)
                    {
                        // Reports the number of cards sent in the chunk, unlike the door upload,
                        // which reports a byte from the reply.
                        OnBatchCardUploadStatus(new BatchCountEventResponse
                        {
                            Uploaded = cardsToUpload.Count,
                            ControllerID = ControllerID
                        });
                        retries = 0;
                        cardPosition += cardsToUpload.Count;
                        instructionCount++;

                        if (tempCards.Count >= maxUpload)
                        {
                            tempCards.RemoveRange(0, maxUpload);
                        }
                        else
                        {
                            tempCards.RemoveRange(0, tempCards.Count);
                        }
                    }
                    else
                    {
                        retries++;
                        await Task.Delay(200);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    IsSyncing = false;
                    OnBatchCardUploadComplete(false);
                    return false;
                }

                #endregion
            }

            // The same reconnect as the door upload, which also clears IsSyncing only after
            // Connect returns.
            await Task.Delay(1000);
            Disconnect();
            await Task.Delay(2000);
            await Connect();

            if (tempCards.Count == 0)
            {
                IsSyncing = false;
                OnBatchCardUploadComplete(true);
                return true;
            }
            else
            {
                IsSyncing = false;
                OnBatchCardUploadComplete(false);
                return false;
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Year, month and day come from the controller, so an impossible value such as month 13
        /// gives DateTime's default value instead of an exception.
        /// </summary>
        private DateTime GetDatetime(byte Second, byte Minute, byte Hour, byte Day, byte Month, int Year)
        {
            #region try/catch

            try
            {
                return new DateTime(Year, Month, Day, Hour, Minute, Second);
            }
            catch
            {
                return new DateTime();
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Connecting lasts from Connect until the first verified frame. Disabled follows Enabled
        /// being false, and Error marks a disconnect that failed or did not finish within 10
        /// seconds.
        /// </summary>
        public enum ConnectionState
        {
            Disconnected = 0,
            Connected = 1,
            Disconnecting = 2,
            Connecting = 3,
            Idle = 4,
            Disabled = 5,
            Error = 6
        }
    }
}
