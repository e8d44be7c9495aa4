namespace PostFor.Services;

/// <summary>
/// Downloads into the download workspace. The window only builds it and hands it to the download
/// queue.
/// </summary>
public sealed class SecureDownloadService
{
    private readonly DownloadWorkspaceService _workspace;

    public SecureDownloadService(DownloadWorkspaceService workspace)
    {
        _workspace = workspace;
    }
}
