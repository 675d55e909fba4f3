/*
 * Covers the mod's lifecycle: what loading writes and logs, the notification that follows entering
 * the Main scene, the log line on leaving it, settings reloaded when the Mod Manager reports a
 * save, and no reaction to that event once the mod is unloaded. SaveFromModManager copies the Mod
 * Manager's order of steps: set the entry, save the file, then raise the event. Settings are
 * reloaded inside the event call, but the buttons and the clearing change only on the next frame,
 * so each check of them follows a RunFrames.
 */
using MelonLoader;
using ModManagerPhoneApp;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace AutoClearCompletedDeals.Tests
{
    public class LifecycleTests
    {
        [Fact]
        public void Load_SavesTheSettingsAtTheirDefaults_KeepsAValueTheFileHolds_LoadsTheIconsAndSubscribes()
        {
            using var game = new Game("[AutoClearCompletedDeals_Main]\nHideMarkAllButton = true\n");

            // After loading, the file holds the category and all three entries: the stored true is
            // kept, and the two entries that were absent are written at their defaults.
            Assert.Contains("[AutoClearCompletedDeals_Main]", game.Preferences);
            Assert.Contains("EnableAutoClear = true", game.Preferences);
            Assert.Contains("HideMarkAllButton = true", game.Preferences);
            Assert.Contains("HideToggleButton = false", game.Preferences);
            Assert.Contains("Preferences Loaded: AutoClearEnabled=True, HideMarkAll=True, HideToggle=False", game.Log);
            // Splitting on the line and subtracting one counts its occurrences: three lines give
            // four pieces.
            Assert.Equal(3, game.Log.Split("Loaded embedded sprite (128x128).").Length - 1);
            // A handler is attached during load; AfterUnload checks that it stops doing anything.
            Assert.NotNull(ModSettingsEvents.OnPhonePreferencesSaved);
        }

        [Fact]
        public void EnteringMain_NotifiesLoadedAfterThreeSeconds_AndLeavingItIsLogged()
        {
            using var game = new Game();
            game.EnterMain();
            // After 174 frames nothing has been sent; 12 more bring the total to 186, past the 180
            // frames of three seconds, and exactly one notification has then been sent.
            game.RunSeconds(2.9f);
            Assert.Empty(game.Main.Notifications.Sent);

            game.RunSeconds(0.2f);
            var notification = Assert.Single(game.Main.Notifications.Sent);
            // The load notification carries the off icon's sprite even though EnableAutoClear is
            // at its default true.
            Assert.Equal(("AutoClearCompletedDeals", "v1.0.0 Loaded", "ModIcon_ClearDealsOffIcon_Embedded"),
                (notification.Title, notification.Subtitle, notification.Icon.name));

            // Loading any other scene, here Menu at index 0, is what the mod logs as leaving.
            MelonHost.LoadScene(new Scene("Menu", 0));
            Assert.Contains("Left target scene, entering 'Menu'.", game.Log);
        }

        [Fact]
        public void ModManagerSave_ReloadsTheSettings_AndAppliesThemToTheButtonsAndTheClearing()
        {
            using var game = new Game();
            game.EnterMain();

            SaveFromModManager("HideToggleButton", true);
            // Both lines are already logged when the event call returns, while the button
            // disappears only after the frame that follows.
            Assert.Contains("Mod Manager saved preferences. Reloading settings...", game.Log);
            Assert.Contains("Auto Clear is now: ENABLED, MarkAll Hidden: False, Toggle Hidden: True", game.Log);
            MelonHost.RunFrames(1);
            Assert.Null(game.Button(ButtonTests.Toggle));
            Assert.NotNull(game.Button(ButtonTests.MarkAll));

            // Two saves before one frame are both applied: the toggle is made again and shows the
            // off icon.
            SaveFromModManager("EnableAutoClear", false);
            SaveFromModManager("HideToggleButton", false);
            MelonHost.RunFrames(1);
            Assert.Equal("ModIcon_ClearDealsOffIcon_Embedded", game.Button(ButtonTests.Toggle).GetComponent<Image>().sprite.name);
            // Added while auto clear is off, so it must stay visible through 180 frames of
            // periodic checks.
            var finished = game.Main.AddCustomer("Finished");
            game.RunSeconds(3);
            Assert.False(Game.Hidden(finished));

            // Turning auto clear on from the Mod Manager hides the finished deal within one frame,
            // as the toggle button does.
            SaveFromModManager("EnableAutoClear", true);
            MelonHost.RunFrames(1);
            Assert.True(Game.Hidden(finished));
        }

        [Fact]
        public void AfterUnload_TheModManagerEventNoLongerReachesCore()
        {
            using var game = new Game();
            game.Unload();
            // Any handler still subscribed would write to the log, so an unchanged length shows
            // the event no longer reaches the mod.
            int logged = game.Log.Length;

            SaveFromModManager("HideToggleButton", true);

            Assert.Equal(logged, game.Log.Length);
        }

        // What the Mod Manager's phone app does when the player saves a setting.
        private static void SaveFromModManager(string entry, bool value)
        {
            MelonPreferences.GetEntry<bool>("AutoClearCompletedDeals_Main", entry).Value = value;
            MelonPreferences.Save();
            // With no handler attached the null-conditional call does nothing, which is what the
            // test after unload relies on.
            ModSettingsEvents.OnPhonePreferencesSaved?.Invoke();
        }
    }
}
