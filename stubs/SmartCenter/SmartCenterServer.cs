// Stand-in for the Home Manager Smart Center hub, not the real device. Written from the protocol
// as the driver reads and writes it (shared/protocol.md); it calls none of the project's parsers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SmartCenter
{
    /// <summary>A device of the stand-in; its state is the status text it reports.</summary>
    internal sealed class Device
    {
        public int Id;
        public string Type, Module, Name, Buttons, Status;
        public int Inputs;

        /// <summary>TYPE line; BUTTONS goes last because it runs to the end of the line.</summary>
        public string TypeLine()
        {
            string buttons = string.Join(";", Buttons.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(b => "E1-" + b.Trim()));
            return "#ID=" + Id + ",TYPE=" + Type + ",DEVICE=" + Name + ",MODULE=" + Module + ",INPUTS=" + Inputs + ",BUTTONS=" + buttons;
        }

        public string StatusLine() => "#ID=" + Id + ",STATUS=" + Status;
    }

    /// <summary>
    /// Smart Center stand-in on 127.0.0.1: answers the driver's requests, applies its commands and
    /// sends each change to every client.
    /// </summary>
    public sealed class SmartCenterServer : IDisposable
    {
        private static readonly Regex Request = new Regex(@"^#ID=(\w+),(TYPE|VALOR)=(.*)$", RegexOptions.CultureInvariant);
        private readonly Dictionary<int, Device> _devices = new Dictionary<int, Device>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly int _version;
        private readonly Action<string> _log;
        private TcpListener _listener;
        private int _clientCount;

        /// <summary>
        /// Lines as in devices.txt: <c>id|type|module|name|inputs|buttons|status</c>; blank lines and
        /// lines starting with ';' are skipped.
        /// </summary>
        public SmartCenterServer(IEnumerable<string> deviceLines, int version = 81, Action<string> log = null)
        {
            _version = version;
            _log = log;
            foreach (string raw in deviceLines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';') continue;
                string[] p = line.Split('|');
                if (p.Length != 7) throw new FormatException("Device line needs 7 fields: " + line);
                var d = new Device
                {
                    Id = int.Parse(p[0], CultureInfo.InvariantCulture),
                    Type = p[1].Trim().ToUpperInvariant(),
                    Module = p[2].Trim(),
                    Name = p[3].Trim(),
                    Inputs = int.Parse(p[4], CultureInfo.InvariantCulture),
                    Buttons = p[5].Trim(),
                    Status = p[6].Trim()
                };
                _devices[d.Id] = d;
            }
        }

        public static SmartCenterServer Load(string path, int version = 81, Action<string> log = null)
            => new SmartCenterServer(File.ReadAllLines(path), version, log);

        public int Port { get; private set; }

        /// <summary>How long a trigger or scene reports ON after its "X" before it reports OFF.</summary>
        public TimeSpan Pulse { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>Port 0 takes a free port; Port tells which.</summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoopAsync);
        }

        /// <summary>Sends a line as is to every client.</summary>
        public void Broadcast(string line)
        {
            Client[] clients;
            lock (_clients) clients = _clients.ToArray();
            foreach (Client c in clients) c.Write(line);
        }

        public void Stop()
        {
            try { _listener?.Stop(); } catch { }
            Client[] clients;
            lock (_clients) { clients = _clients.ToArray(); _clients.Clear(); }
            foreach (Client c in clients) c.Close();
        }

        public void Dispose() => Stop();

        private async Task AcceptLoopAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var client = new Client(this, tcp, Interlocked.Increment(ref _clientCount));
                    lock (_clients) _clients.Add(client);
                    Log(client.Number + " connected");
                    _ = Task.Run(() => ReadLoopAsync(client));
                }
            }
            catch (Exception) { } // listener stopped
        }

        private async Task ReadLoopAsync(Client client)
        {
            try
            {
                // ReadLine ends at '\n' and drops the CR before it.
                var reader = new StreamReader(client.Stream, Encoding.UTF8);
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    Log(client.Number + " < " + line);
                    Handle(client, line);
                }
            }
            catch (Exception) { }
            lock (_clients) _clients.Remove(client);
            client.Close();
            Log(client.Number + " disconnected");
        }

        private void Handle(Client client, string line)
        {
            if (line == "#VERSION") { client.Write("#ID=0,VERSION=" + _version); return; }
            if (line == "#ALV") { client.Write("#ACK"); return; }
            Match m = Request.Match(line);
            if (!m.Success) return; // not a request of the protocol
            string id = m.Groups[1].Value, key = m.Groups[2].Value, value = m.Groups[3].Value;

            if (id == "ALL")
            {
                List<Device> all;
                lock (_devices) all = _devices.Values.OrderBy(d => d.Id).ToList();
                if (key == "VALOR" && value == "LIST") foreach (Device d in all) client.Write(d.TypeLine());
                else if (key == "VALOR" && value == "?") foreach (Device d in all) client.Write(d.StatusLine());
                return;
            }

            Device device;
            lock (_devices) _devices.TryGetValue(int.TryParse(id, out int n) ? n : -1, out device);
            if (device == null) { client.Write("#ID=" + id + ",ERROR"); return; }
            if (key == "TYPE") { client.Write(device.TypeLine()); return; }
            if (value == "?") { client.Write(device.StatusLine()); return; }

            client.Write("#ACK");
            string status;
            bool pulse;
            lock (_devices)
            {
                pulse = Apply(device, value);
                status = device.StatusLine();
            }
            Broadcast(status);
            if (pulse) _ = EndPulseAsync(device);
        }

        /// <summary>Changes the device's status for a command; true when it starts a pulse.</summary>
        private static bool Apply(Device d, string value)
        {
            string v = value.Trim();
            switch (d.Type)
            {
                case "LD":
                case "LDR":
                    if (v == "ON" || v == "OFF") d.Status = v;
                    else if (v == "INV") d.Status = d.Status == "ON" ? "OFF" : "ON";
                    break;
                case "DIM":
                    // "50,TIME=1000": the fade time is accepted and the level set at once.
                    if (Level(v.Split(',')[0], out int dim)) d.Status = dim.ToString(CultureInfo.InvariantCulture);
                    break;
                case "PER":
                case "PIR":
                    // Device level: 0 open, 100 closed. STP keeps the level.
                    if (v == "INV") d.Status = (Level(d.Status, out int cur) && cur >= 50) ? "0" : "100";
                    else if (Level(v, out int shade)) d.Status = shade.ToString(CultureInfo.InvariantCulture);
                    break;
                case "RGB":
                case "RGBI":
                    d.Status = v; // "level_#RRGGBB" or "level_letter", kept as sent
                    break;
                case "ARZ":
                case "HVAC":
                {
                    // Mode letters then setpoint: "Q24" cool, "A24" heat, "OFF24" off.
                    Match m = Regex.Match(d.Status, @"^([A-Za-z]*)(\d*)");
                    string mode = m.Groups[1].Value, setpoint = m.Groups[2].Value;
                    if (v == "Cool") mode = "Q";
                    else if (v == "Heat") mode = "A";
                    else if (v == "Off") mode = "OFF";
                    else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sp)) setpoint = sp.ToString(CultureInfo.InvariantCulture);
                    d.Status = mode + setpoint;
                    break;
                }
                case "TMT":
                {
                    // temperature_setpoint_heating; heating while below the setpoint.
                    string temp = d.Status.Split('_')[0];
                    if (v == "OFF") d.Status = temp + "_OFF_OFF";
                    else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sp))
                    {
                        bool heating = double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t < sp;
                        d.Status = temp + "_" + sp + (heating ? "_ON" : "_OFF");
                    }
                    break;
                }
                case "BIO":
                    // CODE-info-battery; a command comes from the system and keeps the battery.
                    if (v == "CLO" || v == "OPN")
                        d.Status = v + "-SYS-" + Regex.Match(d.Status, @"\d+$").Value;
                    break;
                case "GTR":
                case "GAT":
                case "GTS":
                case "SCE":
                    if (v == "X") { d.Status = "ON"; return true; }
                    break;
            }
            return false; // sensors, keypads and unknown values keep their status
        }

        private static bool Level(string text, out int level)
        {
            bool ok = int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
            level = Math.Max(0, Math.Min(100, level));
            return ok;
        }

        private async Task EndPulseAsync(Device d)
        {
            await Task.Delay(Pulse).ConfigureAwait(false);
            string status;
            lock (_devices) { d.Status = "OFF"; status = d.StatusLine(); }
            Broadcast(status);
        }

        private void Log(string text) => _log?.Invoke(text);

        private sealed class Client
        {
            private readonly SmartCenterServer _owner;
            private readonly TcpClient _tcp;

            public Client(SmartCenterServer owner, TcpClient tcp, int number)
            {
                _owner = owner;
                _tcp = tcp;
                Number = number;
                Stream = tcp.GetStream();
            }

            public int Number { get; }
            public NetworkStream Stream { get; }

            /// <summary>Writes one line with CRLF; a failed write closes the client.</summary>
            public void Write(string line)
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                try
                {
                    lock (this) Stream.Write(data, 0, data.Length);
                    _owner.Log(Number + " > " + line);
                }
                catch (Exception) { Close(); }
            }

            public void Close()
            {
                try { _tcp.Close(); } catch { }
            }
        }
    }
}
