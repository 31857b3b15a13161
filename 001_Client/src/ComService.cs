/*
 * Bridges serial ports on this computer to messages from the server. Handle dispatches each
 * message by type: ComOpen creates a port, while writes, settings, signals and purges go to the
 * port stored under the message's id. Ports live in a concurrent dictionary keyed by that id. A
 * port leaves it either through ComClose or through Lost; Lost is reached from a failed operation
 * or a read error and sends ComClosed back. Bytes read and modem-line changes go out through the
 * send delegate as ComData and ComModem, and a configured loopback name gets a port that echoes
 * its writes back as received data.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// The COM-port agent of the client computer. A serial port is physically
/// opened HERE when an application on the server asks for it. The bytes,
/// settings and signals it carries travel to and fro over the connection
/// with the server.
/// </summary>
internal sealed class ComService : IDisposable
{
    private readonly Func<Message, Task> _send;
    /// <summary>
    /// Bit values for the modem status that Modem ORs together; with CTS and DSR high the server
    /// gets 16 | 32 = 48.
    /// </summary>
    private const int MS_CTS_ON = 16, MS_DSR_ON = 32, MS_RLSD_ON = 128;
    private readonly ConcurrentDictionary<int, IPort> _ports = new();

    /// <summary>
    /// The port name that opens a loopback port, which writes back what it
    /// is given, so no device needs to be attached.
    /// </summary>
    private static readonly string Loopback = ClientEnvironment.ComLoopback;

    /// <summary>
    /// Volatile because Lost can write it from a serial event thread while LastError is read
    /// elsewhere.
    /// </summary>
    private volatile string _lastError;

    public ComService(Func<Message, Task> send) => _send = send;

    public int OpenPorts => _ports.Count;
    public string LastError => _lastError;

    /// <summary>
    /// Returns true for every COM message type, even when its port is gone; false only when the
    /// message is none of them.
    /// </summary>
    public bool Handle(Message m)
    {
        switch (m)
        {
            case ComOpen open:
                Open(open); return true;
            // The when guard sends a message for an unknown id past these cases to the catch-all
            // below, which consumes it silently.
            case ComWrite write when _ports.TryGetValue(write.Id, out IPort io):
                Guard(write.Id, () => io.Write(write.Data)); return true;
            case ComConfig config when _ports.TryGetValue(config.Id, out IPort io):
                Guard(config.Id, () => io.Configure(config.Dcb)); return true;
            case ComSignal signal when _ports.TryGetValue(signal.Id, out IPort io):
                Guard(signal.Id, () => io.Signal(signal.Function)); return true;
            case ComPurge purge when _ports.TryGetValue(purge.Id, out IPort io):
                Guard(purge.Id, () => io.Purge(purge.Flags)); return true;
            case ComWrite or ComConfig or ComSignal or ComPurge:
                // the port is no longer open: the message is consumed all the same
                return true;
            case ComClose close:
                // TryRemove decides a race with Lost, so the port is disposed and logged only
                // once.
                if (_ports.TryRemove(close.Id, out IPort closing))
                {
                    closing.Dispose();
                    ClientLog.Info("Com",
                        $"Port #{close.Id} closed by the application");
                }
                return true;
        }
        return false;
    }

    private void Open(ComOpen o)
    {
        // A null Loopback switches the loopback name off; the name is matched ignoring case.
        bool loopback = Loopback != null
            && o.Port.Equals(Loopback, StringComparison.OrdinalIgnoreCase);
        // The name is checked before any SerialPort is made; a refusal sends a failed result but
        // leaves _lastError as it was.
        if (!loopback && !ComPorts.IsSerialPortName(o.Port))
        {
            ClientLog.Warn("Com",
                "The server asked to open '" + o.Port
                + "', which is not a serial port: refused");
            _send(new ComOpenResult(o.Id, false, "Porta inválida"));
            return;
        }
        try
        {
            // Each callback captures o.Id, so every later data, modem or loss event carries the
            // server's id. RealPort opens the device in its constructor, so a failure throws
            // before anything is stored.
            IPort port = loopback ? new LoopbackPort(data => Data(o.Id, data))
                : new RealPort(o.Port, data => Data(o.Id, data), modem => _send(new ComModem(o.Id, modem)),
                    reason => Lost(o.Id, reason));
            _ports[o.Id] = port;
            _lastError = null;
            ClientLog.Info("Com",
                $"{o.Port} opened for an application on the server (#{o.Id})");
            // The initial modem lines go with the success result, so the server starts from the
            // current pin state.
            _send(new ComOpenResult(o.Id, true, null, port.Modem));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            // UnauthorizedAccessException is tested first. FileNotFoundException derives from
            // IOException and both give the same reason. ArgumentException and
            // InvalidOperationException fall through to Ui.Friendly.
            string reason = ex switch
            {
                UnauthorizedAccessException =>
                    $"{o.Port} está em uso por outro programa neste computador",
                FileNotFoundException or IOException =>
                    $"{o.Port} não existe neste computador",
                _ => Ui.Friendly(ex),
            };
            ClientLog.Info("Com", o.Port + " not opened: " + ex.Message);
            _lastError = reason;
            _send(new ComOpenResult(o.Id, false, reason));
        }
    }

    private void Data(int id, byte[] data)
        => _send(new ComData(id, data));

    private void Lost(int id, string reason)
    {
        // Only the first caller for an id gets past this point; further read errors from an
        // already disposed port return here, so ComClosed is sent at most once per opened port.
        if (!_ports.TryRemove(id, out IPort port))
            return;
        port.Dispose();
        ClientLog.Warn("Com", $"Port #{id} lost: {reason}");
        _lastError = reason;
        _send(new ComClosed(id, reason));
    }

    /// <summary>
    /// I/O-type failures treat the port as lost and close it, while ArgumentException only logs and
    /// leaves the port open with its earlier settings.
    /// </summary>
    private void Guard(int id, Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Lost(id, ex.Message);
        }
        catch (ArgumentException ex)
        {
            // the port refused a setting (speed, format): the rest is untouched
            ClientLog.Warn("Com", $"Port #{id}: setting refused by the port: {ex.Message}");
        }
    }

    /// <summary>
    /// Ports closed here are disposed without sending ComClosed to the server.
    /// </summary>
    public void Dispose()
    {
        foreach (IPort port in _ports.Values)
            port.Dispose();
        _ports.Clear();
    }

    private interface IPort : IDisposable
    {
        int Modem { get; }

        void Write(byte[] data);
        void Configure(byte[] dcb);
        void Signal(int function);
        void Purge(int flags);
    }

    /// <summary>
    /// A REAL serial port, opened HERE, with the settings the driver asked
    /// for. Every byte that comes in is carried to the server over the
    /// network; every byte the server carries is written here.
    /// </summary>
    private sealed class RealPort : IPort
    {
        private readonly SerialPort _port;
        private readonly Action<byte[]> _data;
        private readonly Action<int> _modem;
        private readonly Action<string> _lost;

        public RealPort(string name, Action<byte[]> data, Action<int> modem, Action<string> lost)
        {
            _data = data;
            _modem = modem;
            _lost = lost;
            // the defaults here are overwritten by whatever the driver asks for:
            // these are only what a port carries until somebody says otherwise.
            _port = new SerialPort(name, 9600) { ReadBufferSize = 1 << 16, WriteBufferSize = 1 << 16,
                WriteTimeout = 5000, DtrEnable = true, RtsEnable = true };
            // Handlers are attached before Open, so no event is missed between opening and
            // subscribing.
            _port.DataReceived += OnData;
            // Any pin change re-reads all three lines and sends the whole bitmask, not just the
            // pin that changed.
            _port.PinChanged += (_, _) => _modem(Modem);
            _port.Open();
        }

        public int Modem
        {
            get
            {
                // Reading pins on a closed port throws InvalidOperationException, which is
                // reported as all lines low.
                try
                {
                    return (_port.CtsHolding ? MS_CTS_ON : 0)
                        | (_port.DsrHolding ? MS_DSR_ON : 0)
                        | (_port.CDHolding ? MS_RLSD_ON : 0);
                }
                catch (InvalidOperationException) { return 0; }
            }
        }

        private void OnData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Only the bytes already buffered are requested, so Read does not wait for more.
                int n = _port.BytesToRead;
                if (n <= 0)
                    return;
                byte[] buf = new byte[n];
                // Read may return fewer bytes than requested: with 10 available and 7 read,
                // buf[..7] sends a new 7-byte array.
                n = _port.Read(buf, 0, n);
                if (n > 0)
                    _data(n == buf.Length ? buf : buf[..n]);
            }
            catch (Exception ex)
                when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
                    or TimeoutException)
            {
                // The device went away (a cable pulled out, a USB adapter
                // replugged): reported as the port being lost.
                _lost(ex.Message);
            }
        }

        public void Write(byte[] data)
            => _port.Write(data, 0, data.Length);

        public void Configure(byte[] dcb)
        {
            // A buffer shorter than 28 bytes is ignored entirely and leaves every setting
            // unchanged.
            if (dcb.Length < 28)
                return;
            // The baud rate is at offset 4 and the flag bitfield at offset 8, both little-endian.
            int baud = BinaryPrimitives.ReadInt32LittleEndian(dcb.AsSpan(4));
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(dcb.AsSpan(8));
            byte byteSize = dcb[18], parity = dcb[19], stopBits = dcb[20];
            bool ctsOutFlow = (flags & 0x4) != 0;
            bool xonOut = (flags & 0x100) != 0, xonIn = (flags & 0x200) != 0;
            // dtrControl comes from flag bits 4–5 and rtsControl from bits 12–13.
            uint dtrControl = (flags >> 4) & 3, rtsControl = (flags >> 12) & 3;
            // For example, flags 0x2004 give ctsOutFlow true and rtsControl 2, so RequestToSend is
            // chosen; adding 0x200 (0x2204) turns on xonIn and gives RequestToSendXOnXOff.
            bool inputCts = ctsOutFlow || rtsControl == 2;
            bool xonXoff = xonOut || xonIn;

            // A baud of zero or less, or a byte size outside 5–8, keeps the current value. Parity
            // above 4 becomes None, and stop-bit codes other than 1 or 2 become One.
            if (baud > 0)
                _port.BaudRate = baud;
            if (byteSize is >= 5 and <= 8)
                _port.DataBits = byteSize;
            _port.Parity = parity switch { 1 => Parity.Odd, 2 => Parity.Even, 3 => Parity.Mark, 4 => Parity.Space, _ => Parity.None };
            _port.StopBits = stopBits switch { 1 => StopBits.OnePointFive, 2 => StopBits.Two, _ => StopBits.One };
            _port.Handshake = inputCts && xonXoff ? Handshake.RequestToSendXOnXOff
                : inputCts ? Handshake.RequestToSend : xonXoff ? Handshake.XOnXOff : Handshake.None;
            _port.DtrEnable = dtrControl != 0;
            // RTS is set only when the handshake does not use RTS, because SerialPort throws
            // InvalidOperationException if RtsEnable is set under an RTS handshake.
            if (!inputCts)
                _port.RtsEnable = rtsControl == 1;
            ClientLog.Info("Com",
                $"{_port.PortName}: {baud} {byteSize}{"NOEMS"[Math.Min((int)parity, 4)]}"
                + $"{(stopBits == 2 ? "2" : stopBits == 1 ? "1.5" : "1")} flow={_port.Handshake} dtr={_port.DtrEnable}");
        }

        public void Signal(int function)
        {
            switch (function)
            {
                case 5: _port.DtrEnable = true; break; // SETDTR
                case 6: _port.DtrEnable = false; break; // CLRDTR
                // RTS requests are ignored while the handshake drives RTS, for the same reason as
                // in Configure; unknown function codes do nothing.
                case 3 when _port.Handshake is Handshake.None or Handshake.XOnXOff: // SETRTS
                    _port.RtsEnable = true; break;
                case 4 when _port.Handshake is Handshake.None or Handshake.XOnXOff: // CLRRTS
                    _port.RtsEnable = false; break;
                case 8: _port.BreakState = true; break; // SETBREAK
                case 9: _port.BreakState = false; break; // CLRBREAK
            }
        }

        public void Purge(int flags)
        {
            // Only these two bits are acted on, and any other flag bits are ignored.
            if ((flags & 4) != 0) // PURGE_TXCLEAR
                _port.DiscardOutBuffer();
            if ((flags & 8) != 0) // PURGE_RXCLEAR
                _port.DiscardInBuffer();
        }

        public void Dispose()
        {
            // Close can throw IOException when the device has vanished; it is swallowed so that
            // Dispose still runs.
            try { _port.Close(); } catch (IOException) { }
            _port.Dispose();
        }
    }

    /// <summary>
    /// The loopback port: it writes back what it is given. Used to prove
    /// that the transport carries bytes both ways.
    /// </summary>
    private sealed class LoopbackPort(Action<byte[]> data) : IPort
    {
        /// <summary>
        /// The loopback port always reports CTS and DSR on (48) and never raises a pin change.
        /// </summary>
        public int Modem => MS_CTS_ON | MS_DSR_ON;

        /// <summary>
        /// The echo runs synchronously on the caller's thread, so its ComData is sent from inside
        /// Handle.
        /// </summary>
        public void Write(byte[] bytes) => data(bytes);
        public void Configure(byte[] dcb)
            => ClientLog.Info("Com", "Loopback port: DCB " + Convert.ToHexString(dcb));
        public void Signal(int function) { }
        public void Purge(int flags) { }
        public void Dispose() { }
    }
}
