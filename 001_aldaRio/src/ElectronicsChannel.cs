namespace aldaRio
{
    /// <summary>
    /// A channel of the electronics; MainPage casts a channel tab's number less one to it.
    /// </summary>
    public enum ElectronicsChannel
    {
        Channel1,
        Channel2,
        Channel3,
        Channel4
    }

    /// <summary>
    /// A page that shows one channel.
    /// </summary>
    public interface IChannelBasedPage
    {
        ElectronicsChannel channel { get; set; }
    }
}
