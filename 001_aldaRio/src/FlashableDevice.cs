namespace aldaRio
{
    /// <summary>
    /// The devices whose firmware the flashing page writes.
    /// </summary>
    public enum FlashableDevice
    {
        EvneRex,
        EvneRexISC,
        DORDANOR,
        Unknown
    }
}
