using System.IO.Ports;
using Microsoft.Extensions.Logging;
using System;
using TalleZa.Properties;
using static TalleZa.STM_API;
using static System.Net.Mime.MediaTypeNames;
using System.Linq;
using System.Threading;
using static System.Exception;



namespace TalleZa
{
    /// <summary>
    /// Class for communication with the hardware of the eddyNCDT 3300-6 [DE]
    /// </summary>
    public class STM_API
    {
        

        private readonly GenericCommunicationFunctions _genericCommunicationFunctions;
        private readonly bool _debugMode;

        /// <summary>
        /// Serialises serial traffic between caller threads and the keep-alive task, so a request
        /// and its reply are not interleaved with another exchange.
        /// </summary>
        private readonly Mutex _mutex;

        public delegate void ConnectionDiedEventHandler(object sender, EventArgs e);
        public event ConnectionDiedEventHandler ConnectionDead;

        private bool _connectionDead;

        /// <summary>
        /// Set by Connect and cleared by Disconnect and ClosePort; a cancelled pinger restarts only
        /// while it is set.
        /// </summary>
        private bool _keepAliveEnabled;

        System.Threading.CancellationTokenSource _keepAliveTokenSource;
        
        System.Threading.CancellationToken _ct;

        /// <summary>
        /// The timeout value is passed on to GenericCommunicationFunctions together with the port
        /// name.
        /// </summary>
        public STM_API(string serialPort, int timeout = 8, bool debugMode = false)
        {
            _debugMode = debugMode;
            // Initialize the mutex
            _mutex = new Mutex();

            _genericCommunicationFunctions = new GenericCommunicationFunctions(serialPort, timeout);
            // Subscribing an internal handler means ConnectionDead always has at least one
            // listener.
            ConnectionDead += ConnectionDeadEventInitializer;

        }

        /// <summary>
        /// Connects to the STM hardware, checks for the Connection to be live and retrieves current information about the eddyNCDT 3300-6 [DE]
        /// </summary>
        /// <param name="error">API Error that is thrown when the function fails, NO_ERROR on success</param>
        /// <returns></returns>
        public bool Connect(bool keepAliveEnabled, out API_Error error)
        {

            // Keeps resending KEEP_ALIVE for up to 3000 ms until one send succeeds. Only a failed
            // send counts here; the reply is checked below.
            var ConnectionCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { SpinWait.SpinUntil(
                                                                            () => {
                                                                                    return _genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE, out API_Error keepAliveError);
                                                                                }, 3000)
                                                                            }, new API_Error[] { API_Error.BAD_COMMUNICATION });

            if (!ConnectionCheck.IsValid)
            {
                // If connection fails, return error
                error = ConnectionCheck.Errors.FirstOrDefault(API_Error.DEFAULT);
                return false;
            }

