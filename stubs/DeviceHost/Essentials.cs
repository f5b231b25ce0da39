// Stand-in for the device: the app's folders and the share sheet, which MAUI Essentials asks the
// platform for. Part of the phone stand-in; Phone installs both when it starts.
namespace WelbeLix.DeviceHost;

/// <summary>The app's cache and data folders, inside a folder of this phone's own under the temp folder.</summary>
public sealed class PhoneFolders : IFileSystem, IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("welbelix-phone-");

    public string CacheDirectory => root.CreateSubdirectory("cache").FullName;
    public string AppDataDirectory => root.CreateSubdirectory("data").FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException("The device stand-in has no app package files.");
    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException("The device stand-in has no app package files.");

    public void Dispose() => root.Delete(true);
}

/// <summary>The share sheet: shows the title and the full path of the file the app hands it.</summary>
public sealed class ShareSheet(Action<string> show) : IShare
{
    public Task RequestAsync(ShareFileRequest request)
    {
        show($"SHARE {request.Title}: {request.File.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException("The device stand-in shares single files only.");
    public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException("The device stand-in shares single files only.");
}
