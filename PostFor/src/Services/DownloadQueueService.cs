namespace PostFor.Services;

/// <summary>
/// Queues downloads for the secure downloader. The window builds it and listens to Changed.
/// </summary>
public sealed class DownloadQueueService
{
    private readonly SecureDownloadService _downloader;

    public DownloadQueueService(SecureDownloadService downloader)
    {
        _downloader = downloader;
    }

    public event EventHandler? Changed;
}
