/*
 * Tests STM_API against an EvneRexDevice built from the same description text, talking over the
 * device's port path. xUnit creates a new instance for each test, so every test gets a fresh
 * device and API, and Dispose tears the device down. The Connect helper must open the port before
 * connecting. The device records each command as a (byte, value) pair and counts closes, which the
 * asserts read.
 */
using TalleZa;
using Xunit;
using Device = EvneRexDevice.EvneRexDevice;

namespace TalleZa.Tests;

/// <summary>STM_API's jobs against the device stand-in, which speaks the same protocol.</summary>
public class StmApiTests : IDisposable
{
    private readonly Device _device = new(Description.Text);
    private readonly STM_API _api;

    public StmApiTests()
    {
        _api = new STM_API(_device.PortPath);
    }

    public void Dispose() => _device.Dispose();

    private void Connect(bool keepAlive = false)
    {
        Assert.True(_api.OpenPort(out API_Error error), error.ToString());
        Assert.True(_api.Connect(keepAlive, out error), error.ToString());
    }

    [Fact]
    public void Connect_ReadsTheDescription_AndClosing()
    {
        Connect();
        Assert.Equal("ER-000001", _api.GetInfoDictionary(out _)["SerialNumber"]);
        Assert.Equal(5, _api.GetSettings(out _).Count);
        // A second OpenPort on a port that is already open returns false.
        Assert.False(_api.OpenPort(out _));

        Assert.True(_api.Disconnect(out API_Error error));
        // Disconnect can return before the device has seen the close, so the test waits up to two
        // seconds for CloseCount to reach one.
        Assert.True(SpinWait.SpinUntil(() => _device.CloseCount == 1, 2000));
        Assert.True(_api.ClosePort(out error));
        Assert.False(_api.IsPortOpen());
    }

    [Fact]
    public void Commands_ByNameAndByte_WithAndWithoutValue()
    {
        Connect();
        Assert.True(_api.SendCommand("TEMP", out API_Error error), error.ToString());
        Assert.True(_api.SendCommand("CANB_RATE", 3f, out error), error.ToString());
        Assert.True(_api.SendCommand((byte)Payload.Invert, out error), error.ToString());
        Assert.True(_api.SendCommand((byte)Payload.SetEndOfRange, 9.5f, out error), error.ToString());
        // Named commands resolve through the description to the bytes 20 and 21. A command sent
        // without a value is recorded with a null value, and the order of sending is kept.
        Assert.Equal(
            [((byte)20, (float?)null), ((byte)21, 3f), ((byte)3, null), ((byte)2, 9.5f)],
            _device.Commands);

        // Byte 200 reaches the device and is refused there, which is reported as REQUEST_DENIED.
        // The empty name and the unknown name are rejected with their own errors.
        Assert.False(_api.SendCommand((byte)200, out error));
        Assert.Equal(API_Error.REQUEST_DENIED, error);
        Assert.False(_api.SendCommand("", out error));
        Assert.Equal(API_Error.EMPTY_PARAMETER, error);
        Assert.False(_api.SendCommand("NoSuchCommand", out error));
        Assert.Equal(API_Error.COMMAND_MALFORMED, error);
    }

    [Fact]
    public void Commands_OnAClosedPort_AreRefused()
    {
        // The port was never opened, so nothing reaches the device.
        Assert.False(_api.SendCommand("TEMP", out API_Error error));
        Assert.Equal(API_Error.PORT_CLOSED, error);
        Assert.Empty(_device.Commands);
    }

    [Fact]
    public void KeepAlive_RaisesConnectionDead_WhenTheDeviceGoesAway()
    {
        Connect(keepAlive: true);
        using var dead = new ManualResetEventSlim();
        _api.ConnectionDead += (_, _) => dead.Set();
        Thread.Sleep(500);
        // After a half-second pause the device goes away. The ConnectionDead event is then awaited
        // for up to 30 seconds.
        _device.Dispose();

        Assert.True(dead.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void KeepAlive_StopsWhenThePortIsClosed()
    {
        Connect(keepAlive: true);
        using var dead = new ManualResetEventSlim();
        _api.ConnectionDead += (_, _) => dead.Set();
        Thread.Sleep(500);
        Assert.True(_api.SendCommand("TEMP", out API_Error error), error.ToString());
        Assert.True(_api.ClosePort(out error), error.ToString());

        // SendCommand succeeding shows the link worked. After ClosePort, seven seconds pass with
        // no ConnectionDead event.
        Assert.False(dead.Wait(TimeSpan.FromSeconds(7)));
    }

    [Fact]
    public void DebugConnect_ReadsDebugTxt()
    {
        // The port path here is /dev/null and no device object is involved.
        Assert.True(new STM_API("/dev/null").DebugConnect(out API_Error error), error.ToString());
    }
}
