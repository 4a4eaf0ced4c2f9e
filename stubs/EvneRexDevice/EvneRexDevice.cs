// A plain stand-in for the EvneRex measuring device, which is not here. It is no firmware: it
// answers the serial protocol as the TalleZa library sends and reads it, on a pseudo-terminal
// whose slave path a SerialPort opens. Frames are an opcode and a 16-bit little-endian length,
// then the payload. KEEP_ALIVE is echoed; INIT and SEND_JSON are answered with an
// acknowledgement (type 2, length) and the description; COMMAND is accepted (0xFE) when the
// description's Commands or the Payload values know its byte, and denied (6) otherwise;
// STREAM_PACKET is answered with type 8, the length and one packet laid out as StreamInfo says;
// CLOSE is counted.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using TalleZa;

namespace EvneRexDevice;

public sealed class EvneRexDevice : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

    private readonly int _master;
    private readonly int _slave;
    private readonly Thread _thread;
    private volatile bool _running = true;
    private readonly object _lock = new();
    private readonly List<(byte Command, float? Value)> _commands = new();
    private string _description;
    private int _packets;

    /// <summary>The path of the pseudo-terminal that the library opens as its serial port.</summary>
    public string PortPath { get; }
    public int CloseCount { get; private set; }

    /// <summary>The description as the device now holds it.</summary>
    public string Description { get { lock (_lock) return _description; } }

    /// <summary>The commands that the device took, accepted or denied, with the value that came with each.</summary>
    public List<(byte Command, float? Value)> Commands { get { lock (_lock) return _commands.ToList(); } }

    public EvneRexDevice(string description)
    {
        _description = description;
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        var name = new byte[128];
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0 || ptsname_r(_master, name, name.Length) != 0)
            throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        PortPath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // The device keeps its own end of the slave open, raw, so that the library can close the
        // port and open it again without the terminal hanging up.
        _slave = open(PortPath, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        _thread = new Thread(Serve) { IsBackground = true, Name = "EvneRexDevice" };
        _thread.Start();
    }

    /// <summary>The description that the library ships as debug.txt.</summary>
    public static string DefaultDescription() =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "debug.txt"));

    /// <summary>Stops the device: the pseudo-terminal goes away.</summary>
    public void Dispose()
    {
        if (!_running)
            return;
        _running = false;
        _thread.Join();
        close(_slave);
        close(_master);
    }

    private void Serve()
    {
        var pending = new List<byte>();
        var buffer = new byte[4096];
        var fd = new PollFd { fd = _master, events = POLLIN };
        while (_running)
        {
            if (poll(ref fd, 1, 50) <= 0 || (fd.revents & POLLIN) == 0)
                continue;
            int n = (int)read(_master, buffer, buffer.Length);
            if (n <= 0)
                continue;
            pending.AddRange(buffer.Take(n));
            while (pending.Count >= 3)
            {
                int length = pending[1] | pending[2] << 8;
                if (pending.Count < 3 + length)
                    break;
                Answer((OPCode)pending[0], pending.GetRange(3, length).ToArray());
                pending.RemoveRange(0, 3 + length);
            }
        }
    }

    private void Answer(OPCode opcode, byte[] payload)
    {
        switch (opcode)
        {
            case OPCode.KEEP_ALIVE:
                Send([(byte)OPCode.KEEP_ALIVE, 0, 0]);
                break;
            case OPCode.SEND_JSON:
                lock (_lock) _description = Encoding.ASCII.GetString(payload);
                goto case OPCode.INIT;
            case OPCode.INIT:
                byte[] json = Encoding.ASCII.GetBytes(Description);
                Send(Frame(2, json));
                break;
            case OPCode.COMMAND when payload.Length > 0:
                float? value = payload.Length >= 5 ? BitConverter.ToSingle(payload, 1) : null;
                lock (_lock) _commands.Add((payload[0], value));
                Send([Knows(payload[0]) ? (byte)OPCode.ACCEPT : (byte)OPCode.DENY, 0, 0]);
                break;
            case OPCode.STREAM_PACKET:
                Send(Frame((byte)OPCode.STREAM_PACKET, Packet()));
                break;
            case OPCode.CLOSE:
                CloseCount++;
                break;
        }
    }

    private bool Knows(byte command)
    {
        var commands = JsonNode.Parse(Description)?["Commands"]?.AsObject();
        return Enum.IsDefined(typeof(Payload), command)
            || (commands?.Any(c => (byte)c.Value!.GetValue<double>() == command) ?? false);
    }

    /// <summary>
    /// One packet of the values that StreamInfo names, in its order and types: a float follows a
    /// sine of the packet count, an int or uint counts the packets, a bool alternates.
    /// </summary>
    private byte[] Packet()
    {
        int count = Interlocked.Increment(ref _packets);
        var bytes = new List<byte>();
        int i = 1;
        foreach (var (_, element) in JsonNode.Parse(Description)!["StreamInfo"]!.AsObject())
        {
            bytes.AddRange((string?)element?["type" + i] switch
            {
                "float" => BitConverter.GetBytes(i * 100f + 50f * MathF.Sin(count / 10f)),
                "int" => BitConverter.GetBytes(count),
                "uint" => BitConverter.GetBytes((uint)count),
                "bool" => BitConverter.GetBytes(count % 2 == 0),
                _ => [],
            });
            i++;
        }
        return bytes.ToArray();
    }

    private static byte[] Frame(byte type, byte[] body) =>
        [type, (byte)(body.Length & 0xFF), (byte)(body.Length >> 8), .. body];

    private void Send(byte[] data)
    {
        for (int sent = 0; sent < data.Length;)
        {
            int n = (int)write(_master, data[sent..], data.Length - sent);
            if (n <= 0)
                return;
            sent += n;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int fd; public short events; public short revents; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
}
