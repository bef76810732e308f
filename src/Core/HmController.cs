/*
 * Keeps one TCP session to the Smart Center open, reconnecting after a delay, and turns the lines
 * it receives into device, status, version and discovery events. Restart starts a background
 * RunAsync loop. That loop opens a Session, marks the controller Online and queues the version,
 * device list and status requests. It then waits in the keep-alive loop until the session ends,
 * goes Disconnected and tries again. Commands go through Enqueue into the current session's queue,
 * where a send loop writes them one at a time; the read loop splits bytes into lines for
 * HandleLine. The device map, status map, session, discovery and state are shared between caller
 * threads and the background loops and guarded by _lock, and every event is raised outside the
 * lock through Raise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>
    /// Controlador do Home Manager Smart Center.
    /// Mantém o canal TCP com reconexão automática, envia os comandos e trata as respostas da Smart Center.
    /// </summary>
    public sealed class HmController : IDisposable
    {
        /// <summary>
        /// Guards the maps, host, port, state, session, run token source and discovery; the public
        /// getters take it as well, so callers on other threads read a consistent value.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Known devices by ID; replaced by HandleType and Load, renamed in place by HandleNewName,
        /// and only ever handed out as clones.
        /// </summary>
        private readonly Dictionary<int, HmDevice> _devices = new Dictionary<int, HmDevice>();
        /// <summary>
        /// Last raw STATUS value per ID, stored even for IDs that are not in _devices.
        /// </summary>
        private readonly Dictionary<int, string> _lastStatus = new Dictionary<int, string>();
        private readonly Action<string> _log;

        /// <summary>
        /// Token source of the running RunAsync loop, or null when stopped; Configure uses null to
        /// tell an idle controller from a running one.
        /// </summary>
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Session in use while Online; Enqueue reads it under the lock and drops commands while it
        /// is null.
        /// </summary>
        private Session _session;
        private HmState _state;
        private string _host = string.Empty;
        private int _port = HmProtocol.DefaultPort;
        private bool _disposed;
        /// <summary>
        /// Current pruning discovery, or null; replaced by each Discover(true) and cleared when it
        /// finishes, on stop and when the session ends.
        /// </summary>
        private Discovery _discovery;

        /// <summary>
        /// Pause the send loop waits after each frame before it writes the next one.
        /// </summary>
        public TimeSpan CommandDelay { get; set; } = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Each interval with no bytes received counts one miss and the third miss in a row closes
        /// the session with "no answer", so with 60 s the session ends after about 180 s of
        /// silence.
        /// </summary>
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Wait after a failed or lost connection before the next attempt; it is also rounded up
        /// into RetrySeconds, so 2.5 s shows as 3.
        /// </summary>
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Quiet time that ends a pruning discovery; each TYPE reply restarts it.
        /// </summary>
        public TimeSpan DiscoveryQuiet { get; set; } = TimeSpan.FromSeconds(4);

        /// <summary>Indica se os comandos para a Smart Center estão liberados pela licença.</summary>
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        /// <summary>
        /// The log delegate may be null, in which case Log does nothing.
        /// </summary>
        public HmController(Action<string> log)
        {
            _log = log;
        }

        /// <summary>
        /// Optional sink for each frame sent ("TX ...") and each non-empty line received ("RX
        /// ...").
        /// </summary>
        public Action<string> Trace { get; set; }

        /// <summary>
        /// Events fire on whichever thread did the work (the read loop, the discovery timer, the
        /// run loop or the caller); an exception from a handler is logged and swallowed by Raise.
        /// </summary>
        public event Action StateChanged;
        public event Action<HmDevice> DeviceChanged;
        public event Action<int, string> StatusReceived;
        public event Action<int> DeviceError;
        public event Action<IReadOnlyCollection<int>> DiscoveryFinished;
        public event Action VersionChanged;

        public HmState State { get { lock (_lock) return _state; } }
        public bool IsOnline { get { return State == HmState.Online; } }
        /// <summary>
        /// Seconds until the next attempt, set to 0 while connecting; it is not counted down here.
        /// </summary>
        public int RetrySeconds { get; private set; }
        public string LastError { get; private set; } = string.Empty;
        /// <summary>
        /// Null until a VERSION reply is parsed, and kept across reconnects.
        /// </summary>
        public int? Version { get; private set; }

        /// <summary>
        /// False while the version is unknown, so Send allows commands until the reply arrives.
        /// </summary>
        public bool VersionOutdated
        {
            get { return Version.HasValue && Version.Value < HmProtocol.MinVersion; }
        }

        public bool IsDiscovering { get { lock (_lock) return _discovery != null; } }
        /// <summary>
        /// Well-formed lines received since the last successful connect, acks included.
        /// </summary>
        public int Received { get; private set; }

        /// <summary>
        /// Snapshot sorted by ID, with each device cloned, so callers can change the result without
        /// touching the controller's map.
        /// </summary>
        public IReadOnlyList<HmDevice> Devices
        {
            get
            {
                lock (_lock)
                {
                    return _devices.Values.OrderBy(d => d.Id).Select(d => d.Clone()).ToList();
                }
            }
        }

        public HmDevice Device(int id)
        {
            lock (_lock) { HmDevice d; return _devices.TryGetValue(id, out d) ? d.Clone() : null; }
        }

        public string LastStatus(int id)
        {
            lock (_lock) { string v; return _lastStatus.TryGetValue(id, out v) ? v : null; }
        }

        /// <summary>
        /// Adds or overwrites entries by ID, with a later entry for the same ID winning; a null
        /// list does nothing and no event is raised.
        /// </summary>
        public void Load(IEnumerable<HmDevice> devices)
        {
            lock (_lock)
            {
                foreach (var d in devices ?? Enumerable.Empty<HmDevice>())
                {
                    _devices[d.Id] = d.Clone();
                }
            }
        }

        /// <summary>
        /// A later TYPE or STATUS reply for this ID adds it back, since HandleStatus requests the
        /// type of unknown IDs.
        /// </summary>
        public void Forget(int id)
        {
            lock (_lock) { _devices.Remove(id); _lastStatus.Remove(id); }
        }

        #region Conexão

        /// <summary>
        /// The host is trimmed; the same host and port with a loop already running changes nothing,
        /// and anything else restarts the connection.
        /// </summary>
        public void Configure(string host, int port)
        {
            host = (host ?? string.Empty).Trim();
            lock (_lock)
            {
                if (_disposed) return;
                if (host == _host && port == _port && _runCts != null) return;
                _host = host;
                _port = port;
            }
            Restart();
        }

        /// <summary>
        /// Stops any running loop under the lock and then starts a new one with its own token, so
        /// an older loop that wakes later sees its own cancelled token and exits without touching
        /// the new state.
        /// </summary>
        public void Restart()
        {
            CancellationTokenSource cts;
            lock (_lock)
            {
                if (_disposed) return;
                StopLocked();
                if (string.IsNullOrWhiteSpace(_host))
                {
                    _state = HmState.NotConfigured;
                    cts = null;
                }
                else
                {
                    cts = new CancellationTokenSource();
                    _runCts = cts;
                }
            }
            // In the configured case the state is left as it was here; RunAsync sets Connecting
            // and raises the event again.
            RaiseState();
            if (cts != null)
            {
                Task.Run(() => RunAsync(cts.Token));
            }
        }

        /// <summary>
        /// Unlike Dispose, this leaves the controller usable; Configure or Restart start it again.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                StopLocked();
                _state = HmState.NotConfigured;
            }
            RaiseState();
        }

        /// <summary>
        /// Must be called while holding _lock. The loop token is cancelled first, so when the
        /// session close wakes RunAsync it sees cancellation and returns instead of reconnecting.
        /// </summary>
        private void StopLocked()
        {
            _runCts?.Cancel();
            _runCts = null;
            _session?.Close("closed");
            _session = null;
            _discovery?.Cancel();
            _discovery = null;
        }

        /// <summary>
        /// Each iteration is one connection attempt: Connecting, open, Online, keep-alive until the
        /// session closes, Disconnected, wait ReconnectDelay. The loop ends only when its token is
        /// cancelled.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string host;
                int port;
                lock (_lock)
                {
                    host = _host;
                    port = _port;
                    _state = HmState.Connecting;
                }
                RetrySeconds = 0;
                RaiseState();

                Session session = null;
                try
                {
                    session = await Session.OpenAsync(this, host, port, ConnectTimeout, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A cancelled connect ends the loop quietly, without setting LastError or the
                    // Disconnected state.
                    if (ct.IsCancellationRequested) return;
                    LastError = ex.Message;
                    Log("Falha ao conectar na Smart Center " + host + ":" + port + ": " + ex.Message);
                }

                if (session != null)
                {
                    lock (_lock)
                    {
                        // Checked under the lock so Stop or Restart cannot run between the check
                        // and storing the session; otherwise a session opened just as the loop was
                        // cancelled would be stored after StopLocked had cleared it.
                        if (ct.IsCancellationRequested)
                        {
                            session.Close("closed");
                            return;
                        }
                        _session = session;
                        _state = HmState.Online;
                    }
                    LastError = string.Empty;
                    Received = 0;
                    Log("Conectado à Smart Center " + host + ":" + port);
                    RaiseState();

                    session.Start();
                    // Must come after the session is stored, because OnConnected queues through
                    // _session.
                    OnConnected();

                    // Returns the reason once the session closes for any cause: a remote close, a
                    // read or write failure, missing keep-alive replies or cancellation, which
                    // closes it through a token registration.
                    string reason = await session.RunKeepAliveAsync(KeepAlive, ct).ConfigureAwait(false);
                    lock (_lock)
                    {
                        // Cleared only if it is still the current session, since Restart may
                        // already have cleared it and a newer loop may have stored its own.
                        if (ReferenceEquals(_session, session))
                        {
                            _session = null;
                        }
                        // A pruning discovery cannot be finished over a dead session, so it is
                        // dropped without raising DiscoveryFinished.
                        _discovery?.Cancel();
                        _discovery = null;
                    }
                    // Close acts only once per session, so this call does nothing if the session
                    // already closed itself.
                    session.Close("closed");
                    if (ct.IsCancellationRequested) return;
                    LastError = reason;
                    Log("Conexão com a Smart Center encerrada: " + reason);
                }

                lock (_lock)
                {
                    if (ct.IsCancellationRequested) break;
                    _state = HmState.Disconnected;
                }
                RetrySeconds = (int)Math.Ceiling(ReconnectDelay.TotalSeconds);
                RaiseState();
                try
                {
                    // Cancellation during the wait ends the loop.
                    await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>Logo após conectar: pede a versão da Smart Center, a lista de dispositivos e o status de todos.</summary>
        private void OnConnected()
        {
            if (!Allowed()) return;
            Enqueue(HmProtocol.Version);
            Enqueue(HmProtocol.ListDevices);
            Enqueue(HmProtocol.StatusAll);
        }

        /// <summary>
        /// Returns false and logs when there is no session; true only means the framed command was
        /// put on the session queue, not that it was delivered.
        /// </summary>
        private bool Enqueue(string command)
        {
            Session session;
            lock (_lock) session = _session;
            if (session == null)
            {
                Log("Smart Center off-line, comando '" + command + "' não enviado. Verifique IP e porta.");
                return false;
            }
            session.Enqueue(HmProtocol.Frame(command));
            return true;
        }

        private bool Allowed()
        {
            if (CommandsAllowed != null && !CommandsAllowed())
            {
                Log("Comando ignorado (licença)");
                return false;
            }
            return true;
        }

        #endregion

        #region Comandos

        /// <summary>
        /// Refused when commands are not allowed, when the known version is below
        /// HmProtocol.MinVersion, or when offline; status and discovery requests skip the version
        /// check.
        /// </summary>
        public bool Send(int id, string value)
        {
            if (!Allowed()) return false;
            if (VersionOutdated)
            {
                Log("Versão de SW incompatível (" + Version + "). Atualize a Smart Center.");
                return false;
            }
            return Enqueue(HmProtocol.Command(id, value));
        }

        public bool RequestStatus(int id)
        {
            return Allowed() && Enqueue(HmProtocol.StatusRequest(id));
        }

        public bool RequestAllStatus()
        {
            return Allowed() && Enqueue(HmProtocol.StatusAll);
        }

        /// <summary>Lê a lista de IDs. Com poda, os IDs que responderem a esta leitura são informados ao final.</summary>
        public bool Discover(bool prune)
        {
            // Discover(false), used for REFRESHIDS and for renames of unknown IDs, only queues the
            // reads without tracking which IDs answer.
            if (!Allowed() || !IsOnline) return false;
            if (prune)
            {
                Discovery d;
                lock (_lock)
                {
                    // A previous discovery is cancelled, so its timer never reports and only the
                    // new one finishes.
                    _discovery?.Cancel();
                    d = new Discovery(this);
                    _discovery = d;
                }
                // Arms the quiet timer at once, so a discovery that gets no TYPE replies still
                // finishes after DiscoveryQuiet with an empty set.
                d.Touch();
                // Lets listeners see IsDiscovering turn true.
                RaiseState();
            }
            // When the list request cannot be queued the status request is not tried.
            return Enqueue(HmProtocol.ListDevices) && Enqueue(HmProtocol.StatusAll);
        }

        #endregion

        #region Recepção

        /// <summary>
        /// Called from the session's read loop for every non-empty line, so handlers run on that
        /// loop and a slow handler delays reading.
        /// </summary>
        internal void HandleLine(string line)
        {
            HmMessage msg = HmProtocol.Parse(line);
            if (msg == null)
            {
                Log("Mensagem fora do formato esperado, ignorada: " + line);
                return;
            }
            // Acks count as received but unparsed lines do not.
            Received++;
            if (msg.IsAck) return; // confirmação do comando enviado
            if (CommandsAllowed != null && !CommandsAllowed()) return; // sem licença, as mensagens não são tratadas
            try
            {
                // One failing message is logged so the read loop keeps going.
                Handle(msg);
            }
            catch (Exception ex)
            {
                Log("Erro ao tratar " + msg.Key + ": " + ex.Message);
            }
        }

        private void Handle(HmMessage msg)
        {
            // Error replies are handled before the key is looked at; keys not listed below are
            // ignored.
            if (msg.IsError)
            {
                Log("Dispositivo Home Manager ID " + msg.Id + " está off-line!");
                Raise(() => DeviceError?.Invoke(msg.Id));
                return;
            }
            switch (msg.Key)
            {
                case "TYPE":
                    HandleType(msg);
                    break;
                case "STATUS":
                    HandleStatus(msg);
                    break;
                case "NEWNAME":
                    HandleNewName(msg);
                    break;
                case "VERSION":
                    HandleVersion(msg);
                    break;
                case "REFRESHIDS":
                    Discover(false);
                    break;
            }
        }

        /// <summary>
        /// The stored device is always replaced, but DeviceChanged fires only when the ID is new or
        /// SameAs finds a difference; the discovery is told about the ID either way, which also
        /// restarts its quiet timer.
        /// </summary>
        private void HandleType(HmMessage msg)
        {
            // Null when the TYPE field is missing or does not start with a letter.
            HmDevice device = HmDevice.FromTypeMessage(msg);
            if (device == null) return;
            bool changed;
            Discovery d;
            lock (_lock)
            {
                HmDevice existing;
                changed = !_devices.TryGetValue(device.Id, out existing) || !existing.SameAs(device);
                _devices[device.Id] = device;
                d = _discovery;
            }
            d?.Seen(device.Id);
            Log("ID: " + device.Id + " - " + device.Type + " - " + device.Name);
            if (changed) Raise(() => DeviceChanged?.Invoke(device.Clone()));
        }

        /// <summary>
        /// Every reply raises StatusReceived, even when the value did not change.
        /// </summary>
        private void HandleStatus(HmMessage msg)
        {
            string status = msg.Field("STATUS") ?? string.Empty;
            bool known;
            lock (_lock)
            {
                _lastStatus[msg.Id] = status;
                known = _devices.ContainsKey(msg.Id);
            }
            // An unknown ID above 0 triggers a type request so its TYPE reply adds the device;
            // each further status before that reply queues another request.
            if (!known && msg.Id > 0)
            {
                Enqueue(HmProtocol.TypeRequest(msg.Id));
            }
            Raise(() => StatusReceived?.Invoke(msg.Id, status));
        }

        /// <summary>
        /// Renames the stored device in place and raises an event only if the name actually
        /// changed; a rename for an unknown ID starts a discovery without pruning.
        /// </summary>
        private void HandleNewName(HmMessage msg)
        {
            string name = (msg.Field("NEWNAME") ?? string.Empty).Trim();
            HmDevice renamed = null;
            lock (_lock)
            {
                HmDevice device;
                if (_devices.TryGetValue(msg.Id, out device) && device.Name != name)
                {
                    device.Name = name;
                    renamed = device.Clone();
                }
            }
            if (renamed != null)
            {
                Raise(() => DeviceChanged?.Invoke(renamed));
            }
            else if (Device(msg.Id) == null)
            {
                Discover(false);
            }
        }

        /// <summary>
        /// Unparsable or unchanged versions are ignored, so VersionChanged fires only for a new
        /// value; an outdated version is only logged here and Send enforces it.
        /// </summary>
        private void HandleVersion(HmMessage msg)
        {
            int? version = HmProtocol.ParseVersion(msg);
            if (version == null || version == Version) return;
            Version = version;
            if (VersionOutdated)
            {
                Log("Smart Center versão " + version + " - Versão de SW incompatível. Atualize a Smart Center.");
            }
            Raise(() => VersionChanged?.Invoke());
        }

        /// <summary>
        /// Runs on the discovery timer's thread; the reference check drops a discovery that was
        /// already replaced or cleared, so only the current one reports.
        /// </summary>
        private void FinishDiscovery(Discovery d)
        {
            IReadOnlyCollection<int> seen;
            lock (_lock)
            {
                if (!ReferenceEquals(_discovery, d)) return;
                _discovery = null;
                seen = d.Ids;
            }
            Log("Lista de dispositivos lida: " + seen.Count + " IDs.");
            RaiseState();
            Raise(() => DiscoveryFinished?.Invoke(seen));
        }

        #endregion

        private void RaiseState()
        {
            Raise(() => StateChanged?.Invoke());
        }

        /// <summary>
        /// Keeps a throwing event handler from breaking the caller, which is often the read loop or
        /// the run loop.
        /// </summary>
        private void Raise(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log("Evento: " + ex.Message);
            }
        }

        internal void Log(string message)
        {
            _log?.Invoke(message);
        }

        /// <summary>
        /// Final: once disposed, Configure and Restart return at once; no StateChanged is raised
        /// here.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                StopLocked();
            }
        }

        /// <summary>
        /// Leitura da lista de IDs: junta os IDs recebidos e termina
        /// quando passa um intervalo sem novas respostas.
        /// </summary>
        private sealed class Discovery
        {
            private readonly HmController _owner;
            /// <summary>
            /// Created disarmed; Touch arms it as a one-shot timer.
            /// </summary>
            private readonly Timer _timer;
            private readonly HashSet<int> _ids = new HashSet<int>();
            /// <summary>
            /// Set by Cancel so a timer callback that runs afterwards does not report.
            /// </summary>
            private bool _cancelled;

            public Discovery(HmController owner)
            {
                _owner = owner;
                _timer = new Timer(_ =>
                {
                    if (!_cancelled) _owner.FinishDiscovery(this);
                }, null, Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Returns a copy taken under the lock, so the caller can enumerate it while replies
            /// keep arriving.
            /// </summary>
            public IReadOnlyCollection<int> Ids { get { lock (_ids) return _ids.ToList(); } }

            public void Seen(int id)
            {
                lock (_ids) _ids.Add(id);
                Touch();
            }

            public void Touch()
            {
                // Period is infinite, so the timer fires once, DiscoveryQuiet after the last reply
                // or Touch.
                _timer.Change(_owner.DiscoveryQuiet, Timeout.InfiniteTimeSpan);
            }

            public void Cancel()
            {
                _cancelled = true;
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Sessão TCP com a Smart Center.
        /// O envio é serializado por uma fila, com intervalo entre comandos.
        /// </summary>
        private sealed class Session
        {
            private readonly HmController _owner;
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;
            /// <summary>
            /// Each Enqueue adds one frame and releases the semaphore once, so the semaphore count
            /// follows the number of frames waiting.
            /// </summary>
            private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
            private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
            /// <summary>
            /// Cancelled by Close to stop both the read and send loops.
            /// </summary>
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            /// <summary>
            /// Holds the close reason and is set only once; continuations run asynchronously, so
            /// the thread calling Close does not run the keep-alive loop inline.
            /// </summary>
            private readonly TaskCompletionSource<string> _closed =
                new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Keep-alive intervals since the last read; incremented by the keep-alive loop and
            /// reset by the read loop through Interlocked.
            /// </summary>
            private int _missed;

            private Session(HmController owner, TcpClient tcp)
            {
                _owner = owner;
                _tcp = tcp;
                _stream = tcp.GetStream();
            }

            /// <summary>
            /// ConnectAsync takes no token here, so a linked source that cancels on timeout or on
            /// caller cancellation closes the client to abort it. A timeout surfaces as
            /// TimeoutException("timeout"). On any failure the client is closed and the exception
            /// rethrown.
            /// </summary>
            public static async Task<Session> OpenAsync(HmController owner, string host, int port, TimeSpan timeout, CancellationToken ct)
            {
                TcpClient tcp = new TcpClient { NoDelay = true };
                try
                {
                    using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        timeoutCts.CancelAfter(timeout);
                        using (timeoutCts.Token.Register(() => tcp.Close()))
                        {
                            try
                            {
                                await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                            }
                            catch (Exception) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
                            {
                                throw new TimeoutException("timeout");
                            }
                        }
                    }
                    // Caller cancellation during the connect surfaces as
                    // OperationCanceledException, and RunAsync returns because its token is
                    // cancelled.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // TCP keep-alive is best effort; a failure to set it is ignored.
                        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    }
                    catch { }
                    return new Session(owner, tcp);
                }
                catch
                {
                    tcp.Close();
                    throw;
                }
            }

            public void Start()
            {
                // Both loops are fire-and-forget and end through Close.
                Task.Run(() => ReadLoopAsync());
                Task.Run(() => SendLoopAsync());
            }

            public void Enqueue(string frame)
            {
                _queue.Enqueue(frame);
                _signal.Release();
            }

            /// <returns>O motivo do encerramento da sessão.</returns>
            public async Task<string> RunKeepAliveAsync(TimeSpan interval, CancellationToken ct)
            {
                // Cancelling the token closes the session, which completes _closed and makes this
                // loop return "closed". With no data, the first and second intervals each send a
                // keep-alive and the third closes the session.
                using (ct.Register(() => Close("closed")))
                {
                    while (true)
                    {
                        // This delay is not cancelled; when the close wins, the pending delay
                        // simply runs out.
                        Task delay = Task.Delay(interval);
                        Task winner = await Task.WhenAny(_closed.Task, delay).ConfigureAwait(false);
                        if (winner == _closed.Task) return _closed.Task.Result;

                        if (Interlocked.Increment(ref _missed) > 2)
                        {
                            Close("no answer");
                            return _closed.Task.Result;
                        }
                        Enqueue(HmProtocol.Frame(HmProtocol.KeepAlive));
                    }
                }
            }

            /// <summary>
            /// Sends one frame at a time. A write failure closes the session with "write failed:
            /// ..." and cancellation, including the one from Close, ends the loop quietly.
            /// </summary>
            private async Task SendLoopAsync()
            {
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);
                        string frame;
                        if (_queue.TryDequeue(out frame))
                        {
                            _owner.Trace?.Invoke("TX " + frame.TrimEnd());
                            // Encoding.ASCII turns characters outside ASCII into '?'.
                            byte[] data = Encoding.ASCII.GetBytes(frame);
                            await _stream.WriteAsync(data, 0, data.Length, _cts.Token).ConfigureAwait(false);
                            await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
                            await Task.Delay(_owner.CommandDelay, _cts.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Close("write failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Any byte received resets the keep-alive misses. Bytes are gathered until '\n'; for
            /// example "A\r\nB" hands "A" to HandleLine and keeps "B" until a later newline. A read
            /// of 0 ends the loop with the default reason.
            /// </summary>
            private async Task ReadLoopAsync()
            {
                byte[] buffer = new byte[4096];
                MemoryStream pending = new MemoryStream();
                string reason = "closed by the Smart Center";
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        int n = await _stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token).ConfigureAwait(false);
                        if (n <= 0) break; // Smart Center fechou a conexão
                        Interlocked.Exchange(ref _missed, 0);
                        for (int i = 0; i < n; i++)
                        {
                            if (buffer[i] == '\n')
                            {
                                byte[] data = pending.ToArray();
                                pending.SetLength(0);
                                string line = HmProtocol.Decode(data, 0, data.Length).Trim('\r', ' ', '\0');
                                if (line.Length > 0)
                                {
                                    _owner.Trace?.Invoke("RX " + line);
                                    _owner.HandleLine(line);
                                }
                            }
                            else
                            {
                                pending.WriteByte(buffer[i]);
                            }
                        }
                        // Checked only after a whole read, so the buffer can pass 65536 bytes by
                        // up to one read before it is cleared, and the rest of that line then
                        // starts a new partial line.
                        if (pending.Length > 65536) pending.SetLength(0); // descarta lixo sem fim de linha
                    }
                }
                catch (Exception ex)
                {
                    // An exception caused by Close reports "closed" instead of the exception
                    // message.
                    reason = _cts.IsCancellationRequested ? "closed" : ex.Message;
                }
                Close(reason);
            }

            public void Close(string reason = "closed")
            {
                // The first call wins, so RunKeepAliveAsync returns the reason from the first
                // Close.
                if (!_closed.TrySetResult(reason)) return;
                _cts.Cancel();
                try { _tcp.Close(); } catch { }
            }
        }
    }
}
