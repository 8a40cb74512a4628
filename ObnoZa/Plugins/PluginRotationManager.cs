/*
 * Cycles through a PluginManager's enabled plugins on a dispatcher timer, activating one at a time
 * for that plugin's own display duration. Each operation rebuilds the enabled list from MyPlugins
 * and indexes it with _currentPluginIndex, so the index is relative to whatever is enabled at that
 * moment. The playlist starts paused, and StartPlaylist or ResumePlaylist unpause it. Each tick
 * advances the index, activates the next plugin, reschedules the timer and then raises
 * PlaylistAdvanced. PausePlaylist stops the timer but keeps the index, and Shutdown drops the
 * timer.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace ObnoZa.Plugins
{
    public class PluginRotationManager
    {
        private IDispatcherTimer _playlistTimer;
        private int _currentPluginIndex;
        /// <summary>
        /// UTC time at which the running timer is due. It is reset on every restart so
        /// SecondsUntilNextAdvance can count down.
        /// </summary>
        private DateTime _nextAdvanceAt;
        private bool _playlistPaused = true;
        private readonly PluginManager _pluginManager;

        public event EventHandler<int> PlaylistAdvanced;

        public bool IsPlaylistPaused => _playlistPaused;

        public int CurrentPluginIndex => _currentPluginIndex;

        public int? SecondsUntilNextAdvance
        {
            get
            {
                // Returns null while paused or when the timer is missing or stopped. Otherwise the
                // remaining time is rounded up and floored at zero: 4.2 s left gives 5, and an
                // overdue time gives 0.
                if (_playlistPaused || _playlistTimer is not { IsRunning: true })
                {
                    return null;
                }

                return Math.Max(0, (int)Math.Ceiling((_nextAdvanceAt - DateTime.UtcNow).TotalSeconds));
            }
        }

        /// <summary>
        /// Set from outside when a configuration session paused the playlist.
        /// ResumeAfterConfiguration only acts while it is set, and clears it after resuming.
        /// </summary>
        public bool ConfigurationPausedPlaylist { get; set; }

        public PluginRotationManager(PluginManager pluginManager)
        {
            _pluginManager = pluginManager;
            // With no current Application the timer stays null, and every timer-dependent call
            // below quietly does nothing.
            _playlistTimer = Application.Current?.Dispatcher.CreateTimer();
            if (_playlistTimer != null)
            {
                _playlistTimer.Tick += PlaylistTimerTick;
            }
        }

        public async Task StartPlaylist(PluginInstance startAt = null)
        {
            var enabledPlugins = _pluginManager.MyPlugins.Where(p => p.IsEnabled).ToList();
            if (enabledPlugins.Count == 0)
            {
                return;
            }

            // FindIndex gives -1 when startAt is not among the enabled plugins, and no startAt
            // also gives -1. The Max below turns both cases into index 0.
            var startIndex = startAt == null ? -1 : enabledPlugins.FindIndex(p => p.Id == startAt.Id);
            _currentPluginIndex = Math.Max(0, startIndex);
            _playlistPaused = false;
            // Activation is awaited before the timer starts, so the countdown begins only after
            // the plugin has been activated.
            await _pluginManager.ActivatePlugin(enabledPlugins[_currentPluginIndex], false);
            SetTimerDurationAndStart(enabledPlugins[_currentPluginIndex].DisplayDurationSeconds);
        }

        public void PausePlaylist()
        {
            _playlistPaused = true;
            _playlistTimer?.Stop();
        }

        public void ResumePlaylist()
        {
            var enabledPlugins = _pluginManager.MyPlugins.Where(p => p.IsEnabled).ToList();
            if (enabledPlugins.Count == 0)
            {
                return;
            }

            _playlistPaused = false;
            // Clamps the kept index in case plugins were disabled while paused: index 4 with 3
            // enabled plugins becomes 2. The plugin is not reactivated; only the timer restarts
            // with its full duration.
            _currentPluginIndex = Math.Min(_currentPluginIndex, enabledPlugins.Count - 1);
            var current = enabledPlugins[_currentPluginIndex];
            SetTimerDurationAndStart(current.DisplayDurationSeconds);
        }

        public void ResumeAfterConfiguration()
        {
            if (!ConfigurationPausedPlaylist)
            {
                return;
            }

            ResumePlaylist();
            ConfigurationPausedPlaylist = false;
        }

        public async Task SkipToNext()
        {
            var enabledPlugins = _pluginManager.MyPlugins.Where(p => p.IsEnabled).ToList();
            if (enabledPlugins.Count == 0)
            {
                return;
            }

            // Wraps forward: with 3 enabled plugins, index 2 becomes 0.
            _currentPluginIndex = (_currentPluginIndex + 1) % enabledPlugins.Count;
            await _pluginManager.ActivatePlugin(enabledPlugins[_currentPluginIndex], false);
            // While paused, a skip changes the plugin without starting the timer.
            if (!_playlistPaused)
            {
                SetTimerDurationAndStart(enabledPlugins[_currentPluginIndex].DisplayDurationSeconds);
            }
        }

        public async Task SkipToPrevious()
        {
            var enabledPlugins = _pluginManager.MyPlugins.Where(p => p.IsEnabled).ToList();
            if (enabledPlugins.Count == 0)
            {
                return;
            }

            // Adding Count before the modulo keeps the result non-negative: index 0 with 3 plugins
            // gives (0 - 1 + 3) % 3 = 2.
            _currentPluginIndex = (_currentPluginIndex - 1 + enabledPlugins.Count) % enabledPlugins.Count;
            await _pluginManager.ActivatePlugin(enabledPlugins[_currentPluginIndex], false);
            if (!_playlistPaused)
            {
                SetTimerDurationAndStart(enabledPlugins[_currentPluginIndex].DisplayDurationSeconds);
            }
        }

        public void Shutdown()
        {
            if (_playlistTimer == null)
            {
                return;
            }

            _playlistTimer.Stop();
            // Once the timer is null, later SetTimerDurationAndStart calls return early and
            // SecondsUntilNextAdvance reports null.
            _playlistTimer = null;
        }

        private async void PlaylistTimerTick(object sender, EventArgs e)
        {
            var enabledPlugins = _pluginManager.MyPlugins.Where(p => p.IsEnabled).ToList();
            // A tick does not advance when nothing is enabled, when the playlist is paused, or
            // when the manager reports all plugins deactivated.
            if (enabledPlugins.Count == 0 || _playlistPaused || _pluginManager.AllPluginsDeactivated)
            {
                return;
            }

            var previousIndex = _currentPluginIndex;
            _currentPluginIndex = (_currentPluginIndex + 1) % enabledPlugins.Count;
            await _pluginManager.ActivatePlugin(enabledPlugins[_currentPluginIndex], false);
            // A pause may arrive while ActivatePlugin is awaited, so the flag is checked again
            // before the timer restarts.
            if (!_playlistPaused)
            {
                SetTimerDurationAndStart(enabledPlugins[_currentPluginIndex].DisplayDurationSeconds);
            }

            // Raised after the new plugin is active, with the index it moved away from.
            PlaylistAdvanced?.Invoke(this, previousIndex);
        }

        private void SetTimerDurationAndStart(int seconds)
        {
            if (_playlistTimer == null)
            {
                return;
            }

            // The timer is stopped before Interval changes, so the new duration counts from now.
            // _nextAdvanceAt mirrors it: a 30-second duration puts the due time 30 s after the
            // current UTC time.
            _playlistTimer.Stop();
            _playlistTimer.Interval = TimeSpan.FromSeconds(seconds);
            _nextAdvanceAt = DateTime.UtcNow + _playlistTimer.Interval;
            _playlistTimer.Start();
        }
    }
}
