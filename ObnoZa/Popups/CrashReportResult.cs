/*
 * Carries an exit decision plus the user's free-text comment and email.
 */
namespace ObnoZa.Popups;

public class CrashReportResult
{
    /// <summary>
    /// Defaults to true, so a result left unset means exit.
    /// </summary>
    public bool ShouldExit { get; set; } = true;
    public string UserComment { get; set; } = "";
    public string UserEmail { get; set; } = "";
}
