/*
 * Pairs a serial port, created from the given name at a baud rate that defaults to 9600, with a
 * timeout; the port name is logged.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace TalleZa;

internal struct ConnectionInformation
{
    public SerialPort SerialPort { get; set; }
    public Int32 Timeout { get; private set; }

    public ConnectionInformation(string sp, Int32 timeout, Int32 baudrate = 9600)
    {
        LoggerService.LogMessage(LogLevel.Information, $"Port is: {sp}");
        SerialPort = new SerialPort(sp, baudrate);
        Timeout = timeout;
    }
}
