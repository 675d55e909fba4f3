/*
 * Checks when the mod hides the conversations of finished deals: in a periodic check that acts
 * only while the Messages app is open, one frame after a contract completes or a response is
 * chosen, and never while EnableAutoClear is false. A customer counts as finished when it has no
 * current contract, no offered contract and no open responses, so Dealing, Offered and Answering
 * each stay visible for one reason. Hiding also makes the app lay out its remaining entries again,
 * closing the gap.
 */
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AutoClearCompletedDeals.Tests
{
    public class ClearTests
    {
        [Fact]
        public void PeriodicCheck_HidesOnlyFinishedDeals_OnceTheMessagesAppIsOpen_AndLaysTheRestOut()
        {
            using var game = new Game();
            var finished = game.Main.AddCustomer("Finished");
            var dealing = game.WithContract("Dealing");
            var offered = game.Main.AddCustomer("Offered");
            offered.OfferedContractInfo = new ContractInfo();
            var answering = game.Main.AddCustomer("Answering");
            answering.NPC.MSGConversation.AreResponsesActive = true;
            // Entering with the app closed lets the next 360 frames show that the periodic check
            // hides nothing while it stays closed.
            game.EnterMain(messagesOpen: false);

            game.RunSeconds(6);
            Assert.False(Game.Hidden(finished));

            game.Main.Messages.SetOpen(true);
            // Finished must be hidden within 150 frames of the app opening, which bounds how long
            // the periodic check may wait between runs.
            game.RunSeconds(2.5f);
            Assert.True(Game.Hidden(finished));
            Assert.Contains("Successfully hid 1 conversation(s).", game.Log);
            Assert.All(new[] { dealing, offered, answering }, customer => Assert.False(Game.Hidden(customer)));
            // Entries start 100 apart in the order they were added: Finished 0, Dealing -100,
            // Offered -200, Answering -300; with Finished hidden, Dealing moves up to 0 and
            // Offered to -100.
            Assert.Equal(new Vector2(0f, 0f), dealing.NPC.MSGConversation.entry.anchoredPosition);
            Assert.Equal(new Vector2(0f, -100f), offered.NPC.MSGConversation.entry.anchoredPosition);
        }

        [Fact]
        public void ContractCompleteAndResponseChosen_HideTheConversationOnTheNextFrame()
        {
            using var game = new Game();
            var dealing = game.WithContract("Dealing");
            var answering = game.Main.AddCustomer("Answering");
            answering.NPC.MSGConversation.AreResponsesActive = true;
            game.EnterMain();

            // The conversation is hidden one frame after Complete, far sooner than any periodic
            // check, while Answering stays visible because its responses are still open.
            dealing.CurrentContract.Complete();
            MelonHost.RunFrames(1);
            Assert.True(Game.Hidden(dealing));
            Assert.False(Game.Hidden(answering));

            // ResponseChosen closes the responses, so Answering now meets every rule for a
            // finished deal and goes on the next frame.
            answering.NPC.MSGConversation.ResponseChosen(new Response(), false);
            MelonHost.RunFrames(1);
            Assert.True(Game.Hidden(answering));
        }

        [Fact]
        public void WithAutoClearOff_NothingIsHidden()
        {
            // With auto clear off from the file, neither a completed contract nor 300 frames of
            // periodic checks with the app open may hide anything.
            using var game = new Game("[AutoClearCompletedDeals_Main]\nEnableAutoClear = false\n");
            var finished = game.Main.AddCustomer("Finished");
            var dealing = game.WithContract("Dealing");
            game.EnterMain();

            dealing.CurrentContract.Complete();
            game.RunSeconds(5);

            Assert.False(Game.Hidden(finished));
            Assert.False(Game.Hidden(dealing));
        }
    }
}
