/*
 * Keeps one TCP link to a door or elevator access controller, re-establishes it from a 20 s
 * keep-alive timer, cuts incoming bytes into checksummed frames and turns them into events. A
 * chain of BeginReceive reads feeds ParseBytes. ParseBytes holds a cut-off frame in pendingBytes
 * until the next read, answers and raises record and heartbeat frames (records only while not
 * syncing), and queues every other verified frame in _ListResponseFrames for
 * SendCommandWithResponse to claim. Heartbeat parsing stores the controller's capabilities in Tag,
 * which the batch uploads need. _ticksSinceData, reset by each verified frame and raised by each
 * quiet timer tick, decides with the socket state whether IsConnected holds.
 */
using System;
using System.IO;  
using System.Linq;  
using System.Net;  
using System.Net.Sockets;  
using System.Text;  
using System.Threading; 
using System.Data;
using System.Collections.Generic;
using static IxviLio.Instruction;
using System.Timers;
using System.ComponentModel;
using static IxviLio.CardDetails;
using static IxviLio.Instruction.Helpers;
using System.Diagnostics;
using System.Threading.Tasks;

namespace IxviLio
{

    /// <summary>
    /// One instance owns one controller link. Callers construct it with an IP, port and controller
    /// type, call Connect and subscribe to the events. The send and upload methods then work over
    /// the socket held in the Socket field, which Connect, SendCallback and ReceiveCallback can
    /// each replace.
    /// </summary>
    public class AccessControlSocket: IDisposable
    {
        /// <summary>
        /// Payload of ControllerTimedOut: the controller ID and the connection state at the moment
        /// it was raised.
        /// </summary>
        public class TimeOutResponse
        {
            public ConnectionStateEnum State { get; set; }
            public int ControllerID { get; set; }
            public TimeOutResponse(int controllerId, ConnectionStateEnum state)
            {
                this.State = state;
                this.ControllerID = controllerId;
            }
        }

        /// <summary>
        /// Raised by the timer check with Disabled for a disabled controller or Disconnected for a
        /// dead link, and by Disconnect with Disconnected after a completed disconnect.
        /// </summary>
        public event EventHandler<TimeOutResponse> ControllerTimedOut;
        protected virtual void OnControllerTimedOut(TimeOutResponse e) { ControllerTimedOut?.Invoke(this, e); }

        /// <summary>
        /// Set while DoControllerCheck runs, so a tick that fires during a slow check returns at
        /// once instead of running a second check alongside it. A reconnect alone waits 5 s plus up
        /// to 2 s for the connect.
        /// </summary>
        bool isTimerProcessing = false;

        public const ushort OEMCode = 23456;
        
        /// <summary>
        /// Keep-alive timer, created by SetTimer with a 20 s auto-repeating interval but left
        /// stopped. StartTimer runs it, and each elapse calls DoControllerCheck.
        /// </summary>
        private System.Timers.Timer _statusSocketTimer;
        public object Tag { get; set; }
        /// <summary>
        /// When false, Connect refuses to open a link, Send drops data, and the next timer check
        /// disconnects and reports Disabled.
        /// </summary>
        public bool Enabled { get; set; }
        

        private ConnectionStateEnum _connectionStatus;

        /// <summary>
        /// Raised with each raw read before ParseBytes splits it into frames, so handlers also see
        /// bytes of frames that later fail their checksum.
        /// </summary>
        public event EventHandler<byte[]> DataReceived;
        protected virtual void OnDataReceived(byte[] e) { DataReceived?.Invoke(this, e); }

        public event EventHandler<BatchCountEventResponse> BatchCardUploadStatus;
        protected virtual void OnBatchCardUploadStatus(BatchCountEventResponse e) { BatchCardUploadStatus?.Invoke(this, e); }

        public event EventHandler<bool> BatchCardUploadComplete;
        protected virtual void OnBatchCardUploadComplete(bool e) { BatchCardUploadComplete?.Invoke(this, e); }

        public event EventHandler<AlarmEventResponse> AlarmEvent;
        protected virtual void OnAlarmEvent(AlarmEventResponse e) { AlarmEvent?.Invoke(this, e); }

        public event EventHandler<CardSwipeEventResponse> CardSwipeEvent;
        protected virtual void OnCardSwipeEvent(CardSwipeEventResponse e) { CardSwipeEvent?.Invoke(this, e); }

        public event EventHandler<CardStateEventResponse> CardStateEvent;
        protected virtual void OnCardStateEvent(CardStateEventResponse e) { CardStateEvent?.Invoke(this, e); }

        /// <summary>
        /// Raised for every verified heartbeat frame, with a DoorControllerHeartbeat or an
        /// ElevatorControllerHeartbeat depending on DeviceType.
        /// </summary>
        public event EventHandler<HeartbeatResponse> Heartbeat;
        protected virtual void OnHeartbeat(HeartbeatResponse e) { Heartbeat?.Invoke(this, e); }

        /// <summary>
        /// Raised for a reply frame whose header byte 6 is 1 and whose first data byte is the
        /// success code. The frame is also left in _ListResponseFrames for a waiting command.
        /// </summary>
        public event EventHandler<Frame> SuccessfulResponse;
        protected virtual void OnSuccessfulResponse(Frame e) { SuccessfulResponse?.Invoke(this, e); }

        public event EventHandler<Frame> UnsuccessfulResponse;
        protected virtual void OnUnsuccessfulResponse(Frame e) { UnsuccessfulResponse?.Invoke(this, e); }

        public event EventHandler<string> Error;
        protected virtual void OnError(string e) { Error?.Invoke(this, e); }

        public event EventHandler<ConnectionStateEnum> ConnectionStatusChanged;
        protected virtual void OnConnectionStatus(ConnectionStateEnum e) { ConnectionStatusChanged?.Invoke(this, e); }

        /// <summary>
        /// Setting the status also drives the keep-alive timer. Any value other than Connected or
        /// Disabled starts it if it is not already running, even when the value is unchanged.
        /// </summary>
        public ConnectionStateEnum ConnectionStatus
        {
            get
            {
                return _connectionStatus;
            }
            set
            {
                // The event fires before the backing field changes, so a handler that reads
                // ConnectionStatus still sees the old state; the new state is only in the event
                // argument.
                if (_connectionStatus != value)
                {
                    OnConnectionStatus(value);
                }

                _connectionStatus = value;

                switch (value)
                {
                    case ConnectionStateEnum.Connected:
                    case ConnectionStateEnum.Disabled:
                        break;
                    default: StartTimer();
                        break;
                }
            }
        }

        /// <summary>
        /// While true, ParseBytes neither acknowledges nor raises card state, swipe and alarm
        /// frames; it only drops them from its list. Heartbeats are still handled.
        /// </summary>
        public bool IsSyncing { get; set; }
        
        /// <summary>
        /// A link counts as up only when the socket passes IsSocketConnected and fewer than 8 timer
        /// ticks have passed without a verified frame. The counter starts at 5 and a successful
        /// Connect resets it to 0.
        /// </summary>
        public bool IsConnected
        {
            get
            {
               return IsSocketConnected(Socket) && _ticksSinceData < 8;
            }
        }

