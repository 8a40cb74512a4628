/*
 * Clears the saved plugin playback first and then raises ExternalImageShown, so subscribers
 * already see the cleared state.
 */
using ObnoZa.Utils;

namespace ObnoZa.Plugins
{
    public static class PluginPlaybackCoordinator
    {
        public static event Action ExternalImageShown;

        public static void NotifyExternalImageShown()
        {
            UserSettings.ClearPluginPlayback();
            ExternalImageShown?.Invoke();
        }
    }
}
