using System.IO.Ports;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TalleZa
{
    /// <summary>
    /// The Generic Communication Functions object implementation, this object encapsulates all low level communication with the serial port as well as processing the streaming function when the data channel is set.
    /// </summary>
    public class GenericCommunicationFunctions
    {
            /// <summary>
            /// Serial port object
            /// </summary>
            private  SerialPort _serialPort;
            /// <summary>
            /// connection information object
            /// </summary>
            private ConnectionInformation _connectionInformation;
            /// <summary>
            /// JSON Manager Utility object. Mostly used to make low level difficult operations related to Json, checks the json is prepared to be sent before attempting to send it to ensure no wait and overflow.
            /// </summary>
            private readonly JsonManager _jsonManager;
            /// <summary>
            /// Channel used to stream data data when available.
            /// </summary>
            private Channel<Packet> _channel;
            /// <summary>
            /// bool indicating there is a valid object to stream to
            /// </summary>
            /// <value></value>
            private readonly bool _canStream;
            /// <summary>
            /// Debug Mode for Streaming
            /// </summary>
            private readonly bool _debug;
            /// <summary>
            /// Guards each serial Read and Write so only one thread touches the port at a time; it
            /// is taken around the transfer itself, not the wait for bytes before a read.
            /// </summary>
            private readonly Mutex _mutex;
            /// <summary>
            /// Constructor for the GenericCommunicationFunctions Object, Needs Serial Port, a timeout and a channel
            /// </summary>
            /// <param name="sp"></param>
            /// <param name="timeout"></param>
            /// <param name="channel"></param>
            /// <param name="debug"></param>
            public GenericCommunicationFunctions(string sp, int timeout, Channel<Packet> channel, bool debug=false)
            {
                // This constructor allows streaming, because a non-null channel sets the stream
                // flag; with the debug flag StartRead runs the simulated packet loop into it.
                _jsonManager  = new JsonManager();
                _connectionInformation = new ConnectionInformation(sp, timeout);
                _serialPort = _connectionInformation.SerialPort;
                _canStream = channel != null;
                _channel = channel;
                _debug = debug;
                _mutex = new();

            }
            /// <summary>
            /// Constructor for the GenericCommunicationFunctions Object without A channel. Needs Serial Port, a timeout and a channel
            /// </summary>
            /// <param name="sp"></param>
            /// <param name="timeout"></param>
            public GenericCommunicationFunctions(string sp, int timeout, bool debug=false)
            {
                // Without a channel StartRead refuses to stream, the simulated debug loop too.
                _canStream = false;
                _jsonManager  = new JsonManager();
                _connectionInformation = new ConnectionInformation(sp, timeout);
                _serialPort = _connectionInformation.SerialPort;
                _debug = debug;
                _mutex = new();

            }
            /// <summary>
            /// Port Open function. Returns true on success.
            /// </summary>
            /// <param name="error"></param>
            /// <returns></returns>
            public bool OpenPort(out API_Error error) 
            {
                error = API_Error.NO_ERROR;
                // The port name must be captured before disposal, because the new port below
                // copies it from the old object.
                LoggerService.LogMessage(LogLevel.Information, "Attempting connection to port " +this._serialPort!.PortName);
                // Creates a new serial port with clusion (just takes the variable serialPort and creates a new one based on its fields)
                this._serialPort.Dispose();
                // The port is rebuilt so every open starts from a fresh object with the fixed baud
                // rate and a large read buffer; only the name is carried over.
                this._serialPort = new SerialPort()
                {
                    PortName = this._serialPort!.PortName,
                    BaudRate = 12000000,
                    ReadBufferSize = 100000
                };
                try
                {

                    // Open a new port nand flush the buffers to ensure a clean communication from the beginning
                    System.Exception? openException = null;
                    // Open runs on a worker task so that a driver that never returns cannot block
                    // the caller; any exception is captured and checked after the wait.
                    var openTask = Task.Run(() =>
                    {
                        try { this._serialPort.Open(); }
                        catch (Exception ex) { openException = ex; }
                    });

                    // Either a 10 second timeout or a captured open exception counts as failure,
                    // and the port is replaced by a closed one with short 1 second timeouts.
                    if (!openTask.Wait(TimeSpan.FromSeconds(10)) || openException != null)
                    {
                        error =  API_Error.BAD_COMMUNICATION;
                        _serialPort.Close();
                        this._serialPort = new SerialPort(_serialPort.PortName, _serialPort.BaudRate, _serialPort.Parity, _serialPort.DataBits, _serialPort.StopBits);
                        this._serialPort.ReadTimeout = 1000;
                        this._serialPort.WriteTimeout = 1000;
                        return false;
                    }
                    // Stale bytes left from an earlier session are dropped before the first
                    // exchange, so the first acknowledgement read is not misaligned.
                    this._serialPort.DiscardInBuffer();
                    this._serialPort.DiscardOutBuffer();

                    // Protocol definition
                    this._serialPort.Parity = Parity.None;
                    this._serialPort.DataBits = 8;
                    this._serialPort.StopBits = StopBits.One;
                    this._serialPort.ReadTimeout = 10000;
                    this._serialPort.WriteTimeout = 10000;

                    LoggerService.LogMessage(LogLevel.Information, "Port is open: " + this._serialPort.IsOpen);
                }
            // If exception thrown, a port that opened before the failure is closed, hence port
            // stays in the closed state
                catch(Exception)
                {
                    this._serialPort.Close();
                    // The check reports PORT_CLOSED through the error output, as the port is closed.
                    var check = EvneRexAPI_ErrorHandler.Check(new bool[]{this._serialPort.IsOpen}, new API_Error[]{API_Error.PORT_CLOSED},out error);
                    this._serialPort = new SerialPort(_serialPort.PortName);
                    this._serialPort.Dispose();
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Closes the port and discards IO buffers. returns true upon successful closing.
            /// </summary>
            /// <param name="error"></param>
            /// <returns></returns>
            public bool ClosePort(out API_Error error)
            {
                // Closing a port that is not open is reported as PORT_CLOSED and returns false
                // without touching the port.
                var check = EvneRexAPI_ErrorHandler.Check(new bool[]{this._serialPort.IsOpen}, new API_Error[]{API_Error.PORT_CLOSED},out error);
                if(check.IsValid)
                    try
                    {
                        this._serialPort.DiscardInBuffer();
                        this._serialPort.DiscardOutBuffer();
                        this._serialPort.Close();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }


                return false;
            }
            /// <summary>
            /// Method returns true when port is currently open, false otherwise
            /// </summary>
            /// <returns></returns>
            public bool IsPortOpen()
            {
                return this._serialPort.IsOpen;
            }
            /// <summary>
            /// Clears the port buffer as well as the input from the port (so we can flush corrupted flows)
            /// </summary>
            public void ClearPortBuffers()
            {
                // ReadExisting also takes in bytes already sitting in the driver after the
                // discard, so the next read starts on a fresh frame boundary.
                this._serialPort.DiscardInBuffer();
                this._serialPort.DiscardOutBuffer();
                this._serialPort.ReadExisting();

        }
        /// <summary>
        /// Returns true when there is at least bytes to be read
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool WaitForNBytes(int bytes, out API_Error error)
        {
            
            ValidationResult validation = EvneRexAPI_ErrorHandler.Check(new bool[]{_serialPort.IsOpen},new API_Error[]{API_Error.PORT_CLOSED},out error);
            if(validation.IsValid)
            {
                // Busy-waits up to 8 seconds for the byte count; a request larger than the read
                // buffer size can never be met and always ends in NO_BYTES.
                if(!SpinWait.SpinUntil(()=>_serialPort.BytesToRead >=bytes, TimeSpan.FromSeconds(8)))
                {
                    error = API_Error.NO_BYTES;
                    return false;
                }
                else
                    return true;
                
            }
            return false;
            
        }
        /// <summary>
        /// Read N bytes from the serial port, returns an empty array if an error is pushed when querying.
        /// </summary>
        /// <param name="bytesToRead"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public byte[] ReadNBytes(int bytesToRead, out API_Error error)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new bool[]{_serialPort.IsOpen},new API_Error[]{API_Error.PORT_CLOSED},out error);
            if(check.IsValid)
            {

                // A timeout while waiting is reported as NO_BYTES through the outer error, not the
                // sub task error.
                check = EvneRexAPI_ErrorHandler.Check(new bool[]{WaitForNBytes(bytesToRead, out API_Error subTaskError)}, new API_Error[]{API_Error.NO_BYTES},out error);
                if (check.IsValid)
                {
                    // Create Buffer array with the required number of bytes
                    try{
                        byte[] buffer = new byte[bytesToRead];
                        this._mutex.WaitOne();
                        // Read may return fewer bytes than asked; the count it returns is not
                        // checked, so the buffer tail could stay zero.
                        try
                        {
                            this._serialPort.Read(buffer,0,bytesToRead);
                        }
                        finally
                        {
                            this._mutex.ReleaseMutex();
                        }
                        return buffer;
                    }
                    catch(Exception e)
                    {
                        LoggerService.LogMessage(LogLevel.Information, "Error during Read Operation when trying to read "+bytesToRead+ " bytes. Bytes available : "+_serialPort.BytesToRead);
                        LoggerService.LogError(e.Message);
                        error = API_Error.NO_BYTES;
                    }
                }
            }
            // Every failure path returns an empty array, so callers must go by the error and not
            // by the buffer length.
            return Array.Empty<byte>();
        }
        /// <summary>
        /// Starts the read loop for streaming operations
        /// </summary>
        /// <param name="error"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool StartRead(out API_Error error, CancellationToken token)
        {
            // Streaming needs a channel, the simulated debug stream too; without one, OBJECT_NULL
            // is returned and no task starts.
            if(!this._canStream)
            {
                error = API_Error.OBJECT_NULL;
                return false;
            }
            error = API_Error.NO_ERROR;
            if (this._serialPort != null)
            {
                // The loop runs in the background and the call returns at once; it ends only
                // through the token or an error inside the loop.
                Task.Run(()=>Read_Data(token));
                return true;
            }
            else
            {
                error = API_Error.PORT_CLOSED;
                return false;
            }
        }



        /// <summary>
        /// Reader loop for the streaming operation. It loops until the reader is revoked and acts depending on streaming paradigm.
        /// </summary>
        /// <param name="token"></param>
        private void Read_Data(CancellationToken token)
        {
            if(this._debug)
            {
                System.DateTime stamp = System.DateTime.Now;
                while(!token.IsCancellationRequested)
                {
                    // Emit a simulated packet roughly every 100 ms
                    if((System.DateTime.Now-stamp).TotalMilliseconds > 100)
                    {
                        stamp = System.DateTime.Now;
                        
                        // Simulated payload is 13 bytes: float 4 + float 4 + bool 1 + int 4, which
                        // matches the size given to Packet.
                        Packet pack = new(13);
                        byte[] value1 = BitConverter.GetBytes(API_Utilities.GetRandomInRange<float>(600));
                        byte[] value2 = BitConverter.GetBytes(API_Utilities.GetRandomInRange<float>(300));
                        byte[] value3 = BitConverter.GetBytes(true);
                        byte[] value4 = BitConverter.GetBytes(API_Utilities.GetRandomInRange<int>(3000));
                        pack.content = value1.Concat(value2).Concat(value3).Concat(value4).ToArray();
                        _channel.Writer.TryWrite(pack);
                    }
                }

            }
            else
            {
                // Error Checking at the beginning of loop to avoid multiple checks when in loop
                ValidationResult check = EvneRexAPI_ErrorHandler.Check(new bool[]{this._channel != null}, new API_Error[]{API_Error.PORT_CLOSED}, out API_Error subTaskError);
                // Without a channel the loop exits quietly; the error it finds is not passed back
                // to the caller.
                if(!check.IsValid)
                    return;
                try
                {
                    // Clear buffer in case there are leftoevers in the serial port buffer
                    ClearPortBuffers();
                    // Start Channel Read, we do it first to avoid congestion when there is nothing to read from the sms(socket message server)
                    // result.
                    // Start inmediately without waiting for first packet, we just close the channel from the reader side as soon as the object agregating the data channel is destroyed
                    _channel.Reader.ReadAllAsync(token);
                    // Samples received
                    int samples = 0;
                    // Time reference for rate limiting; it is reset only when a packet slot is
                    // taken.
                    DateTime timeStamp = DateTime.Now;
                    // When application is closed, cancellation is requested
                    while(!token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // If sampling rate is set then we have to keep track of the time scheme to try to conserve the sampling rate
                            if(this.samplingRate != null)
                            {
                                // The gap between requests in milliseconds, for example a rate of
                                // 20 gives 1000/20 = 50 ms. The rate is capped at 100, so the gap
                                // is at least 10 ms.
                                int timeShift = 1000/(int)this.samplingRate;
                                long elapsedTicks = Math.Abs(DateTime.Now.Ticks - timeStamp.Ticks);
                                long millisecondShift = elapsedTicks /TimeSpan.TicksPerMillisecond;
                                // Skipping with continue makes this a busy loop until the gap has
                                // passed.
                                if(millisecondShift<timeShift)
                                    continue;
                                timeStamp = DateTime.Now;
                                System.Diagnostics.Trace.WriteLine("timeStamp is reset");
                            }
                            // Send Op code For Stream Packet to initiate a stream transfer
                            SendOPcode(OPCode.STREAM_PACKET, out subTaskError);
                            // Stop the loop on a transmission error
                            if(subTaskError!=API_Error.NO_ERROR)
                                break;
                            // Start Reading from port
                            token.ThrowIfCancellationRequested();
                            // Each streamed packet is a request and reply: the opcode is sent
                            // first, then an acknowledgement gives the payload length.
                            if(WaitForACK(out int length, out subTaskError))
                                if(subTaskError == API_Error.NO_ERROR)
                                {
                                    // Read Packet
                                    Packet packet = new Packet(length);
                                    // Cancellation is checked between steps so a stop request
                                    // never leaves a half-read packet in the channel.
                                    token.ThrowIfCancellationRequested();
                                    packet.content = ReadNBytes(length, out subTaskError);
                                    if(subTaskError!=API_Error.NO_ERROR)
                                        break;
                                    token.ThrowIfCancellationRequested();
                                    // TryWrite returns false on a full bounded channel and the
                                    // packet is then dropped instead of blocking the loop.
                                    this._channel.Writer.TryWrite(packet);
                                    if(samplingRate != null)
                                        samples++;
                                }
                            
                        }
                        catch(Exception ex)
                        {
                            // Cancellation is swallowed so the loop ends normally; any other
                            // exception logs and leaves without clearing the buffers.
                            if(! (ex is OperationCanceledException) )
                            {
                                LoggerService.LogError(ex.StackTrace);
                                LoggerService.LogError(subTaskError.ToString());
                                return;
                            }
                        }
                    }
                }
                catch(OperationCanceledException){}
                
                // Leftover reply bytes after a stop are flushed so the next command does not read
                // them as its acknowledgement.
                ClearPortBuffers();
            }
            
        }
        private int? samplingRate = null;
        /// <summary>
        /// Function prepares the read data to decrease sampling rate to the set value.
        /// </summary>
        /// <param name="rate"></param>
        /// <returns></returns>
        public int SetStreamingSmaplingRate(int rate)
        {
            // Held between 1 and 100 packets per second, so the loop's gap never divides by zero.
            this.samplingRate =  Math.Clamp(rate, 1, 100);
            return (int)this.samplingRate;
        }

        // ###################################################################  Send Methods ###################################################################

        /// <summary>
        /// Generic Send Data method to write data to serial port. Prefer to use Higher Level Ones than using this one.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private bool SendData(byte[] data, out API_Error error)
        {
            var check = EvneRexAPI_ErrorHandler.Check(new bool[]{this._serialPort.IsOpen},new API_Error[]{API_Error.PORT_CLOSED}, out error);
            if(check.IsValid)
            {
                this._mutex.WaitOne();
                try
                {
                    this._serialPort.Write(data, 0, data.Length);
                }
                catch(Exception e)
                {
                    // A write that times out or finds the port gone reports a failed send.
                    LoggerService.LogError(e.Message);
                    error = API_Error.BAD_COMMUNICATION;
                    return false;
                }
                finally
                {
                    this._mutex.ReleaseMutex();
                }
                return true;
            }
            return false;
            
        }
        /// <summary>
        /// Sends OpcCode and check for transmission errors. Returns true if send was successful
        /// </summary>
        /// <param name="opc"></param>
        /// <returns></returns>
        public bool SendOPcode(OPCode opc, out API_Error error)
        {
            // Opcode frames are three bytes: the code followed by a zero little-endian length.
            return SendData(new byte[3] { (byte)opc, 00, 00},out error);
        }
        /// <summary>
        /// Sends a normal command without params. It writes a packet of 4 bytes in memory: OpCode = 5,LengthLow =1,LengthHigh = 0,Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SendCommand(byte command, out API_Error error)
        {
            return SendData(new byte[4] { (byte)OPCode.COMMAND,01,00, command }, out error);
        }
        /// <summary>
        /// Sends a command with a float as a parameter. Prepares the packet and sends it by concatenation
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SendCommand(byte command, float value, out API_Error error)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            // Header length byte = command byte + 4 float bytes = 5; the float is sent in machine
            // byte order, which is little-endian on usual platforms.
            byte[] packetHeader = {(byte)OPCode.COMMAND, (byte)(1+bytes.Length),00,command};
            byte[] finalPacket = packetHeader.Concat(bytes).ToArray();

            return SendData(finalPacket, out error);
        }
        /// <summary>
        /// Generic method to send json when no validation check is needed to be performed. As fater as I'm aware this should never be used.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SendJson(byte[] bytes, out API_Error error)
        {
            var check = EvneRexAPI_ErrorHandler.Check(new bool[]{bytes.Length != 0}, new API_Error[]{API_Error.NO_BYTES},false);
            if(!check.IsValid)
            {
                error = API_Error.NO_BYTES;
                return false;
            }
            // Length is sent as two little-endian bytes, so payloads above 65535 bytes lose their
            // high bits; for example 300 becomes 0x2C, 0x01.
            byte[] packetHeader = {(byte)OPCode.SEND_JSON,(byte)(bytes.Length & 0xFF),(byte)((bytes.Length >> 8) & 0xFF)};
            byte[] finalPacket = packetHeader.Concat(bytes).ToArray();

            return SendData(finalPacket, out error);
        }
        /// <summary>
        /// Method to send current js0n to sensor
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SendJson(out API_Error error)
        {
            // The error from the conversion is passed on, but SendJson then overwrites it with its
            // own result.
            byte[] jsonBytes = this._jsonManager.JSON2ByteArray(out error);
            if(jsonBytes.Length<0)
                return false;
            return SendJson(jsonBytes,out error);
        }

        // ###################################################################  Read Methods ###################################################################

        /// <summary>
        /// Returns true when the sensor is ready to process json with the correct length. Checks ACK response to any request.
        /// </summary>
        /// <param name="lengthOfJSON"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool WaitForACK(out int lengthOfJSON, out API_Error error)
        {
            // Every acknowledgement is three bytes: a type byte and a little-endian 16-bit length.
            byte[]buffer = ReadNBytes(3, out error); // Remove Overlap with waiting for bytes
            // By default, 
            lengthOfJSON = -1;
            if(error == API_Error.NO_ERROR)
                switch(buffer[0])
                {
                    // SEND_JSON and STREAM_PACKET both carry a length, and success means the length
                    // is positive; ACCEPT comes with no payload.
                    case (byte)OPCode.SEND_JSON :
                        lengthOfJSON = CheckACK(buffer, out error);
                        return (lengthOfJSON > 0);
                    case (byte)OPCode.ACCEPT :
                        lengthOfJSON = 0;
                        return true;
                    // DENY means the sensor refused the request and is reported as
                    // REQUEST_DENIED.
                    case (byte)OPCode.DENY :
                        lengthOfJSON = 0;
                        error = API_Error.REQUEST_DENIED;
                        return false;
                    case (byte)OPCode.STREAM_PACKET :
                        lengthOfJSON = CheckACK(buffer, out error);
                        return (lengthOfJSON > 0);
                    default:
                        // Invalid response, throw Error
                        error = API_Error.BAD_COMMUNICATION;
                        return false;
            }
            return false;
        }
        // Build length out of 2 bytes
        private int CheckACK(byte[] data, out API_Error error)
        {
            // Needs at least three bytes; for example bytes 0x02, 0x10, 0x01 give a length of
            // 0x0110 = 272.
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new bool[]{data.Length>2}, new API_Error[]{API_Error.WRONG_PARAMETER},out error);
            return check.IsValid ?  (data[2] & 0xFF) << 8 | (data[1] & 0xFF) : -1;
        }
        /// <summary>
        /// Read Sensor Json Response 
        /// </summary>
        /// <param name="length"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool ReadJSON(int length, out API_Error error)
        {
            // Length must be positive, so a zero-length acknowledgement cannot be passed straight
            // here.
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new bool[]{length>0},new API_Error[]{API_Error.WRONG_PARAMETER},out error);
            if(!check.IsValid)
                return false;
            byte[] buffer =  ReadNBytes(length, out error);
            if(error != API_Error.NO_ERROR)
                return false;
            // The parse result is judged here, and its error is reported through the output error.
            check = EvneRexAPI_ErrorHandler.Check(new bool[]{this._jsonManager.ByteArray2JSON(buffer,out error)}, new API_Error[]{API_Error.JSON_PARSING}, out _);
            return check.IsValid;
        }

        /// <summary>
        /// Read Json from local resource
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool DebugReadJson(out API_Error error)
        {
            // Get the directory of current executing assembly (instead of CurrentDirectory)
            var executableDir = System.AppDomain.CurrentDomain.BaseDirectory;
            // The file is looked up next to the executable, not in the working directory, so the
            // result does not depend on where the program is started.
            var debugJsonPath = Path.Combine(executableDir,"debug.txt");
            if(!File.Exists(debugJsonPath))
            {
                error = API_Error.JSON_NULL;
                return false;
            }

            string json = File.ReadAllText(debugJsonPath);
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new bool[]{_jsonManager.String2JSON(json,out error)}, new API_Error[]{API_Error.JSON_PARSING}, out _);
            return check.IsValid;
        }
    
        ////////////////////////////////////////////////////////////// JSON MANAGER UTILITIES BELOW

        /// <summary>
        /// Parses json string to JsonManager object to perform file operations on it instead of performing them on the string itself.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool ParseJsonStringToJson(string json, out API_Error error)
        {
            return _jsonManager.String2JSON(json,out error);
        }

        /// <summary>
        /// Send json Manager version in a string format to C#
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetJsonAsString(out API_Error error)
        {
            return _jsonManager.GetJsonAsString(out error);
        }
        /// <summary>
        /// Parses a json as a string (written as a sub tag within the root json) into a list of settings in the list with Tag Header. 
        /// Returns null settings list with error not found when tag is not found. 
        /// Returns default error when it cannot parss pairs of key-values
        /// </summary>
        /// <param name="json"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public List<Setting> ParseJsonStringToSettingsList(string json,string header, out API_Error error)
        {
            return _jsonManager.JsonStringToSettingsList(json,header, out error);
        }

        /// <summary>
        /// Returns the Info dictionary from the sensor
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string,string> GetInfoDictionary(out API_Error error)
        {
            return _jsonManager.GetInfoDictionary(out error);
        }
        /// <summary>
        /// Get the Streaming dictionary
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(out API_Error error)
        {
            return _jsonManager.GetStreamingDictionary(out error);
        }
        /// <summary>
        /// Number of channels in the device description
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfChannels()
        {
            return _jsonManager.GetNumberOfChannels();
        }
        /// <summary>
        /// Get commands dictionary
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string, byte>GetCommands(out API_Error error)
        {
            return _jsonManager.GetCommandsDictionary(out error);
        }
        /// <summary>
        /// Returns settings list from Json
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetSettings(out API_Error error, string header = "Settings")
        {
            return _jsonManager.GetSettingsList(out error, header);
        }
        /// <summary>
        /// Returns Linearisation settings, Which are nothing more than settings found in the Settings Json.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetLinearisationTables(out API_Error error)
        {
            return _jsonManager.GetLinearisationTables(out error);
        }

        /// <summary>
        /// Returns the Linearisation Data Settings List as a string
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetLinearisationDataAsString(out API_Error error)
        {
            return _jsonManager.GetLinearisationDataAsString(out error);
        }
        
        /// <summary>
        /// Method to set the settings list on the current json
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetSettings(List<Setting> settings, out API_Error error, string header = "Settings")
        {
            return _jsonManager.UpdateSettings(settings,out error, header);
        }
        /// <summary>
        /// Method to set the linearisation Table Settings on the current json
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateLinearisation(List<Setting> settings, out API_Error error)
        {
            return _jsonManager.UpdateLinearisation(settings,out error);
        }
        /// <summary>
        /// Method to parse the list of Settings to a json readable string (Does not add curly brackets to make it usable)
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public string ParseSettingsListToString(List<Setting> settings,out API_Error error)
        {
            return _jsonManager.ParseSettingsListToString(settings,out error);
        }
        /// <summary>
        /// Method to get list of initial factory settings on top of the default settings for physics from the configuration files
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetInitialSettingList(out API_Error error, string header = "Settings")
        {
            return _jsonManager.GetInitialSettingList(out error, header);
        }
        /// <summary>
        /// Method to set the factory settings 
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool ResetSettings(out API_Error error)
        {
            return _jsonManager.SetSettings(out error);
        }
        /// <summary>
        /// Method to convert a command name into its command byte. 
        /// Returns 0x00 (Default command) if command could not be found
        /// </summary>
        /// <param name="command"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public byte? GetCommandValueFromName(string command, out API_Error error)
        {
            return _jsonManager.GetCommand(command, out error);
        }
        /// <summary>
        /// Set Calibration parameters according to the call back of the linearisation pair
        /// </summary>
        /// <param name="numPoints"></param>
        /// <param name="measuringDistance"></param>
        /// <param name="calibrationType"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetCalibrationParameters(float numPoints, float? measuringDistance, string calibrationType, out API_Error error)
        {
            return _jsonManager.SetCalibrationParameters(numPoints, measuringDistance, calibrationType, out error);
        }
        /// <summary>
        /// Generic Method to get json element by name in the overall subchild root (ONLY ROOT IS SEARCHED, leaf and lead nodes are not possible to access for now)
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string GetJsonElementByPropertyName(string propertyName)
        {
            return this._jsonManager.SearchRootJson(propertyName);
        }
        /// <summary>
        /// Wrapper around JSonManager function that returns a list of tag to be rendered as postfixes.
        /// </summary>
        /// <param name="SettingName"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            return this._jsonManager.ParsePostfixes(SettingName,out error);
        }
        /// <summary>
        /// Returns true is streaming is possible with current json configuration
        /// </summary>
        /// <returns></returns>
        public bool CanStream()
        {
            return this._jsonManager.CanStream();
        }
        /// <summary>
        /// Get the port as a string
        /// </summary>
        /// <returns></returns>
        public string GetPort()
        {
            return this._serialPort.PortName;
        }
    }
}
