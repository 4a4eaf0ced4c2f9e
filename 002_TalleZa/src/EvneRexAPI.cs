using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalleZa;
using Microsoft.Extensions.Logging;
namespace TalleZa;

/// <summary>
/// Owns the serial protocol flow: handshake, keep-alive, command send with ACK, optional JSON
/// reply, and streaming.
/// </summary>
public class EvneRexAPI
{
    public delegate void ConnectionDiedEventHandler(object sender, EventArgs e);

    public delegate void HaveSettingsChangedEventHandler(object sender, EventArgs e);

    private readonly GenericCommunicationFunctions _genericCommunicationFunctions;

    public bool HaveSettingsChanged = false;
    public bool isStreaming = false;
    private bool keepAliveEnabled = false;
    private CancellationTokenSource _keepAliveCTS;
    private CancellationTokenSource _streamingTokenSource;
    private CancellationToken _streamingToken;
    private readonly bool _debugMode;

    public event ConnectionDiedEventHandler ConnectionDead;
    public event HaveSettingsChangedEventHandler HaveSettingsChangedEvent;
    private event EventHandler _streamingStopped;

    private bool _connectionDead;

    /// <summary>
    /// This overload passes a channel through, which streamed packets are written into; the other
    /// overload has none.
    /// </summary>
    public EvneRexAPI(
        string serialPort,
        System.Threading.Channels.Channel<Packet> channel,
        int timeout = 8,
        bool debugMode = false
    )
    {
        _debugMode = debugMode;

        _genericCommunicationFunctions = new(serialPort, timeout, channel, debugMode);
        ConnectionDead += ConnectionDeadEventInitializer;
        HaveSettingsChangedEvent += HaveSettingsChangedEventInitializer;
    }

    public EvneRexAPI(string serialPort, int timeout = 8, bool debugMode = false)
    {
        _debugMode = debugMode;

        _genericCommunicationFunctions = new(serialPort, timeout, debugMode);
        ConnectionDead += ConnectionDeadEventInitializer;
        HaveSettingsChangedEvent += HaveSettingsChangedEventInitializer;
    }

    /// <summary>
    /// Opens the COM port to the hardware to allow for communication
    /// </summary>
    /// <param name="keepAliveEnabled">Boolean to determine whether Keep Alive packets will be sent</param>
    /// <returns>true if the send was successful; false otherwise</returns>
    /// <remarks>
    /// Opcodes: KEEP_ALIVE, INIT
    /// </remarks>
    public bool Connect(bool keepAliveEnabled, out API_Error error)
    {
        this.keepAliveEnabled = keepAliveEnabled;
        if (
            !EvneRexAPI_ErrorHandler
                .Check([OpenPort(out error)], [API_Error.PORT_CLOSED])
                .IsValid
        )
        {
            return false;
        }

        // SendOPcode is retried for up to 3000 ms until it returns true; this checks only that the
        // ping was sent, the reply is read below.
        var keepAliveCheck = EvneRexAPI_ErrorHandler.Check(
            [
                SpinWait.SpinUntil(
                    () => _genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE, out _),
                    3000
                ),
            ],
            [API_Error.BAD_COMMUNICATION]
        );
        if (!keepAliveCheck.IsValid)
        {
            error = keepAliveCheck.Errors.FirstOrDefault(API_Error.DEFAULT);
            return false;
        }

