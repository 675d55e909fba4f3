/*
 * Gives each test one session of the mod under MelonHost: Console.Out is redirected into a log,
 * UserData points at a fresh temporary folder, and MelonPreferences.cfg can be seeded before the
 * mod loads. Tests add customers to Main before EnterMain, then step frames at 60 a second and
 * read buttons, visibility, the preferences file and the log. Dispose unloads the mod, restores
 * the console and deletes the folder. Parallel runs are turned off because Console.Out,
 * MelonHost.UserDataDirectory and Customer.UnlockedCustomers are all shared by the whole process.
 */
using System;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Loaded by the Modern Phone test as a second melon of that name.
[assembly: MelonInfo(typeof(AutoClearCompletedDeals.Tests.ModernPhone), "Modern Phone", "1.0.0", null)]

namespace AutoClearCompletedDeals.Tests
{
    /// <summary>
    /// Has no members; only its registration under the melon name Modern Phone is used.
    /// </summary>
    public class ModernPhone : MelonMod
    {
    }

    // A game session: the mod loaded by the MelonLoader stand-in with its own UserData folder, a Main scene not yet
    // entered, and the console captured as the log.
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// The console as it was before this Game, put back in Dispose so later tests write to it
        /// again.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// A new folder for each Game, so preferences saved in one test never reach another.
        /// </summary>
        private readonly string _userData = Directory.CreateTempSubdirectory("autoclear").FullName;

        public Game(string preferences = null)
        {
            Console.SetOut(_log);
            MelonHost.UserDataDirectory = _userData;
            // Written before the mod loads so it reads these values at load; with null no file
            // exists and every entry starts at its default.
            if (preferences != null) File.WriteAllText(PreferencesPath, preferences);
            Mod = LoadMod();
        }

        public MelonMod Mod { get; private set; }
        /// <summary>
        /// Property initializers run before the constructor body, so the scene is built, and the
        /// static customer list emptied, before the mod is loaded.
        /// </summary>
        public MainScene Main { get; } = new MainScene();
        public string PreferencesPath => Path.Combine(_userData, "MelonPreferences.cfg");
        public string Preferences => File.ReadAllText(PreferencesPath);
        public string Log => _log.ToString();

        /// <summary>
        /// Keeps the same UserData folder and scene, so the reloaded mod starts from whatever the
        /// previous one saved.
        /// </summary>
        public void Restart()
        {
            MelonHost.UnloadMod(Mod);
            Mod = LoadMod();
        }

        public void Unload()
        {
            MelonHost.UnloadMod(Mod);
            // Cleared so that Dispose does not unload the same mod a second time.
            Mod = null;
        }

        public Customer WithContract(string name)
        {
            Customer customer = Main.AddCustomer(name);
            // The contract keeps its customer so that Complete can clear it from that customer.
            customer.CurrentContract = new Contract(customer);
            return customer;
        }

        public void EnterMain(bool messagesOpen = true)
        {
            // The app's open state is set before the scene loads, and the single frame after it
            // lets the mod act on the scene, which is why ButtonTests finds the buttons straight
            // after this call.
            Main.Messages.SetOpen(messagesOpen);
            MelonHost.LoadScene(Main.Scene);
            MelonHost.RunFrames(1);
        }

        /// <summary>
        /// Rounded to whole frames at 60 a second: 2.9 gives 174, 0.2 gives 12 and 2.5 gives 150.
        /// </summary>
        public void RunSeconds(float seconds) => MelonHost.RunFrames((int)Math.Round(seconds * 60));

        /// <summary>
        /// Transform.Find with a plain name looks only at direct children, so this is null for a
        /// button the mod did not make.
        /// </summary>
        public Transform Button(string name) => Main.Header.Find(name);

        /// <summary>
        /// Throws if the button is missing, since Button returns null then.
        /// </summary>
        public void Click(string name) => Button(name).GetComponent<Button>().onClick.Invoke();

        public static bool Hidden(Customer customer) => !customer.NPC.MSGConversation.EntryVisible;

        private static MelonMod LoadMod() => MelonHost.LoadMod(Path.Combine(AppContext.BaseDirectory, "AutoClearCompletedDeals.dll"));

        public void Dispose()
        {
            // Mod is null only after Unload, which has already unloaded it.
            if (Mod != null) MelonHost.UnloadMod(Mod);
            Console.SetOut(_console);
            Directory.Delete(_userData, true);
        }
    }
}
