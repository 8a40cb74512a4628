using ObnoZa.Model.DataModel;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using System.Security.Cryptography;

namespace ObnoZa.Services;

/// <summary>
/// Orchestrates a design-file import end-to-end. Parses the bundle → duplicate-checks each design
/// against the library → prompts the user per duplicate (Skip / Import anyway, plus an "apply to all"
/// checkbox while more duplicates follow) → adds the survivors to
/// <see cref="UserSettings.DesignsImageList"/> + saves → shows a result alert (includes a skipped
/// count when duplicates were skipped). Never throws — failures surface as a localized alert.
/// </summary>
public static class DesignBundleImportHandler
{
    /// <summary>Open the file at <paramref name="filePath"/> and import it.</summary>
    public static async Task HandleFileAsync(string filePath)
    {
        // A null, empty or missing path ends here with an alert, so HandleStreamAsync is never
        // reached without an open stream.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            await ShowFailure("File not found");
            return;
        }

        try
        {
            // The stream stays open until HandleStreamAsync has finished, including every
            // duplicate prompt, since each design is parsed from it first.
            await using FileStream stream = File.OpenRead(filePath);
            await HandleStreamAsync(stream);
        }
        catch (Exception ex)
        {
            await ShowFailure(ex.Message);
        }
    }

    /// <summary>Import a design bundle from an already-open <paramref name="input"/> stream.</summary>
    public static async Task HandleStreamAsync(Stream input)
    {
        try
        {
            var result = await DesignBundleService.ImportAsync(input);
            if (!result.Success)
            {
                await ShowImportError(result);
                return;
            }

            var added = new List<ObnoZaImageModel>();
            var skipped = 0;

            // All duplicates are found first, so the dialog knows whether more duplicates follow and
            // can offer "apply to all". Once the user ticks it, the remembered choice is replayed
            // without a dialog for every later duplicate in this import.
            var duplicateFlags = new bool[result.Designs.Count];
            var totalDuplicates = 0;
            for (var di = 0; di < result.Designs.Count; di++)
            {
                if (await FindDuplicateAsync(result.Designs[di]) != null)
                {
                    duplicateFlags[di] = true;
                    totalDuplicates++;
                }
            }

            bool? rememberedImportAnyway = null;
            var duplicatesSeen = 0;
            for (var di = 0; di < result.Designs.Count; di++)
            {
                var design = result.Designs[di];
                if (duplicateFlags[di])
                {
                    duplicatesSeen++;
                    // A remembered choice exists only after the user ticked "apply to all"; until
                    // then each duplicate gets its own dialog.
                    if (rememberedImportAnyway is not { } remembered)
                    {
                        // showApplyToAll only when further duplicates follow in this import.
                        var pending = totalDuplicates - duplicatesSeen;
                        var dupResult = await PromptDuplicateAsync(design.Name, showApplyToAll: pending > 0);
                        var importAnyway = dupResult.Choice == DuplicateImportChoice.ImportAnyway;
                        if (dupResult.ApplyToAll)
                            rememberedImportAnyway = importAnyway;
                        if (!importAnyway)
                        {
                            // A skipped design's image file is deleted so it does not stay on disk
                            // unused by the library.
                            TryDeleteFile(design.ImagePath);
                            skipped++;
                            continue;
                        }
                        // An imported duplicate is renamed so it can be told apart from the
                        // existing design with the same name.
                        design.Name = MakeCopyName(design.Name);
                    }
                    else
                    {
                        // Repeat user choice — no dialog. Mirrors the dialog branch's copy-rename
                        // + file-handling exactly.
                        if (!remembered)
                        {
                            TryDeleteFile(design.ImagePath);
                            skipped++;
                            continue;
                        }
                        design.Name = MakeCopyName(design.Name);
                    }
                }
                added.Add(design);
            }

            // Library update, result alert and navigation run on the main thread.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Designs are added only after every prompt is answered, so the duplicate checks
                // above never see this import's own designs.
                foreach (var d in added)
                    UserSettings.Instance.DesignsImageList.Add(d);
                // Saving runs even when nothing was added; the list is then unchanged.
                UserSettings.Instance.SaveDesignsImageList();

                await ShowSuccess(added, skipped, result.IsCollection);

                // After the alert, navigate to the Designs tab so newly imported designs are
                // immediately visible.
                if (Shell.Current != null && added.Count > 0)
                {
                    try { await Shell.Current.GoToAsync("//Designs"); }
                    catch (Exception) { /* navigation failure is non-fatal — alert gave feedback */ }
                }
            });
        }
        catch (Exception ex)
        {
            await ShowFailure(ex.Message);
        }
    }

    private static Task ShowImportError(DesignBundleImportResult result)
    {
        // TooLarge and any unlisted error share the malformed message; both unsupported cases
        // share the unsupported message.
        var message = result.Error switch
        {
            DesignBundleImportError.UnsupportedSchema => AppResources.Designs_ImportFailed_Unsupported,
            DesignBundleImportError.UnsupportedImage => AppResources.Designs_ImportFailed_Unsupported,
            DesignBundleImportError.TooLarge => AppResources.Designs_ImportFailed_Malformed,
            _ => AppResources.Designs_ImportFailed_Malformed,
        };
        // The detail text is appended in parentheses after a blank line, and only when it is
        // present.
        return ShowFailure(string.IsNullOrEmpty(result.ErrorDetail) ? message : message + "\n\n(" + result.ErrorDetail + ")");
    }

    private static Task ShowSuccess(List<ObnoZaImageModel> added, int skipped, bool wasCollection) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            // With no window page, the alert is dropped silently and no exception is raised.
            if (page is null) return;

            string message;
            string title;
            // The order matters: an all-skipped import must be caught first, because the last
            // branch reads added[0], which would fail on an empty list.
            if (added.Count == 0 && skipped > 0)
            {
                title = AppResources.Common_Info;
                message = string.Format(AppResources.Designs_Import_AllSkipped, skipped);
            }
            else if (skipped > 0)
            {
                title = AppResources.Common_Success;
                message = string.Format(AppResources.Designs_ImportSummary_WithSkips, added.Count, skipped);
            }
            else if (wasCollection || added.Count > 1)
            {
                title = AppResources.Common_Success;
                message = string.Format(AppResources.Designs_ImportSucceeded_Multiple, added.Count);
            }
            else
            {
                title = AppResources.Common_Success;
                message = string.Format(AppResources.Designs_ImportSucceeded, added[0].Name);
            }

            await page.DisplayAlertAsync(title, message, AppResources.Button_OK);
        });

    private static Task ShowFailure(string message) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null) return;
            await page.DisplayAlertAsync(AppResources.Common_Error, message, AppResources.Button_OK);
        });

    /// <summary>
    /// Finds an existing library design that duplicates <paramref name="candidate"/> (the freshly-parsed,
    /// not-yet-added design): the first (non-removable) item is ignored, the trimmed name must match
    /// case-insensitively, the file size must match, and the SHA-256 hashes of both files must be equal.
    /// A candidate or library design whose image file is missing is never a duplicate. Returns the
    /// matched existing design, or null if no duplicate is found.
    /// </summary>
    private static async Task<ObnoZaImageModel?> FindDuplicateAsync(ObnoZaImageModel candidate)
    {
        if (string.IsNullOrEmpty(candidate.ImagePath) || !File.Exists(candidate.ImagePath))
            return null;

        var newName = (candidate.Name ?? string.Empty).Trim();
        // A blank name never matches, so a nameless design is always imported without a prompt.
        if (newName.Length == 0) return null;

        long newSize;
        try { newSize = new FileInfo(candidate.ImagePath).Length; }
        catch { return null; }

        // Name and size are compared first, which is cheap, so files are hashed only for the few
        // designs that pass both.
        var prefiltered = UserSettings.Instance.DesignsImageList
            .Where(d => !d.IsFirstItem
                        && !string.IsNullOrEmpty(d.ImagePath)
                        && string.Equals((d.Name ?? string.Empty).Trim(), newName, StringComparison.OrdinalIgnoreCase))
            .Where(d =>
            {
                try { return File.Exists(d.ImagePath) && new FileInfo(d.ImagePath).Length == newSize; }
                catch { return false; }
            })
            .ToList();

        if (prefiltered.Count == 0) return null;

        var newHash = await HashFileAsync(candidate.ImagePath);
        // If the candidate cannot be read for hashing, it counts as not a duplicate and is
        // imported.
        if (newHash == null) return null;

        foreach (var existing in prefiltered)
        {
            var existingHash = await HashFileAsync(existing.ImagePath);
            // Hex strings from Convert.ToHexString are uppercase, so an ordinal comparison is
            // enough.
            if (existingHash != null && string.Equals(existingHash, newHash, StringComparison.Ordinal))
                return existing;
        }

        return null;
    }

    private static async Task<string?> HashFileAsync(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            var bytes = await sha.ComputeHashAsync(stream);
            return Convert.ToHexString(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Shows a modal popup when an imported design duplicates an existing library design.
    /// Marshals onto the main thread and returns the popup's Skip vs Import-Anyway choice
    /// (defaults to Skip if dismissed without a choice).
    /// </summary>
    private static Task<DuplicateImportResult> PromptDuplicateAsync(string designName, bool showApplyToAll)
    {
        var tcs = new TaskCompletionSource<DuplicateImportResult>();
        // The popup must be shown on the main thread; the task completion source lets the import
        // loop await the answer from any thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            // With no page to show the popup on, the answer defaults to Skip, so the duplicate is
            // not imported.
            if (page is null) { tcs.TrySetResult(new DuplicateImportResult { Choice = DuplicateImportChoice.Skip }); return; }
            try
            {
                var popup = new DuplicateImportPopup(designName, showApplyToAll);
                await page.ShowPopupAsync(popup);
                // A popup dismissed without a choice leaves Result null, which also counts as
                // Skip.
                tcs.TrySetResult(popup.Result ?? new DuplicateImportResult { Choice = DuplicateImportChoice.Skip });
            }
            catch (Exception)
            {
                tcs.TrySetResult(new DuplicateImportResult { Choice = DuplicateImportChoice.Skip });
            }
        });
        return tcs.Task;
    }

    private static string MakeCopyName(string original)
    {
        var baseName = (original ?? string.Empty).Trim();
        // A blank name still gets a readable copy name through the localized suffix format.
        if (string.IsNullOrEmpty(baseName)) baseName = "Imported design";
        return string.Format(AppResources.Designs_Import_CopySuffix, baseName);
    }

    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // A failed delete is ignored so that one cleanup error does not stop the import.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* best-effort cleanup of an extracted/unwanted file */ }
    }
}
