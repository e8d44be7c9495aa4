namespace PostFor.Services;

/// <summary>
/// The secure downloader over the download workspace. The window only builds it and hands it to
/// the download queue; nothing downloads through it yet.
/// </summary>
public sealed class SecureDownloadService
{
    private readonly DownloadWorkspaceService _workspace;

    public SecureDownloadService(DownloadWorkspaceService workspace)
    {
        _workspace = workspace;
    }
}
