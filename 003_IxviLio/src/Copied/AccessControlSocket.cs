/*
 * Keeps a TCP link to one door or elevator controller and cuts its byte stream into checksummed
 * frames. Card state, swipe, alarm and heartbeat frames are acknowledged at once and raised as
 * events, unless IsSyncing drops them; other frames wait in _ListResponseFrames for
 * SendCommandWithResponse to claim. Connect starts a status loop that ticks every 20 seconds. The
 * loop uses the _connected counter, which each verified frame resets, to probe a quiet link and to
 * rebuild a stale one. A parsed heartbeat stores the controller's limits in Tag, which the batch
 * card uploads require. Socket callbacks, thread-pool tasks and callers all share the socket, the
 * flags and the frame lists.
 */
using IxviLio.Instruction;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxviLio.Copied
{
    /// <summary>
    /// DeviceType is fixed at construction and picks the data layout that each parser and
    /// acknowledgement reads. A device type other than Door or Elevator gets no replies matched and
    /// no heartbeat parsed.
    /// </summary>
    public class AccessControlSocket
    {

        /// <summary>
        /// True from the moment Receive begins a read until ReceiveCallback ends it, or until
        /// Disconnect or an error clears it, so at most one BeginReceive is pending at a time.
        /// </summary>
        private bool _isWaitingToReceive;
        /// <summary>
        /// Backing store for Tag. Heartbeat parsing fills it with ControllerFunctions for doors or
        /// with an int batch size for elevators.
        /// </summary>
        private object _tag;
        private bool _enabled;
        private byte _controllerAddress;
        /// <summary>
        /// Loop condition of the status loop. StopTimer clears it and the loop ends after its
        /// current delay; OnTimerEvent sets it.
        /// </summary>
        private bool _statusTimerEnabled;
        /// <summary>
        /// Set inside the loop body and cleared only after the loop task ends, so OnTimerEvent can
        /// tell a loop that is still running from no loop at all.
        /// </summary>
        private bool isTimerRunning;
        /// <summary>
        /// The current link. Connect swaps a socket in only after TryConnect returns a connected
        /// one; a failed attempt leaves the old value in place.
        /// </summary>
        private Socket Socket;
        private int _controllerId;
        private ConnectionState _connectionStatus;
        private bool _isParseLoopRunning;

        /// <summary>
        /// Each instance has its own wait handles, so one controller's callback releases only its
        /// own wait.
        /// </summary>
        private AutoResetEvent connectDone = new AutoResetEvent(false);
        private AutoResetEvent disconnectDone = new AutoResetEvent(false);
        private AutoResetEvent sendDone = new AutoResetEvent(false);
        // The start of a frame that the last read cut off, joined to the next read.
        private readonly List<byte> pendingBytes = new List<byte>();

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
        /// Raised by the status loop on each tick that finds the controller disabled or
        /// unreachable, and by Disconnect after a clean disconnect. It carries the state at that
        /// moment.
        /// </summary>
        public event EventHandler<TimeOutResponse> ControllerTimedOut;
        protected virtual void OnControllerTimedOut(TimeOutResponse e)
        {
            ControllerTimedOut?.Invoke(this, e);
        }

        /// <summary>
        /// Carries each raw read before framing, so one frame can be split across two events, or
        /// one event can hold several frames.
        /// </summary>
        public event EventHandler<byte[]> DataReceived;
        protected virtual void OnDataReceived(byte[] e)
        {
            DataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raised after each batch chunk that the controller accepts.
        /// </summary>
        public event EventHandler<BatchCountEventResponse> BatchCardUploadStatus;
        protected virtual void OnBatchCardUploadStatus(BatchCountEventResponse e)
        {
            BatchCardUploadStatus?.Invoke(this, e);
        }

        /// <summary>
        /// Raised once per batch upload call, with true only when every card was accepted.
        /// </summary>
        public event EventHandler<bool> BatchCardUploadComplete;
        protected virtual void OnBatchCardUploadComplete(bool e)
        {
            BatchCardUploadComplete?.Invoke(this, e);
        }

        public event EventHandler<AlarmEventResponse> AlarmEvent;
        protected virtual void OnAlarmEvent(AlarmEventResponse e)
        {
            AlarmEvent?.Invoke(this, e);
        }

        public event EventHandler<CardSwipeEventResponse> CardSwipeEvent;
        protected virtual void OnCardSwipeEvent(CardSwipeEventResponse e)
        {
            CardSwipeEvent?.Invoke(this, e);
        }

        public event EventHandler<CardStateEventResponse> CardStateEvent;
        protected virtual void OnCardStateEvent(CardStateEventResponse e)
        {
            CardStateEvent?.Invoke(this, e);
        }

        public event EventHandler<HeartbeatResponse> Heartbeat;
        protected virtual void OnHeartbeat(HeartbeatResponse e)
        {
            Heartbeat?.Invoke(this, e);
        }

        /// <summary>
        /// Raised for a reply frame whose single data byte is 0x06. UnsuccessfulResponse below gets
        /// the frames whose byte is 0x15.
        /// </summary>
        public event EventHandler<Frame> SuccessfulResponse;
        protected virtual void OnSuccessfulResponse(Frame e)
        {
            SuccessfulResponse?.Invoke(this, e);
        }

        public event EventHandler<Frame> UnsuccessfulResponse;
        protected virtual void OnUnsuccessfulResponse(Frame e)
        {
            UnsuccessfulResponse?.Invoke(this, e);
        }

        public event EventHandler<string> Error;
        protected virtual void OnError(string e)
        {
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// Raised only by the ConnectionStatus setter, and only when the value changes.
        /// </summary>
        public event EventHandler<ConnectionState> ConnectionStatusChanged;
        protected virtual void OnConnectionStatus(ConnectionState e)
        {
            ConnectionStatusChanged?.Invoke(this, e);
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// The change event is raised before the field is written, so a handler that reads
        /// ConnectionStatus still sees the previous state. Setting the same value again raises
        /// nothing.
        /// </summary>
        public ConnectionState ConnectionStatus
        {
            get { return _connectionStatus; }
            set
            {
                if (_connectionStatus != value)
                {
                    OnConnectionStatus(value);
                }
                _connectionStatus = value;
            }
        }

        public enum ConnectionState
        {
            Disconnected,
            Connected,
            Disconnecting,
            Connecting,
            Idle,
            Disabled,
            Error
        }

        /// <summary>
        /// While true, card state, swipe and alarm frames are taken off the queue with no
        /// acknowledgement, parsing or event. Heartbeats and replies are still handled.
        /// </summary>
        public bool IsSyncing { get; set; }

        public bool Connected
        {
            get
            {
                // Once _connected reaches 8 the link reads as down, even if the socket itself is
                // open.
                if (!IsSocketConnected(Socket) || _connected >= 8)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public ControllerTypeEnum DeviceType
        {
            get; private set;
        }

        public IPEndPoint EndPoint
        {
            get; private set;
        }

        /// <summary>
        /// Null until a heartbeat sets it.
        /// </summary>
        public Version Version
        {
            get; private set;
        }

        /// <summary>
        /// Set from heartbeats that carry enough data bytes. It stays null before that, so
        /// heartbeat logs print an empty serial.
        /// </summary>
        public string Serial
        {
            get; private set;
        }

        public int ControllerID
        {
            get { return _controllerId; }
        }

        public byte ControllerAddress
        {
            get { return _controllerAddress; }
        }

        /// <summary>
        /// A frame in the parse queue. Locked stays true while ParseBytes is still filling it, so
        /// the dispatch loop does not discard a half-built frame.
        /// </summary>
        public class WorkingFrame
        {
            public Frame Frame { get; set; }
            public bool Locked { get; set; }
        }

        /// <summary>
        /// Frames cut from the stream and waiting for dispatch. ParseBytes fills and drains it in
        /// the same call.
        /// </summary>
        private List<WorkingFrame> response = new List<WorkingFrame>();
        /// <summary>
        /// Reply frames waiting for ResponseFrame, in arrival order. Adds and removes lock on the
        /// list itself, and each entry carries the TimeStamp that the purge uses.
        /// </summary>
        private List<Frame> _ListResponseFrames = new List<Frame>();

        /// <summary>
        /// Context for one pending read. Each Receive makes a new one that holds the socket the
        /// read was begun on, so ReceiveCallback ends the read on that socket even if the Socket
        /// field has since changed. One read takes at most 256 bytes, so a longer frame arrives
        /// over several reads and ParseBytes joins them.
        /// </summary>
        private class StateObject
        {
            // Client socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public const int BufferSize = 256;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data.  
            public List<byte> _buffer = new List<byte>();
        }

        // The OEM Code issued by the manufacturer
        public int OEMCode = 23456;

        /// <summary>
        /// Counts status ticks since the last verified frame. Each verified frame sets it to 0, a
        /// clean disconnect or a disabled tick sets it to 5, and other ticks raise it. Traced on a
        /// silent link from 0: plain ticks take it to 3, probes are sent at 3 and 4, the next tick
        /// takes 5 to 6, and at 6 the link is rebuilt, on the seventh tick.
        /// </summary>
        private int _connected = 5;

        /// <summary>
        /// Nothing is opened here; Connect opens the link. An unparsable ip throws before
        /// DeviceType or EndPoint is set, and a port that IPEndPoint rejects is rethrown as "Cannot
        /// Parse Endpoint".
        /// </summary>
        public AccessControlSocket(string ip, int port, ControllerTypeEnum type, bool enabled = true, int controllerId = 0, byte controllerAddress = 0)
        {
            Enabled = enabled;
            _controllerId = controllerId;
            _controllerAddress = controllerAddress;

            if (IPAddress.TryParse(ip, out IPAddress i))
            {
                DeviceType = type;
                try
                {
                    EndPoint = new IPEndPoint(i, port);
                }
                catch (Exception e)
                {
                    throw new Exception("Cannot Parse Endpoint", e.InnerException);
                }
                // Only logs. The status loop is started later, by Connect through StartTimer.
                SetTimer();
            }
            else
            {
                throw new Exception("Invalid IP Address");
            }
        }

        /// <summary>
        /// The loop flag is cleared before Disconnect, and Disconnect clears it again when a link
        /// is up. Every failure is swallowed, so this always returns.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopTimer();
            }
            catch
            {

            }
            try
            {
                Disconnect();

                if (Socket != null)
                {
                    Socket.Close();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Events raised after this call, including TimeOutResponse values, carry the new id.
        /// </summary>
        public void UpdateControllerID(int controllerId)
        {
            _controllerId = controllerId;
        }

        /// <summary>
        /// Used from the next SendCommandWithResponse onwards.
        /// </summary>
        public void UpdateControllerAddress(byte controllerAddress)
        {
            _controllerAddress = controllerAddress;
        }

        /// <summary>
        /// The returned task carries any exception to the awaiting caller. The link is rebuilt
        /// only if it was connected; otherwise the new endpoint is used on the next Connect.
        /// </summary>
        public async Task UpdateControllerNetwork(string ipAddress, int port)
        {
            if (IPAddress.TryParse(ipAddress, out IPAddress i))
            {

                try
                {
                    EndPoint = new IPEndPoint(i, port);
                }
                catch (Exception e)
                {
                    throw new Exception("Cannot Parse Endpoint", e.InnerException);
                }
                // Socket.Connected is checked rather than Connected, so the link is rebuilt even
                // when the status counter marks the controller as silent.
                if (Socket != null && Socket.Connected)
                {
                    Disconnect();
                    if (Enabled)
                    {
                        // Connect restarts the status loop that Disconnect stopped.
                        await Connect();
                    }
                }
            }
            else
            {
                throw new Exception("Invalid IP Address");
            }
        }

        private void SetTimer()
        {
            Logging.Log("Initialising Timer", Logging.LoggingLevel.Info);
        }

        /// <summary>
        /// Starts the loop with a 20000 ms delay between ticks. OnTimerEvent is async void, so this
        /// returns as soon as the loop has been handed to the thread pool.
        /// </summary>
        private void StartTimer()
        {
            Logging.Log("Starting Timer", Logging.LoggingLevel.Info);
            OnTimerEvent(20000);
        }

        /// <summary>
        /// Only clears the flag. A loop that is already running finishes its current tick and
        /// delay, up to 20 seconds, before it sees the flag and ends.
        /// </summary>
        private void StopTimer()
        {
            Logging.Log("Stopping Timer", Logging.LoggingLevel.Info);
            _statusTimerEnabled = false;
        }

        /// <summary>
        /// One loop per instance. Each tick runs exactly one branch of the if/else chain, chosen
        /// from Enabled, Connected and _connected, and then waits delay ms.
        /// </summary>
        private async void OnTimerEvent(int delay = 20000)
        {
            // A loop that is still running after StopTimer is kept going rather than started again.
            if (isTimerRunning) { _statusTimerEnabled = true; return; }
            // The flag is set but no loop is running yet, which means another call has already
            // claimed the start, so this call backs out.
            if (_statusTimerEnabled) { return; }

            _statusTimerEnabled = true;
            await Task.Run(async () =>
            {
                while (_statusTimerEnabled)
                {
                    try
                    {
                        // Set on every tick, so a StartTimer call made during the loop's life
                        // finds it true.
                        isTimerRunning = true;
                        Logging.Log($"\r{EndPoint} - Connection Status: {(Enabled ? (Connected ? "Connected" : "Not Connected") : "Disabled")}", Logging.LoggingLevel.Info);
                        // Disabled while the link is up: the link is dropped, and the next tick
                        // lands in the Disabled branch below.
                        if (Enabled == false && Connected)
                        {
                            Disconnect();
                        }
                        else if (Enabled == false)
                        {
                            // Disabled with no link: this is reported on every tick, and the
                            // counter is parked at 5, so enabling later starts the count from
                            // there.
                            ConnectionStatus = ConnectionState.Disabled;
                            OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                            _connected = 5;
                        }
                        else if (!Connected)
                        {
                            // Enabled but down: the state is reported, cleaned up and reconnected
                            // on this tick. Connect returns at once if another attempt is already
                            // Connecting.
                            ConnectionStatus = ConnectionState.Disconnected;
                            OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                            Disconnect();
                            await Connect();
                        }
                        else if (_connected > 2 && _connected < 5 && Connected)
                        {
                            // Each probe counts, so a controller that stays silent is rebuilt once
                            // the counter passes 5.
                            _connected++;
                            // Elevator controllers get no probe, only the pending read below.
                            if (DeviceType == ControllerTypeEnum.Door)
                            {
                                // A read still pending is left to finish; Receive below starts one
                                // only when none is.
                                try
                                {
                                    // A fixed probe frame sent without going through Send, so it
                                    // neither waits for sendDone nor triggers Send's reconnect.
                                    byte[] b = { 0x02, 0x00, 0x56, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 };
                                    Socket?.BeginSend(b, 0, b.Length, SocketFlags.None, new AsyncCallback(SendCallback), Socket);
                                }
                                catch
                                {

                                }
                            }
                            // Makes sure a read is pending, so a reply to the probe is seen and
                            // resets the counter.
                            Receive();
                        }
                        else if (_connected > 5 && Connected)
                        {
                            // Two probes went unanswered, so the link is torn down and rebuilt.
                            // Disconnect clears the loop flag, and Connect's StartTimer sets it
                            // again because isTimerRunning is still true, so this same loop keeps
                            // running.
                            Disconnect();
                            await Connect();
                        }
                        else
                        {
                            // Capped at 10, so the counter stays bounded while a link keeps
                            // landing in this branch.
                            if (_connected < 10)
                            {
                                _connected++;
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        // Kept in finally, so a tick that throws still waits before the next tick
                        // instead of spinning.
                        await Task.Delay(delay);
                    }
                }
            });
            // Reached only after StopTimer has ended the loop; OnTimerEvent can then start a fresh
            // one.
            isTimerRunning = false;
        }

        /// <summary>
        /// Poll for read with a 1000-microsecond timeout returns true both when data is waiting and
        /// when the peer has closed. Readable with zero bytes available is taken as closed. A null
        /// socket or a SocketException gives false.
        /// </summary>
        private bool IsSocketConnected(Socket s)
        {
            try
            {
                if (s == null) { return false; }
                if (s != null) { _ = s.Available; }

                return !(s.Poll(1000, SelectMode.SelectRead) && (s.Available == 0)) && s.Connected;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private Socket TryConnect()
        {
            Socket client = null;
            try
            {
                // Create a TCP/IP socket.  
                connectDone.Reset();
                // A new socket is made for each attempt; a socket that has been disconnected is
                // not reused.
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                Logging.Log($"{EndPoint} - Connecting", Logging.LoggingLevel.Info);

                client.BeginConnect(EndPoint, new AsyncCallback(ConnectCallback), client);
                // The wait result is ignored. After at most one second the socket is returned
                // either way, and Connect decides by client.Connected.
                connectDone.WaitOne(1000);
                return client;
            }
            catch (Exception)
            {
                Logging.Log($"{EndPoint} - Error connecting", Logging.LoggingLevel.Error);
                // Only a failure in construction or in BeginConnect reaches here. The socket is
                // disposed and the exception passes on to Connect, which swallows it.
                if (client != null)
                {
                    Logging.Log($"{EndPoint} - Disposing", Logging.LoggingLevel.Warn);
                    client.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Runs on the thread pool. It returns early when an attempt is already Connecting, when
        /// the link is up, or when the controller is disabled. On success it begins the new
        /// socket's first read. ConnectionStatus becomes Connected only later, when a verified
        /// frame arrives.
        /// </summary>
        public async Task Connect()
        {
            await Task.Run(() =>
            {
                try
                {
                    if (ConnectionStatus == ConnectionState.Connecting) { return; }
                    Logging.Log($"{EndPoint} - Connection attempted", Logging.LoggingLevel.Warn);
                    if (Socket != null && Socket.Connected)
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
                    ConnectionStatus = ConnectionState.Connecting;
                    Socket client = TryConnect();
                    if (client != null && client.Connected)
                    {
                        Socket = client;
                        // Receive begins a read only if none is pending. The paths that rebuild
                        // the link call Disconnect first, and Disconnect clears that flag.
                        Receive();
                    }
                    else
                    {
                        // The attempt failed, so a later Connect tries again.
                        ConnectionStatus = ConnectionState.Disconnected;
                    }
                }
                catch
                {

                }
                finally
                {
                    // Every path, early returns included, restarts the status loop here. With a
                    // loop already running, this only keeps it alive.
                    StartTimer();
                }
            });
        }

        /// <summary>
        /// Called by the socket when the connect attempt ends. EndConnect runs only once the socket
        /// reports connected. If anything here throws, connectDone is left unset and TryConnect
        /// waits its full second.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;
                // Complete the connection.  
                if (client != null && client.Connected)
                {
                    client.EndConnect(ar);

                    Logging.Log($"{client.RemoteEndPoint} - Connected", Logging.LoggingLevel.Info);
                }
                // Signal that the connection has been made.  
                connectDone.Set();

            }
            catch (Exception)
            {
                // Connecting turns into Disconnected here, so a later Connect is not turned away
                // by its Connecting guard.
                ConnectionStatus = ConnectionState.Disconnected;
                Logging.Log($"{EndPoint} - No connection could be made to target", Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// With no open link it only clears the read flag and pendingBytes. Otherwise it clears the
        /// loop flag, begins a graceful disconnect that marks the socket for reuse, and waits up to
        /// 10 seconds for DisconnectCallback. A socket still connected after that wait is shut down
        /// and the state set to Error. Otherwise the counter resets to 5 and ControllerTimedOut is
        /// raised.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // A read pending on this socket ends with it, so the next socket can start its own.
                _isWaitingToReceive = false;
                // The start of a frame cut off on this link is not joined to the next link's data.
                pendingBytes.Clear();
                if (Socket != null && Socket.Connected)
                {
                    ConnectionStatus = ConnectionState.Disconnecting;
                    disconnectDone.Reset();
                    // A caller outside the status loop must call Connect afterwards to get the
                    // loop back.
                    StopTimer();

                    Socket.BeginDisconnect(true, new AsyncCallback(DisconnectCallback), Socket);
                    disconnectDone.WaitOne(10000);

                    if (Socket.Connected)
                    {
                        ConnectionStatus = ConnectionState.Error;
                        Logging.Log($"{EndPoint} - Error disconnecting", Logging.LoggingLevel.Warn);
                        Socket.Shutdown(SocketShutdown.Both);
                    }
                    else
                    {
                        // Parks the counter at 5, so a reconnected link is counted from there
                        // until its first verified frame.
                        _connected = 5;
                        ConnectionStatus = ConnectionState.Disconnected;
                        OnControllerTimedOut(new TimeOutResponse(ControllerID, ConnectionStatus));
                        Logging.Log($"{EndPoint} - Disconnected", Logging.LoggingLevel.Info);
                    }
                }
            }
            catch (Exception)
            {
                ConnectionStatus = ConnectionState.Error;
                Logging.Log($"{EndPoint} - Error disconnecting", Logging.LoggingLevel.Warn);
            }
        }

        /// <summary>
        /// Ends the disconnect only when the socket already reports not connected. disconnectDone
        /// is set either way, unless EndDisconnect throws, in which case Disconnect waits its full
        /// 10 seconds.
        /// </summary>
        private void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete the disconnection.  
                if (client != null && !client.Connected)
                {
                    client.EndDisconnect(ar);

                    Logging.Log($"{client.RemoteEndPoint} - Connected", Logging.LoggingLevel.Info);
                }
                disconnectDone.Set();

            }
            catch
            {
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors, which are logged. With the
        /// link up it runs to the end on the caller's thread and blocks it for up to 2 seconds
        /// waiting for SendCallback. When a reconnect is needed it returns to the caller at the
        /// first await, and the bytes go out later, after Connect and a one-second pause.
        /// </summary>
        protected async void Send(byte[] byteData)
        {
            try
            {
                if (Socket != null)
                {
                    if (!Enabled)
                    {
                        Logging.Log($"{EndPoint} - Not enabled: Cannot sending data!", Logging.LoggingLevel.Warn);
                        return;
                    }
                    // Connected also weighs the counter, so a controller that has stayed silent
                    // until the counter reaches 8 triggers a reconnect here even though its socket
                    // is open.
                    if (!Connected)
                    {
                        Disconnect();
                        await Connect();
                        await Task.Delay(1000);
                    }

                    // A link that is up can send before the controller has spoken.
                    if (!Connected)
                    {
                        Logging.Log($"{EndPoint} - Not connected to socket: Cannot sending data!", Logging.LoggingLevel.Warn);
                        return;
                    }

                    // Reset so that a Set left over from an earlier send cannot end this wait at
                    // once. The wait result is ignored, and Send returns after at most 2 seconds.
                    sendDone.Reset();
                    // Begin sending the data to the remote device.  
                    Socket?.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), Socket);

                    Logging.Log($"{EndPoint} - Sending (hex): {BitConverter.ToString(byteData)}", Logging.LoggingLevel.Debug);

                    // Wait until the callback completes.
                    sendDone.WaitOne(2000);
                }
                else
                {
                    Logging.Log($"{EndPoint} - Not connected to socket: Cannot sending data!", Logging.LoggingLevel.Warn);
                }
            }
            catch (Exception e)
            {
                Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// sendDone is set only when EndSend succeeds; on failure Send waits its full 2 seconds.
        /// This callback also completes the status loop's probe sends, whose Set no one waits on.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = client.EndSend(ar);

                Logging.Log($"{EndPoint} - Sent {bytesSent} bytes", Logging.LoggingLevel.Debug);
                // Signal that the send has completed
                sendDone.Set();
            }
            catch (Exception e)
            {
                Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Fire and forget: a null payload is ignored and no reply is awaited.
        /// </summary>
        public void SendInstruction(Payload cmd)
        {
            if (cmd != null)
            {
                Logging.Log($"{EndPoint} - Sending command: {cmd.Description}", Logging.LoggingLevel.Debug);
                Send(cmd.Data);
            }
        }

        /// <summary>
        /// Sends again while the link stays up and no reply matches, pausing 3 seconds after each
        /// miss. The retries &gt; 5 check runs before the send: passes with retries 0 to 5 each
        /// send and miss, and the pass that finds 6 sets exit but still sends once more, so there
        /// are up to seven sends. The same payload object comes back, with Response set only on a
        /// match. A lost link ends the loop at once, and exceptions are swallowed.
        /// </summary>
        public async Task<Payload> SendInstructionWithResponse(Payload function, TimeSpan? timeout = null)
        {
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
                    var result = await SendCommandWithResponse(function, timeout);
                    if(result.Response != null)
                    {
                        retries = 0;
                        exit = true;
                        function = result;
                    }
                    else if (!Connected)
                    {
                        exit = true;
                    }
                    else
                    {
                        retries++;
                        await Task.Delay(3000);
                    }
                }
            }
            catch
            {

            }
            return function;
        }

        /// <summary>
        /// cmd.Data must hold at least five bytes. Index 2 is matched against the reply's
        /// Instruction, and for door controllers index 4 is matched against the reply's door. When
        /// Send has to reconnect it returns before the bytes leave, so the wait below can begin
        /// first.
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
                    _ListResponseFrames.RemoveAll(x => x == null || Equals(x.Instruction, (Instruction.InstructionLookup)cmd.Data[2]) || DateTime.Now - x.TimeStamp > (timeout ?? TimeSpan.FromMilliseconds(2000)));
                Send(cmd.Data);
                // The purge above already applied the same 2-second default.
                if (timeout == null)
                {
                    timeout = TimeSpan.FromMilliseconds(2000);
                }
                // With the link down there is no wait, and Response stays null.
                if (Connected)
                {
                    var result = await ResponseFrame(timeout.Value, (Instruction.InstructionLookup)cmd.Data[2], cmd.Data[1], ControllerAddress, cmd.Data[4]);
                    if (result > -1)
                    {
                        lock (_ListResponseFrames)
                        {
                            // A claimed reply is removed, so one reply satisfies only one command.
                            cmd.Response = _ListResponseFrames[result];
                            _ListResponseFrames.RemoveAt(result);
                        }
                    }
                }
            }
            return cmd;
        }

        /// <summary>
        /// Polls the reply list on a thread-pool thread until it finds a match or the timeout
        /// passes, and returns the index of the first match or -1. Door controllers match on
        /// command and door, elevators on command alone. Other device types never match and always
        /// wait out the timeout.
        /// </summary>
        private async Task<int> ResponseFrame(TimeSpan timeout, Instruction.InstructionLookup cmd, byte trackingByte, byte address, byte door)
        {
            bool exit = false;
            int index = -1;
            Stopwatch stopwatch = new Stopwatch();
            await Task.Run(() =>
           {
               stopwatch.Start();
               while (!exit)
               {
                    try
                    {
               
                   if(_ListResponseFrames != null && _ListResponseFrames.Count > 0)
                   {
                       if (DeviceType == ControllerTypeEnum.Door)
                       {
                           index = _ListResponseFrames.FindIndex(x => (Instruction.InstructionLookup)(x.Instruction) == cmd && x.OrganisedData.Door == door);
                       }
                       else if (DeviceType == ControllerTypeEnum.Elevator)
                       {
                           index = _ListResponseFrames.FindIndex(x => (Instruction.InstructionLookup)(x.Instruction) == cmd);
                       }
                   }
                   // A match found in the same pass in which the timeout expires is still
                   // returned.
                   if (index > -1)
                   {
                       Logging.Log($"{EndPoint} - Response Retrieved: {stopwatch.Elapsed}", Logging.LoggingLevel.Debug);
                       stopwatch.Stop();
                       exit = true;
                   }
                   if (stopwatch.Elapsed > timeout)
                   {
                       Logging.Log($"{EndPoint} - Response Timed Out", Logging.LoggingLevel.Warn);
                       stopwatch.Stop();
                       exit = true;
                   }
                    }
                    catch (Exception)
                    {

                    }
               }
           });
            return index;
        }

        /// <summary>
        /// Begins a read into a fresh 256-byte buffer unless one is already pending. The flag is
        /// set before BeginReceive, so a second call in between starts nothing. A throw clears the
        /// flag so the next call can try again.
        /// </summary>
        private void Receive()
        {
            try
            {
                
                var state = new StateObject
                {
                    workSocket = Socket
                };
                if(!_isWaitingToReceive)
                {
                _isWaitingToReceive = true;
                Socket?.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                }
            }
            catch (Exception e)
            {
                _isWaitingToReceive = false;
                Logging.Log($"{e}", Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Ends one read on the socket it was begun on. If that socket is gone or closed it returns
        /// at once, leaving the flag for Disconnect to clear. Zero bytes means the peer closed, and
        /// nothing is parsed.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket   
                // from the asynchronous state object.  
                var s = (StateObject)ar.AsyncState;
                Socket client = s.workSocket;

                // Retrieve the socket from the state object.  
                if (client == null || !client.Connected) { return; }

                // Read data from the remote device.  
                int bytesRead = client.EndReceive(ar);
                // Cleared before parsing, so the Receive at the end, or a status-loop Receive
                // during parsing, can begin the next read.
                _isWaitingToReceive = false;

                if (bytesRead > 0)
                {
                    // DataReceived handlers and the parser each get their own copy of the bytes.
                    OnDataReceived(s.buffer.Take(bytesRead).ToArray());
                    try
                    {
                        ParseBytes(s.buffer.Take(bytesRead).ToArray());
                    }
                    catch (Exception e)
                    {
                        Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
                    }
                }
                // Checks the Socket field rather than the read's socket, so after a reconnect the
                // chain of reads continues on the new link.
                if (Socket?.Connected == true)
                {
                    Receive();
                }
            }
            catch (Exception e)
            {
                _isWaitingToReceive = false;
                Logging.Log(e.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Answers a heartbeat with an 11-byte frame that copies bytes 1 to 4 of the received
        /// frame. Helpers.CalculateChecksum fills the second-to-last byte, ahead of the closing
        /// byte. Acknowledged is set once Send returns, which does not show that the controller
        /// received it. A frame too short to index throws, the throw is caught, and the frame comes
        /// back unacknowledged.
        /// </summary>
        private Frame AckHeartbeat(Frame frame)
        {
            try
            {
                // response to access control individual hearbeat packet command
                byte[] cmd = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 };
                cmd[cmd.Length - 2] = Instruction.Helpers.CalculateChecksum(cmd, -2);
                Logging.Log($"{EndPoint} - Sending Heartbeat Acknowledgement", Logging.LoggingLevel.Info);
                Send(cmd);
                frame.Acknowledged = true;
            }
            catch
            {

            }
            return frame;
        }

        /// <summary>
        /// Echoes Data[9], which ParseAlarmRecord reads as the record serial, in a 10-byte reply
        /// built the same way as the heartbeat acknowledgement.
        /// </summary>
        private Frame AckAlarm(Frame frame)
        {
            try
            {
                // response to access control clear alarm packet command
                var byteEvent = frame.Data[9];
                byte[] cmd = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 0x01, 0x00, byteEvent, 0x00, 0x03 };
                cmd[cmd.Length - 2] = Instruction.Helpers.CalculateChecksum(cmd, -2);
                Logging.Log($"{EndPoint} - Sending Alarm Acknowledgement", Logging.LoggingLevel.Info);
                Send(cmd);
                frame.Acknowledged = true;
            }
            catch
            {

            }
            return frame;
        }

        /// <summary>
        /// Echoes the swipe record serial, which ParseCardSwipeRecord reads at Data[16] for
        /// elevators and at Data[13] for doors.
        /// </summary>
        private Frame AckSwipe(Frame frame)
        {
            try
            {
                // response to access control clear swipe card packet command
                var byteEvent = (DeviceType == ControllerTypeEnum.Elevator) ? frame.Data[16] : frame.Data[13];
                byte[] cmd = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 0x01, 0x00, byteEvent, 0x00, 0x03 };
                cmd[cmd.Length - 2] = Instruction.Helpers.CalculateChecksum(cmd, -2);
                Logging.Log($"{EndPoint} - Sending Card Swipe Acknowledgement", Logging.LoggingLevel.Info);
                Send(cmd);
                frame.Acknowledged = true;
            }
            catch
            {

            }
            return frame;
        }

        /// <summary>
        /// Echoes Data[3], which ParseCardStateRecord reads as the record serial.
        /// </summary>
        private Frame AckState(Frame frame)
        {
            try
            {
                // response to access control card state packet command
                var byteEvent = frame.Data[3];
                byte[] cmd = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 0x01, 0x00, byteEvent, 0x00, 0x03 };
                cmd[cmd.Length - 2] = Instruction.Helpers.CalculateChecksum(cmd, -2);
                Logging.Log($"{EndPoint} - Sending Card State Acknowledgement", Logging.LoggingLevel.Info);
                Send(cmd);
                frame.Acknowledged = true;
            }
            catch
            {

            }
            return frame;
        }

        /// <summary>
        /// Splits one received chunk into frames laid out as 0x02, random, command, address, door,
        /// lengthL, lengthH, then lengthH data bytes, then a checksum byte and one more byte. A
        /// frame cut off at the end of a read is kept and completed by the next read.
        /// </summary>
        private async void ParseBytes(byte[] recvBytes)
        {
            // Runs synchronously inside ReceiveCallback, so frames are parsed and dispatched in
            // arrival order before that callback begins its next read. A throw anywhere ends this
            // call, and frames still queued in response wait for the next one.
            try
            {
                // The unfinished frame from the previous read goes first, so its bytes join up
                // with this read.
                List<byte> listBuffer = new List<byte>(pendingBytes);
                pendingBytes.Clear();
                listBuffer.AddRange(recvBytes);

                while (listBuffer.Count > 0)
                {
                    // The whole frame must be present: the 7-byte header, its data and the trailer.
                    if (listBuffer[0] == 0x02 && listBuffer.Count > 7 && listBuffer.Count >= 9 + listBuffer[6])
                    {
                        // Example: with listBuffer[6] = 3 the check needs 12 bytes: 7 header
                        // bytes, 3 data bytes, the checksum and the closing byte. An 11-byte
                        // buffer goes to pendingBytes to wait for the next read.
                        List<byte> raw = new List<byte>();

                        // Added locked, before its fields are filled.
                        response.Add(new WorkingFrame { Frame = new Frame { Header = listBuffer.GetRange(0, 7).ToArray() }, Locked = true });
                        raw.AddRange(listBuffer.GetRange(0, 7).ToArray());
                        listBuffer.RemoveRange(0, 7);

                        if (response.Last().Frame.Header != null)
                        {
                            // The same length byte, header index 6, that the completeness check
                            // used.
                            var headerLength = response.Last().Frame.Header.Last();
                            // The completeness check already guarantees that headerLength data
                            // bytes plus two trailer bytes remain, so these inner checks hold for
                            // any frame that reaches them.
                            if (listBuffer.Count > headerLength)
                            {
                                response.Last().Frame.Data = listBuffer.GetRange(0, (int)headerLength).ToArray();
                                raw.AddRange(listBuffer.GetRange(0, (int)headerLength).ToArray());
                                listBuffer.RemoveRange(0, (int)headerLength);
                                if (listBuffer.Count > 1)
                                {
                                    response.Last().Frame.Trailer = listBuffer.GetRange(0, 2).ToArray();
                                    raw.AddRange(listBuffer.GetRange(0, 2).ToArray());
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

                                    // The checksum computed over the whole raw frame is compared
                                    // with the first trailer byte.
                                    response.Last().Frame.IsVerified = ((Instruction.Helpers.CalculateChecksum(raw.ToArray(), -2) == response.Last().Frame.OrganisedData.Checksum) ? true : false);

                                    // Only verified frames get RawFrame and Instruction. A frame
                                    // that fails the checksum keeps both null, which the dispatch
                                    // loop below uses to drop it.
                                    if (response.Last().Frame.IsVerified)
                                    {
                                        response.Last().Frame.RawFrame = raw.ToArray();

                                        // Both device types set Instruction the same way; any
                                        // other type leaves it null.
                                        if (DeviceType == ControllerTypeEnum.Door)
                                        {
                                            response.Last().Frame.Instruction = (Instruction.InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }
                                        else if (DeviceType == ControllerTypeEnum.Elevator)
                                        {
                                            response.Last().Frame.Instruction = (Instruction.InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }
                                    }

                                }
                            }
                        }

                        // The frame is complete and may now be dispatched or dropped.
                        response.Last().Locked = false;

                    }
                    else if (listBuffer[0] != 0x02)
                    {
                        // Bytes before a start byte are dropped one at a time until the stream
                        // lines up on 0x02 again.
                        listBuffer.RemoveAt(0);
                    }
                    else
                    {
                        // A frame that has started but not finished is saved whole, and scanning
                        // stops.
                        pendingBytes.AddRange(listBuffer);
                        break;
                    }
                }
                // Dispatch drains the list from the front. Unverified frames that have neither an
                // Instruction nor a RawFrame are dropped once unlocked. Verified frames are
                // removed and then handled once.
                while (response.Count > 0)
                {
                    // The head of the queue, or null when the queue is empty.
                    var frame = response.Take(1).Count() > 0 ? response[0] : null;
                    if (frame == null)
                    {
                        break;
                    }
                    if (!frame.Frame.IsVerified && frame.Frame.Instruction == null && frame.Frame.RawFrame == null)
                    {
                        if (response.Count > 0 && !frame.Locked) { response.Remove(frame); }
                    }
                    else if (frame.Frame.IsVerified && !frame.Frame.Acknowledged)
                    {
                        // Any verified frame shows the controller is alive: the counter resets and
                        // the state becomes Connected.
                        _connected = 0;
                        ConnectionStatus = ConnectionState.Connected;
                        // Taken off the list before dispatch, so a handler that throws doesn't
                        // leave it at the head.
                        response.Remove(frame);

                        // Event frames are answered before they are parsed, so the acknowledgement
                        // is sent even if a parser throws.
                        switch (frame.Frame.OrganisedData.Command)
                        {
                            case 0x52:
                                // While syncing, the event is dropped unanswered; the frame was
                                // already taken off the queue above.
                                if (!IsSyncing)
                                {
                                    frame.Frame = AckState(frame.Frame);
                                    ParseCardStateRecord(frame.Frame);
                                }
                                break;
                            case 0x53:
                                if (!IsSyncing)
                                {
                                    frame.Frame = AckSwipe(frame.Frame);
                                    ParseCardSwipeRecord(frame.Frame);
                                }
                                break;
                            case 0x54:
                                if (!IsSyncing)
                                {
                                    frame.Frame = AckAlarm(frame.Frame);
                                    ParseAlarmRecord(frame.Frame);
                                }
                                break;
                            // Heartbeats are answered and parsed even while syncing, which keeps
                            // Tag and Version current.
                            case 0x56:
                                frame.Frame = AckHeartbeat(frame.Frame);
                                ParseControllerState(frame.Frame);
                                break;
                            default:
                                // This timestamp is what the purge in SendCommandWithResponse
                                // compares with its timeout.
                                frame.Frame.TimeStamp = DateTime.Now;
                                lock (_ListResponseFrames)
                                    _ListResponseFrames.Add(frame.Frame);
                                // A one-byte reply is read as a status: 0x06 raises
                                // SuccessfulResponse and 0x15 raises UnsuccessfulResponse. Any
                                // other byte, or longer data, raises neither. Either way the frame
                                // stays queued for ResponseFrame to claim.
                                if (frame.Frame.OrganisedData.LengthH == 1)
                                {
                                    if (frame.Frame.OrganisedData.Data[0] == 0x06)
                                    {
                                        frame.Frame.Acknowledged = true;
                                        Logging.Log($"{EndPoint} - {frame.Frame.Instruction}: Success", Logging.LoggingLevel.Info);
                                        OnSuccessfulResponse(frame.Frame);
                                    }
                                    else if (frame.Frame.OrganisedData.Data[0] == 0x15)
                                    {
                                        frame.Frame.Acknowledged = false;
                                        Logging.Log($"{EndPoint} - {frame.Frame.Instruction}: Failed", Logging.LoggingLevel.Warn);
                                        OnUnsuccessfulResponse(frame.Frame);
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes a heartbeat into capabilities and states, stores them in Tag, raises Heartbeat
        /// and logs a readable report. Each device type's parse runs inside its own catch, so a
        /// short or odd frame ends that parse silently. Fields set before the failing step keep
        /// their new values.
        /// </summary>
        private void ParseControllerState(Frame e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            switch (DeviceType)
            {
                case ControllerTypeEnum.Door:
                    try
                    {
                        // Parse Bit 1-2
                        var dt = GetDatetime(e.Data[6], e.Data[5], e.Data[4], e.Data[3], e.Data[2], e.Data[1] + 2000);
                        // Parse Bit 3-4
                        var SystemStatus = Convert.ToByte(e.Data[19] & 0xFF);
                        var AlarmOutputStatus = Convert.ToByte(e.Data[20] & 0xFF);
                        // Its low four bits give the contact states and bits 4 to 7 give the lock
                        // states below.
                        var door = e.Data[7];
                        // Used as feature-flag bits 0, 1, 3, 4 and 5. Each flag counts only when
                        // Data[18] is 0x51 or higher.
                        var doorsLocked = e.Data[10];
                        var ver = e.Data[18];
                        var CardValidity = ((ver >= 0x51) && (doorsLocked & 0x1) == 0x01);
                        var CustomerCode2 = ((ver >= 0x51) && (doorsLocked & 0x2) == 0x2);
                        var NameFunction = ((ver >= 0x51) && (doorsLocked & 0x8) == 0x8);
                        var PinHas4Bytes = ((ver >= 0x51) && (doorsLocked & 0x10) == 0x10);
                        var CardOrPin = ((ver >= 0x51) && (doorsLocked & 0x20) == 0x20);
                        // When Data[18] is 0x5A or higher, Data[8] is taken as is. Below that,
                        // card validity together with the name function gives 20, either one alone
                        // gives 30, and neither gives 45. Example: version 0x55 with flags 0x09
                        // sets bits 0 and 3, giving 20. Below 0x51 all flags read false, giving
                        // 45.
                        int MaxBatchCardUpload = 25;
                        if (ver >= 0x5A)
                        {
                            MaxBatchCardUpload = e.Data[8];
                        }
                        else if (CardValidity)
                        {
                            if (NameFunction)
                            {
                                MaxBatchCardUpload = 20;
                            }
                            else
                            {
                                MaxBatchCardUpload = 30;
                            }
                        }
                        else if (NameFunction)
                        {
                            MaxBatchCardUpload = 30;
                        }
                        else
                        {
                            MaxBatchCardUpload = 45;
                        }
                        // Parse Bit 5-8
                        if (Version.TryParse($"{ver}.0.0.0", out Version v))
                        {
                            // The byte is printed in decimal, so 0x5A gives version 90.0.0.0.
                            Version = v;
                        }
                        // Parse Bit 9
                        byte doorcount = e.Data[11];
                        // Disconnects but keeps parsing. With more than four doors, bits[i + 4]
                        // runs past index 7, and the exception ends this parse in the outer catch,
                        // so Tag and Heartbeat are not updated.
                        if (doorcount > 4)
                        {
                            Disconnect();
                        }
                        // Parse Bit 14
                        ControllerFunctions value = new ControllerFunctions
                        {
                            DoorCount = doorcount,
                            MaxBatchCardUpload = MaxBatchCardUpload,
                            CardValidity = CardValidity,
                            NameFunction = NameFunction,
                            PinHas4Bytes = PinHas4Bytes,
                            CardOrPin = CardOrPin,
                            DoorContactState = new List<DoorContactEnum>(),
                            DoorRelayState = new List<RelayEnum>(),
                            DoorLockState = new List<DoorLockEnum>()
                        };

                        // Length 8 keeps only the low byte, and bits[0] is the least significant
                        // bit. Example: a door byte of 0x30 sets bits 4 and 5, which marks doors 1
                        // and 2 as locked.
                        System.Collections.BitArray secondbyte = new System.Collections.BitArray(new int[] { door })
                        {
                            Length = 8
                        };
                        bool[] bits = new bool[secondbyte.Count];
                        secondbyte.CopyTo(bits, 0);
                        stringBuilder.AppendLine("\nAccess Controller Heartbeat: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                        stringBuilder.AppendLine("    ========================");
                        stringBuilder.AppendLine("\tController Door Count: " + doorcount.ToString());
                        stringBuilder.AppendLine($"\tMax Batch Card Upload {MaxBatchCardUpload}");
                        stringBuilder.AppendLine("\tSerial No: " + Serial);
                        stringBuilder.AppendLine("\tVersion: " + Version?.ToString());
                        stringBuilder.AppendLine("\tOEM Code: " + OEMCode.ToString());
                        stringBuilder.AppendLine();

                        if (value.CardValidity)
                        {
                            stringBuilder.AppendLine("\tCard Validity");
                        }
                        if (CustomerCode2)
                        {
                            stringBuilder.AppendLine("\tCustomer Code");
                        }
                        if (value.NameFunction)
                        {
                            stringBuilder.AppendLine("\tName Function");
                        }
                        if (value.PinHas4Bytes)
                        {
                            stringBuilder.AppendLine("\tPIN has 4 bytes");
                        }
                        if (value.CardOrPin)
                        {
                            stringBuilder.AppendLine("\tCard or PIN");
                        }
                        stringBuilder.AppendLine("    -----------------------");

                        for (int i = 0; i < doorcount; i++)
                        {
                            stringBuilder.AppendLine("\tDoor " + (i + 1).ToString() + " State: " + (bits[i + 4] ? "Locked" : "Unlocked"));
                            value.DoorLockState.Add(bits[i + 4] ? DoorLockEnum.Locked : DoorLockEnum.Unlocked);
                        }
                        stringBuilder.AppendLine("    -----------------------");

                        // The relay state for door n comes from bit n-1 of Data[12].
                        System.Collections.BitArray fourthbyte = new System.Collections.BitArray(new int[] { e.Data[12] })
                        {
                            Length = 8
                        };
                        bool[] bits2 = new bool[fourthbyte.Count];
                        fourthbyte.CopyTo(bits2, 0);
                        for (int i = 0; i < doorcount; i++)
                        {
                            stringBuilder.AppendLine("\tDoor Relay " + (i + 1).ToString() + ": " + (bits2[i] ? "Active" : "Off"));
                            value.DoorRelayState.Add(bits2[i] ? RelayEnum.Active : RelayEnum.Off);
                        }
                        stringBuilder.AppendLine("    -----------------------");

                        try
                        {
                            // The six bytes Data[21] to Data[26] are read as ASCII when present.
                            if (e.Data.Length > 26)
                            {
                                var Serialbytes = new Byte[6];
                                Array.ConstrainedCopy(e.Data, 21, Serialbytes, 0, 6);
                                Serial = System.Text.Encoding.ASCII.GetString(Serialbytes);
                            }

                            // With Data[27] present, the contact kinds come from its bits in
                            // reverse order: lbits[4] is bit 3 and lbits[7] is bit 0, so doors 1
                            // to 4 map to bits 3 down to 0. The report lines here use the door
                            // byte's high bits. DoorMonitoring is set only on this path.
                            if (e.Data.Length > 27)
                            {
                                System.Collections.BitArray seventhbyte = new System.Collections.BitArray(new int[] { e.Data[27] })
                                {
                                    Length = 8
                                };
                                bool[] bits3 = new bool[seventhbyte.Count];
                                seventhbyte.CopyTo(bits3, 0);
                                var lbits = bits3.Reverse().ToList();
                                for (int i = 4; i < doorcount + 4; i++)
                                {
                                    stringBuilder.AppendLine("\tDoor Contact " + (i + 1).ToString() + ": " + (bits[i] ? "Open" : "Closed"));
                                    value.DoorContactState.Add(lbits[i] ? DoorContactEnum.NormallyClosed : DoorContactEnum.NormallyOpen);
                                }
                                value.DoorMonitoring = true;
                            }
                            else
                            {
                                // Without Data[27], the contact kinds come from the door byte's
                                // low four bits, door n from bit n-1.
                                for (int i = 0; i < doorcount; i++)
                                {
                                    stringBuilder.AppendLine("\tDoor Contact " + (i + 1).ToString() + ": " + (bits[i] ? "Closed" : "Open"));
                                    value.DoorContactState.Add(bits[i] ? DoorContactEnum.NormallyOpen : DoorContactEnum.NormallyClosed);
                                }
                            }
                            stringBuilder.AppendLine("    -----------------------");

                        }
                        catch (Exception)
                        {

                        }

                        // SendBatchDoorCards reads MaxBatchCardUpload and the feature flags from
                        // this value.
                        Tag = value;

                        OnHeartbeat(new DoorControllerHeartbeat
                        {
                            ControllerID = ControllerID,
                            Time = dt,
                            ControllerFunctions = value
                        });
                    }
                    catch (Exception)
                    {

                    }

                    break;
                case ControllerTypeEnum.Elevator:
                    try
                    {
                        // Parse Bit 1-2
                        var dt = GetDatetime(e.Data[6], e.Data[5], e.Data[4], e.Data[3], e.Data[2], e.Data[1] + 2000);
                        // Stays 1 unless Data[18] is above 1.
                        var MaxBatchCardUpload = 1;
                        // Parse Bit 3-4
                        int[] totalFloor = { e.Data[09], e.Data[10], e.Data[11], e.Data[12], e.Data[13], e.Data[14], e.Data[15], e.Data[16] };
                        // Data[9] to Data[16] give 64 floor bits, with floor 1 from bit 0 of
                        // Data[9]. Example: Data[9] = 0x05 marks floors 1 and 3 as active.
                        List<bool> bits = new List<bool>();
                        for (int i = 0; i < totalFloor.Length; i++)
                        {
                            System.Collections.BitArray fourthbyte = new System.Collections.BitArray(new int[] { totalFloor[i] })
                            {
                                Length = 8
                            };
                            bool[] currentBits = new bool[fourthbyte.Count];
                            fourthbyte.CopyTo(currentBits, 0);
                            bits.AddRange(currentBits);
                        }
                        // Parse Bit 5

                        if (e.Data.Count() > 17 && e.Data[17] != 0x06)
                        {
                            // Any byte other than 0x06 at Data[17] drops the link, yet the
                            // heartbeat is still parsed and raised.
                            Disconnect();
                        }
                        // Parse Bit 6
                        if (e.Data.Count() > 18 && e.Data[18] > 1)
                        {
                            MaxBatchCardUpload = e.Data[18];
                        }
                        // Parse Bit 10
                        if (e.Data.Count() > 28 && Version.TryParse(string.Join(".", e.Data[25], e.Data[26], e.Data[27], e.Data[28]).ToString(), out Version v))
                        {
                            // Data[25] to Data[28] are joined with dots in decimal; for example,
                            // the bytes 1, 2, 0, 5 give 1.2.0.5.
                            Version = v;
                        }
                        // Parse Bit 13-18
                        if (e.Data.Count() > 34)
                        {
                            // One character per byte.
                            string SerialNumber = $"{(Char)e.Data[29]}{(Char)e.Data[30]}{(Char)e.Data[31]}{(Char)e.Data[32]}{(Char)e.Data[33]}{(Char)e.Data[34]}"; //ASCII parse
                            Serial = SerialNumber;
                        }

                        stringBuilder.AppendLine("\nElevator Controller Heartbeat: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                        stringBuilder.AppendLine("    ========================");
                        stringBuilder.AppendLine($"\tMax Batch Card Upload {MaxBatchCardUpload}");
                        stringBuilder.AppendLine("\tSerial No: " + Serial);
                        stringBuilder.AppendLine("\tVersion: " + Version?.ToString());
                        stringBuilder.AppendLine();

                        List<RelayEnum> relays = new List<RelayEnum>();

                        // Every floor gets a relay entry, but only active floors are logged.
                        for (int i = 0; i < bits.Count; i++)
                        {
                            relays.Add(bits[i] ? RelayEnum.Active : RelayEnum.Off);
                            if (bits[i])
                            {
                                stringBuilder.AppendLine("Elevator Floor Status [" + (i + 1).ToString() + "]: " + (bits[i] ? "Active" : "Disabled"));
                            }
                        }

                        // SendBatchElevatorCards needs this int and uses it as the chunk size.
                        Tag = MaxBatchCardUpload;

                        OnHeartbeat(new ElevatorControllerHeartbeat
                        {
                            ControllerID = ControllerID,
                            Time = dt,
                            ElevatorRelayState = relays,
                            MaxBatchCardUpload = MaxBatchCardUpload
                        });
                    }
                    catch
                    {

                    }

                    break;
                default:
                    break;
            }

            // A device type other than Door or Elevator logs an empty report.
            Logging.Log(stringBuilder.ToString(), Logging.LoggingLevel.Debug);
        }

        /// <summary>
        /// Logs only; no event is raised for card state records. The card id is little-endian:
        /// Data[0] = 0x34 and Data[1] = 0x12 give 0x1234, which is 4660. Any non-zero Data[2] reads
        /// as inside.
        /// </summary>
        private void ParseCardStateRecord(Frame e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int cardID = e.Data[0] + e.Data[1] * 0x100;
            bool isInside = Convert.ToBoolean(e.Data[2]);
            byte serial = e.Data[3];
            byte records = e.Data[4];

            stringBuilder.AppendLine("Anti-Pass Status");
            stringBuilder.AppendLine("\tCard ID: " + cardID.ToString());
            stringBuilder.AppendLine("\tCard State: " + isInside.ToString());
            stringBuilder.AppendLine("\tRecord Serial: " + serial.ToString());
            stringBuilder.AppendLine("\tRecords To Follow: " + records.ToString());
            Logging.Log(stringBuilder.ToString(), Logging.LoggingLevel.Debug);
        }

        /// <summary>
        /// Door controllers pass the four card bytes to Helpers.ByteArrayToString in reverse order
        /// and elevators pass them in order; the text is then parsed as base 16. Both read the time
        /// from the seconds at Data[4] up to the year at Data[9], the reverse of the heartbeat
        /// order. A short record throws out to ParseBytes's catch.
        /// </summary>
        private void ParseCardSwipeRecord(Frame e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (DeviceType == ControllerTypeEnum.Door)
            {
                int cardNo = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { e.Data[3], e.Data[2], e.Data[1], e.Data[0] }), 16);
                DateTime dt = GetDatetime(e.Data[4], e.Data[5], e.Data[6], e.Data[7], e.Data[8], e.Data[9] + 2000);
                byte eventnum = e.Data[10];
                byte door = e.Data[11];
                byte records = e.Data[12];
                byte serial = e.Data[13];

                stringBuilder.AppendLine("Card Swipe: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                stringBuilder.AppendLine("\tDoor: " + door.ToString());
                stringBuilder.AppendLine("\t Card#: " + cardNo.ToString() + " ---> " + eventnum.ToString());
                stringBuilder.AppendLine("\tRecord Serial: " + serial.ToString());
                stringBuilder.AppendLine("\tRecords To Follow: " + records.ToString());

                OnCardSwipeEvent(new DoorCardSwipeEventResponse
                {
                    CardNumber = cardNo,
                    ControllerID = ControllerID,
                    DoorNumber = door,
                    EventID = eventnum,
                    EventsToFollow = records,
                    Time = dt,
                    Serial = serial
                });
            }
            else if (DeviceType == ControllerTypeEnum.Elevator)
            {
                int cardNo = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { e.Data[0], e.Data[1], e.Data[2], e.Data[3] }), 16);
                DateTime dt = GetDatetime(e.Data[4], e.Data[5], e.Data[6], e.Data[7], e.Data[8], e.Data[9] + 2000);
                byte eventnum = e.Data[10];
                byte floor = e.Data[11];
                byte direction = e.Data[12];
                byte reader = e.Data[13];
                byte alarm = e.Data[14];
                byte records = e.Data[15];
                byte serial = e.Data[16];

                stringBuilder.AppendLine("\nCard Swipe: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                stringBuilder.AppendLine("\tFloor: " + floor.ToString());
                stringBuilder.AppendLine("\tCard#: " + cardNo.ToString() + " ---> " + eventnum.ToString());
                stringBuilder.AppendLine("\tDirection: " + direction.ToString());
                stringBuilder.AppendLine("\tReader: " + reader.ToString());
                stringBuilder.AppendLine("\tIs Alarm Record: " + alarm.ToString());
                stringBuilder.AppendLine("\tRecord Serial: " + serial.ToString());
                stringBuilder.AppendLine("\tRecords To Follow: " + records.ToString());

                OnCardSwipeEvent(new ElevatorCardSwipeEventResponse
                {
                    CardNumber = cardNo,
                    ControllerID = ControllerID,
                    FloorNumber = floor,
                    EventID = eventnum,
                    EventsToFollow = records,
                    Time = dt,
                    Serial = serial,
                    Direction = direction,
                    Reader = reader,
                    IsAlarmRecord = alarm
                });
            }
            Logging.Log(stringBuilder.ToString(), Logging.LoggingLevel.Debug);
        }

        /// <summary>
        /// One layout serves both device types: the time runs from the seconds at Data[0] to the
        /// year offset at Data[5], then come the event, door, records to follow and serial. The
        /// serial at Data[9] is the byte AckAlarm echoed.
        /// </summary>
        private void ParseAlarmRecord(Frame e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            DateTime dt = GetDatetime(e.Data[0], e.Data[1], e.Data[2], e.Data[3], e.Data[4], e.Data[5] + 2000);
            byte eventnum = e.Data[6];
            byte door = e.Data[7];
            byte records = e.Data[8];
            byte serial = e.Data[9];

            stringBuilder.AppendLine("Alarm Status: " + dt.ToString("d/MM/yyyy h:mm:ss"));
            stringBuilder.AppendLine("\tDoor: " + door.ToString());
            stringBuilder.AppendLine("\tEvent# " + eventnum.ToString());
            stringBuilder.AppendLine("\tRecord Serial: " + serial.ToString());
            stringBuilder.AppendLine("\tRecords To Follow: " + records.ToString());

            OnAlarmEvent(new AlarmEventResponse
            {
                ControllerID = ControllerID,
                DoorNumber = door,
                EventID = eventnum,
                EventsToFollow = records,
                Serial = serial,
                Time = dt
            });

            Logging.Log(stringBuilder.ToString(), Logging.LoggingLevel.Debug);
        }

        /// <summary>
        /// Needs a door controller and a parsed door heartbeat in Tag; otherwise it returns false
        /// without raising events. Cards go in chunks of MaxBatchCardUpload, each chunk numbered by
        /// instructionCount and starting at cardPosition. Example: 50 cards with a limit of 20 go
        /// as chunks of 20, 20 and 10, at positions 1, 21 and 41, with instruction numbers 1, 2 and
        /// 3. An empty list sends nothing and reports success. The status loop keeps running during
        /// the upload.
        /// </summary>
        public async Task<bool> SendBatchDoorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (DeviceType != ControllerTypeEnum.Door) { return false; }
            if (Tag == null || !(Tag is ControllerFunctions)) { return false; }

            ControllerFunctions controllerFunctions = Tag as ControllerFunctions;
            List<CardDetails> tempCards = new List<CardDetails>();
            tempCards.AddRange(cards);

            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;

            return await Task.Run(async () =>
            {
                while (tempCards.Count > 0)
                {
                    try
                    {
                        // Cancellation is checked only between chunks, and any cards left over
                        // make the result false.
                        if (cts.IsCancellationRequested)
                        {
                            break;
                        }

                        // Four misses in a row on one chunk end the upload. Each miss already
                        // includes SendInstructionWithResponse's own retries.
                        if (retries > 3)
                        {
                            OnBatchCardUploadComplete(false);
                            return false;
                        }

                        int maxUpload = 18;

                        maxUpload = controllerFunctions.MaxBatchCardUpload;

                        var fifoCards = tempCards.Take(maxUpload).ToList();

                        Payload p = Instruction.Card.BatchDoorCards(fifoCards, controllerFunctions, cardPosition, instructionCount);
                        Payload response = await SendInstructionWithResponse(p);
                        // A chunk counts as accepted only when the reply has exactly three data
                        // bytes and the middle one equals this chunk's instruction number.
                        // Anything else is a miss, and the same chunk is sent again.
                        if (response.Response != null && response.Response.Data != null && response.Response.Data.Count() == 3 && response.Response.Data[1] == instructionCount)
                        {
                            // Reports the last reply byte as the uploaded count.
                            OnBatchCardUploadStatus(new BatchCountEventResponse
                            {
                                Uploaded = response.Response.OrganisedData.Data.Last(),
                                ControllerID = ControllerID
                            });
                            retries = 0;
                            cardPosition += fifoCards.Count();
                            instructionCount++;
                            // Removes the chunk just sent. Fewer cards left than the limit means
                            // this was the last chunk.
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
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception)
                    {
                        OnBatchCardUploadComplete(false);
                        return false;
                    }
                }
                if (tempCards.Count == 0)
                {
                    OnBatchCardUploadComplete(true);
                    return true;
                }
                else
                {
                    OnBatchCardUploadComplete(false);
                    return false;
                }
            });
        }

        /// <summary>
        /// Works like SendBatchDoorCards but needs the int that an elevator heartbeat leaves in
        /// Tag. It also pauses the status loop for the upload and restarts it on every exit after
        /// the checks. isLast is true on the chunk that empties the list. Example: 100 cards with a
        /// limit of 40 go as 40, 40 and 20, with isLast false, false and true.
        /// </summary>
        public async Task<bool> SendBatchElevatorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (DeviceType != ControllerTypeEnum.Elevator) { return false; }
            if (Tag == null || !(Tag is int)) { return false; }

            List<CardDetails> tempCards = new List<CardDetails>();
            tempCards.AddRange(cards);

            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;
            bool isLast = false;

            // From here on every exit path calls StartTimer; the early returns above leave the
            // loop untouched.
            StopTimer();

            return await Task.Run(async () =>
            {
                while (tempCards.Count > 0)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                        {
                            break;
                        }

                        if (retries > 3)
                        {
                            OnBatchCardUploadComplete(false);
                            StartTimer();
                            return false;
                        }

                        int maxUpload = 40;
                        // Tag is read again for each chunk, so a heartbeat that arrives during the
                        // upload can change the chunk size.
                        maxUpload = (int)Tag;

                        isLast = tempCards.Count > maxUpload ? false : true;

                        var fifoCards = tempCards.Take(maxUpload).ToList();

                        Payload p = Instruction.Card.BatchElevatorCards(fifoCards, isLast, cardPosition, instructionCount, null);
                        Payload response = await SendInstructionWithResponse(p);

                        if (response.Response != null && response.Response.Data != null && response.Response.Data.Count() == 3 && response.Response.Data[1] == instructionCount)
                        {
                            // Reports the size of the chunk sent rather than a count taken from
                            // the reply.
                            OnBatchCardUploadStatus(new BatchCountEventResponse
                            {
                                Uploaded = fifoCards.Count,
                                ControllerID = ControllerID
                            });
                            retries = 0;
                            cardPosition += fifoCards.Count();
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
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception)
                    {
                        OnBatchCardUploadComplete(false);
                        StartTimer();
                        return false;
                    }
                }
                if (tempCards.Count == 0)
                {
                    OnBatchCardUploadComplete(true);
                    StartTimer();
                    return true;
                }
                else
                {
                    OnBatchCardUploadComplete(false);
                    StartTimer();
                    return false;
                }
            });
        }

        /// <summary>
        /// The arguments run from seconds to year. Values that DateTime rejects, such as month 0 or
        /// day 32, give the default DateTime (DateTime.MinValue) instead of throwing.
        /// </summary>
        private DateTime GetDatetime(byte Second, byte Minute, byte Hour, byte Day, byte Month, int Year)
        {
            try
            {
                return new DateTime(Year, Month, Day, Hour, Minute, Second);
            }
            catch
            {
                return new DateTime();
            }
        }
    }

}
