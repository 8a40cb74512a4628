/*
 * Copies assets shipped in the app package into folders under
 * CustomAppInfoService.CustomAppDataDirectory(): the listed GIFs go to Thumbnails and update.png
 * goes to BundledFiles. CopyBundledFiles starts every copy at once and awaits them together.
 * Copies from the package never overwrite a file that already exists, while the Stream overload
 * always replaces it. The path getters rebuild paths from the same directory-name constants, so
 * those constants and the copy targets must stay in step. Exceptions raised inside the package
 * copies' try blocks are swallowed.
 */
using ObnoZa.Utils;
using Microsoft.Maui.Storage;

namespace ObnoZa.Helpers;

public abstract class BundledFileHelper
{
    public const string BundledFilesDirName = "BundledFiles";
    public const string ThumbnailsDirName = "Thumbnails";
    
    /// <summary>
    /// Package file names copied into Thumbnails; a name the package lacks is skipped quietly.
    /// </summary>
    private static readonly string[] FileName =
    [
        "cheers_ez.gif",
        "chilling_ez.gif",
        "coffee_time_ez.gif",
        "deadline_ez.gif",
        "hello_ez.gif",
        "lets_grab_a_lunch_ez.gif",
        "really_busy_ez.gif",
        "two_zero_zero_ez.gif",
    ];

    public static async Task CopyBundledFiles()
    {
        var tasks = new List<Task>();

        foreach (var file in FileName)
        {
            tasks.Add(CopyThumbnailsToAppDataDirectory(file));
        }
        
        tasks.Add(CopyFileToAppDataDirectory("update.png"));

        // The copies run concurrently; WhenAll faults only if a task faults, and each helper
        // catches errors raised inside its own try block.
        await Task.WhenAll(tasks);
    }

    private static async Task CopyThumbnailsToAppDataDirectory(string filename)
    {
        // A missing package file returns early, so a listed name without a packaged file costs
        // nothing.
        if (!await FileSystem.Current.AppPackageFileExistsAsync(filename))
        {
            return;
        }
    
        try
        {
            await using var inputStream = await FileSystem.Current.OpenAppPackageFileAsync(filename);

            InitializeDir(ThumbnailsDirName);

            var destinationPath = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), ThumbnailsDirName), filename);
            
            // An existing thumbnail is left as it is, so a changed packaged file does not replace
            // an earlier copy.
            if (!File.Exists(destinationPath))
            {
                await using var outputStream = File.Create(destinationPath);

                await inputStream.CopyToAsync(outputStream);
                
            }
            else
            {
                return;
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Returns the path even when the file is absent; in that case a copy is started but not
    /// awaited, so the file may not exist yet when the caller uses the path.
    /// </summary>
    public static string GetThumbnailsFullPath(string filename)
    {
        var path = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), ThumbnailsDirName), filename);
        
        if (File.Exists(path))
        {
            return path;
        }
        else
        {
            CopyThumbnailsToAppDataDirectory(filename);
        }
        
        return path;
    }
    
    /// <summary>
    /// Same pattern as the thumbnail copy, but it targets BundledFiles and creates that folder
    /// inline.
    /// </summary>
    private static async Task CopyFileToAppDataDirectory(string filename)
    {
        if (!await FileSystem.Current.AppPackageFileExistsAsync(filename))
        {
            return;
        }
    
        try
        {
            await using var inputStream = await FileSystem.Current.OpenAppPackageFileAsync(filename);

            // Use a consistent directory within AppDataDirectory to store files
            var destinationDir = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), BundledFilesDirName);
            
            if (!Directory.Exists(destinationDir))
            { 
                Directory.CreateDirectory(destinationDir);
            }
            
            var destinationPath = Path.Combine(destinationDir, filename);
            
            if (!File.Exists(destinationPath))
            {
                await using var outputStream = File.Create(destinationPath);
                await inputStream.CopyToAsync(outputStream);
            }
            else
            {
                return;
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Unlike the package copies, this overwrites: any existing file is deleted first. Exceptions
    /// reach the caller, and the source stream is read from its current position and is not
    /// disposed here.
    /// </summary>
    public static async Task CopyFileToAppDataDirectory(string filename, Stream sourceStream)
    {
        InitializeDir(BundledFilesDirName);
        
        var path = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), BundledFilesDirName), filename);
        
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        await using var outputStream = File.Create(path);

        await sourceStream.CopyToAsync(outputStream);
    }

    /// <summary>
    /// Returns an empty string rather than a path when the file is missing, so callers can test for
    /// presence.
    /// </summary>
    public static string GetFullPath(string filename)
    {
        var path = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), BundledFilesDirName), filename);
        
        if (File.Exists(path))
        {
            return path;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Safe to call repeatedly; Directory.CreateDirectory also creates any missing parent folders.
    /// </summary>
    public static void InitializeDir(string dirName)
    {
        var destinationDir = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), dirName);
            
        if (!Directory.Exists(destinationDir))
        { 
            Directory.CreateDirectory(destinationDir);
        }
    }
}
