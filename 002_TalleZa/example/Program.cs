// The library's example: connects to an EvneRex device on the given serial port, prints its
// info, commands and settings, sends one command, reads a few streamed packets and disconnects.
// Usage: dotnet run --project 002_TalleZa/example -- <port>
using System.Threading.Channels;
using TalleZa;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: TalleZa.Example <port>");
    return 2;
}

// The API writes each streamed packet into this channel, and the loop below reads from it; because
// the channel is bounded, it holds at most 110 unread packets.
var channel = Channel.CreateBounded<Packet>(110);
var api = new EvneRexAPI(args[0], channel);
// Passing false leaves the keep-alive off, as the tests' keepAlive argument shows.
if (!api.Connect(false, out API_Error error))
{
    Console.Error.WriteLine("Connect failed: " + EvneRexAPI_ErrorHandler.GetDescription(error));
    return 1;
}

Console.WriteLine("Info:");
foreach (var (key, value) in api.GetInfoDictionary(out _))
    Console.WriteLine($"  {key} = {value}");
Console.WriteLine("Commands:");
foreach (var (name, code) in api.GetCommands(out _))
    Console.WriteLine($"  {name} = {code}");
Console.WriteLine("Settings:");
foreach (var setting in api.GetSettings(out _))
    Console.WriteLine("  " + setting);

// First throws InvalidOperationException when the device lists no commands.
string command = api.GetCommands(out _).Keys.First();
bool sent = api.SendCommand(command, out error);
Console.WriteLine($"Command {command}: {(sent ? "accepted" : EvneRexAPI_ErrorHandler.GetDescription(error))}");

// These stream definitions are in the same order as the fields inside each packet, and the loop
// below relies on that order.
var streams = api.GetStreamingDictionary(out _).Values.ToList();
api.StartStreaming(null, out error);
for (int i = 0; i < 5; i++)
{
    Packet packet = await channel.Reader.ReadAsync();
    int offset = 0;
    // Select is lazy, so offset only moves while string.Join enumerates the values once per
    // packet; for float, float, bool, int the reads start at 0, 4, 8 and 9.
    var values = streams.Select(s =>
    {
        // Any stream type other than float, bool or uint is read as a 32-bit int.
        object value = s.t == typeof(float) ? BitConverter.ToSingle(packet.content, offset)
            : s.t == typeof(bool) ? BitConverter.ToBoolean(packet.content, offset)
            : s.t == typeof(uint) ? BitConverter.ToUInt32(packet.content, offset)
            : BitConverter.ToInt32(packet.content, offset);
        offset += StreamingDataPacket.GetPrimitiveSize(s.t);
        return $"{s.name}={value}{s.unit}";
    });
    Console.WriteLine("Packet: " + string.Join(", ", values));
}
api.StopStreaming();

api.Disconnect(out _);
api.ClosePort(DisconnectReason.ManualDisconnect, out error);
Console.WriteLine("Disconnected: " + EvneRexAPI_ErrorHandler.GetDescription(error));
return 0;