        public ControllerTypeEnum DeviceType { get; private set; }
        /// <summary>
        /// Raw controller type byte from the last door heartbeat (data byte 11). It decides the
        /// door count there.
        /// </summary>
        public byte ControllerType { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public Version Version { get; private set; }
        public string Serial { get; private set; }
        public int ControllerID { get; private set; }
        public byte ControllerAddress { get; private set; }

        /// <summary>
        /// Frames cut from the stream by ParseBytes and not yet dispatched. The list persists
        /// between calls, and dispatch always takes the oldest entry first.
        /// </summary>
        List<WorkingFrame> response = new List<WorkingFrame>();
        // The start of a frame that the last read cut off, joined to the next read.
        private readonly List<byte> pendingBytes = new List<byte>();

        /// <summary>
        /// Reply frames waiting to be claimed by SendCommandWithResponse. ParseBytes adds to it and
        /// the command path removes from it, each under a lock on the list itself. Entries carry
        /// their arrival time so stale ones can be dropped.
        /// </summary>
        private List<Frame> _ListResponseFrames = new List<Frame>();

        /// <summary>
        /// Pairs a frame with Locked, which is true while ParseBytes is still filling the frame in.
        /// The dispatch loop removes an unverified frame only once it is unlocked.
        /// </summary>
        public class WorkingFrame
        {
            public Frame Frame { get; set; }
            public bool Locked { get; set; }
        }

        /// <summary>
        /// Per-read state handed to BeginReceive: the socket read from and a fresh 2560-byte
        /// buffer, so each ReceiveCallback works on the bytes of its own read.
        /// </summary>
        private class StateObject
        {
            // Client socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public const int BufferSize = 2560;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data string.  
            public List<byte> _buffer = new List<byte>();
        }

        /// <summary>
        /// Each of these is reset before its Begin call and set by the matching callback. The
        /// caller blocks on it with a timeout: connect 2 s, disconnect 10 s, send 2 s. A signal
        /// that never comes only costs the full wait.
        /// </summary>
        AutoResetEvent connectDone = new AutoResetEvent(false);
        AutoResetEvent disconnectDone = new AutoResetEvent(false);
        AutoResetEvent sendDone = new AutoResetEvent(false);

        Socket Socket = null;

        /// <summary>
        /// Timer ticks since the last verified frame. ParseBytes and a successful Connect set it to
        /// 0, and each quiet DoControllerCheck raises it, up to 10. It starts at 5, inside
        /// IsConnected's limit of under 8.
        /// </summary>
        int _ticksSinceData = 5;

        /// <summary>
        /// True while a BeginReceive is outstanding. Receive starts a read only when it is false,
        /// and sets it before starting.
        /// </summary>
        bool _isWaitingToReceive = false;

        /// <summary>
        /// EndPoint stays null, and no timer exists until a status change or Connect makes
        /// StartTimer create one.
        /// </summary>
        public AccessControlSocket() { }

        /// <summary>
        /// Only a string that IPAddress.TryParse accepts is used, so a host name throws "Invalid IP
        /// Address". A port outside 0 to 65535 makes IPEndPoint throw, and that is rethrown with
        /// the original's inner exception. The timer is created stopped, so no checks run until
        /// Connect or a status change starts it.
        /// </summary>
        public AccessControlSocket(string ip, int port, ControllerTypeEnum type,bool enabled=true, int controllerId=0, byte controllerAddress = 0)
        {
            this.Enabled = enabled;
            this.ControllerID = controllerId;
            this.ControllerAddress = controllerAddress;

            IPAddress address;
            if (System.Net.IPAddress.TryParse(ip, out address))
            {
                this.DeviceType = type;

                try
                {
                    this.EndPoint = new IPEndPoint(address, port);
                }
                catch (Exception ex)
                {
                    throw new Exception("Cannot Parse Endpoint",ex.InnerException);
                }
                
                this.SetTimer();
            }
            else
            {
                throw new Exception("Invalid IP Address");
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure in one does not stop the rest. The timer is
        /// unhooked, stopped and dropped, then the link is disconnected and the socket closed.
        /// Disconnect can block up to 10 s waiting for its callback.
        /// </summary>
        public void Dispose()
        {
            _isWaitingToReceive = false;

            try
            {
                if (_statusSocketTimer != null)
                    _statusSocketTimer.Elapsed -= new ElapsedEventHandler(this.OnTimedEvent);
            }
            catch { }

            try
            {
                this.StopTimer();
            }
            catch { }
            
            try
            {
                _statusSocketTimer = null;
            }
            catch { }
            
            try
            {
                this.Disconnect();
                
                if (this.Socket != null)
                {
                    this.Socket.Close();
                }

                this.Socket = null;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Later events and timeout responses carry the new ID; events already raised keep the old
        /// one.
        /// </summary>
        public void UpdateControllerID(int controllerId)
        {
            this.ControllerID = controllerId;
        }

        public void UpdateControllerAddress(byte controllerAddress)
        {
            this.ControllerAddress = controllerAddress;
        }

        /// <summary>
        /// The returned task carries any exception to the awaiting caller. It reconnects only when
        /// the old socket was connected and the controller is enabled.
        /// </summary>
        public async Task UpdateControllerNetwork(string ipAddress, int port)
        {
            IPAddress Addr;
            if (System.Net.IPAddress.TryParse(ipAddress, out Addr))
            {
                try
                {
                    this.EndPoint = new IPEndPoint(Addr, port);
                }
                catch (Exception ex)
                {
                    throw new Exception("Cannot Parse Endpoint", ex.InnerException);
                }

                // With no socket, or one that is not connected, nothing reconnects here. The new
                // endpoint is used by the next Connect, for example one made by the keep-alive
                // timer.
                if (this.Socket != null)
                {
                    if (this.Socket.Connected)
                    {
                        this.Disconnect();

                        if (this.Enabled)
                            await this.Connect();
                    }
                }
            }
            else
            {
                throw new Exception("Invalid IP Address");
            }
        }

        /// <summary>
        /// Creates the timer only once; calling again while it exists does nothing. AutoReset keeps
        /// it firing every 20 s until StopTimer.
        /// </summary>
        void SetTimer()
        {
            if (_statusSocketTimer == null)
            {
                Logging.Log("Initialising Socket Timer", Logging.LoggingLevel.Info);

                _statusSocketTimer = new System.Timers.Timer(20000);
                _statusSocketTimer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
                _statusSocketTimer.AutoReset = true;
                _statusSocketTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Creates the timer when it has been dropped, for example by Dispose, and starts it. A
        /// timer that is already running is left alone, so repeated status changes do not restart
        /// its 20 s count.
        /// </summary>
        private void StartTimer()
        {
            if (_statusSocketTimer != null)
            {
                if (_statusSocketTimer?.Enabled == false)
                {
                    Logging.Log("Starting Socket Keep-alive Timer", Logging.LoggingLevel.Info);
                    _statusSocketTimer.Start();
                }
            }
            else
            {
                SetTimer();
                _statusSocketTimer.Start();
            }
        }

        /// <summary>
        /// Disconnect and the batch uploads stop the timer, so a check cannot tear down the link
        /// during a deliberate disconnect or an upload. Connect's finally block and later status
        /// changes start it again.
        /// </summary>
        void StopTimer()
        {
            if (_statusSocketTimer != null)
                if (_statusSocketTimer?.Enabled == true)
                {
                    Logging.Log("Stopping Socket Timer", Logging.LoggingLevel.Info);
                    _statusSocketTimer.Stop();
                }
        }


        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the check runs alongside
        /// the socket callbacks. DoControllerCheck is async void, and this handler does not wait
        /// for it.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            DoControllerCheck();
        }

        private async void DoControllerCheck()
        {
            if (isTimerProcessing) return;

            isTimerProcessing = true;

            // The work runs on the thread pool. Any exception inside it is caught and answered
            // with StartTimer, so the timer keeps running after a failed check.
            await Task.Run(async () =>
            {
                try
                {
                    Logging.Log(string.Format("{0} - Connection Status: {1}", this.EndPoint, (this.Enabled ? (this.IsConnected ? "Connected" : "Not Connected") : "Disabled")), Logging.LoggingLevel.Info);

                    // A disabled controller that still has a live link is disconnected first; the
                    // next tick then takes the branch below and reports Disabled.
                    if (!this.Enabled && this.IsConnected)
                    {
                        this.Disconnect();
                        return;
                    }
                    

                    // While disabled, every tick reports Disabled and raises ControllerTimedOut.
                    // Parking _ticksSinceData at 5 leaves it inside IsConnected's limit of under
                    // 8.
                    if (!this.Enabled)
                    {
                        this.ConnectionStatus = ConnectionStateEnum.Disabled;
                        this.OnControllerTimedOut(new TimeOutResponse(this.ControllerID, this.ConnectionStatus));
                        this._ticksSinceData = 5;
                        return;
                    }

                    // There is no pending data (or no socket yet, after a failed first connect) and
                    // the link is not up, so the socket is torn down and reconnected after a 5 s pause.
                    if ((this.Socket?.Available ?? 0) == 0 && !this.IsConnected)
                    {
                        this.ConnectionStatus = ConnectionStateEnum.Disconnected;
                        this.OnControllerTimedOut(new TimeOutResponse(this.ControllerID, this.ConnectionStatus));
                        this.Disconnect();

                        await Task.Delay(5000);
                        await Connect();

                        return;
                    }

                    if (this.Socket != null)
                    {
                        // Bytes are waiting on the socket although a read is marked pending. The
                        // flag is cleared, and a fixed frame is sent straight on the socket,
                        // bypassing Send and its reconnect. Receive then starts a fresh read to
                        // take the waiting bytes.
                        if (this.Socket?.Available > 0 && this._isWaitingToReceive)
                        {
                            this._isWaitingToReceive = false;
                            try
                            {
                                var payload = new byte[] { 0x02, 0x00, 0x56, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 };
                                this.Socket?.BeginSend(payload, 0, payload.Length, 0, new AsyncCallback(SendCallback), this.Socket);
                            }
                            catch (Exception){}
                            
                            this.Receive();
                            return;
                        }
                    }

                    // With a live socket and no frames, the counter climbs once per 20 s tick.
                    // From 0 it reaches 6 after six quiet ticks. The seventh tick reconnects,
                    // because 6 is over 5 while IsConnected still holds (6 is under 8): about 140
                    // s of silence.
                    if (this._ticksSinceData > 5 && this.IsConnected)
                    {
                        this.Disconnect();

                        await Task.Delay(5000);
                        await Connect();
                    }
                    else if (this._ticksSinceData < 10)
                    {
                        this._ticksSinceData++;
                    }
                }
                catch (Exception)
                {
                    this.StartTimer();
                }
            });
            
            isTimerProcessing = false;
        }

        private bool IsSocketConnected(Socket s)
        {
            try
            {
                // A null socket counts as down. Poll's timeout is in microseconds, so the first
                // poll waits at most 1 ms. Any exception from Poll or Available, including on a
                // disposed socket, is logged and also counts as down.
                if (s == null)
                    return false;

                // Poll(SelectRead) is true both when data is waiting and when the peer has closed
                // the link; only the second leaves nothing to read, so only that counts as dropped.
                // The pending receive can take waiting data between Poll and Available, so a closed
                // link is one that reads so twice.
                return !((s?.Poll(1000, SelectMode.SelectRead) ?? false) && s.Available == 0 && s.Poll(0, SelectMode.SelectRead) && s.Available == 0) && !(s?.Connected == false);
            }
            catch(ObjectDisposedException ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                return false;
            }
            catch(Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                return false;
            }
        }

        #region TCP CLIENT - CONNECT/SEND/RECEIVE
        /// <summary>
        /// Starts an asynchronous connect on a new IPv4 socket and waits at most 2 s for
        /// ConnectCallback. The socket is returned whether or not it connected in that time, and
        /// Connect decides by its Connected flag. Only an exception while starting gives null,
        /// after the socket is closed.
        /// </summary>
        private Socket TryConnect()
        {
            Socket sock = null;

            try
            {
                this.connectDone.Reset();

                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                Logging.Log(string.Format("{0} - Connecting", this.EndPoint), Logging.LoggingLevel.Info);

                sock?.BeginConnect(this.EndPoint, new AsyncCallback(ConnectCallback), sock);

                this.connectDone.WaitOne(2000);

                return sock;
            }
            catch (Exception)
            {
                Logging.Log(string.Format("{0} - Error connecting", this.EndPoint), Logging.LoggingLevel.Error);

                if (sock != null)
                {
                    Logging.Log(string.Format("{0} - Disposing", this.EndPoint), Logging.LoggingLevel.Warn);
                    sock?.Close(1000);
                }

                return null;
            }
        }

        /// <summary>
        /// EndConnect runs only when the socket reports connected; a failed connect is not ended,
        /// but the wait handle is still set, so TryConnect returns early. If anything throws before
        /// Set, the status becomes Disconnected, which starts the timer, and TryConnect waits its
        /// full 2 s.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;
                
                if (client != null)
                {
                    if (client?.Connected == true)
                    {
                        // Complete the connection. 
                        client?.EndConnect(ar);
                        this._isWaitingToReceive = false;

                        Logging.Log(string.Format("{0} - Connected", client.RemoteEndPoint), Logging.LoggingLevel.Info);
                    }
                }

                // Signal that the connection has been made.  
                connectDone.Set();
            }
            catch (Exception)
            {
                this.ConnectionStatus = ConnectionStateEnum.Disconnected;
                Logging.Log(string.Format("{0} - No connection could be made to target", this.EndPoint), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Returns at once while another attempt holds the Connecting status. A TCP connect that
        /// succeeds resets the silence counter, adopts the socket and starts the receive chain, but
        /// leaves the status at Connecting, because only ParseBytes sets Connected. The finally
        /// block starts the keep-alive timer after every attempt, so a failed one is retried by the
        /// timer.
        /// </summary>
        public async Task Connect()
        {
            if (this.ConnectionStatus == ConnectionStateEnum.Connecting) return;

            await Task.Run(()=> {
                try
                {
                    Logging.Log(string.Format("{0} - Connection attempted", this.EndPoint), Logging.LoggingLevel.Info);

                    // An already connected socket is kept as is, and the status is left unchanged.
                    if (this.Socket != null)
                    {
                        if (this.Socket.Connected)
                        {
                            Logging.Log(string.Format("{0} - Already connected!", this.EndPoint), Logging.LoggingLevel.Info);
                            return;
                        }
                    }

                    if (!this.Enabled)
                    {
                        Logging.Log(string.Format("{0} - Controller is not enabled!", this.EndPoint), Logging.LoggingLevel.Warn);
                        this.ConnectionStatus = ConnectionStateEnum.Disabled;
                        return;
                    }
                    this.ConnectionStatus = ConnectionStateEnum.Connecting;

                    Socket socket = this.TryConnect();

                    if (socket != null)
                    {
                        if (socket.Connected)
                        {
                            this._ticksSinceData = 0;
                            this.Socket = socket;
                            this.Receive();
                            return;
                        }
                        else
                        {
                            // A socket that is not connected but has buffered data is still
                            // adopted. Its receive loop is started so the data is read; any other
                            // is closed.
                            if (socket?.Available > 0)
                            {
                                this._ticksSinceData = 0;
                                this.Socket = socket;
                                this.Receive();
                            }
                            else
                            {
                                socket.Close();
                            }

                            Logging.Log(string.Format("{0} - Could not connect to controller...", this.EndPoint), Logging.LoggingLevel.Warn);
                        }
                    }
                    // The attempt failed, so a later Connect tries again.
                    this.ConnectionStatus = ConnectionStateEnum.Disconnected;
                }
                catch (Exception ex)
                {
                    Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    return;
                }
                finally
                {
                    this.StartTimer();
                }
            });
        }

        /// <summary>
        /// Clears the receive flag first, so a later Receive may start a new read. The Socket field
        /// is kept afterwards, and Connect, finding it no longer connected, opens a new socket
        /// instead of reusing it.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this._isWaitingToReceive = false;
                // The start of a frame cut off on this link is not joined to the next link's data.
                this.pendingBytes.Clear();

                if (this.Socket != null)
                {
                    if (this.Socket?.Connected == true)
                    {
                        // Setting Disconnecting starts the timer through the status setter, and
                        // StopTimer right after halts it. Setting Disconnected or Error below
                        // starts it again, so the timer runs after this method returns.
                        this.ConnectionStatus = ConnectionStateEnum.Disconnecting;
                        this.disconnectDone.Reset();

                        this.StopTimer();

                        this.Socket?.BeginDisconnect(true, new AsyncCallback(this.DisconnectCallback), this.Socket);
                        this.disconnectDone.WaitOne(10000);

                        if (this.Socket?.Connected == true)
                        {
                            this.ConnectionStatus = ConnectionStateEnum.Error;
                            Logging.Log(string.Format("{0} - Error disconnecting", this.EndPoint), Logging.LoggingLevel.Warn);
                            this.Socket?.Close(1000);
                        }
                        else
                        {
                            this.ConnectionStatus = ConnectionStateEnum.Disconnected;
                            this.OnControllerTimedOut(new TimeOutResponse(this.ControllerID, this.ConnectionStatus));
                            Logging.Log(string.Format("{0} - Disconnected", this.EndPoint), Logging.LoggingLevel.Info);
                        }

                        return;
                    }
                }

                // A socket that has already dropped is just marked Disconnected, without raising
                // ControllerTimedOut. With no socket at all, the status is not changed.
                if (this.Socket != null)
                    if (this.Socket?.Connected == false)
                        this.ConnectionStatus = ConnectionStateEnum.Disconnected;
            }
            catch (Exception)
            {
                this.ConnectionStatus = ConnectionStateEnum.Error;
                Logging.Log(string.Format("{0} - Error disconnecting", this.EndPoint), Logging.LoggingLevel.Warn);
            }
        }

        /// <summary>
        /// Like ConnectCallback, EndDisconnect runs only when the socket reports disconnected. An
        /// exception skips Set, so Disconnect waits its full 10 s before checking the socket.
        /// </summary>
        private void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                if (client != null)
                {
                    if (client?.Connected == false)
                    {
                        // Complete the disconnection. 
                        client?.EndDisconnect(ar);

                        Logging.Log(string.Format("{0} - Disconnected", client.RemoteEndPoint), Logging.LoggingLevel.Info);
                    }
                }

                // Signal that the disconnection has been made.  
                disconnectDone.Set();
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see its exceptions. When the link
        /// is up it reaches no await and runs to completion on the caller's thread, including its
        /// wait of up to 2 s for SendCallback. On the reconnect path the caller resumes at the
        /// first await, before the data is sent.
        /// </summary>
        protected async void Send(byte[] byteData)
        {
            try
            {
                if (this.Socket != null)
                {
                    if (!this.Enabled)
                    {
                        Logging.Log(string.Format("{0} - Not enabled: Cannot send data!", this.EndPoint), Logging.LoggingLevel.Warn);
                        return;
                    }

                    // A send on a stale link tries one reconnect first and waits 1 s for it. If
                    // the link is still down, the data is dropped with only a warning. A link that
                    // is up sends even before the controller's first frame.
                    if (!this.IsConnected)
                    {
                        this.Disconnect();
                        await Connect();
                        await Task.Delay(1000);
                    }

                    if (!this.IsConnected)
                    {
                        Logging.Log(string.Format("{0} - Not connected to socket: Cannot send data!", this.EndPoint), Logging.LoggingLevel.Warn);
                        return;
                    }

                    this.sendDone.Reset();

                    this.Socket?.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), this.Socket);
                    Logging.Log(string.Format("{0} - Sending (hex): {1}", this.EndPoint, BitConverter.ToString(byteData)), Logging.LoggingLevel.Debug);

                    //Wait for the data to be sent!  
                    this.sendDone.WaitOne(2000);
                }
                else
                {
                    Logging.Log(string.Format("{0} - Not connected to socket: Cannot send data!", this.EndPoint), Logging.LoggingLevel.Warn);
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// EndSend reports how many bytes went out, and the socket the send was started on becomes
        /// this.Socket again. If EndSend throws, sendDone is never set and Send waits its full 2 s.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = client.EndSend(ar);

                this.Socket = client;
                Logging.Log(string.Format("{0} - Sent {1} bytes", this.EndPoint, bytesSent), Logging.LoggingLevel.Debug);

                // Signal that all bytes have been sent.  
                this.sendDone.Set();
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Sends and forgets: a null payload is ignored, and neither the send result nor any reply
        /// is reported. A reply to it still lands in _ListResponseFrames, where the next
        /// SendCommandWithResponse for the same instruction discards it.
        /// </summary>
        public void SendInstruction(Payload cmd)
        {
            if (cmd != null)
            {
                Logging.Log(string.Format("{0} - Sending command: {1}", this.EndPoint, cmd.Description), Logging.LoggingLevel.Debug);
                this.Send(cmd.Request);
            }
        }

        /// <summary>
        /// Repeats the exchange while the link is up, waiting 3 s after each try that got no reply.
        /// The exit flag is set at the top once retries exceeds 5, yet that pass still sends, so
        /// without replies there are seven sends (retries 0 to 6). With the 20 s default that is up
        /// to about 7 × 23 s = 161 s. A dropped link ends the loop after the failed try. The
        /// returned payload is the one passed in, with Response filled only when a reply matched.
        /// </summary>
        public async Task<Payload> SendInstructionWithResponse(Payload function, TimeSpan? timeout=null)
        {

            try
            {
                int retries = 0;
                bool exit = false;

                while(!exit)
                {
                    if (retries > 5)
                        exit = true;

                    Payload res = await this.SendCommandWithResponse(function, timeout);

                    if (res.Response != null)
                    {
                        retries = 0;
                        exit = true;
                        function = res;
                        continue;
                    }
                        
                    if (!this.IsConnected)
                        exit = true;
                    else
                    {
                        retries++;
                        await Task.Delay(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            return function;
        }

        /// <summary>
        /// Sends the request and waits for a reply keyed on request byte 2 as the instruction, with
        /// request byte 4 as the door for door controllers. The default wait is 20 s. The wait
        /// happens only if the link is up after sending; otherwise, on timeout, or on any
        /// exception, the payload comes back with Response unchanged.
        /// </summary>
        async Task<Payload> SendCommandWithResponse(Payload cmd, TimeSpan? timeout=null)
        {
            try
            {
                if (cmd != null)
                {
                    Logging.Log(string.Format("{0} - Sending command: {1}", this.EndPoint, cmd.Description), Logging.LoggingLevel.Debug);

                    // Replies to this command that no one claimed (late or unasked) are dropped,
                    // so only a reply to this send can match. So is any reply that has waited
                    // longer than this command's wait, as no one can still be waiting for it.
                    lock (this._ListResponseFrames)
                        this._ListResponseFrames.RemoveAll(x => x == null || Equals(x.Instruction, (Instruction.InstructionLookup)cmd.Request[2]) || DateTime.Now - x.TimeStamp > (timeout ?? TimeSpan.FromMilliseconds(20000)));
                    // Send is not awaited. If it has to reconnect it returns at its first await,
                    // so the IsConnected check below can run before the data goes out.
                    this.Send(cmd.Request);
                    
                    if (timeout == null)
                        timeout = TimeSpan.FromMilliseconds(20000);

                    if (this.IsConnected)
                    {
                        int responseIndex = await ResponseFrame((TimeSpan)timeout, (Instruction.InstructionLookup)cmd.Request[2], cmd.Request[1], this.ControllerAddress, cmd.Request[4]);

                        if (responseIndex > -1)
                        {
                            // The matched reply moves from the shared list into the payload, so it
                            // can be claimed only once.
                            lock (this._ListResponseFrames)
                            {
                                cmd.Response = _ListResponseFrames[responseIndex];
                                _ListResponseFrames.RemoveAt(responseIndex);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return cmd;
        }

        /// <summary>
        /// Polls _ListResponseFrames on a thread-pool thread, with no pause between checks, until a
        /// match turns up or the timeout elapses, and returns the match's index or -1. For a door
        /// controller, a frame with both the instruction and the door byte wins, and any frame with
        /// the instruction is taken otherwise. For an elevator the instruction alone decides, and
        /// any other DeviceType never matches.
        /// </summary>
        private async Task<int> ResponseFrame(TimeSpan timeout, Instruction.InstructionLookup cmd, byte trackingByte, byte address, byte door)
        {
            int index = -1;
            bool exit = false;

            await Task.Run(()=> 
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();

                while (!exit)
                {

                    try
                    {
                        if (this._ListResponseFrames != null)
                            if (this._ListResponseFrames.Count > 0)
                            {
                                if (this.DeviceType == ControllerTypeEnum.Door)
                                {
                                    index = this._ListResponseFrames.FindIndex(x => (x != null) && ((Instruction.InstructionLookup)x?.Instruction) == cmd && (x?.OrganisedData.Door == door));

                                    if (index <= -1)
                                    {
                                        index = this._ListResponseFrames.FindIndex(x => (x != null) && ((Instruction.InstructionLookup)x?.Instruction) == cmd);
                                    }
                                }
                                else if (this.DeviceType == ControllerTypeEnum.Elevator)
                                {
                                    index = this._ListResponseFrames.FindIndex(x => (x != null) && ((Instruction.InstructionLookup)x?.Instruction) == cmd);
                                }
                            }

                        if (index > -1)
                        {
                            Logging.Log(string.Format("{0} - Response Retrieved: {1}", this.EndPoint, timer.Elapsed), Logging.LoggingLevel.Debug);
                            timer.Stop();
                            exit = true;
                        }

                        if (timer.Elapsed > timeout)
                        {
                            Logging.Log(string.Format("{0} - Response Timed Out", this.EndPoint), Logging.LoggingLevel.Warn);
                            timer.Stop();
                            exit = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during the search, for example from the list changing under
                        // it, is logged, and the polling goes on until the timeout.
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }
                }
            });

            return index;
        }

        /// <summary>
        /// Starts one asynchronous read into a fresh StateObject buffer on the current Socket. If
        /// BeginReceive throws, the flag is cleared so a later call can try again. With a null
        /// Socket the call starts nothing but leaves the flag set.
        /// </summary>
        private void Receive()
        {
            try
            {
                if (!this._isWaitingToReceive)
                {
                    StateObject state = new StateObject();
                    state.workSocket = this.Socket;

                    this._isWaitingToReceive = true;

                    this.Socket?.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
            }
            catch (Exception ex)
            {
                this._isWaitingToReceive = false;
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Completes a read. When bytes came in, it raises DataReceived with a copy, then parses,
        /// then starts the next read if either the read's socket or the current Socket is
        /// connected.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                if (client == null)
                {
                    return;
                }

                int bytesRead = client.EndReceive(ar);
                // The callback returns without calling Receive again when the socket has no data
                // and is not connected. The _isWaitingToReceive flag then stays true, so Receive
                // will not start a new read until something clears it.
                if (!((client?.Available > 0) || client?.Connected == true))
                {
                    return;
                }

                // Cleared before parsing, so the Receive call below can start the next read.
                this._isWaitingToReceive = false;

                if (bytesRead > 0)
                {
                    this.OnDataReceived(state.buffer.Take(bytesRead).ToArray());

                    try
                    {
                        // A frame split across two reads is joined by ParseBytes.
                        this.ParseBytes(state.buffer.Take(bytesRead).ToArray());
                    }
                    catch (Exception ex)
                    {
                        Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                    }
                }
                else
                {
                    // A zero-byte read is the controller closing the link: no new read is
                    // started, and the keep-alive timer reconnects.
                    return;
                }

                if (this.Socket != null)
                {
                    if (client?.Connected == true || this.Socket?.Connected == true)
                        this.Receive();
                }

                // The socket this read came from becomes current, replacing any socket stored in
                // the field meanwhile.
                this.Socket = client;
            }
            catch (Exception ex)
            {
                this._isWaitingToReceive = false;
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }
        #endregion

        #region PROCESSING

        /// <summary>
        /// Builds a 17-byte reply: a 7-byte header with the command byte echoed from the received
        /// frame (0x56 if the frame has no raw bytes), 8 data bytes, then checksum and end byte.
        /// high2 is 0, so its four bytes are zero. The frame is marked acknowledged only after Send
        /// returns; an exception leaves it unmarked.
        /// </summary>
        Frame AckHeartbeat(Frame frame)
        {
            try
            {
                UInt32 high2 = 0;

                List<byte> responseBuffer = new List<byte>() {
                            0x02,
                            0x00,
                            frame.RawFrame?[2] ?? 0x56,
                            0xFF,
                            0x01,
                            0x00,
                            0x00,
                            0X5B, 0XA0,
                            0x00,
                            0x00,
                            Convert.ToByte(high2 & 0xFFu),
                            Convert.ToByte((high2 >> 8) & 0xFFu),
                            Convert.ToByte((high2 >> 16) & 0xFFu),
                            Convert.ToByte((high2 >> 24) & 0xFFu),
                            0x00,
                            0x03
                        };

                // Data length is Count − 2 − 7 = 17 − 9 = 8, written low byte at index 5 (8) and
                // high byte at index 6 (0).
                responseBuffer[5] = Convert.ToByte((responseBuffer.Count - 2 - 7) & 0xff);
                responseBuffer[6] = Convert.ToByte((((responseBuffer.Count - 2 - 7) >> 8) & 0xFF));


                // The checksum, computed with the -2 argument, goes at index Count − 2 = 15, just
                // before the closing 0x03.
                responseBuffer[responseBuffer.Count - 2] = CalculateChecksum(responseBuffer.ToArray(), -2);
                Logging.Log(string.Format("{0} - Sending Heartbeat Acknowledgement", this.EndPoint), Logging.LoggingLevel.Info);

                this.Send(responseBuffer.ToArray());
                frame.IsAcknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            return frame;
        }

        /// <summary>
        /// Builds a 10-byte reply: start byte, bytes 1 to 4 copied from the received frame, data
        /// length 1 (low 1, high 0), one data byte holding the record serial from data byte 9,
        /// checksum at index 8, and 0x03. If the frame's data is too short, the index throws, the
        /// error is logged, and the frame returns unacknowledged.
        /// </summary>
        Frame AckAlarm(Frame frame)
        {
            try
            {
                byte serial = frame.Data[9];

                byte[] alarm = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 1, 0, serial, 0x00, 0x03 };
                alarm[alarm.Length - 2] = CalculateChecksum(alarm, -2);
                Logging.Log(string.Format("{0} - Sending Alarm Acknowledgement", this.EndPoint), Logging.LoggingLevel.Info);

                this.Send(alarm);
                frame.IsAcknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            return frame;
        }

        /// <summary>
        /// Same 10-byte reply as AckAlarm, but the serial comes from data index 16 for elevators
        /// and 13 for doors, where ParseCardSwipeRecord reads each layout's serial.
        /// </summary>
        Frame AckSwipe(Frame frame)
        {
            try
            {
                byte serial = (this.DeviceType == ControllerTypeEnum.Elevator ? frame.Data[16] : frame.Data[13]);

                byte[] swipe = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 1, 0, serial, 0x00, 0x03 };
                swipe[swipe.Length - 2] = CalculateChecksum(swipe, -2);
                Logging.Log(string.Format("{0} - Sending Card Swipe Acknowledgement", this.EndPoint), Logging.LoggingLevel.Info);

                this.Send(swipe);
                frame.IsAcknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            return frame;
        }

        /// <summary>
        /// Same reply shape, with the serial from data byte 3, the field ParseCardStateRecord reads
        /// as the record serial.
        /// </summary>
        Frame AckState(Frame frame)
        {
            try
            {
                byte serial = frame.Data[3];

                byte[] state = new byte[] { 0x02, frame.RawFrame[1], frame.RawFrame[2], frame.RawFrame[3], frame.RawFrame[4], 1, 0, serial, 0x00, 0x03 };
                state[state.Length - 2] = CalculateChecksum(state, -2);
                Logging.Log(string.Format("{0} - Sending Card State Acknowledgement", this.EndPoint), Logging.LoggingLevel.Info);

                this.Send(state);
                frame.IsAcknowledged = true;
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }

            return frame;
        }

        /// <summary>
        /// Joins any held-back bytes with this read, cuts complete frames into response, then
        /// dispatches the queued frames. pendingBytes is emptied at the start and refilled only
        /// when the new buffer ends in a partial frame.
        /// </summary>
        private async void ParseBytes(byte[] recvBytes)
        {
            try
            {
                List<byte> listBuffer = new List<byte>(pendingBytes);
                pendingBytes.Clear();

                listBuffer.AddRange(recvBytes);

                while (listBuffer.Count > 0)
                {
                    // A frame starts with 0x02 and is taken once its 7 header bytes, data and
                    // 2-byte trailer are all in the buffer; a frame cut off at the end of a read
                    // waits for the next. Any byte before a start marker is dropped one at a time,
                    // so leading noise is skipped.
                    if (listBuffer[0] == 0x02 && listBuffer.Count > 7 && listBuffer.Count >= 9 + listBuffer[6])
                    {
                        List<byte> rawBytes = new List<byte>();

                        response.Add(new WorkingFrame()
                        {
                            Frame = new Frame
                            {
                                Header = listBuffer.GetRange(0, 7).ToArray()
                            },
                            Locked = true
                        });

                        rawBytes.AddRange(listBuffer.GetRange(0, 7).ToArray());

                        listBuffer.RemoveRange(0, 7);

                        if (response.Last().Frame.Header != null)
                        {
                            // The data length is header byte 6, the last header byte, the same
                            // byte the outer check used. That check also guarantees at least
                            // dataLength + 2 bytes remain, so the data and trailer reads below
                            // find their bytes.
                            byte dataLength = response.Last().Frame.Header.Last();

                            if (listBuffer.Count > dataLength)
                            {
                                response.Last().Frame.Data = listBuffer.GetRange(0, dataLength).ToArray();
                                rawBytes.AddRange(listBuffer.GetRange(0, dataLength).ToArray());

                                listBuffer.RemoveRange(0, dataLength);

                                if (listBuffer.Count > 1)
                                {
                                    response.Last().Frame.Trailer = listBuffer.GetRange(0, 2).ToArray();
                                    rawBytes.AddRange(listBuffer.GetRange(0, 2).ToArray());

                                    listBuffer.RemoveRange(0, 2);

                                    // Header bytes map in order: 1 random, 2 command, 3 address, 4
                                    // door, 5 and 6 length. The checksum is the first trailer
                                    // byte.
                                    response.Last().Frame.OrganisedData = new Frame.Structure()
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

                                    // The checksum is recomputed over the raw frame with the -2
                                    // argument and compared with trailer byte 0. A mismatch leaves
                                    // IsVerified false and RawFrame and Instruction unset, and the
                                    // dispatch loop then removes the frame without acknowledging
                                    // it.
                                    response.Last().Frame.IsVerified = ((Instruction.Helpers.CalculateChecksum(rawBytes.ToArray(), -2) == response.Last().Frame.OrganisedData.Checksum) ? true : false);

                                    if (response.Last().Frame.IsVerified)
                                    {
                                        response.Last().Frame.RawFrame = rawBytes.ToArray();

                                        // Both controller types map the command byte straight to
                                        // an instruction. Any other DeviceType leaves Instruction
                                        // null on a verified frame.
                                        if (this.DeviceType == ControllerTypeEnum.Door)
                                        {
                                            response.Last().Frame.Instruction = (Instruction.InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }
                                        else if (this.DeviceType == ControllerTypeEnum.Elevator)
                                        {
                                            response.Last().Frame.Instruction = (Instruction.InstructionLookup)response.Last().Frame.OrganisedData.Command;
                                        }

                                        Logging.Log(string.Format("{0} - Received (hex): {1}", this.EndPoint, BitConverter.ToString(response.Last().Frame.RawFrame)), Logging.LoggingLevel.Debug);
                                    }
                                }
                            }
                        }

                        // Unlocked once all its fields are set; the dispatch loop removes an
                        // unverified frame only after this.
                        response.Last().Locked = false;
                    }
                    else if (listBuffer[0] == 0x02)
                    {
                        pendingBytes.AddRange(listBuffer);
                        break;
                    }
                    else
                    {
                        listBuffer.RemoveAt(0);
                    }
                }

                // Frames are dispatched strictly in order, oldest first; a verified frame is taken
                // off the list before it is dispatched, so one whose handler throws is not met
                // again.
                while (response.Count > 0)
                {
                    WorkingFrame firstWorkingFrame = (response.Take(1).Count() > 0) ? response[0] : null;
                    

                    if (firstWorkingFrame == null)
                        break;

                    // An unverified frame has none of these set, so once unlocked it is removed
                    // without being acknowledged.
                    if (!firstWorkingFrame.Frame.IsVerified && firstWorkingFrame.Frame.Instruction == null && firstWorkingFrame.Frame.RawFrame == null)
                    {
                        if (response.Count > 0)
                        {
                            if (!firstWorkingFrame.Locked)
                            {
                                response.Remove(firstWorkingFrame);
                                continue;
                            }
                        }
                    }

                    // Every verified frame proves the link alive. The silence counter resets, and
                    // this is the only place the status becomes Connected.
                    if (firstWorkingFrame.Frame.IsVerified && !firstWorkingFrame.Frame.IsAcknowledged)
                    {
                        this._ticksSinceData = 0;

                        this.ConnectionStatus = ConnectionStateEnum.Connected;

                        response.Remove(firstWorkingFrame);

                        switch (firstWorkingFrame.Frame.OrganisedData.Command)
                        {
                            // Card state, swipe and alarm records are acknowledged before they are
                            // parsed, and the acknowledgement echoes the record serial. While
                            // IsSyncing is set they are neither acknowledged nor raised, only
                            // dropped from the list.
                            case 0x52: // "R"
                                {
                                    if (!this.IsSyncing)
                                    {
                                        firstWorkingFrame.Frame = AckState(firstWorkingFrame.Frame);
                                        ParseCardStateRecord(firstWorkingFrame.Frame);
                                    }

                                    break;
                                }

                            case 0x53: // "S"
                                {
                                    if (!this.IsSyncing)
                                    {
                                        firstWorkingFrame.Frame = AckSwipe(firstWorkingFrame.Frame);
                                        ParseCardSwipeRecord(firstWorkingFrame.Frame);
                                    }

                                    break;
                                }

                            case 0x54: // "T"
                                {
                                    if (!this.IsSyncing)
                                    {
                                        firstWorkingFrame.Frame = AckAlarm(firstWorkingFrame.Frame);
                                        ParseAlarmRecord(firstWorkingFrame.Frame);
                                    }

                                    break;
                                }

                            // Heartbeats are acknowledged and parsed even while syncing, so Tag
                            // and the Heartbeat event stay current.
                            case 0x56: // "V"
                                {
                                    firstWorkingFrame.Frame = AckHeartbeat(firstWorkingFrame.Frame);
                                    ParseControllerState(firstWorkingFrame.Frame);                           
                                    break;
                                }
                            default:

                                // Every other command counts as a reply. It is stamped with its
                                // arrival time, which SendCommandWithResponse uses to drop stale
                                // replies, and queued for ResponseFrame to find.
                                firstWorkingFrame.Frame.TimeStamp = DateTime.Now;
                                lock (this._ListResponseFrames)
                                    this._ListResponseFrames.Add(firstWorkingFrame.Frame);

                                // If this is a confirmation response
                                if((int)firstWorkingFrame.Frame.OrganisedData.LengthH == 0x01)
                                {
                                    // 0x06==SUCCESS
                                    if (firstWorkingFrame.Frame.OrganisedData.Data[0] == 0x06)
                                    {
                                        firstWorkingFrame.Frame.IsAcknowledged = true;

                                        Logging.Log(string.Format("{0} - {1}: " + "Success", this.EndPoint, firstWorkingFrame.Frame.Instruction), Logging.LoggingLevel.Info);

                                        this.OnSuccessfulResponse(firstWorkingFrame.Frame);
                                    }
                                    // 0x15==FAILURE
                                    else if (firstWorkingFrame.Frame.OrganisedData.Data[0] == 0x15)
                                    {
                                        firstWorkingFrame.Frame.IsAcknowledged = true;

                                        Logging.Log(string.Format("{0} - {1}: " + "Failed", this.EndPoint, firstWorkingFrame.Frame.Instruction), Logging.LoggingLevel.Warn);
                                        
                                        this.OnUnsuccessfulResponse(firstWorkingFrame.Frame);
                                    }
                                }
                                
                                break;
                        }

                        continue;
                    }

                    
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Decodes a heartbeat by DeviceType, stores the capabilities in Tag (a ControllerFunctions
        /// for doors, the batch size as an int for elevators), raises Heartbeat and logs a text
        /// summary. An index past the end of the data throws inside the per-type try, so that
        /// heartbeat is logged without updating Tag or raising the event. Shorter frames only skip
        /// the optional fields behind length checks.
        /// </summary>
        private void ParseControllerState(Frame frame)
        {
            if (frame.Data == null)
                return;

            StringBuilder sb = new StringBuilder();

            switch (this.DeviceType)
            {
                case ControllerTypeEnum.Door:
                    {
                        try
                        {
                            if (frame.Data == null)
                                return;

                            // Data bytes 6 down to 1 are second, minute, hour, day, month, and the
                            // year counted from 2000. An impossible date gives the default
                            // DateTime; see GetDatetime.
                            DateTime dt = GetDatetime(frame.Data[6], frame.Data[5], frame.Data[4], frame.Data[3], frame.Data[2], frame.Data[1] + 2000);
                            // The OEM code is read big-endian from data bytes 19 and 20: bytes
                            // 0x01 and 0x02 give 1 × 256 + 2 = 258.
                            int oemCode = (Convert.ToByte(frame.Data[19] & 0xFF) * 256) + Convert.ToByte(frame.Data[20] & 0xFF);

                            byte boardSettings = frame.Data[7];
                            byte boardSettings2 = frame.Data[10];

                            byte firmwareVersion = frame.Data[18];

                            // The feature flags are bits of data byte 10 and count only from
                            // firmware byte 0x51 up: bit 0 card validity, bit 1 customer code, bit
                            // 3 names, bit 4 four-byte PIN, bit 5 card or PIN. Firmware 0x50 reads
                            // every flag as false, whatever byte 10 holds.
                            bool cardValidity = ((firmwareVersion >= 0x51) && ((boardSettings2 & 0x1) == 0x1));
                            bool customerCode = ((firmwareVersion >= 0x51) && ((boardSettings2 & 0x2) == 0x2));
                            bool nameFunction = ((firmwareVersion >= 0x51) && ((boardSettings2 & 0x8) == 0x8));
                            bool pinHas4Bytes = ((firmwareVersion >= 0x51) && ((boardSettings2 & 0x10) == 0x10));
                            bool cardOrPin = ((firmwareVersion >= 0x51) && ((boardSettings2 & 0x20) == 0x20));

                            int maxBatchCardUpload = 25;

                            // Batch size: firmware 0x5A and later reports it in data byte 8. Older
                            // firmware gets 20 with both card validity and names, 30 with just one
                            // of them, and 45 with neither, which covers all firmware below 0x51.
                            if (firmwareVersion >= 0x5A)
                            {
                                maxBatchCardUpload = frame.Data[8];
                            }
                            else if (cardValidity)
                            {
                                if (nameFunction)
                                {
                                    maxBatchCardUpload = 20;
                                }
                                else
                                {
                                    maxBatchCardUpload = 30;
                                }
                            }
                            else if (nameFunction)
                            {
                                maxBatchCardUpload = 30;
                            }
                            else
                            {
                                maxBatchCardUpload = 45;
                            }

                            Version version;

                            // The firmware byte becomes a decimal major version: 0x5A is 90,
                            // giving 90.0.0.0.
                            if (Version.TryParse(firmwareVersion.ToString() + ".0.0.0",out version))
                                this.Version = version;

                            this.ControllerType = frame.Data[11];

                            int doorCount = 0;

                            // Type byte 0x02 means two doors, and 0x04 or 0x94 four. Any other
                            // value disconnects the link, but parsing goes on with zero doors, so
                            // the heartbeat is still raised.
                            switch (this.ControllerType)
                            {
                                case 0x02:
                                case 0x04:
                                case 0x94:
                                    break;
                                default:
                                    this.Disconnect();
                                    break;
                            }

                            switch (this.ControllerType)
                            {
                                case 0x02:
                                    doorCount = 2;
                                    break;
                                case 0x04:
                                case 0x94:
                                    doorCount = 4;
                                    break;
                            }


                            ControllerFunctions functions = new ControllerFunctions
                            {
                                DoorCount = doorCount,
                                MaxBatchCardUpload = maxBatchCardUpload,
                                CardValidity = cardValidity,
                                NameFunction = nameFunction,
                                PinHas4Bytes = pinHas4Bytes,
                                CardOrPin = cardOrPin,
                                DoorContactState = new List<DoorContactEnum>(),
                                DoorRelayState = new List<RelayEnum>(),
                                DoorLockState = new List<DoorLockEnum>()
                            };


                            // A BitArray built from an int puts the lowest bit at index 0, and
                            // cutting it to 8 keeps just the byte. Lock state per door comes from
                            // bits 4 upward: board settings 0x30 on a two-door controller sets
                            // bits 4 and 5, so both doors read Locked.
                            System.Collections.BitArray boardSettingsBits = new System.Collections.BitArray(new int[1] { boardSettings });
                            boardSettingsBits.Length = 8;

                            bool[] boardSettingsArray = new bool[boardSettingsBits.Count];
                            boardSettingsBits.CopyTo(boardSettingsArray, 0);

                            sb.AppendLine("\nAccess Controller Heartbeat: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                            sb.AppendLine("    ========================");
                            sb.AppendLine("\tController Door Count: " + doorCount.ToString());
                            sb.AppendLine(String.Format("\tMax Batch Card Upload {0}", maxBatchCardUpload));
                            sb.AppendLine("\tSerial No: " + this.Serial);
                            sb.AppendLine("\tVersion: " + this.Version?.ToString());
                            sb.AppendLine("\tOEM Code: " + oemCode.ToString());
                            sb.AppendLine();

                            if (functions.CardValidity) sb.AppendLine("\tCard Validity");
                            if (customerCode) sb.AppendLine("\tCustomer Code");
                            if (functions.NameFunction) sb.AppendLine("\tName Function");
                            if (functions.PinHas4Bytes) sb.AppendLine("\tPIN has 4 bytes");
                            if (functions.CardOrPin) sb.AppendLine("\tCard or PIN");

                            sb.AppendLine("    -----------------------");

                            for (int i = 0; i < doorCount; i++)
                            {
                                sb.AppendLine("\tDoor " + (i + 1).ToString() + " State: " + ((boardSettingsArray[i + 4] == true) ? "Locked" : "Unlocked"));
                                functions.DoorLockState.Add((boardSettingsArray[i + 4] == true ? DoorLockEnum.Locked : DoorLockEnum.Unlocked));
                            }

                            sb.AppendLine("    -----------------------");

                            // Relay state per door comes from bits 0 upward of data byte 12: 0x01
                            // on a two-door controller gives door 1 active and door 2 off.
                            System.Collections.BitArray doorRelays = new System.Collections.BitArray(new int[1] { frame.Data[12] });
                            doorRelays.Length = 8;

                            bool[] doorRelaysArray = new bool[doorRelays.Count];
                            doorRelays.CopyTo(doorRelaysArray, 0);

                            for (int i = 0; i < doorCount; i++)
                            {
                                sb.AppendLine(String.Format("\tDoor Relay {0}: {1}", (i + 1), ((doorRelaysArray[i] == true) ? "Active" : "Off")));
                                functions.DoorRelayState.Add((doorRelaysArray[i] == true ? RelayEnum.RelayActivated : RelayEnum.RelayDeactivated));
                            }

                            sb.AppendLine("    -----------------------");


                            try
                            {
                                // The serial is six ASCII bytes at data 21 to 26, read only when
                                // the data is at least 27 bytes long; otherwise the previous
                                // Serial stays.
                                if (frame.Data.Length > 26)
                                {
                                    byte[] serialBytes = new byte[6];
                                    Array.ConstrainedCopy(frame.Data, 21, serialBytes, 0, 6);
                                    this.Serial = Encoding.ASCII.GetString(serialBytes);
                                }

                                // With a 28th data byte, the contact states come from data byte
                                // 27. Its bits are reversed, so loop index i reads bit 7 − i: door
                                // 1 (i = 4) reads bit 3, door 2 bit 2. DoorMonitoring is set only
                                // on this path.
                                if (frame.Data.Length > 27)
                                {
                                    System.Collections.BitArray doorContact = new System.Collections.BitArray(new int[1] { frame.Data[27] });
                                    doorContact.Length = 8;

                                    bool[] doorContactArray = new bool[doorContact.Count];
                                    doorContact.CopyTo(doorContactArray, 0);

                                    List<bool> doorContacts = doorContactArray.Reverse().ToList();

                                    for (int i = 4; i < doorCount + 4; i++)
                                    {
                                        sb.AppendLine(String.Format("\tDoor Contact {0}: {1}", i - 4 + 1, ((boardSettingsArray[i] == true) ? "Open" : "Closed")));
                                        functions.DoorContactState.Add((doorContacts[i] == true ? DoorContactEnum.Open : DoorContactEnum.Closed));
                                    }

                                    functions.DoorMonitoring = true;
                                }
                                else
                                {
                                    // Without byte 27, contact states come from the low bits of
                                    // board settings, a set bit meaning Closed.
                                    for (int i = 0; i < doorCount; i++)
                                    {
                                        sb.AppendLine(String.Format("\tDoor Contact {0}: {1}", i + 1, ((boardSettingsArray[i] == true) ? "Closed" : "Open")));
                                        functions.DoorContactState.Add((boardSettingsArray[i] == true ? DoorContactEnum.Closed : DoorContactEnum.Open));
                                    }
                                }

                                sb.AppendLine("    -----------------------");
                            }
                            catch (Exception ex)
                            {
                                Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                            }

                            // Tag holds the ControllerFunctions that SendBatchDoorCards requires,
                            // so door uploads return false until a door heartbeat has been parsed.
                            this.Tag = functions;

                            this.OnHeartbeat(new DoorControllerHeartbeat()
                            {
                                ControllerID = ControllerID,
                                Time = dt,
                                ControllerFunctions = functions
                            });


                        }
                        catch (Exception ex)
                        {
                            Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                        }
                        break;
                    }

                case ControllerTypeEnum.Elevator:
                    {
                        try
                        {
                            if (frame.Data == null)
                                return;

                            // Same time layout as the door heartbeat, with the year counted from
                            // 2000.
                            DateTime dt = GetDatetime(frame.Data[6], frame.Data[5], frame.Data[4], frame.Data[3], frame.Data[2], frame.Data[1] + 2000);

                            int maxBatchCardUpload = 1;

                            // Data bytes 9 to 16 give 64 floor relay flags, lowest bit first
                            // within each byte: floor 1 is bit 0 of byte 9, and floor 9 is bit 0
                            // of byte 10.
                            int[] relays = new int[] { frame.Data[9], frame.Data[10], frame.Data[11], frame.Data[12], frame.Data[13], frame.Data[14], frame.Data[15], frame.Data[16] };
                            List<bool> floorsAvailable = new List<bool>();

                            for (int i = 0; i < relays.Length; i++)
                            {
                                System.Collections.BitArray boardSettingsBits = new System.Collections.BitArray(new int[1] { relays[i] });
                                boardSettingsBits.Length = 8;

                                bool[] boardSettingsArray = new bool[boardSettingsBits.Count];
                                boardSettingsBits.CopyTo(boardSettingsArray, 0);

                                floorsAvailable.AddRange(boardSettingsArray);
                            }

                            if (frame.Data.Count() > 17)
                            {
                                // When byte 17 is present it must be 0x06. Any other value
                                // disconnects the link, though the heartbeat is still decoded and
                                // raised.
                                if (frame.Data[17] != 0x06)
                                {
                                    this.Disconnect();
                                }
                            }

                            if (frame.Data.Count() > 18)
                            {
                                // The batch size is 1 unless byte 18 is above 1, so a reported 0
                                // or 1 both give 1, as does a frame without byte 18.
                                if (frame.Data[18] > 1)
                                {
                                    maxBatchCardUpload = frame.Data[18];
                                }
                            }

                            Version version;

                            if (frame.Data.Count() > 28)
                                if (Version.TryParse(String.Join(".", frame.Data[25], frame.Data[26], frame.Data[27], frame.Data[28]).ToString(), out version))
                                    this.Version = version;



                            // Get Serial
                            if (frame.Data.Count() > 34)
                            {
                                // Six bytes at 29 to 34, each cast to a character. This needs at
                                // least 35 data bytes; otherwise the previous Serial stays.
                                String serial = String.Join("", (char)frame.Data[29], (char)frame.Data[30], (char)frame.Data[31], (char)frame.Data[32], (char)frame.Data[33], (char)frame.Data[34]);
                                this.Serial = serial;
                            }

                            sb.AppendLine("\nElevator Controller Heartbeat: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                            sb.AppendLine("    ========================");

                            sb.AppendLine(String.Format("\tMax Batch Card Upload {0}", maxBatchCardUpload));
                            sb.AppendLine("\tSerial No: " + this.Serial);
                            sb.AppendLine("\tVersion: " + this.Version?.ToString());
                            sb.AppendLine();

                            List<RelayEnum> outputRelays = new List<RelayEnum>();

                            // Every floor flag becomes a relay state in order, but only active
                            // floors are written to the summary text.
                            for (int i = 0; i < floorsAvailable.Count; i++)
                            {
                                outputRelays.Add((floorsAvailable[i] == true ? RelayEnum.RelayActivated : RelayEnum.RelayDeactivated));

                                if ((floorsAvailable[i] == true))
                                {
                                    sb.AppendLine("Elevator Floor Status [" + (i + 1).ToString() + "]: " + ((floorsAvailable[i] == true)? "Active":"Disabled"));                                   
                                }
                            }

                            // Tag holds the batch size as an int, the form SendBatchElevatorCards
                            // requires before it uploads.
                            this.Tag = maxBatchCardUpload;

                            this.OnHeartbeat(new ElevatorControllerHeartbeat()
                            {
                                ControllerID = ControllerID,
                                Time = dt,
                                ElevatorRelayState = outputRelays,
                                MaxBatchCardUpload = maxBatchCardUpload
                            });
                        }
                        catch (Exception ex)
                        {
                            Logging.Log(ex.ToString(), Logging.LoggingLevel.Error);
                        }
                        break;
                    }
            }

            Logging.Log(sb.ToString(), Logging.LoggingLevel.Debug);

        }

        private void ParseCardStateRecord(Frame frame)
        {
            StringBuilder sb = new StringBuilder();

            // The card ID is little-endian in bytes 0 and 1: 0x34 then 0x12 give 52 + 18 × 256 =
            // 4660. Any nonzero byte 2 reads as state true.
            int cardId = frame.Data[0] + (frame.Data[1] * 256);
            bool state = Convert.ToBoolean(frame.Data[2]);
            byte serial = frame.Data[3];
            byte eventsToFollow = frame.Data[4];

            sb.AppendLine("Anti-Pass Status");
            sb.AppendLine("\tCard ID: " + cardId.ToString());
            sb.AppendLine("\tCard State: " + state.ToString());
            sb.AppendLine("\tRecord Serial: " + serial.ToString());
            sb.AppendLine("\tRecords To Follow: " + eventsToFollow.ToString());
        }

        /// <summary>
        /// Decodes a swipe by DeviceType, builds a summary of its fields, and raises CardSwipeEvent
        /// with a door or elevator response. The acknowledgement was already sent by AckSwipe.
        /// </summary>
        private void ParseCardSwipeRecord(Frame frame)
        {
            StringBuilder sb = new StringBuilder();

            switch (this.DeviceType)
            {
                case ControllerTypeEnum.Door:
                    {
                        // Door records pass the card bytes with byte 3 first, while the elevator
                        // branch passes byte 0 first. The text from Helpers.ByteArrayToString is
                        // parsed in base 16, where a top bit set gives a negative int: FFFFFFFF
                        // gives −1. Door layout: time in bytes 4 to 9, event 10, door 11, records
                        // to follow 12, serial 13.
                        int cardNumber = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { frame.Data[3], frame.Data[2], frame.Data[1], frame.Data[0] }), 16);
                        DateTime dt = GetDatetime(frame.Data[4], frame.Data[5], frame.Data[6], frame.Data[7], frame.Data[8], frame.Data[9] + 2000);
                        byte eventId = frame.Data[10];
                        byte door = frame.Data[11];
                        byte eventsToFollow = frame.Data[12];
                        byte serial = frame.Data[13];

                        sb.AppendLine("Card Swipe: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                        sb.AppendLine("\tDoor: " + door.ToString());
                        sb.AppendLine("\t Card#: " + cardNumber.ToString() + " ---> " + eventId.ToString());
                        sb.AppendLine("\tRecord Serial: " + serial.ToString());
                        sb.AppendLine("\tRecords To Follow: " + eventsToFollow.ToString());

                        OnCardSwipeEvent(new DoorCardSwipeEventResponse()
                        {
                            CardNumber = cardNumber,
                            ControllerID = this.ControllerID,
                            DoorNumber = door,
                            EventID = eventId,
                            EventsToFollow = eventsToFollow,
                            Time = dt,
                            Serial = serial
                        });
                        break;
                    }
                case ControllerTypeEnum.Elevator:
                    {
                        int cardNumber = Convert.ToInt32(Helpers.ByteArrayToString(new byte[] { frame.Data[0], frame.Data[1], frame.Data[2], frame.Data[3] }), 16);
                        DateTime dt = GetDatetime(frame.Data[4], frame.Data[5], frame.Data[6], frame.Data[7], frame.Data[8], frame.Data[9] + 2000);
                        // Elevator layout from byte 10: event, floor, direction, reader,
                        // alarm-record flag, records to follow, and serial at 16, the byte
                        // AckSwipe echoed.
                        byte eventId = frame.Data[10];
                        byte floor = frame.Data[11];
                        byte direction = frame.Data[12];
                        byte reader = frame.Data[13];
                        byte isAlarmRecord = frame.Data[14];
                        byte eventsToFollow = frame.Data[15];
                        byte serial = frame.Data[16];

                        sb.AppendLine("\nCard Swipe: " + dt.ToString("d/MM/yyyy h:mm:ss"));
                        sb.AppendLine("\tFloor: " + floor.ToString());
                        sb.AppendLine("\tCard#: " + cardNumber.ToString() + " ---> " + eventId.ToString());
                        sb.AppendLine("\tDirection: " + direction.ToString());
                        sb.AppendLine("\tReader: " + reader.ToString());
                        sb.AppendLine("\tIs Alarm Record: " + isAlarmRecord.ToString());
                        sb.AppendLine("\tRecord Serial: " + serial.ToString());
                        sb.AppendLine("\tRecords To Follow: " + eventsToFollow.ToString());

                        OnCardSwipeEvent(new ElevatorCardSwipeEventResponse()
                        {
                            CardNumber = cardNumber,
                            ControllerID = this.ControllerID,
                            FloorNumber = floor,
                            EventID = eventId,
                            EventsToFollow = eventsToFollow,
                            Time = dt,
                            Serial = serial,
                            Direction = direction,
                            Reader = reader,
                            IsAlarmRecord = isAlarmRecord
                        });

                        break;
                    }
            }
        }

        /// <summary>
        /// Alarm layout: time in bytes 0 to 5 (second first, year last), event 6, door 7, records
        /// to follow 8, serial 9, the byte AckAlarm echoed. Short data throws out to ParseBytes'
        /// outer catch, and any frames still queued wait for the next read.
        /// </summary>
        private void ParseAlarmRecord(Frame frame)
        {
            StringBuilder sb = new StringBuilder();
            DateTime dt = GetDatetime(frame.Data[0], frame.Data[1], frame.Data[2], frame.Data[3], frame.Data[4], frame.Data[5] + 2000);
            byte eventId = frame.Data[6];
            byte door = frame.Data[7];
            byte eventsToFollow = frame.Data[8];
            byte serial = frame.Data[9];

            sb.AppendLine("Alarm Status: " + dt.ToString("d/MM/yyyy h:mm:ss"));
            sb.AppendLine("\tDoor: " + door.ToString());
            sb.AppendLine("\tEvent# " + eventId.ToString());
            sb.AppendLine("\tRecord Serial: " + serial.ToString());
            sb.AppendLine("\tRecords To Follow: " + eventsToFollow.ToString());

            OnAlarmEvent(new AlarmEventResponse()
            {
                ControllerID = this.ControllerID,
                DoorNumber = door,
                EventID = eventId,
                EventsToFollow = eventsToFollow,
                Serial = serial,
                Time = dt
            });
        }

        /// <summary>
        /// The arguments run from second to year, the reverse of the DateTime constructor. Any
        /// value the constructor rejects, such as month 0 or 13 or second 60, gives
        /// DateTime.MinValue instead of throwing.
        /// </summary>
        private DateTime GetDatetime(byte Second, byte Minute, byte Hour, byte Day, byte Month, Int32 Year)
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

        #endregion

        #region CARDS
        /// <summary>
        /// Uploads cards in batches sized by the last door heartbeat's MaxBatchCardUpload, each
        /// numbered by instructionCount and placed at cardPosition. It returns false at once, with
        /// no events, unless this is a door controller whose Tag holds ControllerFunctions.
        /// Otherwise it stops the keep-alive timer, and every way out raises
        /// BatchCardUploadComplete, disconnects, waits 100 ms, reconnects and restarts the timer.
        /// </summary>
        public async Task<bool> SendBatchDoorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (this.DeviceType != ControllerTypeEnum.Door)
                return false;

            if (this.Tag == null)
                return false;

            if (!(this.Tag is ControllerFunctions))
                return false;

            ControllerFunctions controllerFunctions = this.Tag as ControllerFunctions;

            List<CardDetails> tempCards = new List<CardDetails>();
            // Works on a copy, so removing sent cards leaves the caller's list untouched.
            tempCards.AddRange(cards);

            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;

            StopTimer();

            return await Task.Run(async () =>
            {
                while (tempCards.Count > 0)
                {
                    try
                    {
                        // Cancellation is checked once per batch, so a batch already sent runs to
                        // its reply or timeout first.
                        if (cts.IsCancellationRequested)
                            break;

                        // Four failed attempts on the same batch end the upload: retries reaches
                        // 4, and the fifth pass aborts. Each attempt is a whole
                        // SendInstructionWithResponse with its own retries.
                        if (retries > 3)
                        {
                            this.OnBatchCardUploadComplete(false);
                            this.Disconnect();

                            await Task.Delay(100);
                            await this.Connect();
                            StartTimer();

                            return false;
                        }

                        int maxUpload = 18;

                        maxUpload = controllerFunctions.MaxBatchCardUpload;

                        // With 100 cards and a batch size of 45, batches of 45, 45 and 10 go out
                        // with cardPosition 1, 46 and 91 and instructionCount 1, 2 and 3.
                        List<CardDetails> batch = tempCards.Take(maxUpload).ToList();

                        Payload uploadCardsFunction = Card.BatchDoorCards(batch, controllerFunctions, cardPosition, instructionCount);

                        Payload response = await SendInstructionWithResponse(uploadCardsFunction);
                        if (response.Response != null)
                        {
                            // A batch counts as accepted only when the reply has exactly three
                            // data bytes and byte 1 equals this batch's instructionCount. Anything
                            // else, including no reply, counts as a failed attempt, and the same
                            // batch is sent again after 100 ms.
                            if (response.Response.Data != null)
                                if (response.Response.Data.Count() == 3)
                                    if (response.Response.Data[1] == instructionCount)
                                    {
                                        // The progress event reports the reply's last data byte as
                                        // Uploaded.
                                        this.OnBatchCardUploadStatus(new BatchCountEventResponse() { Uploaded = response.Response.OrganisedData.Data.Last(), ControllerID = this.ControllerID });

                                        retries = 0;

                                        cardPosition += batch.Count;
                                        instructionCount++;

                                        if (tempCards.Count >= maxUpload)
                                            tempCards.RemoveRange(0, maxUpload);
                                        else
                                        {
                                            tempCards.RemoveRange(0, tempCards.Count);
                                        }
                                        continue;
                                    }
                        }
                        retries++;
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the upload the same way as too many retries: failure
                        // event, disconnect, reconnect, timer restart.
                        this.OnBatchCardUploadComplete(false);
                        this.Disconnect();

                        await Task.Delay(100);
                        await this.Connect();
                        StartTimer();

                        return false;
                    }

                    await Task.Delay(100);
                }

                // An empty list means every batch was accepted, or there were no cards to begin
                // with. A non-empty one can only mean the cancellation check stopped the loop.
                if (tempCards.Count == 0)
                {
                    this.OnBatchCardUploadComplete(true);
                    this.Disconnect();

                    await Task.Delay(100);
                    await this.Connect();
                    StartTimer();

                    return true;
                }
                else
                {
                    this.OnBatchCardUploadComplete(false);
                    this.Disconnect();

                    await Task.Delay(100);
                    await this.Connect();
                    StartTimer();

                    return false;
                }


            });
        }

        /// <summary>
        /// Runs the same loop as the door upload, with the batch size from the int Tag set by the
        /// elevator heartbeat and isLast marking the final batch. Progress is reported as the
        /// batch's own card count, not a value from the reply.
        /// </summary>
        public async Task<bool> SendBatchElevatorCards(List<CardDetails> cards, CancellationTokenSource cts)
        {
            if (this.DeviceType != ControllerTypeEnum.Elevator)
                return false;

            if (this.Tag == null)
                return false;

            if (!(this.Tag is int))
                return false;

            List<CardDetails> tempCards = new List<CardDetails>();
            tempCards.AddRange(cards);

            int instructionCount = 1;
            int cardPosition = 1;
            int retries = 0;

            bool isLast = false;

            StopTimer();

            return await Task.Run(async () =>
            {
                while (tempCards.Count > 0)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                            break;

                        if (retries > 3)
                        {
                            this.OnBatchCardUploadComplete(false);
                            this.Disconnect();

                            await Task.Delay(100);
                            await this.Connect();
                            StartTimer();

                            return false;
                        }

                        int maxUpload = 40;

                        maxUpload = ((int)this.Tag);

                        // isLast holds when the remaining cards fit in one batch. With 50 cards
                        // and a batch size of 40, the first batch has isLast false and the second,
                        // of 10 cards, true; a retried batch gets the same value again.
                        isLast = ((tempCards.Count > maxUpload) ? false : true);

                        List<CardDetails> batch = tempCards.Take(maxUpload).ToList();

                        Payload uploadCardsFunction = Card.BatchElevatorCards(batch, isLast, cardPosition, instructionCount);

                        Payload response = await SendInstructionWithResponse(uploadCardsFunction);
                        if (response.Response != null)
                        {
                            if (response.Response.Data != null)
                                if (response.Response.Data.Count() == 3)
                                    if (response.Response.Data[1] == instructionCount)
                                    {
                                        this.OnBatchCardUploadStatus(new BatchCountEventResponse() { Uploaded = batch.Count, ControllerID = this.ControllerID });

                                        retries = 0;

                                        cardPosition += batch.Count;
                                        instructionCount++;

                                        if (tempCards.Count >= maxUpload)
                                            tempCards.RemoveRange(0, maxUpload);
                                        else
                                        {
                                            tempCards.RemoveRange(0, tempCards.Count);
                                        }
                                        continue;
                                    }
                        }

                        retries++;
                    }
                    catch (Exception ex)
                    {
                        this.OnBatchCardUploadComplete(false);
                        this.Disconnect();

                        await Task.Delay(100);
                        await this.Connect();
                        StartTimer();

                        return false;
                    }

                    await Task.Delay(100);
                }

                if (tempCards.Count == 0)
                {
                    this.OnBatchCardUploadComplete(true);
                    this.Disconnect();

                    await Task.Delay(100);
                    await this.Connect();
                    StartTimer();

                    return true;
                }
                else
                {
                    this.OnBatchCardUploadComplete(false);
                    this.Disconnect();

                    await Task.Delay(100);
                    await this.Connect();
                    StartTimer();

                    return false;
                }
            });
        }
        #endregion
    }
}
