using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TalleZa;

/// <summary>
/// Thin front end over EvneRexAPI; every call except Setup returns false or an empty result until
/// Setup has connected (GetJsonElementByPropertyName until Setup has created the API).
/// </summary>
public class CommunicatorController
{
    private EvneRexAPI _evneRexAPI;
    private readonly ILogger<CommunicatorController> _logger;
    private bool _setup;

    public CommunicatorController(ILogger<CommunicatorController> logger)
    {
        _logger = logger;
        _setup = false;
    }

    /// <summary>
    /// Returns 0 on success, -1 for an empty port name and -2 when Connect fails; only a 0 result
    /// sets _setup.
    /// </summary>
    public int Setup(String port)
    {
        var pcheck = EvneRexAPI_ErrorHandler.Check(
            [port != ""],
            [API_Error.EMPTY_PARAMETER]
        );

        if (!pcheck.IsValid)
            return -1;
        // Capacity 110 with DropWrite means packets arriving while the channel is full are
        // discarded, not queued, so a slow reader loses readings instead of blocking the producer.
        var channel = Channel.CreateBounded<Packet>(
            new BoundedChannelOptions(110)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropWrite,
            }
        );

        _evneRexAPI = new EvneRexAPI(port, channel);
        // Keep-alive is off here, so no background ping runs between commands issued through this
        // controller.
        if (_evneRexAPI.Connect(false, out var error))
        {
            _setup = true;
            return 0;
        }
        else
        {
            return -2;
        }
    }

    /// <summary>
    /// numPoints and measuringDistance may be 0; only negative values fail the check.
    /// </summary>
    public Boolean StartCalibration(Payload payload, float numPoints, float measuringDistance = 0)
    {
        var v = EvneRexAPI_ErrorHandler.Check(
            [_setup, numPoints > -1, measuringDistance > -1],
            [
                API_Error.DEFAULT,
                API_Error.WRONG_PARAMETER,
                API_Error.WRONG_PARAMETER,
            ],
            out var error
        );

        if (!v.IsValid)
            return false;

        // Only the four calibration payloads are accepted; voltage, current and ADC calibrations
        // send no measuring distance.
        switch (payload)
        {
            case Payload.StartCalibration:
                _evneRexAPI.SetCalibrationParameters(
                    numPoints,
                    measuringDistance,
                    "numberOfCalibrationPoints",
                    out error
                );
                break;
            case Payload.StartOutputVoltageCalibration:
                _evneRexAPI.SetCalibrationParameters(
                    numPoints,
                    null,
                    "numberOfVoltagePoints",
                    out error
                );
                break;
            case Payload.StartOutputCurrentCalibration:
                _evneRexAPI.SetCalibrationParameters(
                    numPoints,
                    null,
                    "numberOfCurrentPoints",
                    out error
                );
                break;
            case Payload.StartInputADCCalibration:
                _evneRexAPI.SetCalibrationParameters(
                    numPoints,
                    null,
                    "numberOfADCPoints",
                    out error
                );
                break;
            default:
                error = API_Error.DEFAULT;
                return false;
        }

        if (error != API_Error.NO_ERROR)
        {
            return false;
        }

        // The calibration parameters must reach the device as JSON before the start command, so a
        // failed send stops here without starting calibration.
        _evneRexAPI.SendJson(out error);
        if (error != API_Error.NO_ERROR)
        {
            return false;
        }

        return _evneRexAPI.SendCommand((byte)payload, out error);
    }

    public Boolean TerminateConnection()
    {
        // Before Setup this returns false without touching _evneRexAPI.
        return _setup && _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out API_Error error);
    }

    public Dictionary<string, byte> GetCommands()
    {
        if (_setup)
        {
            return _evneRexAPI.GetCommands(out API_Error error);
        }
        return new Dictionary<string, byte>();
    }

    /// <summary>
    /// Sends a command without a value parameter to the EvneRex hardware.
    /// </summary>
    /// <param name="command">The command's name</param>
    /// <remarks>
    /// Make sure the command is in the dictionary fetched from the hardware.
    /// Usable when the command has no input argument,
    /// for example SendCommand("TEMP").
    /// </remarks>
    public Boolean SendCommand(string command)
    {
        // This overload passes out error, so an empty name is reported; the valued overload below
        // does not.
        var v = EvneRexAPI_ErrorHandler.Check([command != ""], [API_Error.EMPTY_PARAMETER], out var error);

        if (v.IsValid && _setup)
        {
            // The name must match a key from the device's command dictionary exactly
            // (case-sensitive); unknown names return false without sending.
            foreach (var key in _evneRexAPI.GetCommands(out error).Keys)
            {
                if (key == command)
                {
                    _logger.LogInformation($"Command {command} was in the dictionary");
                    return _evneRexAPI.SendCommand(command, out error);
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Sends a command with a value parameter to the EvneRex hardware.
    /// </summary>
    /// <param name="command">The command's name</param>
    /// <param name="value">The command's value</param>
    /// <remarks>
    /// Make sure the command is in the dictionary fetched from the hardware.
    /// Usable when the command has an input argument,
    /// for example SendCommand("CANB_RATE", 50000).
    /// </remarks>
    public Boolean SendCommand(string command, float value)
    {
        var v = EvneRexAPI_ErrorHandler.Check([command != ""], [API_Error.EMPTY_PARAMETER]);
        if (v.IsValid && _setup)
        {
            foreach (var key in _evneRexAPI.GetCommands(out var error).Keys)
            {
                if (key == command)
                {
                    _logger.LogInformation($"Command {command} was in the dictionary");
                    return _evneRexAPI.SendCommand(command, value, out error);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Use for calibration without value 
    /// </summary>
    public Boolean SendCommand(Payload payload)
    {
        if (_setup)
        {
            return _evneRexAPI.SendCommand((byte)payload, out API_Error error);
        }
        return false;
    }

    /// <summary>
    /// Use for streaming and calibration with value
    /// </summary>
    public Boolean SendCommand(Payload payload, float value)
    {
        // Short-circuit keeps _evneRexAPI untouched when Setup has not succeeded.
        return _setup
            && _evneRexAPI.SendCommand((byte)payload, value, out API_Error error);
    }

    public String GetJsonElementByPropertyName(String propertyName)
    {
        var v = EvneRexAPI_ErrorHandler.Check([propertyName != ""], [API_Error.EMPTY_PARAMETER]);
        // Unlike the other members this does not check _setup; it answers "" until Setup has
        // created _evneRexAPI.
        return v.IsValid ? _evneRexAPI?.GetJsonElementByPropertyName(propertyName) ?? "" : "";
    }
}
