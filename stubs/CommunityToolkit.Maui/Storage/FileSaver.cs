// Stands in for CommunityToolkit.Maui.Storage.FileSaver and FileSaverResult. The "save as" dialog is
// PickPath, which the host sets; without it the file goes to the Documents folder (else the home
// folder) under the suggested name.
namespace CommunityToolkit.Maui.Storage;

public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

public class FileSaver
{
    public static FileSaver Default { get; } = new();

    /// <summary>The host's save dialog: gets the default path, answers the chosen path or null (cancelled).</summary>
    public static Func<string, Task<string?>>? PickPath { get; set; }

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var path = Path.Combine(folder, fileName);
            if (PickPath is not null)
                path = await PickPath(path) ?? throw new OperationCanceledException("Save cancelled.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
            return new FileSaverResult(path, null);
        }
        catch (Exception e)
        {
            return new FileSaverResult(null, e);
        }
    }
}
