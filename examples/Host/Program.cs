// The host's part, as the game does it: MelonLoader loads the mod, the Main scene comes up with three unlocked
// customers, the player opens the Messages app, about five seconds of game time pass, then the player leaves the
// scene and the mod is unloaded.
using System;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine.SceneManagement;

MelonHost.UserDataDirectory = Path.Combine(AppContext.BaseDirectory, "UserData");
MelonMod mod = MelonHost.LoadMod(Path.Combine(AppContext.BaseDirectory, "AutoClearCompletedDeals.dll"));

var main = new MainScene();
var finished = main.AddCustomer("Finished deal");
var inProgress = main.AddCustomer("Deal in progress");
inProgress.CurrentContract = new Contract(inProgress);
var offered = main.AddCustomer("Offer awaiting an answer");
offered.OfferedContractInfo = new ContractInfo();
MelonHost.LoadScene(main.Scene);

main.Messages.SetOpen(true);
MelonHost.RunFrames(5 * 60);

foreach (var customer in new[] { finished, inProgress, offered })
{
    var conversation = customer.NPC.MSGConversation;
    Console.WriteLine($"{conversation.contactName}: conversation {(conversation.EntryVisible ? "shown" : "hidden")}");
}

MelonHost.LoadScene(new Scene("Menu", 0));
MelonHost.UnloadMod(mod);
