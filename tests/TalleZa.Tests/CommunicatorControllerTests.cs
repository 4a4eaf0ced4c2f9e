/*
 * Runs CommunicatorController against an EvneRexDevice on a pseudo-terminal and checks two things:
 * what the controller returns and what the device recorded. xUnit builds a new instance for each
 * test, so every test gets its own device, description and controller. Dispose closes the
 * controller's connection before the device's pseudo-terminal goes away. The device records only
 * COMMAND frames, so its Commands list shows which calls reached it, while settings sent over show
 * up in its Description.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TalleZa;
using Xunit;
using Device = EvneRexDevice.EvneRexDevice;

namespace TalleZa.Tests;

/// <summary>CommunicatorController's jobs against the device stand-in.</summary>
public class CommunicatorControllerTests : IDisposable
{
    private readonly Device _device = new(Description.Text);
    private readonly CommunicatorController _controller = new(NullLogger<CommunicatorController>.Instance);

    public void Dispose()
    {
        _controller.TerminateConnection();
        _device.Dispose();
    }

    [Fact]
    public void Setup_ConnectsOrTellsWhyNot()
    {
        // Setup reports an empty port as -1, a port that cannot be opened as -2 and success as 0;
        // the three commands come from the description's Commands section.
        Assert.Equal(-1, _controller.Setup(""));
        Assert.Equal(-2, _controller.Setup("/dev/pts/no-such-port"));
        Assert.Equal(0, _controller.Setup(_device.PortPath));
        Assert.Equal(3, _controller.GetCommands().Count);
    }

    [Fact]
    public void BeforeSetup_EveryCallAnswersFalseOrEmpty()
    {
        Assert.Empty(_controller.GetCommands());
        Assert.False(_controller.SendCommand("TEMP"));
        Assert.False(_controller.SendCommand("CANB_RATE", 1f));
        Assert.False(_controller.SendCommand(Payload.FactoryReset));
        Assert.False(_controller.SendCommand(Payload.SetStartOfRange, 1f));
        Assert.False(_controller.StartCalibration(Payload.StartCalibration, 5));
        Assert.False(_controller.TerminateConnection());
        Assert.Equal("", _controller.GetJsonElementByPropertyName("FirmwareVersion"));
        // Nothing was sent before Setup, so the device has recorded no command.
        Assert.Empty(_device.Commands);
    }

    [Fact]
    public void Commands_ReachTheDevice_ByNameAndByPayload()
    {
        _controller.Setup(_device.PortPath);
        Assert.True(_controller.SendCommand("TEMP"));
        Assert.True(_controller.SendCommand("CANB_RATE", 50000f));
        Assert.True(_controller.SendCommand(Payload.FactoryReset));
        Assert.True(_controller.SendCommand(Payload.SetStartOfRange, 1.5f));
        // Names are matched exactly, so "temp" and "nope" are refused before anything is sent;
        // that is why the device holds only four entries below.
        Assert.False(_controller.SendCommand("temp"));
        Assert.False(_controller.SendCommand("nope", 1f));

        // FactoryReset arrives as byte 7 with no value, and SetStartOfRange arrives as byte 1 with
        // its float.
        Assert.Equal(
            [((byte)20, (float?)null), ((byte)21, 50000f), ((byte)7, null), ((byte)1, 1.5f)],
            _device.Commands);
        Assert.Equal("V1.0.0", _controller.GetJsonElementByPropertyName("FirmwareVersion"));
        Assert.Equal("", _controller.GetJsonElementByPropertyName(""));
    }

    [Theory]
    [InlineData(Payload.StartCalibration, "numberOfCalibrationPoints")]
    [InlineData(Payload.StartOutputVoltageCalibration, "numberOfVoltagePoints")]
    [InlineData(Payload.StartOutputCurrentCalibration, "numberOfCurrentPoints")]
    [InlineData(Payload.StartInputADCCalibration, "numberOfADCPoints")]
    public void StartCalibration_SendsThePointCount_ThenStarts(Payload payload, string key)
    {
        _controller.Setup(_device.PortPath);
        Assert.True(_controller.StartCalibration(payload, 7, 12));

        // The point count travels inside the description sent with SEND_JSON, which the device
        // stores rather than records, so only the payload byte appears in Commands.
        var description = JsonNode.Parse(_device.Description)!;
        Assert.Equal(7, description["Linearisation__h_"]![key]!.GetValue<double>());
        double range = description["Settings"]!["measurementRange__h_"]!.GetValue<double>();
        // The second argument, 12, reaches measurementRange__h_ only for StartCalibration; the
        // other three payloads are expected to find 10 there.
        Assert.Equal(payload == Payload.StartCalibration ? 12 : 10, range);
        Assert.Equal([((byte)payload, (float?)null)], _device.Commands);
    }

    [Fact]
    public void StartCalibration_RefusesANegativeCountOrAnotherPayload()
    {
        _controller.Setup(_device.PortPath);
        // Each refusal happens before any frame is sent, so the device keeps neither a command nor
        // a changed description.
        Assert.False(_controller.StartCalibration(Payload.StartCalibration, -1));
        Assert.False(_controller.StartCalibration(Payload.StartCalibration, 3, -2));
        Assert.False(_controller.StartCalibration(Payload.FactoryReset, 3));
        Assert.Empty(_device.Commands);
        Assert.Equal(Description.Text, _device.Description);
    }

    [Fact]
    public void TerminateConnection_ClosesThePort()
    {
        _controller.Setup(_device.PortPath);
        Assert.True(_controller.TerminateConnection());
        Assert.False(_controller.SendCommand("TEMP"));
    }
}
