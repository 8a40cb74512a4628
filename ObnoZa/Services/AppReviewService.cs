/*
 * Decides when to show the Store review prompt from usage data kept in Preferences.
 * RecordAppActive stores the first-use time once and counts distinct local calendar days.
 * IsEligible requires Store support, 60 days since first use, 20 active days, fewer than 3 prompts
 * and 120 days since the last one. TryRequestReviewAsync checks eligibility, waits, checks again,
 * records the prompt and then asks the Store.
 */
using ObnoZa.Utils.Analytics;

namespace ObnoZa.Services;

public static class AppReviewService
{
    private const string FirstUseKey = "AppReview_FirstUseUtc";
    private const string ActiveDayCountKey = "AppReview_ActiveDayCount";
    private const string LastActiveDayKey = "AppReview_LastActiveDay";
    private const string LastPromptKey = "AppReview_LastPromptUtc";
    private const string PromptCountKey = "AppReview_PromptCount";
    private const int MinimumActiveDays = 20;
    private const int MaxPrompts = 3;
    private static readonly TimeSpan MinimumAge = TimeSpan.FromDays(60);
    private static readonly TimeSpan RepromptInterval = TimeSpan.FromDays(120);

    // Let the application chrome settle and avoid interrupting an operation.
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Is 1 while a request is between its first check and its finally block, and 0 otherwise; it
    /// is changed only through Interlocked.
    /// </summary>
    private static int _requestInFlight;

    /// <summary>
    /// The Preferences calls below throw if the platform preference store is
    /// unavailable; a review nudge must never be able to crash the app.
    /// </summary>
    public static void RecordAppActive()
    {
        try
        {
            var now = DateTime.UtcNow;
            if (!ReadDate(FirstUseKey).HasValue)
                Preferences.Set(FirstUseKey, now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));

            var localDay = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A repeat call on the same local day returns here, so the counter rises at most once
            // per calendar day however often the app starts.
            if (Preferences.Get(LastActiveDayKey, string.Empty) == localDay)
                return;

            Preferences.Set(LastActiveDayKey, localDay);
            Preferences.Set(ActiveDayCountKey, Preferences.Get(ActiveDayCountKey, 0) + 1);
        }
        catch (Exception)
        {
        }
    }

    public static bool IsEligible
    {
        get
        {
            if (!AppStoreReview.IsSupported)
                return false;

            var firstUse = ReadDate(FirstUseKey);
            if (!firstUse.HasValue || DateTime.UtcNow - firstUse.Value < MinimumAge)
                return false;

            if (Preferences.Get(ActiveDayCountKey, 0) < MinimumActiveDays)
                return false;

            // With two prompts recorded, one more is allowed; at three, eligibility ends for good.
            if (Preferences.Get(PromptCountKey, 0) >= MaxPrompts)
                return false;

            var lastPrompt = ReadDate(LastPromptKey);
            if (lastPrompt.HasValue && DateTime.UtcNow - lastPrompt.Value < RepromptInterval)
                return false;

            return true;
        }
    }

    public static async Task TryRequestReviewAsync()
    {
        if (!IsEligible)
            return;

        // A concurrent caller that finds the flag set returns at once instead of queuing a second
        // prompt.
        if (Interlocked.CompareExchange(ref _requestInFlight, 1, 0) != 0)
            return;

        try
        {
            await Task.Delay(SettleDelay);
            // Checked again after the delay because Preferences may have changed while waiting.
            if (!IsEligible)
                return;

            // The prompt is recorded before the Store call, so it counts against the limits even
            // if no dialog appears.
            Preferences.Set(LastPromptKey, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            Preferences.Set(PromptCountKey, Preferences.Get(PromptCountKey, 0) + 1);
            AnalyticsClient.Instance.FireAndForgetSendEvent("/", "review-prompt-requested", null);
            await AppStoreReview.RequestReviewAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _requestInFlight, 0);
        }
    }

    /// <summary>Invokes the Store review prompt without the eligibility checks.</summary>
    public static Task RequestReviewForTestingAsync() => AppStoreReview.RequestReviewAsync();

    private static DateTime? ReadDate(string key)
    {
        // Values are written in round-trip "o" format, and RoundtripKind keeps a UTC value as UTC;
        // an empty or unparsable value gives null, which RecordAppActive treats as no first use.
        return DateTime.TryParse(
            Preferences.Get(key, string.Empty),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var value) ? value : null;
    }
}
