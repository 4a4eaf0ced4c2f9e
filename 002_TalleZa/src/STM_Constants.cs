using System.ComponentModel;

namespace TalleZa
{
    /// <summary>
    /// Byte values exchanged on the wire. Each must match the device exactly, since replies are
    /// checked against them byte for byte.
    /// </summary>
    public enum OPCode : byte
    {
        INIT = 0x01,
        SEND_JSON = 0x02,
        CLOSE = 0xFF,
        START_STREAM = 0x03,
        STOP_STREAM = 0x04,
        COMMAND = 0x05,
        /// <summary>
        /// Sent by the device to refuse a request. SendCommand reports this as REQUEST_DENIED.
        /// </summary>
        DENY = 0x06,
        /// <summary>
        /// The device echoes this byte as the first byte of its reply. Connect and the keep-alive
        /// loop both check for it.
        /// </summary>
        KEEP_ALIVE = 0x07,
        STREAM_PACKET = 0x08,
        ACCEPT = 0xFE
    };

    /// <summary>
    /// Payload numbers are not contiguous: 8 and 11 are unused. Keep the existing values when
    /// adding new entries.
    /// </summary>
    public enum Payload : byte
    {
        SetStartOfRange = 1,
        SetEndOfRange = 2,
        Invert = 3,
        StartCalibration = 4,
        SetCalibrationPoint = 5,
        StopCalibration = 6,
        FactoryReset = 7,
        StartOutputVoltageCalibration = 9 ,
        StopOutputVoltageCalibration = 10,
        StartOutputCurrentCalibration = 12,
        StopOutputCurrentCalibration = 13,
        StartInputADCCalibration = 14,
        StopInputADCCalibration = 15
    };

    /// <summary>
    /// NO_ERROR must stay first so that it equals 0. SendKeepAlive compares the read error against
    /// 0 directly.
    /// </summary>
    public enum API_Error
    {
        /// <summary>
        /// To be thrown when there is no error
        /// </summary>
        [Description("No error occurred")]
        NO_ERROR,
        /// <summary>
        /// To be thrown when the IsLive function fails
        /// </summary>
        [Description("Lost connection to the hardware")]
        CONNECTION_LOST,
        /// <summary>
        /// To be thrown when a connection is attempted but the port is closed
        /// </summary>
        [Description("Port is closed")]
        PORT_CLOSED,
        /// <summary>
        /// To be thrown when not enough bytes have been received
        /// </summary>
        [Description("No(t enough) bytes where there to be read")]
        NO_BYTES,
        /// <summary>
        /// To be thrown when the json object is null and an attempt to access it has been made
        /// </summary>
        [Description("JSON object was null")]
        JSON_NULL,
        /// <summary>
        /// To be thrown when a settings hierarchy is malformed (and when the command, which is the last value in the chain of settings tokens is malformed)
        /// </summary>
        [Description("Command was malformed")]
        COMMAND_MALFORMED,
        /// <summary>
        /// To be thrown when a non-command setting does not contain all the required tokens OR the last value is not equal to min or max
        /// </summary>
        [Description("Setting malformed")]
        SETTING_MALFORMED,
        /// <summary>
        /// To be thrown when the json document received could not be parsed
        /// </summary>
        [Description("JSON parsing error")]
        JSON_PARSING,
        /// <summary>
        /// To be thrown when a null value has been handed for a required parameter
        /// </summary>
        [Description("Object was null")]
        OBJECT_NULL,
        [Description("Timed out or wrong data received")]
        BAD_COMMUNICATION,
        [Description("The bytes received did not match the expected bytes")]
        WRONG_BYTES,
        [Description("The parameter handed to the function was empty")]
        EMPTY_PARAMETER,

        /// <summary>
        /// To be thrown when the parameter conforms to the required type but not to the logical rules of it's function
        /// </summary>
        [Description("The parameter violats the logical rules (like negative values where positives need to be)")]
        WRONG_PARAMETER,

        [Description("The request was denied by the hardware")]
        REQUEST_DENIED,
        [Description("The wrong OPCode was received")]
        WRONG_OPCODE,


        /// <summary>
        /// To be thrown when no special error code is applicable or present
        /// </summary>
        [Description("No specific error given")]
        DEFAULT

    };
    public enum DisconnectReason
    {
        ManualDisconnect,
        ConnectionLost,
    }
}
