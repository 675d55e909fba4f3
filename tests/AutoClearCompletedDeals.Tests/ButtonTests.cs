/*
 * Tests the two buttons the mod adds to the header of the Messages home page: where they sit, the
 * other layout they take when a melon named Modern Phone is loaded, when a hide setting keeps one
 * from being made, and what a click does. Each test builds a Game, adds customers before
 * EnterMain, and then clicks through Game.Click, which invokes onClick directly rather than
 * simulating a pointer. Time passes only through MelonHost frames, at 60 a second in RunSeconds,
 * so every delay asserted here is a fixed frame count.
 */
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AutoClearCompletedDeals.Tests
{
    public class ButtonTests
    {
        /// <summary>
        /// Names the mod gives its buttons; Game.Button finds them by these names among the
        /// header's direct children, and LifecycleTests reuses both constants.
        /// </summary>
        public const string MarkAll = "MarkAllAsReadButton";
        public const string Toggle = "AutoClearToggleButton";

        [Fact]
        public void Buttons_ArePlacedAtTheHeadersTopRight_Once()
        {
            using var game = new Game();
            // The header is moved to layer 5 before the scene is entered, so the layer check in
            // AssertButton proves the buttons copy the header's layer; at the default layer 0 it
            // would pass even if they kept their own.
            game.Main.Header.gameObject.layer = 5;
            game.EnterMain();

            AssertButton(game, MarkAll, new Vector2(1f, 1f), new Vector2(-60f, -45f));
            AssertButton(game, Toggle, new Vector2(1f, 1f), new Vector2(-150f, -45f));
            // After another 60 frames the confirmation line must still appear exactly once, so
            // later frames must not make or announce the buttons again.
            game.RunSeconds(1);
            Assert.Single(game.Log.Split('\n'), line => line.Contains("Mod buttons confirmed."));
        }

        [Fact]
        public void Buttons_TakeTheModernPhoneLayout_WhenThatMelonIsLoaded()
        {
            // ModernPhone lives in this test assembly under the melon name Modern Phone, so
            // loading it is enough for the mod to switch layouts; it is unloaded in finally
            // because MelonHost state outlives the test.
            MelonMod modernPhone = MelonHost.LoadMod(typeof(ModernPhone).Assembly.Location);
            try
            {
                using var game = new Game();
                game.EnterMain();

                // With that melon, mark-all moves to the top-left corner at (80, -50) and the
                // toggle sits at the top right at (-80, -50); without it both sit at the top
                // right, at -60 and -150, both 45 down.
                AssertButton(game, MarkAll, new Vector2(0f, 1f), new Vector2(80f, -50f));
                AssertButton(game, Toggle, new Vector2(1f, 1f), new Vector2(-80f, -50f));
            }
            finally
            {
                MelonHost.UnloadMod(modernPhone);
            }
        }

        [Fact]
        public void AButtonWhoseHideSettingIsTrue_IsNotMade()
        {
            // The file holds only this one entry when the mod loads; the mod fills in the others
            // at their defaults and keeps this value.
            using var game = new Game("[AutoClearCompletedDeals_Main]\nHideMarkAllButton = true\n");
            game.EnterMain();

            Assert.Null(game.Button(MarkAll));
            Assert.NotNull(game.Button(Toggle));
        }

        [Fact]
        public void MarkAllAsRead_MarksEveryUnreadConversationRead_AndTheButtonBouncesBack()
        {
            using var game = new Game();
            // SetRead(false) puts each conversation in the app's unread list, so the first click
            // has exactly two to mark, which the notification text counts.
            game.Main.AddCustomer("First").NPC.MSGConversation.SetRead(false);
            game.Main.AddCustomer("Second").NPC.MSGConversation.SetRead(false);
            game.EnterMain();
            Transform button = game.Button(MarkAll);

            game.Click(MarkAll);
            Assert.Empty(game.Main.Messages.unreadConversations);
            Assert.Equal("Marked 2 conversation(s) as read.", game.Main.Notifications.Sent.Last().Subtitle);
            // The scale is sampled after each of 20 frames: it has to dip below 0.95 and overshoot
            // above 1, and then the next assert requires it to be back at exactly one within those
            // 20 frames.
            var scales = Enumerable.Range(0, 20).Select(_ => { MelonHost.RunFrames(1); return button.localScale.x; }).ToList();
            Assert.True(scales.Min() < 0.95f && scales.Max() > 1f);
            Assert.Equal(Vector3.one, button.localScale);

            // With the unread list now empty, a second click sends a different message instead of
            // a count of zero.
            game.Click(MarkAll);
            Assert.Equal("No unread messages.", game.Main.Notifications.Sent.Last().Subtitle);
        }

        [Fact]
        public void Toggle_FlipsAndSavesAutoClear_ClearsAtOnceWhenTurnedOn_AndARestartKeepsItOff()
        {
            using var game = new Game();
            var finished = game.Main.AddCustomer("Finished");
            // The app is left closed because, as ClearTests shows, the periodic check does nothing
            // then, so any hiding seen here comes from the click itself.
            game.EnterMain(messagesOpen: false);

            // Auto clear starts on by default, so the first click turns it off; the file holds the
            // new value straight away, without any frames passing.
            game.Click(Toggle);
            Assert.Contains("EnableAutoClear = false", game.Preferences);
            Assert.Equal("ModIcon_ClearDealsOffIcon_Embedded", Icon(game));

            game.Click(Toggle);
            Assert.Contains("EnableAutoClear = true", game.Preferences);
            Assert.Equal("ModIcon_ClearDealsOnIcon_Embedded", Icon(game));
            // Finished has no contract, no offer and no open responses, so it counts as a finished
            // deal and is hidden the moment auto clear is turned back on.
            Assert.True(Game.Hidden(finished));

            // The third click saves false, and Restart reloads the mod over the same UserData
            // folder, so the new instance must read that saved false and leave a newly added
            // customer visible for 180 frames.
            game.Click(Toggle);
            game.Restart();
            var later = game.Main.AddCustomer("Later");
            game.EnterMain();
            game.RunSeconds(3);
            Assert.False(Game.Hidden(later));
        }

        /// <summary>
        /// The sprite's name shows which of the two icons the toggle currently shows.
        /// </summary>
        private static string Icon(Game game) => game.Button(Toggle).GetComponent<Image>().sprite.name;

        /// <summary>
        /// All values are compared as one tuple so a failure shows every field at once; each button
        /// must be 80 by 80 with equal min and max anchors, the header's layer, an
        /// aspect-preserving Image and a Button, and IsType demands exactly a RectTransform.
        /// </summary>
        private static void AssertButton(Game game, string name, Vector2 anchor, Vector2 position)
        {
            var button = Assert.IsType<RectTransform>(game.Button(name));
            Assert.Equal((anchor, anchor, new Vector2(80f, 80f), position, game.Main.Header.gameObject.layer),
                (button.anchorMin, button.anchorMax, button.sizeDelta, button.anchoredPosition, button.gameObject.layer));
            Assert.True(button.GetComponent<Image>().preserveAspect);
            Assert.NotNull(button.GetComponent<Button>());
        }
    }
}