        if (
            !EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.WaitForNBytes(3, out error)],
                    [API_Error.NO_BYTES]
                )
                .IsValid
        )
        {
            return false;
        }

        var buffer = _genericCommunicationFunctions.ReadNBytes(3, out error);
        if (
            !EvneRexAPI_ErrorHandler
                .Check([buffer.Length > 2], [API_Error.NO_BYTES])
                .IsValid
        )
        {
            return false;
        }

        // The KEEP_ALIVE byte is the reply accepted as a live answer; the keep-alive loop checks
        // the same value.
        var responseCheck = EvneRexAPI_ErrorHandler.Check([buffer[0] == (byte)OPCode.KEEP_ALIVE], [API_Error.WRONG_BYTES]);
        if (!responseCheck.IsValid)
        {
            error = responseCheck.Errors.FirstOrDefault(API_Error.DEFAULT);
            return false;
        }

        LoggerService.LogMessage(
            LogLevel.Information,
            "Received correct response to Connect request"
        );
        if (
            !EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.SendOPcode(OPCode.INIT, out error)],
                    [API_Error.WRONG_BYTES]
                )
                .IsValid
        )
        {
            return false;
        }

        var response = _genericCommunicationFunctions.WaitForACK(out var hasJson, out error);
        // A JSON length below 1 always fails the connect, since the device description is
        // required; a negative length with a good ACK is reported as WRONG_PARAMETER.
        if (hasJson < 1)
        {
            if (
                !EvneRexAPI_ErrorHandler
                    .Check(
                        [hasJson > -1],
                        [API_Error.WRONG_PARAMETER]
                    )
                    .IsValid & response
            )
            {
                error = API_Error.WRONG_PARAMETER;
            }

            return false;
        }

        if (
            !EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.ReadJSON(hasJson, out error)],
                    [API_Error.WRONG_BYTES]
                )
                .IsValid
        )
        {
            return false;
        }

        // Keep-alive starts only after the JSON is read so pings cannot interleave with the
        // handshake bytes.
        if (keepAliveEnabled)
            StartKeepAlive();
        LoggerService.LogMessage(
            LogLevel.Information,
            _genericCommunicationFunctions.GetJsonAsString(out API_Error _)
        );
        _connectionDead = false;
        return true;
    }

    /// <summary>
    /// Closes the COM port to the hardware and disconnects it from the API
    /// </summary>
    /// <returns>returns true if nothing goes wrong - false otherwise</returns>
    /// <remarks>
    /// Opcodes: CLOSE
    /// </remarks>
    public bool Disconnect(out API_Error error)
    {
        var v = EvneRexAPI_ErrorHandler.Check(
            [_genericCommunicationFunctions.SendOPcode(OPCode.CLOSE, out error)],
            [API_Error.PORT_CLOSED],
            out var _
        );
        // When CLOSE cannot be sent, success is reported only if the connection was already marked
        // dead.
        return !v.IsValid ? _connectionDead : v.IsValid;
    }

    /// <summary>
    /// Sends a command to the hardware.
    /// If the command has a value, a value parameter is also required.
    /// </summary>
    /// <param name="command">The command OPCode</param>
    /// <param name="value">The OPCode's value (optional)</param>
    /// <returns>true if everything goes right; false if one byte isnt correct or the hardware has an internal problem</returns>
    public bool SendCommand(byte command, float? value, out API_Error error)
    {
        error = API_Error.NO_ERROR;
        if (
            !EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.IsPortOpen()],
                    [API_Error.PORT_CLOSED]
                )
                .IsValid
        )
            return false;

        // Stops keep-alive and streaming and flushes buffers so their bytes cannot be taken for
        // this command's ACK.
        TerminateAllOngoingCommunication();
        API_Error error1;
        bool response = value.HasValue
            ? _genericCommunicationFunctions.SendCommand(command, value.Value, out error1)
            : _genericCommunicationFunctions.SendCommand(command, out error1);
        if (!response)
        {
            error = error1;
            // Keep-alive is restarted on every way out: send failure, failed ACK and success.
            StartKeepAlive();
            return false;
        }

        var requestResult = _genericCommunicationFunctions.WaitForACK(
            out int remainingBytes,
            out var sendFailure
        );
        if (!requestResult)
        {
            // A denial stays REQUEST_DENIED; a remaining-byte count of -1 or less marks a timeout
            // (BAD_COMMUNICATION); anything else with a failed ACK is treated as wrong bytes.
            error = sendFailure == API_Error.REQUEST_DENIED ? sendFailure
                : remainingBytes <= -1 ? API_Error.BAD_COMMUNICATION : API_Error.WRONG_BYTES;
            StartKeepAlive();
            return false;
        }

        // A zero count means the ACK carried no JSON, so there is nothing more to read.
        if (remainingBytes <= 0)
        {
            StartKeepAlive();
            return true;
        }

        var result = _genericCommunicationFunctions.ReadJSON(remainingBytes, out error);
        if (result)
        {
            // Any JSON returned after a command is taken as a settings change; the event always
            // has the initializer handler, so the call cannot be on a null delegate.
            HaveSettingsChangedEvent(this, EventArgs.Empty);
            HaveSettingsChanged = true;
        }
        StartKeepAlive();
        return result;
    }

    /// <summary>
    /// Parses a string that contains the commands name,
    /// fetches the corresponding OPCode and sends it to the hardware.
    ///
    /// It also sends a value payload that the command requires.
    /// </summary>
    /// <param name="commandName">The Commands name</param>
    /// <param name="value">The Commands parameter value</param>
    /// <returns>a bool depicting wether the command was sent correctly</returns>
    public bool SendCommand(string commandName, float value, out API_Error error)
    {
        error = API_Error.NO_ERROR;
        var v = EvneRexAPI_ErrorHandler.Check(
            [_genericCommunicationFunctions.IsPortOpen(), commandName != ""],
            [API_Error.PORT_CLOSED, API_Error.EMPTY_PARAMETER],
            out error
        );
        if (!v.IsValid)
            return false;

        byte? command = _genericCommunicationFunctions.GetCommandValueFromName(
            commandName,
            out error
        );
        bool result = false;
        if (command != null)
        {
            result = SendCommand((byte)command, value, out error);
        }
        return result;
    }

    /// <summary>
    /// Sends a command that contains no value payload.
    /// </summary>
    /// <param name="command">The Command OPCode</param>
    public bool SendCommand(byte command, out API_Error error)
    {
        var v = EvneRexAPI_ErrorHandler.Check(
            [_genericCommunicationFunctions.IsPortOpen()],
            [API_Error.PORT_CLOSED],
            out error
        );

        return v.IsValid && SendCommand(command, null, out error);
    }

    /// <summary>
    /// Parses a string that contains the commands name,
    /// fetches the corresponding OPCode and sends it to the hardware.
    /// </summary>
    /// <param name="command">The Commands name</param>
    public bool SendCommand(string command, out API_Error error)
    {
        var v = EvneRexAPI_ErrorHandler.Check(
            [_genericCommunicationFunctions.IsPortOpen(), command != ""],
            [API_Error.PORT_CLOSED, API_Error.EMPTY_PARAMETER],
            out error
        );
        if (!v.IsValid)
            return false;
        byte? val = _genericCommunicationFunctions.GetCommandValueFromName(command, out error);
        // A lookup that sets an error returns false even if a value came back.
        if (error != API_Error.NO_ERROR)
            return false;
        return val != null && SendCommand((byte)val, out error);
    }

    public bool SendJson(out API_Error error)
    {
        error = API_Error.NO_ERROR;
        // In debug mode nothing is sent; the call just waits 3 s and reports success.
        if (_debugMode)
            return DebugCommunicate(true);
        if (
            !EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.IsPortOpen()],
                    [API_Error.PORT_CLOSED],
                    out error
                )
                .IsValid
        )
            return false;

        TerminateAllOngoingCommunication();
        _genericCommunicationFunctions.SendJson(out error);
        if (error != API_Error.NO_ERROR)
        {
            return false;
        }

        int remainingBytes;
        var v = EvneRexAPI_ErrorHandler.Check(
            [_genericCommunicationFunctions.WaitForACK(out remainingBytes, out error)],
            [API_Error.JSON_PARSING],
            out error
        );
        bool response = false;
        // A valid ACK with no JSON attached still returns false, since response stays false.
        if (v.IsValid && remainingBytes > 0)
        {
            response = _genericCommunicationFunctions.ReadJSON(remainingBytes, out error);
        }
        if (response)
        {
            // The JSON read back is the device's settings now, as after a command.
            HaveSettingsChangedEvent(this, EventArgs.Empty);
            HaveSettingsChanged = true;
        }

        StartKeepAlive();
        return response;
    }

    /// <summary>
    /// The 500 ms pause gives cancelled loops time to stop writing before the buffers are cleared.
    /// </summary>
    private void TerminateAllOngoingCommunication()
    {
        CancelKeepAlive();
        CancelStreaming();
        Thread.Sleep(500);
        _genericCommunicationFunctions.ClearPortBuffers();
    }

    /// <summary>
    /// Keep-alive is cancelled first because streamed data and ping replies share the same port.
    /// </summary>
    public bool StartStreaming(EventHandler streamingStopped, out API_Error error)
    {
        CancelKeepAlive();
        _streamingStopped = streamingStopped;
        _streamingTokenSource = new();
        _streamingToken = _streamingTokenSource.Token;
        isStreaming = _genericCommunicationFunctions.StartRead(out error, _streamingToken);
        return isStreaming;
    }

    public bool StopStreaming()
    {
        CancelStreaming();
        // Waits 100 ms so the reader can see the cancellation before keep-alive pings resume.
        Thread.Sleep(100);
        StartKeepAlive();
        return true;
    }

    private void CancelStreaming()
    {
        // The stopped handler fires on every cancel, even when no stream was running.
        _streamingStopped?.Invoke(null, new EventArgs());

        if (_streamingTokenSource != null)
        {
            _streamingTokenSource.Cancel();
            _streamingTokenSource.Dispose();
            _streamingTokenSource = null;
        }
        isStreaming = false;
    }

    public bool CanStream()
    {
        return _genericCommunicationFunctions.CanStream();
    }

    /// <summary>
    /// Use for setting streaming rate
    /// </summary>
    /// <param name="rate">The streaming sampling rate</param>
    public int SetStreamingSmaplingRate(int rate)
    {
        return _genericCommunicationFunctions.SetStreamingSmaplingRate(rate);
    }

    /// <summary>
    /// Returns without waiting for the pinger; callers do not await it, so failures surface only
    /// through ConnectionDied and the log.
    /// </summary>
    private async Task StartKeepAlive()
    {
        if (!keepAliveEnabled) return;
        // A fresh source each start; a pinger still running is cancelled first, so only one runs.
        CancelKeepAlive();
        var keepAliveCTS = _keepAliveCTS = new CancellationTokenSource();

        try
        {
            var task = Task.Run(() => SendKeepAlive(keepAliveCTS.Token));
            await task;
        }
        catch (OperationCanceledException) when (keepAliveCTS.IsCancellationRequested)
        {
            LoggerService.LogError($"KeepAlive cancelled on request");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ConnectionDied();
            LoggerService.LogError(exception.StackTrace.ToString());
        }
        finally
        {
            LoggerService.LogMessage(LogLevel.Information, $"KeepAlive was cancelled");
        }
    }

    private void CancelKeepAlive()
    {
        if (_keepAliveCTS != null)
        {
            _keepAliveCTS.Cancel();
        }
    }

    /// <summary>
    /// Pings every 5 s; up to three consecutive bad replies are tolerated, the fourth marks the
    /// connection dead. A failed send marks it dead at once.
    /// </summary>
    private void SendKeepAlive(CancellationToken cancelKeepAliveToken)
    {
        LoggerService.LogMessage(LogLevel.Information, $"KeepAlive started");
        int count = 0;
        while (true)
        {
            cancelKeepAliveToken.ThrowIfCancellationRequested();
            if (_genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE, out var error2))
            {
                cancelKeepAliveToken.ThrowIfCancellationRequested();
                var buffer = _genericCommunicationFunctions.ReadNBytes(3, out var error);
                cancelKeepAliveToken.ThrowIfCancellationRequested();
                if (error != API_Error.NO_ERROR)
                {
                    if (count < 3)
                    {
                        count = count + 1;
                        continue; // try three more times
                    }
                    else
                    {
                        ConnectionDied();
                        LoggerService.LogMessage(
                            LogLevel.Information,
                            "Error when trying to send the keep alive OPCode to the hardware"
                        );
                        return;
                    }
                }

                if (buffer[0] != (byte)OPCode.KEEP_ALIVE)
                {
                    if (count < 3)
                    {
                        count = count + 1;
                        continue; // try three more times
                    }
                    else
                    {
                        ConnectionDied();
                        LoggerService.LogMessage(
                            LogLevel.Information,
                            "Wrong OPCode received in response to keep alive - OPCode received was " + (OPCode)buffer[0]
                        );
                        return;
                    }
                }

                // A good reply resets the retry counter so only consecutive failures count.
                count = 0;
                LoggerService.LogMessage(LogLevel.Information, "Connection alive");
                Task.Delay(5000).Wait(); //skickar en keep alive var 5e sekund
                continue;
            }

            ConnectionDied();
            LoggerService.LogMessage(
                LogLevel.Information,
                "Error when trying to send the keep alive OPCode to the hardware"
            );
            return;
        }
    }

    private void ConnectionDied()
    {
        _connectionDead = true;
        LoggerService.LogMessage(LogLevel.Information, "Invoking ConnectionDied event");
        ConnectionDead?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the COM port and disconnects the API from the hardware
    /// </summary>
    /// <returns>returns false if something threw an exeption or couldnt be completed</returns>
    public bool ClosePort(DisconnectReason dr, out API_Error error)
    {
        // Keep-alive stops first so it cannot ping the closed port. CLOSE is sent only when the
        // port is open and the device still answers; a ConnectionLost close always reports
        // CONNECTION_LOST whatever the port close returns.
        CancelKeepAlive();
        error = API_Error.NO_ERROR;
        if (
            dr != DisconnectReason.ConnectionLost
            && EvneRexAPI_ErrorHandler
                .Check(
                    [_genericCommunicationFunctions.IsPortOpen()],
                    [API_Error.PORT_CLOSED],
                    out var error2
                )
                .IsValid
        )
            _genericCommunicationFunctions.SendOPcode(OPCode.CLOSE, out error);

        if (dr == DisconnectReason.ConnectionLost)
        {
            error = API_Error.CONNECTION_LOST;
            return _genericCommunicationFunctions.ClosePort(out _);
        }

        return _genericCommunicationFunctions.ClosePort(out error);
    }

    /// <summary>
    /// An already open port counts as success and is not reopened.
    /// </summary>
    private bool OpenPort(out API_Error error)
    {
        if (
            EvneRexAPI_ErrorHandler
                .Check(
                    [!_genericCommunicationFunctions.IsPortOpen()],
                    [API_Error.PORT_CLOSED],
                    out error
                )
                .IsValid
            && (error == API_Error.NO_ERROR)
        )
        {
            _genericCommunicationFunctions.OpenPort(out error);
            return error == API_Error.NO_ERROR;
        }

        error = API_Error.NO_ERROR;

        return true;
    }

    public bool DebugConnect(out API_Error error)
    {
        return _genericCommunicationFunctions.DebugReadJson(out error);
    }

    /// <summary>
    /// Blocks the calling thread for 3 s before returning the given value.
    /// </summary>
    public static bool DebugCommunicate(bool result)
    {
        Thread.Sleep(3000);
        return result;
    }

    public bool ParseJsonStringToJson(string json, out API_Error error)
    {
        return _genericCommunicationFunctions.ParseJsonStringToJson(json, out error);
    }

    /// <summary>
    /// Gets the commands from the Json document
    /// </summary>
    /// <returns>A list of Commands</returns>
    public Dictionary<string, byte> GetCommands(out API_Error error)
    {
        return _genericCommunicationFunctions.GetCommands(out error);
    }

    /// <summary>
    /// Gets the info from the Json document
    /// </summary>
    /// <returns>A list of Settings</returns>
    public List<Setting> GetSettings(out API_Error error, string header = "Settings")
    {
        return _genericCommunicationFunctions.GetSettings(out error, header);
    }

    /// <summary>
    /// Gets the linearisation info from the Json document
    /// </summary>
    /// <returns>A list of Settings</returns>
    public List<Setting> GetLinearisationTables(out API_Error error)
    {
        return _genericCommunicationFunctions.GetLinearisationTables(out error);
    }

    /// <summary>
    /// Gets linearisation data from document
    /// </summary>
    /// <returns>A string containing the linearisation data in csv format</returns>
    public string GetLinearisationDataAsString(out API_Error error)
    {
        return _genericCommunicationFunctions.GetLinearisationDataAsString(out error);
    }

    public List<Setting> ParseJsonStringToSettingsList(
        string json,
        string header,
        out API_Error error
    )
    {
        return _genericCommunicationFunctions.ParseJsonStringToSettingsList(json, header, out error);
    }

    public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
    {
        return _genericCommunicationFunctions.ParseSettingsListToString(settings, out error);
    }

    public bool UpdateLinearisation(List<Setting> settings, out API_Error error)
    {
        return _genericCommunicationFunctions.UpdateLinearisation(settings, out error);
    }

    public bool SetSettings(List<Setting> settings, out API_Error error, string header = "Settings")
    {
        return _genericCommunicationFunctions.SetSettings(settings, out error, header);
    }

    public bool ResetSettings(out API_Error error)
    {
        return _genericCommunicationFunctions.ResetSettings(out error);
    }

    public List<Setting> GetInitialSettingList(out API_Error error, string header = "Settings")
    {
        return _genericCommunicationFunctions.GetInitialSettingList(out error, header);
    }

    public void SetCalibrationParameters(
        float numPoints,
        float? measuringDistance,
        String calibrationType,
        out API_Error error
    )
    {
        _genericCommunicationFunctions.SetCalibrationParameters(numPoints, measuringDistance, calibrationType, out error);
    }

    public string GetJsonAsString(out API_Error error)
    {
        return _genericCommunicationFunctions.GetJsonAsString(out error);
    }

    public Dictionary<string, string> GetInfoDictionary(out API_Error error)
    {
        return _genericCommunicationFunctions.GetInfoDictionary(out error);
    }

    public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(out API_Error error)
    {
        return _genericCommunicationFunctions.GetStreamingDictionary(out error);
    }

    public int GetNumberOfChannels()
    {
        return _genericCommunicationFunctions.GetNumberOfChannels();
    }

    public string GetJsonElementByPropertyName(String propertyName)
    {
        return _genericCommunicationFunctions.GetJsonElementByPropertyName(propertyName);
    }

    /// <summary>
    /// Parses a settings/command name and fetches all
    /// possible modifiers of that setting/command
    /// </summary>
    /// <param name="SettingName">The settings name</param>
    /// <returns>A list of settingtag structs</returns>
    public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
    {
        return _genericCommunicationFunctions.ParsePostfixes(SettingName, out error);
    }

    /// <summary>
    /// gets the current state of the COM port
    /// </summary>
    /// <returns>a bool containing wether the port wether the port is open or not</returns>
    public bool IsPortOpen()
    {
        return _genericCommunicationFunctions.IsPortOpen();
    }

    /// <summary>
    /// Registered in the constructor so the events always have at least one handler.
    /// </summary>
    private void ConnectionDeadEventInitializer(object sender, EventArgs ea)
    {
        LoggerService.LogMessage(LogLevel.Information, "Event fired in API class");
    }

    private void HaveSettingsChangedEventInitializer(object sender, EventArgs ea)
    {
        LoggerService.LogMessage(LogLevel.Information, "Event fired in API class");
    }
}