            else if (EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.WaitForNBytes(3, out error) }, new API_Error[] { API_Error.NO_BYTES }).IsValid)
            {
                byte[] resultBytes = _genericCommunicationFunctions.ReadNBytes(3, out error);

                // A reply shorter than 3 bytes fails here before resultBytes[0] is read.
                var byteCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { resultBytes.Length > 2 }, new API_Error[] { API_Error.NO_BYTES });
                if (!byteCheck.IsValid)
                {
                    return false;
                }

                var OPCodeCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { resultBytes[0] == (byte)OPCode.KEEP_ALIVE }, new API_Error[] { API_Error.WRONG_BYTES });
                if (!OPCodeCheck.IsValid)
                {
                    error = OPCodeCheck.Errors.FirstOrDefault(API_Error.DEFAULT);
                    return false;
                }

                LoggerService.LogMessage(LogLevel.Information, "Received correct response to Connect request");
            }
            else
            {
                return false;
            }

            //* INIT 
            var InitCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.SendOPcode(OPCode.INIT, out error) }, new API_Error[] { API_Error.WRONG_BYTES });

            if (!InitCheck.IsValid)
            {
                // If initialization fails, return error
                return false;
            }

            /* ACK SREC */
            var AckCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.WaitForACK(out int jsonLength, out error) }, new API_Error[] { API_Error.BAD_COMMUNICATION });

            if (!AckCheck.IsValid)
            {
                error = AckCheck.Errors.FirstOrDefault(API_Error.DEFAULT);
                return false;
            }

            // The device description follows when the acknowledgement announces its length.
            if (jsonLength > 0 && !_genericCommunicationFunctions.ReadJSON(jsonLength, out error))
            {
                return false;
            }

            /* KEEP ALIVE SENDEN */
            _keepAliveEnabled = keepAliveEnabled;
            if (keepAliveEnabled)
            {
                StartKeepAlive();
            }

            // Logs the device JSON as a string once the connection is up.
            LoggerService.LogMessage(LogLevel.Information, _genericCommunicationFunctions.GetJsonAsString(out _));

            // The flag is only cleared after every step succeeds, so an earlier failure leaves the
            // previous state unchanged.
            _connectionDead = false;
            return true;
        }

        /// <summary>
        /// Closes connection to the eddyNCDT 3300-6 [DE]
        /// </summary>
        /// <param name="error">API error that is throws when function fails, NO_ERROR on success</param>
        /// <returns></returns>
        public bool Disconnect(out API_Error error)
        {
            // Holds the mutex so CLOSE cannot be sent in the middle of a keep-alive exchange.
            _mutex.WaitOne();
            var DisconnectionCheck = EvneRexAPI_ErrorHandler.Check(new bool[] {_genericCommunicationFunctions.SendOPcode(OPCode.CLOSE, out error)}, new API_Error[] { API_Error.PORT_CLOSED }, out API_Error checkError);
            _mutex.ReleaseMutex();
            // On a failed CLOSE, the result depends on whether the link was already marked dead.
            if(!DisconnectionCheck.IsValid) return _connectionDead;
            // The device let go, so keep-alive stops for good.
            _keepAliveEnabled = false;
            CancelKeepAlive();
            return DisconnectionCheck.IsValid;

        }

        /// <summary>
        /// Creates a fresh token source on every start, replacing the previous one.
        /// </summary>
        private void StartKeepAlive()
        {
            _keepAliveTokenSource = new System.Threading.CancellationTokenSource();
            _ct = _keepAliveTokenSource.Token;

            // Start keep-alive task
             System.Threading.Tasks.Task.Run(() => this.SendKeepAlive(),_keepAliveTokenSource.Token);
        }

        private void CancelKeepAlive()
        {
            if (_keepAliveTokenSource != null)
            {
                _keepAliveTokenSource.Cancel();
            }
        }
        /// <summary>
        /// Every 5000 ms, sends KEEP_ALIVE and expects the same opcode back in the first reply
        /// byte. The first failure raises ConnectionDied and ends the loop.
        /// </summary>
        private void SendKeepAlive()
        {
            try{
            LoggerService.LogMessage(LogLevel.Information, "KeepAlive started");
            while (true)
            {
                if (_ct.IsCancellationRequested)
                {
                    _ct.ThrowIfCancellationRequested();
                }
                // Each branch below releases the mutex before raising ConnectionDied, so event
                // handlers never run while the port is held.
                _mutex.WaitOne();
                try
                {
                    // Send keep-alive OPCode
                    if (_genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE, out API_Error error))
                    {

                        byte[] keepAliveResults = _genericCommunicationFunctions.ReadNBytes(3, out API_Error readError);

                        if(readError != API_Error.NO_ERROR)
                        {
                            _mutex.ReleaseMutex();
                            ConnectionDied();
                            LoggerService.LogMessage(LogLevel.Information, "Error when trying to send the keep alive OPCode to the hardware");
                                break;

                        }
                        
                        _mutex.ReleaseMutex();
                        if (keepAliveResults[0] != (byte)OPCode.KEEP_ALIVE)
                        {
                            this.ConnectionDied();
                            LoggerService.LogMessage(LogLevel.Information, "Wrong OPCode received in response to keep alive");
                            break;
                        }

                        LoggerService.LogMessage(LogLevel.Information, "Connection alive");
                        Task.Delay(5000).Wait();
                    }
                    else{
                        _mutex.ReleaseMutex();
                        ConnectionDied();
                        LoggerService.LogMessage(LogLevel.Information, "Error when trying to send the keep alive OPCode to the hardware");
                        break;
                    }
                }
                catch(System.Exception e){
                    // The mutex may already have been released before the throw. Releasing it a
                    // second time throws, which is caught here.
                    try
                    {
                        _mutex.ReleaseMutex();
                        LoggerService.LogMessage(LogLevel.Information, "Error during KeepAlive caught - Released Mutex");
                    }
                    catch
                    {
                        LoggerService.LogMessage(LogLevel.Information, "Error during KeepAlive caught - Mutex was already released");
                    }
                    this.ConnectionDied();
                    LoggerService.LogError(e.StackTrace.ToString());
                    break;
                }

                
            }
            }
            catch(OperationCanceledException ex){
                LoggerService.LogMessage(LogLevel.Information, "OperationCanceledException thrown with message: " + ex.Message);
                // A command's cancel pauses keep-alive, which resumes here; after Disconnect or
                // ClosePort it stays stopped.
                if (_keepAliveEnabled) StartKeepAlive();
            }
        }

        /// <summary>
        /// Marks the link dead before raising the event, so handlers and Disconnect see the updated
        /// flag.
        /// </summary>
        private void ConnectionDied()
        {
            _connectionDead = true;
            LoggerService.LogMessage(LogLevel.Information, "Invoking ConnectionDied event");
            ConnectionDead?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes UART-Port
        /// </summary>
        /// <param name="error">API Error, NO_ERROR on success</param>
        /// <returns></returns>
        public bool ClosePort(out API_Error error)
        {
            // CLOSE is only sent when the port is open. The port is closed either way, and the
            // result of the close decides the return value. Keep-alive stops for good first.
            _keepAliveEnabled = false;
            CancelKeepAlive();
            var PortCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.IsPortOpen() }, new API_Error[] { API_Error.PORT_CLOSED });

            if (PortCheck.IsValid)
            {
                // notify the stm device that the port will (intentionally) be closed
                _genericCommunicationFunctions.SendOPcode(OPCode.CLOSE, out error);
            }

            // Close port
            return _genericCommunicationFunctions.ClosePort(out error);
        }

        /// <summary>
        /// Opens UART-Port, specified by __serialPort__, when object is constructed
        /// </summary>
        /// <param name="error">API Error, NO_ERROR on success</param>
        public bool OpenPort(out API_Error error)
        {

            // Fails without reopening when the port is already open.
            var PortCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { !_genericCommunicationFunctions.IsPortOpen() }, new API_Error[] { API_Error.PORT_CLOSED }, out error);

            if (!PortCheck.IsValid || error != API_Error.NO_ERROR) return false;

            var portOpened = _genericCommunicationFunctions.OpenPort(out API_Error err);
            error = err;
            return error == API_Error.NO_ERROR;

        }


        /// <summary>
        /// Sends a command byte to the hardware and waits for an ACK response
        /// Command names can be seen in the commands json
        /// </summary>
        /// <param name="command">A byte OPcode</param>
        /// <param name="value">Only used for commands that change settings on the uC (like RMX, Teach etc.)</param>
        /// <param name="error">API Error, NO_ERROR on success</param>
        /// <returns></returns>

        public bool SendCommand(byte command, float? value, out API_Error error)
        {
            error = API_Error.NO_ERROR;

            var PortCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.IsPortOpen() }, new API_Error[] { API_Error.PORT_CLOSED });

            if (!PortCheck.IsValid) return false;

            // Cancels the running keep-alive first, so it does not compete for the port while the
            // command and its ACK are in flight.
            CancelKeepAlive();
            _mutex.WaitOne();
            bool sendSuccess = value != null ? _genericCommunicationFunctions.SendCommand(command, (float)value, out API_Error error2) : _genericCommunicationFunctions.SendCommand(command, out error2);
            if (sendSuccess)
            {
                if (_genericCommunicationFunctions.WaitForACK(out int indexOfDenial, out error2))
                {
                    _mutex.ReleaseMutex();
                    return true;
                }
                else
                {
                    _mutex.ReleaseMutex();
                    // A non-negative denial index means the device replied DENY, so the error is
                    // REQUEST_DENIED rather than a timeout or bad data.
                    error = indexOfDenial > -1 ? API_Error.REQUEST_DENIED : API_Error.BAD_COMMUNICATION;
                    return false;
                }
            }
            else
            {
                error = error2;
                _mutex.ReleaseMutex();
                return false;
            }
        }



        /// <summary>
        /// Overload of SendCommand that gets the value of OPcode from the command name
        /// Command names can be seen in the commands json
        /// </summary>
        /// <param name="commandName">The exact name of the command (as specified in the commands list)</param>
        /// <param name="value">Only for commands that set values on the uC (e.g. teach, RMX etc.)</param>
        /// <param name="error">API Error, NO_ERROR on success</param>
        /// <returns></returns>
        public bool SendCommand(string commandName, float value, out API_Error error)
        {
            error = API_Error.NO_ERROR;

            var InputCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.IsPortOpen(), commandName != "" },
            new API_Error[] { API_Error.PORT_CLOSED, API_Error.EMPTY_PARAMETER }, out error);

            if (InputCheck.IsValid)
            {
                var commandValue = _genericCommunicationFunctions.GetCommandValueFromName(commandName, out error);
                bool success = false;
                // An unknown command name gives a null value, in which case nothing is sent and
                // the method returns false.
                if (commandValue != null) success = SendCommand((byte)(commandValue), value, out error);
                return success;

            }
            else return false;

        }
        
        public bool SendCommand(byte command, out API_Error error)
        {
            var InputCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.IsPortOpen() }, new API_Error[] { API_Error.PORT_CLOSED }, out error);

            if (!InputCheck.IsValid) return false;
            return SendCommand(command, null, out error);
        }

        public bool SendCommand(string command, out API_Error error)
        {
            var InputCheck = EvneRexAPI_ErrorHandler.Check(new bool[] { _genericCommunicationFunctions.IsPortOpen(), (command != "") },
                        new API_Error[] { API_Error.PORT_CLOSED, API_Error.EMPTY_PARAMETER }, out error);

            if (InputCheck.IsValid)
            {
                var commandValue = _genericCommunicationFunctions.GetCommandValueFromName(command, out error);

                if (error != API_Error.NO_ERROR)
                {
                    return false;
                }

                if (commandValue != null)
                {
                    return SendCommand((byte)commandValue, out error);
                }

                return false;

            }
            else return false;
        }

        public bool DebugConnect(out API_Error error)
        {
            return _genericCommunicationFunctions.DebugReadJson(out error);
        }

        /// <summary>
        /// Waits 3 s and then echoes the input result.
        /// </summary>
        public static bool DebugCommunicate(bool result)
        {
            System.Threading.Thread.Sleep(3000);
            return result;
        }

        #pragma warning disable CS8618
        public Dictionary<string, byte> GetCommands(out API_Error error)
        {
            return _genericCommunicationFunctions.GetCommands(out error);
        }

        /// <summary>
        /// This function retrieves the current setting list from the API and makes sure that there are no old settingsList on the heap by calling garbage collector
        /// DO NOT USE PREVIOUSLY SAVED SETTINGLIST AFTER CALLING THIS FUNCTION!!!
        /// </summary>
        /// <param name="error">error if there is any</param>
        /// <returns>SettingList</returns>
        public List<Setting> GetSettings(out API_Error error)
        {
            return _genericCommunicationFunctions.GetSettings(out error);
        }
        
        /// <summary>
        /// Convenience function showing linearisation tables in a formatted manner to the caller
        /// </summary>
        /// <param name="error"></param>
        /// <returns> the linearisation tables seperated into x- and y values</returns>
        public List<Setting> GetLinearisationTables(out API_Error error)
        {
            return _genericCommunicationFunctions.GetLinearisationTables(out error);
        }
        public List<Setting> ParseJsonStringToSettingsList(string json, string header, out API_Error error)
        {

             return _genericCommunicationFunctions.ParseJsonStringToSettingsList(json,header,out error);
        }

        public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
        {
            return _genericCommunicationFunctions.ParseSettingsListToString(settings, out error);
        }
        public bool SetSettings(List<Setting> settings, out API_Error error)
        {
            return _genericCommunicationFunctions.SetSettings(settings, out error);
        }
        public bool ResetSettings(out API_Error error)
        {
            return _genericCommunicationFunctions.ResetSettings(out error);
        }
        public List<Setting> GetInitialSettingList(out API_Error error)
        {
            return _genericCommunicationFunctions.GetInitialSettingList(out error);
        }
        public void SetCalibrationParameters(float numPoints, float? measuringDistance, string calibrationType, out API_Error error)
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


        public string GetJsonElementByPropertyName(string propertyName)
        {
            return _genericCommunicationFunctions.GetJsonElementByPropertyName(propertyName);
        }

        #pragma warning disable CS8618

        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            return _genericCommunicationFunctions.ParsePostfixes(SettingName, out error);
        }

        public bool IsPortOpen()
        {
            return _genericCommunicationFunctions.IsPortOpen();
        }

        /// <summary>
        /// Handler attached in the constructor, so a dead connection is always logged.
        /// </summary>
        void ConnectionDeadEventInitializer(object sender, EventArgs ea)
        {
            LoggerService.LogMessage(LogLevel.Information,"Event fired in API class" );
        }

        void HaveSettingsChangedEventInitializer(object sender, EventArgs ea)
        {
            LoggerService.LogMessage(LogLevel.Information,"Event fired in API class" );
        }

    }
}
