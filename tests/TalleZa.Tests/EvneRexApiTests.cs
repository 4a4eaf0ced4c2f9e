/*
 * Runs EvneRexAPI against an EvneRexDevice on a pseudo-terminal, covering connecting, reading the
 * description, commands, settings, streaming, keep-alive and closing. xUnit builds a new instance
 * for each test, so every test has its own device and an unbounded channel that the API fills
 * while streaming. Tests that need another description, or no device at all, build their own
 * EvneRexAPI. Packet checks follow the device's layout: StreamInfo lists Distance, Temperature,
 * Valid and Counter as float, float, bool and int, so a packet is 4 + 4 + 1 + 4 = 13 bytes.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;
using TalleZa;
using Xunit;
using Device = EvneRexDevice.EvneRexDevice;

namespace TalleZa.Tests;

/// <summary>EvneRexAPI's jobs against the device stand-in.</summary>
public class EvneRexApiTests : IDisposable
{
    private readonly Device _device = new(Description.Text);
    private readonly Channel<Packet> _channel = Channel.CreateUnbounded<Packet>();
    private readonly EvneRexAPI _api;

    public EvneRexApiTests()
    {
        _api = new EvneRexAPI(_device.PortPath, _channel);
    }

    public void Dispose()
    {
        _api.ClosePort(DisconnectReason.ManualDisconnect, out _);
        _device.Dispose();
    }

    private void Connect(bool keepAlive = false)
    {
        Assert.True(_api.Connect(keepAlive, out API_Error error), error.ToString());
    }

    [Fact]
    public void Connect_ReadsTheDescription_AndDisconnectClosesThePort()
    {
        Connect();
        Assert.True(_api.IsPortOpen());
        Assert.Equal("EvneRex", _api.GetInfoDictionary(out _)["Name"]);

        Assert.True(_api.Disconnect(out API_Error error));
        // Disconnect sends CLOSE, which the device counts on its own thread, so the test waits up
        // to two seconds for the count rather than reading it at once.
        Assert.True(SpinWait.SpinUntil(() => _device.CloseCount == 1, 2000));
        Assert.True(_api.ClosePort(DisconnectReason.ManualDisconnect, out error));
        Assert.Equal(API_Error.NO_ERROR, error);
        Assert.False(_api.IsPortOpen());

        // A second Connect after ClosePort must work on the same pseudo-terminal, whose slave end
        // the device keeps open.
        Connect();
        Assert.True(_api.IsPortOpen());
    }

    [Fact]
    public void Connect_ToAMissingPort_FailsWithAnError()
    {
        var api = new EvneRexAPI("/dev/pts/no-such-port");
        Assert.False(api.Connect(false, out API_Error error));
        Assert.NotEqual(API_Error.NO_ERROR, error);
        Assert.False(api.IsPortOpen());
    }

    [Fact]
    public void Description_IsReadThroughTheGetters()
    {
        Connect();
        Assert.Equal("ER-000001", _api.GetInfoDictionary(out _)["SerialNumber"]);
        Assert.Equal(new Dictionary<string, byte> { ["TEMP"] = 20, ["CANB_RATE"] = 21, ["Zero"] = 22 }, _api.GetCommands(out _));
        Assert.Equal(5, _api.GetSettings(out _).Count);
        Assert.Contains(_api.GetLinearisationTables(out _), s => s.Name == "Signal_V_" && s.Values.Length == 5);
        Assert.Contains("Signal_V_", _api.GetLinearisationDataAsString(out _));
        var stream = _api.GetStreamingDictionary(out _);
        Assert.Equal(["Distance", "Temperature", "Valid", "Counter"], stream.Keys);
        Assert.Equal([typeof(float), typeof(float), typeof(bool), typeof(int)], stream.Values.Select(v => v.t));
        Assert.Equal("mm", stream["Distance"].unit);
        Assert.Equal("ER-000001", _api.GetJsonElementByPropertyName("SerialNumber"));
        // One Settings section gives one channel; the channel test below expects 2 once
        // Settings__chChannel2 is added.
        Assert.Equal(1, _api.GetNumberOfChannels());
        Assert.True(_api.CanStream());
    }

    [Fact]
    public void Commands_AreSentByName_WithValues_AndDenialsReported()
    {
        Connect();
        Assert.True(_api.SendCommand("TEMP", out API_Error error), error.ToString());
        Assert.True(_api.SendCommand("CANB_RATE", 2.5f, out error), error.ToString());
        Assert.Equal([((byte)20, (float?)null), ((byte)21, 2.5f)], _device.Commands);

        // The unknown name and the empty name are refused without sending anything. Byte 200 is
        // sent but denied, because neither Commands nor Payload defines it; so the count of 3 is
        // TEMP, CANB_RATE and 200.
        Assert.False(_api.SendCommand("NoSuchCommand", out error));
        Assert.False(_api.SendCommand("", out error));
        Assert.Equal(API_Error.EMPTY_PARAMETER, error);
        Assert.False(_api.SendCommand((byte)200, out error));
        Assert.Equal(API_Error.REQUEST_DENIED, error);
        Assert.Equal(3, _device.Commands.Count);
    }

    [Fact]
    public void Settings_ChangedAndSent_ReachTheDevice()
    {
        Connect();
        int changedEvents = 0;
        _api.HaveSettingsChangedEvent += (_, _) => changedEvents++;
        var settings = _api.GetSettings(out _);
        settings.Single(s => s.Name == "Offset_mm_").SelectedItem = 1.5;

        // SetSettings changes the API's copy and SendJson sends the whole description, which the
        // device stores, so the new Offset_mm_ is read back from the device.
        Assert.True(_api.SetSettings(settings, out API_Error error), error.ToString());
        Assert.True(_api.SendJson(out error), error.ToString());

        Assert.Equal(1.5, JsonNode.Parse(_device.Description)!["Settings"]!["Offset_mm_"]!.GetValue<double>());
        Assert.Equal(1, changedEvents);
        Assert.True(_api.HaveSettingsChanged);
        Assert.Equal(1.5, _api.GetSettings(out _).Single(s => s.Name == "Offset_mm_").SelectedItem);
    }

    [Fact]
    public void Settings_EditedLocally_AreResetToTheDevicesOnes()
    {
        Connect();
        // Editing an item from GetSettings leaves GetInitialSettingList at the device's 0.5, and
        // ResetSettings brings GetSettings back to that value.
        _api.GetSettings(out _).Single(s => s.Name == "Offset_mm_").SelectedItem = 7.0;

        Assert.Equal(0.5, _api.GetInitialSettingList(out _).Single(s => s.Name == "Offset_mm_").SelectedItem);
        Assert.True(_api.ResetSettings(out API_Error error), error.ToString());
        Assert.Equal(0.5, _api.GetSettings(out _).Single(s => s.Name == "Offset_mm_").SelectedItem);
    }

    [Fact]
    public void ChannelSettings_ChangedAndSent_ReplaceOnlyTheirSection()
    {
        // DeepClone is needed because a JsonNode already under Settings cannot take a second
        // parent.
        var description = JsonNode.Parse(Description.Text)!.AsObject();
        description["Settings__chChannel2"] = description["Settings"]!.DeepClone();
        using var device = new Device(description.ToJsonString());
        var api = new EvneRexAPI(device.PortPath);
        Assert.True(api.Connect(false, out API_Error error), error.ToString());
        Assert.Equal(2, api.GetNumberOfChannels());
        var channel2 = api.GetSettings(out _, "Settings__chChannel2");
        channel2.Single(s => s.Name == "Offset_mm_").SelectedItem = 2.5;

        Assert.True(api.SetSettings(channel2, out error, "Settings__chChannel2"), error.ToString());
        Assert.True(api.SendJson(out error), error.ToString());
        api.ClosePort(DisconnectReason.ManualDisconnect, out _);

        // Only the channel 2 section takes 2.5; the base Settings stays at 0.5 on both the device
        // and the API, and channel 2's initial list now holds the sent value.
        var onDevice = JsonNode.Parse(device.Description)!;
        Assert.Equal(2.5, onDevice["Settings__chChannel2"]!["Offset_mm_"]!.GetValue<double>());
        Assert.Equal(0.5, onDevice["Settings"]!["Offset_mm_"]!.GetValue<double>());
        Assert.Equal(0.5, api.GetSettings(out _).Single(s => s.Name == "Offset_mm_").SelectedItem);
        Assert.Equal(2.5, api.GetInitialSettingList(out _, "Settings__chChannel2").Single(s => s.Name == "Offset_mm_").SelectedItem);
    }

    [Fact]
    public async Task Streaming_FillsTheChannelUntilStopped()
    {
        Connect();
        Assert.Equal(100, _api.SetStreamingSmaplingRate(500));
        Assert.True(_api.StartStreaming(null, out API_Error error), error.ToString());
        Assert.True(_api.isStreaming);

        var counters = new List<int>();
        for (int i = 0; i < 3; i++)
        {
            // WaitAsync turns a stalled stream into a failure after ten seconds instead of a hang.
            Packet packet = await _channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(13, packet.content.Length);
            float distance = BitConverter.ToSingle(packet.content, 0);
            // Distance is the first float, which the device makes as 1 × 100 + 50 × sin(count /
            // 10), so it lies between 50 and 150.
            Assert.InRange(distance, 50f, 150f);
            counters.Add(BitConverter.ToInt32(packet.content, 9));
        }
        // Counter sits at offset 9, after 4 + 4 + 1 bytes, and holds the device's packet count;
        // consecutive values mean no requested packet went missing between reads.
        Assert.Equal([counters[0], counters[0] + 1, counters[0] + 2], counters);

        Assert.True(_api.StopStreaming());
        Assert.False(_api.isStreaming);
        // The first pause lets packets already under way arrive so they can be drained; after the
        // second pause the channel must stay empty, and a command must still go through.
        await Task.Delay(300);
        while (_channel.Reader.TryRead(out _)) { }
        await Task.Delay(500);
        Assert.False(_channel.Reader.TryRead(out _));
        Assert.True(_api.SendCommand("TEMP", out error), error.ToString());
    }

    [Fact]
    public async Task DebugStreaming_WritesSimulatedPackets()
    {
        // No device is involved here: with these arguments the API itself writes packets on
        // /dev/null, within the ranges checked below.
        var api = new EvneRexAPI("/dev/null", _channel, 8, true);
        Assert.True(api.StartStreaming(null, out API_Error error), error.ToString());
        Packet packet = await _channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        api.StopStreaming();

        Assert.Equal(13, packet.content.Length);
        Assert.InRange(BitConverter.ToSingle(packet.content, 0), 0f, 600f);
        Assert.InRange(BitConverter.ToSingle(packet.content, 4), 0f, 300f);
        Assert.True(BitConverter.ToBoolean(packet.content, 8));
        Assert.InRange(BitConverter.ToInt32(packet.content, 9), 0, 3000);

        var withoutChannel = new GenericCommunicationFunctions("/dev/null", 8, true);
        Assert.False(withoutChannel.StartRead(out error, CancellationToken.None));
        Assert.Equal(API_Error.OBJECT_NULL, error);
        Assert.Equal("/dev/null", withoutChannel.GetPort());
        Assert.Equal(11, new Packet().content.Length);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void KeepAlive_RaisesConnectionDead_WhenTheDeviceGoesAway(bool deniedCommandFirst)
    {
        // The theory runs once plain and once after a denied command, so a DENY reply must not
        // stop the keep-alive from noticing that the device is gone.
        Connect(keepAlive: true);
        using var dead = new ManualResetEventSlim();
        _api.ConnectionDead += (_, _) => dead.Set();
        if (deniedCommandFirst)
        {
            Assert.False(_api.SendCommand(99, out API_Error denied));
            Assert.Equal(API_Error.REQUEST_DENIED, denied);
        }
        Thread.Sleep(500);
        _device.Dispose();

        // ConnectionDead must fire within 30 seconds; ClosePort with ConnectionLost then returns
        // true and reports CONNECTION_LOST.
        Assert.True(dead.Wait(TimeSpan.FromSeconds(30)));
        Assert.True(_api.ClosePort(DisconnectReason.ConnectionLost, out API_Error error));
        Assert.Equal(API_Error.CONNECTION_LOST, error);
        Assert.False(_api.IsPortOpen());
    }

    [Fact]
    public void KeepAlive_StopsWhenThePortIsClosed()
    {
        Connect(keepAlive: true);
        using var dead = new ManualResetEventSlim();
        _api.ConnectionDead += (_, _) => dead.Set();
        Thread.Sleep(500);
        Assert.True(_api.StartStreaming(null, out API_Error error), error.ToString());
        // StopStreaming is called twice before ClosePort, and after the close no ConnectionDead
        // may fire for seven seconds.
        _api.StopStreaming();
        _api.StopStreaming();
        Assert.True(_api.ClosePort(DisconnectReason.ManualDisconnect, out error), error.ToString());

        Assert.False(dead.Wait(TimeSpan.FromSeconds(7)));
    }

    [Fact]
    public void Disconnect_FromAGoneDevice_FailsWithAnError()
    {
        Connect();
        _device.Dispose();
        Thread.Sleep(300);

        // Once the device is gone, Disconnect fails with BAD_COMMUNICATION, but ClosePort still
        // succeeds.
        Assert.False(_api.Disconnect(out API_Error error));
        Assert.Equal(API_Error.BAD_COMMUNICATION, error);
        Assert.True(_api.ClosePort(DisconnectReason.ConnectionLost, out error));
    }

    [Fact]
    public void DebugConnect_ReadsDebugTxt()
    {
        // DebugConnect fills the description from debug.txt without any device, giving the same
        // Name and three commands.
        var api = new EvneRexAPI("/dev/null", 8, true);
        Assert.True(api.DebugConnect(out API_Error error), error.ToString());
        Assert.Equal("EvneRex", api.GetInfoDictionary(out _)["Name"]);
        Assert.Equal(3, api.GetCommands(out _).Count);
    }
}
