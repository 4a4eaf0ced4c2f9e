using System.ComponentModel;

namespace TalleZa
{
    /// <summary>
    /// Error codes reported to callers of the serial-port interface, each with a readable text in
    /// its Description attribute that can be read back through reflection. No member sets a number,
    /// so values follow declaration order: NO_ERROR is 0 and is also what default(EvneRexError) and
    /// an uninitialised field hold, which means "no error" rather than DEFAULT. DEFAULT, the
    /// generic failure, is the last value, not zero. Inserting or reordering members renumbers
    /// every later code, so add new ones just before DEFAULT or give explicit values if numbers are
    /// ever stored or compared as integers.
    /// </summary>
    public enum EvneRexError
    {
        /// <summary>
        /// No error occurred
        /// </summary>
        [Description("No error occurred")]
        NO_ERROR,
        /// <summary>
        /// Lost connection to the hardware
        /// </summary>
        [Description("Lost connection to the hardware")]
        CONNECTION_LOST,
        /// <summary>
        /// Port is closed
        /// </summary>
        [Description("Port is closed")]
        PORT_CLOSED,
        /// <summary>
        /// No(t enough) bytes where there to be read
        /// </summary>
        [Description("No(t enough) bytes where there to be read")]
        NO_BYTES,
        /// <summary>
        /// JSON object was null
        /// </summary>
        [Description("JSON object was null")]
        JSON_NULL,
        /// <summary>
        /// Command was malformed
        /// </summary>
        [Description("Command was malformed")]
        COMMAND_MALFORMED,
        /// <summary>
        /// Setting malformed
        /// </summary>
        [Description("Setting malformed")]
        SETTING_MALFORMED,
        /// <summary>
        /// JSON parsing error
        /// </summary>
        [Description("JSON parsing error")]
        JSON_PARSING,
        /// <summary>
        /// Object was null
        /// </summary>
        [Description("Object was null")]
        OBJECT_NULL,
        /// <summary>
        /// Timed out or wrong data received
        /// </summary>
        [Description("Timed out or wrong data received")]
        BAD_COMMUNICATION,
        /// <summary>
        /// The bytes received did not match the expected bytes
        /// </summary>
        [Description("The bytes received did not match the expected bytes")]
        WRONG_BYTES,
        /// <summary>
        /// The parameter handed to the function was empty
        /// </summary>
        [Description("The parameter handed to the function was empty")]
        EMPTY_PARAMETER,
        /// <summary>
        /// The parameter violats the logical rules (like negative values where positives need to be)
        /// </summary>
        [Description("The parameter violats the logical rules (like negative values where positives need to be)")]
        WRONG_PARAMETER,
        /// <summary>
        /// The request was denied by the hardware
        /// </summary>
        [Description("The request was denied by the hardware")]
        REQUEST_DENIED,
        /// <summary>
        /// No specific error given
        /// </summary>
        [Description("No specific error given")]
        DEFAULT
    }
}
