// Stand-in for the Mod Manager & Phone App mod: its phone app raises this after it has set a mod's entries and saved
// MelonPreferences.
namespace ModManagerPhoneApp
{
    public static class ModSettingsEvents
    {
        public static System.Action OnPhonePreferencesSaved;
    }
}
