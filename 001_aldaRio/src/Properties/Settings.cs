using System.Configuration;

namespace aldaRio.Properties
{
    /// <summary>
    /// The program's settings; Version is the program's own version, a "V" and dotted numbers.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("V1.0.0")]
        public string Version => (string)this["Version"];
    }
}
