namespace aldaRio
{
    /// <summary>
    /// The tabs of the main page. MainPage.SetUpTabs relies on the order: the first five are the
    /// single-channel tabs, then three per channel (Settings, Commands, Linearisation).
    /// </summary>
    public enum EvneRexTab
    {
        Landing,
        Info,
        Settings,
        Commands,
        Linearisation,
        SettingsCH1,
        CommandsCH1,
        LinearisationCH1,
        SettingsCH2,
        CommandsCH2,
        LinearisationCH2,
        SettingsCH3,
        CommandsCH3,
        LinearisationCH3,
        SettingsCH4,
        CommandsCH4,
        LinearisationCH4,
        About,
        Flashing,
        Streaming
    }
}
