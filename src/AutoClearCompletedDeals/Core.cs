/*
 * Adds two buttons to the phone's messages header and, while auto-clear is on, hides the
 * conversation entries of unlocked customers whose deals are settled. The two Harmony postfixes
 * only raise a static flag; OnUpdate consumes that flag, or a 2.5-second timer, and runs the clear
 * pass only while the messages home page is showing. Preferences are copied into static fields at
 * startup and reloaded when the settings event fires, which also makes OnUpdate rebuild or remove
 * the buttons. Entering or leaving a scene whose name contains "Main" drops every cached UI
 * reference, so the buttons are retried each frame until the header exists.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using MelonLoader.Preferences;
using ModManagerPhoneApp;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AutoClearDealsMod
{
    /// <summary>
    /// The class-level attribute lets the [HarmonyPatch] postfixes below be found and applied. All
    /// state the patches, button callbacks and coroutines touch is static, because those entry
    /// points are static and have no mod instance. Only the scene flag and the buttons-added flag
    /// are instance fields, and only the instance lifecycle overrides read them.
    /// </summary>
    [HarmonyPatch]
    public class Core : MelonMod
    {
        /// <summary>
        /// Set only by OnSceneWasInitialized. It gates both the button setup and the clear pass in
        /// OnUpdate, so nothing touches the phone UI outside the target scene.
        /// </summary>
        private bool _isMainSceneInitialized;
        /// <summary>
        /// Live copy of the EnableAutoClear preference. LoadPreferences and OnToggleClicked write
        /// it, and the patches and OnUpdate read it. The initializer only matters until
        /// LoadPreferences runs.
        /// </summary>
        static bool _isAutoClearEnabled = true;
        /// <summary>
        /// False means OnUpdate calls TryAddButtons every frame. It becomes true only once
        /// CheckButtonsExist confirms the header matches the hide preferences. It is reset on scene
        /// change and by the recheck flag.
        /// </summary>
        private bool _areButtonsAdded;

        /// <summary>
        /// Cached MessagesApp instance. Every reader first retries
        /// PlayerSingleton&lt;MessagesApp&gt;.Instance while it is null, so a lookup that fails
        /// because the app isn't ready yet is simply tried again later.
        /// </summary>
        private static MessagesApp _messagesAppComponent = null;
        private static Transform _markAllButtonTransform = null;
        private static Transform _toggleButtonTransform = null;
        private static Image _toggleButtonImage = null;
        private static Sprite _markAsReadIcon = null;
        private static Sprite _clearOnIcon = null;
        private static Sprite _clearOffIcon = null;
        /// <summary>
        /// Maps each button transform to the MelonCoroutines handle of its running bounce.
        /// StartBounceAnimation uses it to stop an earlier bounce before starting a new one. The
        /// coroutine's finally block removes its own entry.
        /// </summary>
        private static Dictionary<Transform, object> _runningBounceAnimations = new Dictionary<Transform, object>();
        /// <summary>
        /// First localScale seen for each button. Bounces always start from and return to this
        /// value, so rapid repeated clicks cannot shrink or grow the button step by step.
        /// </summary>
        private static Dictionary<Transform, Vector3> _originalButtonScales = new Dictionary<Transform, Vector3>();

        // --- Preferences (Static for easier access by static methods) ---
        private static MelonPreferences_Category _mainSettings;
        /// <summary>
        /// These entries stay null if SetupPreferences throws. LoadPreferences and OnToggleClicked
        /// check for null rather than assume the entries exist.
        /// </summary>
        private static MelonPreferences_Entry<bool> _prefIsEnabled;
        private static MelonPreferences_Entry<bool> _prefHideMarkAllButton;
        private static MelonPreferences_Entry<bool> _prefHideToggleButton;
        /// <summary>
        /// Mirrors of the two hide preferences. AddButtonsToUI reads them to decide whether to
        /// destroy or create each button, and CheckButtonsExist reads them to decide which buttons
        /// must be present.
        /// </summary>
        private static bool _hideMarkAllButton = false;
        private static bool _hideToggleButton = false;
        /// <summary>
        /// Written by HandleModManagerSave, which is raised by an external event. It is read and
        /// cleared at the top of OnUpdate, so the UI rebuild always happens in the update loop.
        /// </summary>
        private static bool _needsButtonRecheck = false;

        /// <summary>
        /// Path from the scene root down to the Messages app canvas; HeaderPathWithinMessages
        /// continues from there to the header that holds both buttons. AddButtonsToUI and
        /// CheckButtonsExist resolve it the same way, so the two always look at the same header.
        /// </summary>
        private const string FullMessagesPathFromPlayerRoot = "Player_Local/CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas/Messages";
        private const string HeaderPathWithinMessages = "Container/Home/Header";
        private const string MarkAllButtonName = "MarkAllAsReadButton";
        private const string ToggleButtonName = "AutoClearToggleButton";
        /// <summary>
        /// Width and height of both buttons in header units. It is also the horizontal step used to
        /// place them, so changing it moves the buttons as well as resizing them.
        /// </summary>
        private const float ButtonSize = 80f;

        /// <summary>
        /// Seconds between clear passes that run without any event. With about 60 frames per
        /// second, deltaTime is about 0.0167, so the timer reaches 2.5 after roughly 150 frames.
        /// </summary>
        private const float PeriodicCheckInterval = 2.5f;
        private static float _periodicCheckTimer = 0f;
        /// <summary>
        /// Raised by the patches and by the settings reload so the next OnUpdate runs a clear pass
        /// without waiting for the timer.
        /// </summary>
        private static bool _forceConversationRecheck = false;

        // --- MelonMod Lifecycle Methods ---
        public override void OnInitializeMelon()
        {
            // Order matters here. The preference entries must exist before LoadPreferences reads
            // them, and the sprites are loaded up front so the first button build and the init
            // notification already have icons.
            LoggerInstance.Msg($"{Info.Name} v{Info.Version} Initializing...");

            // --- Preferences Setup ---
            SetupPreferences();
            LoadPreferences();

            // --- Sprite Loading ---
            LoadEmbeddedSprites();
            
            // --- Mod Manager Integration ---
            SubscribeToModManager();

            LoggerInstance.Msg("Initialization complete.");
        }

        public override void OnDeinitializeMelon()
        {
            LoggerInstance.Msg($"{Info.Name} Deinitializing...");
            // Removes the handler so the settings event no longer calls HandleModManagerSave after
            // the mod is unloaded.
            UnsubscribeFromModManager();
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Any scene whose name contains "Main" counts as the target. Only a change between
            // target and non-target resets state, so loading one target scene after another
            // without leaving keeps the existing flags.
            bool isMainScene = sceneName.Contains("Main");

            // Entering the target scene clears the cached transforms from any earlier session and
            // sets _areButtonsAdded false, which makes OnUpdate start retrying TryAddButtons. It
            // also schedules the delayed load notification.
            if (isMainScene && !_isMainSceneInitialized)
            {
                LoggerInstance.Msg($"Target scene '{sceneName}' initialized.");
                _isMainSceneInitialized = true;
                _areButtonsAdded = false;
                ResetCachedReferencesForScene();
                ShowInitializationNotification();
            }
            else if (!isMainScene && _isMainSceneInitialized)
            {
                // Leaving the target scene drops every cached reference. Unity destroys those
                // objects on unload, and OnUpdate must not touch them until the next target scene.
                LoggerInstance.Msg($"Left target scene, entering '{sceneName}'.");
                _isMainSceneInitialized = false;
                _areButtonsAdded = false;
                ResetCachedReferencesForScene();
            }
        }

        /// <summary>
        /// Each frame runs in three steps: apply a pending button recheck, retry the button setup
        /// until it is confirmed, then run the clear pass when an event flag or the timer asks for
        /// it. The recheck comes first so new hide preferences take effect in the same frame.
        /// </summary>
        public override void OnUpdate()
        {
            if (_needsButtonRecheck) // Флаг установлен в HandleModManagerSave
            {
                _areButtonsAdded = false; // Принудительно пересоздать/переоценить кнопки
                _needsButtonRecheck = false; // Сбросить флаг, чтобы не было бесконечного цикла
                Melon<Core>.Logger.Msg("Button preferences changed, forcing button re-check in OnUpdate.");
            }
            
            // TryAddButtons runs every frame until it succeeds. Its effect therefore does not
            // depend on when the phone hierarchy finishes loading after the scene starts.
            if (_isMainSceneInitialized && !_areButtonsAdded)
            {
                TryAddButtons();
            }

            // With auto-clear off, neither the timer nor the event flag is touched. A flag raised
            // before disabling stays set until auto-clear is turned back on.
            if (_isAutoClearEnabled && _isMainSceneInitialized)
            {
                bool shouldPerformCheck = false;

                // The flag is cleared as soon as it is read, so one event triggers at most one
                // pass even if several events arrive in the same frame.
                if (_forceConversationRecheck)
                {
                    shouldPerformCheck = true;
                    _forceConversationRecheck = false;
                }

                // The timer advances on every frame while enabled, whether or not a forced check
                // already ran. Resetting it to zero discards any overshoot: at 0.0167 seconds per
                // frame, 2.5 is passed at 2.505 and the next count starts from 0.
                _periodicCheckTimer += Time.deltaTime;
                if (_periodicCheckTimer >= PeriodicCheckInterval)
                {
                    _periodicCheckTimer = 0f;
                    shouldPerformCheck = true; // Periodic check should run alongside forced
                }
                
                if (shouldPerformCheck)
                {
                    // The exception from a singleton that is not ready is swallowed. The field
                    // stays null and the pass is skipped until a later frame.
                    if (_messagesAppComponent == null)
                    {
                        try { 
                            _messagesAppComponent = PlayerSingleton<MessagesApp>.Instance; 
                        }
                        catch {}
                    }
                    // The pass runs only while the messages app is active and its home page is
                    // shown. Otherwise a flagged or timed check is used up without clearing
                    // anything.
                    if (_messagesAppComponent != null && _messagesAppComponent.gameObject.activeInHierarchy && _messagesAppComponent.homePage.activeSelf)
                    {
                        ExecuteImmediateClearLogic(shouldPerformCheck && !_forceConversationRecheck ? "PeriodicUpdate" : "EventTriggeredOrPeriodicUpdate");
                    }
                }
            }
        }

        // Patch for when ANY contract is marked complete
        [HarmonyPatch(typeof(Contract), nameof(Contract.Complete))]
        [HarmonyPostfix]
        static void OnContractComplete_FlagForCheck_Patch(Contract __instance)
        {
            // Postfix on Contract.Complete. It does no UI work inside the game call and only flags
            // OnUpdate to run a pass on its next frame. Nothing is flagged while auto-clear is
            // off.
            if (!_isAutoClearEnabled) return;
            _forceConversationRecheck = true;
        }

        // Patch for when ANY response is chosen in ANY conversation
        [HarmonyPatch(typeof(MSGConversation), nameof(MSGConversation.ResponseChosen))] 
        [HarmonyPostfix]
        static void OnResponseChosen_FlagForCheck_Patch(MSGConversation __instance, Response r)
        {
            // Postfix on MSGConversation.ResponseChosen, for any conversation. Choosing a response
            // can turn AreResponsesActive off, and that is one of the conditions
            // ExecuteImmediateClearLogic needs before it hides an entry.
            if (!_isAutoClearEnabled) return;
            _forceConversationRecheck = true;
        }

        #region Preferences and Mod Manager
        private void SetupPreferences()
        {
            try
            {
                // Creates the category and three bool entries with their defaults. Any exception
                // is logged and leaves the entry fields null, so LoadPreferences falls back to
                // defaults.
                _mainSettings = MelonPreferences.CreateCategory("AutoClearCompletedDeals_Main", "Main Settings");

                _prefIsEnabled = _mainSettings.CreateEntry(
                    "EnableAutoClear",
                    true,
                    "Enable Auto Clearing",
                    "Toggles the automatic hiding of completed deals (via Patch) and enables manual clearing via toggle button."
                );

                _prefHideMarkAllButton = _mainSettings.CreateEntry(
                    "HideMarkAllButton",
                    false,
                    "Hide 'Mark All As Read' Button",
                    "If true, the 'Mark All As Read' button will not be shown."
                );

                _prefHideToggleButton = _mainSettings.CreateEntry(
                    "HideToggleButton",
                    false,
                    "Hide 'Auto Clear Toggle' Button",
                    "If true, the On/Off toggle button will not be shown. Auto Clear can still be enabled/disabled via the 'Enable Auto Clearing' setting above."
                );
                // Saving right away writes the newly created entries to the preferences file, so
                // the keys exist there before any user change.
                MelonPreferences.Save(); // Save initial creation
                LoggerInstance.Msg("Preferences setup complete.");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error($"Error setting up preferences: {ex}");
            }
        }

        private static void LoadPreferences()
        {
            try
            {
                // The null-conditional fallbacks give the same defaults as the catch block when
                // SetupPreferences failed. So auto-clear starts enabled and both buttons are shown
                // unless a stored value says otherwise.
                _isAutoClearEnabled = _prefIsEnabled?.Value ?? true;
                _hideMarkAllButton = _prefHideMarkAllButton?.Value ?? false;
                _hideToggleButton = _prefHideToggleButton?.Value ?? false;
                Melon<Core>.Logger.Msg($"Preferences Loaded: AutoClearEnabled={_isAutoClearEnabled}, HideMarkAll={_hideMarkAllButton}, HideToggle={_hideToggleButton}");
            }
            catch (System.Exception ex)
            {
                Melon<Core>.Logger.Error($"Error loading preferences: {ex}. Applying defaults.");
                _isAutoClearEnabled = true;
                _hideMarkAllButton = false;
                _hideToggleButton = false;
            }
        }

        private static void ResetCachedReferencesForScene()
        {
            // All cached UI handles point into the scene being left and are cleared together. The
            // next TryAddButtons finds or recreates the buttons and stores them again.
            _markAllButtonTransform = null;
            _toggleButtonTransform = null;
            _toggleButtonImage = null;
            _messagesAppComponent = null;
            try {
                // Iterates a copy because entries are removed inside the loop. It stops the bounce
                // coroutine of any button Unity reports as destroyed, then both maps are emptied,
                // so no scale or coroutine from the old scene carries over.
                foreach (var kvp in _runningBounceAnimations.ToList()) {
                    if (kvp.Key == null && kvp.Value != null) {
                         MelonCoroutines.Stop(kvp.Value);
                         _runningBounceAnimations.Remove(kvp.Key);
                         _originalButtonScales.Remove(kvp.Key);
                    }
                }
                _runningBounceAnimations.Clear();
                _originalButtonScales.Clear();
            }
            catch (System.Exception ex) {
                Melon<Core>.Logger.Error($"Error clearing animation refs: {ex}");
            }
            Melon<Core>.Logger.Msg("Scene-specific references reset.");
        }

        private void SubscribeToModManager()
        {
            try
            {
                // Binding fails with TypeLoadException when the event's assembly is not present.
                // Only a warning is logged in that case and the mod keeps running without live
                // preference reloads.
                ModSettingsEvents.OnPhonePreferencesSaved += HandleModManagerSave;
                LoggerInstance.Msg("Subscribed to Mod Manager's ManagerPreferencesSaved event.");
            }
            catch (System.TypeLoadException)
            {
                // This means the Mod Manager class or event isn't found (e.g., not installed)
                LoggerInstance.Warning("Could not subscribe to Mod Manager event.");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error($"Unexpected error subscribing to Mod Manager event: {ex}");
            }
        }

        private void UnsubscribeFromModManager()
        {
            try
            {
                // A TypeLoadException here is ignored on purpose, because subscribing has already
                // warned about the same missing type.
                ModSettingsEvents.OnPhonePreferencesSaved -= HandleModManagerSave;
                LoggerInstance.Msg("Unsubscribed from Mod Manager's ManagerPreferencesSaved event.");
            }
            catch (System.TypeLoadException)
            {
                // No need to log again if subscription failed
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error($"Error unsubscribing from Mod Manager event: {ex}");
            }
        }

        // Internal static method to handle the event from Mod Manager
        private static void HandleModManagerSave()
        {
            // Runs whenever the settings event fires. It only reloads values and raises flags, and
            // the UI work happens in the next OnUpdate. A failed reload is logged and leaves both
            // flags as they were.
            Melon<Core>.Logger.Msg("Mod Manager saved preferences. Reloading settings...");
            try
            {
                LoadPreferences(); // Reload all preferences including the two button ones
                _needsButtonRecheck = true; // Flag to make OnUpdate re-evaluate buttons
                _forceConversationRecheck = true; // Also force a convo check

                Melon<Core>.Logger.Msg(
                    $"Auto Clear is now: {(_isAutoClearEnabled ? "ENABLED" : "DISABLED")}, " +
                    $"MarkAll Hidden: {_hideMarkAllButton}, Toggle Hidden: {_hideToggleButton}");
            }
            catch (System.Exception ex)
            {
                Melon<Core>.Logger.Error($"Error handling Mod Manager save event: {ex}");
            }
        }
        #endregion
        
        #region Sprite Loading
        /// <summary>
        /// Decodes the three embedded images once at startup. A null result is only logged, and
        /// EnsureSpritesAreLoaded retries it before the buttons are built or drawn.
        /// </summary>
        private static void LoadEmbeddedSprites()
        {
            Melon<Core>.Logger.Msg("Loading embedded sprites...");
            _markAsReadIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.MarkAsRead, "MarkAsReadIcon");
            _clearOnIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.ClearDeals_On, "ClearDealsOnIcon");
            _clearOffIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.ClearDeals_Off, "ClearDealsOffIcon");

            // Log failures
            if (_markAsReadIcon == null) Melon<Core>.Logger.Error("Failed to load MarkAsReadIcon from bytes (Initial Load).");
            if (_clearOnIcon == null) Melon<Core>.Logger.Error("Failed to load ClearDealsOnIcon from bytes (Initial Load).");
            if (_clearOffIcon == null) Melon<Core>.Logger.Error("Failed to load ClearDealsOffIcon from bytes (Initial Load).");
        }
        
        /// <summary>
        /// Returns null rather than throwing on every failure path: empty data, a failed decode, a
        /// zero-size texture, or a null sprite. Each failure after the texture is created destroys
        /// that texture so it is not left behind.
        /// </summary>
        private static Sprite LoadSpriteFromBytes(byte[] imageData, string nameForLog)
        {
            try
            {
                if (imageData == null || imageData.Length == 0)
                {
                    Melon<Core>.Logger.Error($"[{nameForLog}] Image data byte array is null or empty.");
                    return null;
                }

                // The 2x2 size is only a placeholder, because LoadImage replaces it with the
                // image's own dimensions. No mip chain is built, and the texture is created with
                // linear color space.
                Texture2D loadedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);

                // Convert C# byte[] to Il2CppStructArray<byte>
                Il2CppStructArray<byte> il2cppImageData = imageData; // Implicit conversion

                // Il2CppInterop gives an implicit conversion from byte[] to
                // Il2CppStructArray<byte>, which is the array type LoadImage expects in this
                // runtime.
                bool success = ImageConversion.LoadImage(loadedTexture, il2cppImageData); // Pass the converted array

                if (success)
                {
                    if (loadedTexture.width == 0 || loadedTexture.height == 0)
                    {
                        Melon<Core>.Logger.Error($"[{nameForLog}] Loaded texture has zero width or height.");
                        Object.Destroy(loadedTexture);
                        return null;
                    }

                    // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                    // unit. On the button, preserveAspect then fits it into the 80x80 rectangle
                    // without stretching it.
                    Sprite loadedSprite = Sprite.Create(loadedTexture, new Rect(0.0f, 0.0f, loadedTexture.width, loadedTexture.height), new Vector2(0.5f, 0.5f), 100.0f);
                    if (loadedSprite != null)
                    {
                        loadedSprite.name = $"ModIcon_{nameForLog}_Embedded";
                        Melon<Core>.Logger.Msg($"[{nameForLog}] Loaded embedded sprite ({loadedTexture.width}x{loadedTexture.height}).");
                        return loadedSprite;
                    }
                    else
                    {
                        Melon<Core>.Logger.Error($"[{nameForLog}] Sprite.Create returned null.");
                        Object.Destroy(loadedTexture);
                        return null;
                    }
                }
                else
                {
                    Melon<Core>.Logger.Error($"[{nameForLog}] ImageConversion.LoadImage failed. Check byte array format.");
                    Object.Destroy(loadedTexture);
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Melon<Core>.Logger.Error($"[{nameForLog}] Error loading sprite from bytes: {ex}");
                return null;
            }
        }
        
        // --- Check/Reload Logic ---
        private static void EnsureSpritesAreLoaded()
        {
            // Only null sprites are reloaded, so a call when all three are loaded does nothing. A
            // reload that fails again is logged once and the sprite stays null, and callers must
            // still handle that.
            bool reloaded = false;
            // Check each sprite and reload if null or Unity considers it invalid (destroyed)
            if (_markAsReadIcon == null) 
            { 
                Melon<Core>.Logger.Warning("MarkAsReadIcon was null/invalid before UI creation, attempting reload..."); 
                _markAsReadIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.MarkAsRead, "MarkAsReadIcon (Reload)"); 
                reloaded = true; 
            }
            if (_clearOnIcon == null) 
            { 
                Melon<Core>.Logger.Warning("ClearOnIcon was null/invalid before UI creation, attempting reload..."); 
                _clearOnIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.ClearDeals_On, "ClearDealsOnIcon (Reload)"); 
                reloaded = true; 
            }
            if (_clearOffIcon == null) 
            { 
                Melon<Core>.Logger.Warning("ClearOffIcon was null/invalid before UI creation, attempting reload..."); 
                _clearOffIcon = LoadSpriteFromBytes(AutoClearCompletedDeals.Resources.Assets.ClearDeals_Off, "ClearDealsOffIcon (Reload)"); 
                reloaded = true; 
            }

            if (reloaded)
            {
                 Melon<Core>.Logger.Msg("Sprite reload attempt finished.");
                 // Check for failures after reload attempt
                 if (_markAsReadIcon == null || _clearOnIcon == null || _clearOffIcon == null) {
                     Melon<Core>.Logger.Error("One or more sprites are STILL NULL/Invalid after reload attempt!");
                 }
            }
        }
        
        private static Sprite FindFallbackNotificationIcon()
        {
            string[] potentialNames = new[] { "Icon_Messages", "NotificationIcon", "GearIcon", "InfoIcon", "UI_Icon_Default" };
            foreach (var name in potentialNames)
            {
                try {
                    var sprite = Resources.FindObjectsOfTypeAll<Sprite>()
                                 .FirstOrDefault(s => s != null && s.name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
                    if (sprite != null) 
                    { 
                        Melon<Core>.Logger.Msg($"Found fallback notification icon: {name}"); 
                        return sprite; 
                    }
                } catch { /* Ignore */ }
            }
            try { 
                var sprite = Resources.FindObjectsOfTypeAll<Sprite>()
                                .FirstOrDefault(s => s != null && s.name == "Rectangle_RoundedEdges"); 
                if (sprite != null) 
                { 
                    Melon<Core>.Logger.Msg("Using button sprite as fallback notification icon."); 
                    return sprite; 
                } 
            } catch { /* Ignore */ }
            return null;
        }
        #endregion

        #region Notifications
        private void ShowInitializationNotification()
        {
            // Start the coroutine to wait and then send the notification
            MelonCoroutines.Start(WaitAndShowNotification());
        }
        
        /// <summary>
        /// The coroutine waits three seconds before looking up NotificationsManager. If the manager
        /// or icon is missing it logs and quits, and never retries.
        /// </summary>
        private System.Collections.IEnumerator WaitAndShowNotification()
        {
            // Wait a few seconds for the game to finish loading
            yield return new WaitForSeconds(3.0f);

            // --- Check Sprite Inside Coroutine ---
            if (_clearOffIcon == null)
            {
                LoggerInstance.Warning("NotificationIcon was null before showing notification, attempting reload...");
                if (_clearOffIcon == null)
                {
                    LoggerInstance.Error("NotificationIcon is STILL NULL/Invalid after reload attempt in coroutine!");
                }
            }
            // --- End Check ---

            try
            {
                NotificationsManager manager = Singleton<NotificationsManager>.Instance;
                if (manager == null)
                {
                    LoggerInstance.Warning("Cannot show init notification: NotificationsManager is null.");
                    yield break; // Stop coroutine
                }

                string title = Info.Name ?? string.Empty;
                string subtitle = $"v{Info.Version} Loaded";
                float duration = 8f;
                bool sound = true;
                // The OFF icon is always used, whatever the current toggle state.
                Sprite icon = _clearOffIcon;

                if (icon != null)
                {
                    manager.SendNotification(title, subtitle, icon, duration, sound);
                    LoggerInstance.Msg("Initialization notification sent.");
                }
                else
                {
                    LoggerInstance.Error($"Failed to show init notification: No icon available (even after check/reload).");
                }
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error($"Error showing initialization notification: {ex}");
            }
        }
        
        /// <summary>
        /// Shared by the button handlers for short feedback. It sends only when both the manager
        /// and the OFF icon exist, and logs every other outcome without throwing.
        /// </summary>
        private static void SendSimpleNotification(string title, string subtitle, float duration, bool playSound)
        {
            try
            {
                NotificationsManager manager = Singleton<NotificationsManager>.Instance;
                if (manager != null)
                {
                    Sprite icon = _clearOffIcon; // Use the loaded embedded sprite
                    if (icon != null)
                    {
                        manager.SendNotification(title, subtitle, icon, duration, playSound);
                    }
                    else
                    {
                        Melon<Core>.Logger.Warning($"Cannot send '{title}' notification: No icon available.");
                    }
                }
                else
                {
                    Melon<Core>.Logger.Warning($"Cannot send '{title}' notification: NotificationsManager is null.");
                }
            }
            catch (System.Exception ex)
            {
                Melon<Core>.Logger.Error($"Failed to send notification ('{title}'): {ex.Message}");
            }
        }
        #endregion

        #region UI Handling
        /// <summary>
        /// Called every frame until it succeeds. The sprites are checked first so new buttons get
        /// icons, then the buttons are built and confirmed. Only a confirmed build sets
        /// _areButtonsAdded and stops the retries.
        /// </summary>
        private void TryAddButtons()
        {
            EnsureSpritesAreLoaded();
            GameObject playerRootObject = FindPlayerRootObject();
            if (playerRootObject != null)
            {
                AddButtonsToUI(playerRootObject);
                if (CheckButtonsExist(playerRootObject))
                {
                    _areButtonsAdded = true;
                    Melon<Core>.Logger.Msg("Mod buttons confirmed.");
                    StoreOriginalScales();
                    UpdateButtonVisuals();
                    
                }
                else { Melon<Core>.Logger.Warning("Failed to add or confirm one or more mod buttons (Post-Sprite-Check)."); }
            }
        }

        /// <summary>
        /// Checks the header against the hide preferences rather than only whether the buttons
        /// exist. Example: MarkAll hidden, toggle shown and present returns true. With both hidden
        /// it returns true without looking, so OnUpdate stops retrying even when the header is
        /// missing.
        /// </summary>
        private static bool CheckButtonsExist(GameObject playerRootObject)
        {
            try
            {
                // If both buttons are supposed to be hidden, then "existence" is not required for them.
                if (_hideMarkAllButton && _hideToggleButton) return true; 

                if (playerRootObject == null) return false;
                // Returns false while any part of the path is missing, which keeps OnUpdate
                // retrying until the phone hierarchy is built.
                Transform headerTransform = playerRootObject.transform.FindByPath(FullMessagesPathFromPlayerRoot)?.FindByPath(HeaderPathWithinMessages);
                if (headerTransform == null) return false; // Header must exist

                // Check for markAll button ONLY IF it's NOT supposed to be hidden
                bool markAllExists = _hideMarkAllButton || (headerTransform.Find(MarkAllButtonName) != null);
                
                // Check for toggle button ONLY IF it's NOT supposed to be hidden
                bool toggleExists = _hideToggleButton || (headerTransform.Find(ToggleButtonName) != null);
                
                return markAllExists && toggleExists;
            }
            catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception checking for buttons: {ex}"); return false; }
        }

        
        private static void AddButtonsToUI(GameObject playerRootObject)
        {
            try
            {
                Transform headerTransform = playerRootObject.transform.FindByPath(FullMessagesPathFromPlayerRoot)?.FindByPath(HeaderPathWithinMessages);
                if (headerTransform == null) { Melon<Core>.Logger.Warning("Messages Header not found."); return; }

                if (_messagesAppComponent == null) {
                    try { _messagesAppComponent = PlayerSingleton<MessagesApp>.Instance; } 
                    catch { /* MessagesApp not ready */ }
                }

                // Buttons are found by name under the header. A second pass reuses and repositions
                // them instead of creating duplicates.
                Transform existingMarkAll = headerTransform.Find(MarkAllButtonName);
                Transform existingToggle = headerTransform.Find(ToggleButtonName);

                Vector2 anchorMin, anchorMax, pivot;
                Vector2 toggleAnchorMin, toggleAnchorMax, togglePivot;
                Vector2 currentMarkAllAnchoredPosition, currentToggleAnchoredPosition;

                // Checks the other loaded melons for a particular name, matched without regard to
                // case. A match chooses a layout with the two buttons at opposite top corners.
                // Otherwise both buttons sit side by side from the top-right corner.
                bool isModernPhoneLoaded = RegisteredMelons.Any(m =>
                    m.Info.Name.Equals("Modern Phone", System.StringComparison.OrdinalIgnoreCase));

                if (isModernPhoneLoaded)
                {
                    MelonLogger.Msg("Modern Phone is detected. Applying specific layout for buttons.");
                    // SPECIFIC LAYOUT FOR MODERN PHONE
                    // 1. Mark All button (leftmost)
                    // Anchors: top-left
                    anchorMin = new Vector2(0f, 1f); 
                    anchorMax = new Vector2(0f, 1f);
                    pivot = new Vector2(0.5f, 0.5f); 
                    // Centre pivots with corner anchors put MarkAll 80 units right of the top-left
                    // corner and the toggle 80 units left of the top-right corner, both 50 units
                    // down.
                    currentMarkAllAnchoredPosition = new Vector2(ButtonSize, -50f);

                    // 2. Toggle button (rightmost)
                    // Anchors: top-right
                    toggleAnchorMin = new Vector2(1f, 1f);
                    toggleAnchorMax = new Vector2(1f, 1f);
                    togglePivot = new Vector2(0.5f, 0.5f);
                    currentToggleAnchoredPosition = new Vector2(-ButtonSize, -50f);
                }
                else
                {
                    // Default phone layout
                    float spacing = 10f; // Space between the two buttons
                    Vector2 rightEdgeOffset = new Vector2(-60f, -45f); // Position of the Mark All button relative to the header's top-right corner.

                    // Both buttons are anchored to the header's top-right corner.
                    anchorMin = new Vector2(1f,1f);
                    anchorMax = new Vector2(1f,1f);
                    pivot = new Vector2(0.5f, 0.5f);
                    toggleAnchorMin = new Vector2(1f, 1f);
                    toggleAnchorMax = new Vector2(1f, 1f);
                    togglePivot = new Vector2(0.5f, 0.5f);

                    // Mark All button sits at the offset, the toggle button one button width plus spacing to its left.
                    currentMarkAllAnchoredPosition = rightEdgeOffset;
                    // Worked example: MarkAll sits at (-60, -45), and the toggle at x = -60 - 80 -
                    // 10 = -150 with the same y. With centre pivots that leaves a gap of exactly
                    // 10 units between the two 80-wide buttons.
                    currentToggleAnchoredPosition = new Vector2(rightEdgeOffset.x - ButtonSize - spacing, rightEdgeOffset.y);
                }

                // --- Mark All Button ---
                if (_hideMarkAllButton) {
                    // Hiding destroys the GameObject and does not just disable it. Showing it
                    // again later goes through the create branch with a fresh listener.
                    if (existingMarkAll != null) {
                        Melon<Core>.Logger.Msg("MarkAll button hidden via Pref. Destroying existing instance.");
                        Object.Destroy(existingMarkAll.gameObject);
                    }
                    _markAllButtonTransform = null;
                } else { // Show MarkAll button
                    if (existingMarkAll == null) {
                        Melon<Core>.Logger.Msg("Creating MarkAll button (was hidden or not yet created).");
                        CreateMarkAllReadButton(headerTransform, anchorMin, anchorMax, pivot, currentMarkAllAnchoredPosition);
                    } else {
                        RectTransform rt = existingMarkAll.GetComponent<RectTransform>();
                        // An existing button is re-anchored and resized every time, so a change of
                        // layout takes effect without recreating the button.
                        if (rt != null) { rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot; rt.sizeDelta = new Vector2(ButtonSize, ButtonSize); rt.anchoredPosition = currentMarkAllAnchoredPosition;}
                        _markAllButtonTransform = existingMarkAll;
                    }
                }

                // --- Toggle Button ---
                if (_hideToggleButton) {
                    if (existingToggle != null) {
                        Melon<Core>.Logger.Msg("Toggle button hidden via Pref. Destroying existing instance.");
                        Object.Destroy(existingToggle.gameObject);
                    }
                    _toggleButtonTransform = null;
                    _toggleButtonImage = null;
                } else { // Show Toggle button
                    if (existingToggle == null) {
                        Melon<Core>.Logger.Msg("Creating Toggle button (was hidden or not yet created).");
                        CreateAutoClearToggleButton(headerTransform, toggleAnchorMin, toggleAnchorMax, togglePivot, currentToggleAnchoredPosition);
                    } else {
                        RectTransform rt = existingToggle.GetComponent<RectTransform>();
                        if (rt != null) { rt.anchorMin = toggleAnchorMin; rt.anchorMax = toggleAnchorMax; rt.pivot = togglePivot; rt.sizeDelta = new Vector2(ButtonSize, ButtonSize); rt.anchoredPosition = currentToggleAnchoredPosition; }
                        _toggleButtonTransform = existingToggle;
                        _toggleButtonImage = existingToggle.GetComponent<Image>();
                    }
                }
                
                // Sets the toggle sprite to match the current flag. StoreOriginalScales records
                // new transforms now, before any click can start a bounce.
                if (!_hideToggleButton) UpdateButtonVisuals(); // Only update visuals if toggle button will exist
                StoreOriginalScales(_toggleButtonTransform, _markAllButtonTransform); // Store scales for actual transforms of existing or newly created buttons
            }
            catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception adding/updating buttons UI: {ex}"); }
        }
        
        // Creation methods accept anchor, pivot, and position
        private static void CreateMarkAllReadButton(Transform header, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPosition)
        {
             try
             {
                 // The button takes the header's layer so it renders with the rest of the header.
                 // Passing false to SetParent makes the RectTransform values below apply relative
                 // to the header.
                 GameObject buttonGO = new GameObject(MarkAllButtonName) { layer = header.gameObject.layer };
                 buttonGO.transform.SetParent(header, false);
                 RectTransform rt = buttonGO.AddComponent<RectTransform>();
                 rt.anchorMin = anchorMin; 
                 rt.anchorMax = anchorMax; 
                 rt.pivot = pivot;
                 rt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
                 rt.anchoredPosition = anchoredPosition; // Use passed position
                 
                 Image img = buttonGO.AddComponent<Image>();
                 if (img != null) {
                     img.sprite = _markAsReadIcon;
                     img.preserveAspect = true;
                     if (img.sprite == null) Melon<Core>.Logger.Warning("MarkAsReadIcon sprite null.");
                 } else { Melon<Core>.Logger.Error("Failed Image MarkAllBtn."); Object.Destroy(buttonGO); return; }

                 Button btn = buttonGO.AddComponent<Button>();
                 // The listener is wrapped in System.Action so Il2CppInterop can turn it into the
                 // UnityAction that onClick expects. targetGraphic lets the button tint the icon
                 // on press.
                 if (btn != null) { btn.onClick.AddListener(new System.Action(OnMarkAllReadClicked)); btn.targetGraphic = img; }
                 else { Melon<Core>.Logger.Error("Failed Button MarkAllBtn."); Object.Destroy(buttonGO); return; }
                 _markAllButtonTransform = buttonGO.transform;
                 Melon<Core>.Logger.Msg($"Button '{buttonGO.name}' created with specified layout.");
             }
             catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception creating Mark All Read button: {ex}"); }
        }
        
        private static void CreateAutoClearToggleButton(Transform header, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPosition)
        {
            try
            {
                GameObject buttonGO = new GameObject(ToggleButtonName) { layer = header.gameObject.layer };
                buttonGO.transform.SetParent(header, false);
                RectTransform rt = buttonGO.AddComponent<RectTransform>();
                rt.anchorMin = anchorMin; 
                rt.anchorMax = anchorMax; 
                rt.pivot = pivot;
                rt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
                rt.anchoredPosition = anchoredPosition; // Use passed position
                
                _toggleButtonImage = buttonGO.AddComponent<Image>();
                if (_toggleButtonImage != null) {
                    // The first sprite follows the flag at creation time. UpdateButtonVisuals
                    // keeps it in sync after that.
                    _toggleButtonImage.sprite = _isAutoClearEnabled ? _clearOnIcon : _clearOffIcon;
                    _toggleButtonImage.preserveAspect = true;
                    if (_toggleButtonImage.sprite == null) Melon<Core>.Logger.Warning("Initial toggle sprite null.");
                } else { Melon<Core>.Logger.Error("Failed Image ToggleBtn."); Object.Destroy(buttonGO); return; }

                Button btn = buttonGO.AddComponent<Button>();
                if (btn != null) { btn.onClick.AddListener(new System.Action(OnToggleClicked)); btn.targetGraphic = _toggleButtonImage; }
                else { Melon<Core>.Logger.Error("Failed Button ToggleBtn."); Object.Destroy(buttonGO); return; }

                _toggleButtonTransform = buttonGO.transform;
                Melon<Core>.Logger.Msg($"Button '{buttonGO.name}' created with specified layout.");
            }
            catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception creating Auto Clear Toggle button: {ex}"); }
        }
        #endregion

        #region Button Logic
        /// <summary>
        /// Handles a MarkAll click: bounce, then mark each unread conversation read and report the
        /// count. Errors never escape the click handler. Each problem is logged, and if the app is
        /// missing or the whole handler fails an error notification is shown.
        /// </summary>
        private static void OnMarkAllReadClicked()
        {
            try {
                if (!_hideMarkAllButton && _markAllButtonTransform != null) StartBounceAnimation(_markAllButtonTransform);
                Melon<Core>.Logger.Msg("MarkAllRead button clicked.");

                if (_messagesAppComponent == null) { 
                    try { _messagesAppComponent = PlayerSingleton<MessagesApp>.Instance; } 
                    catch {}
                }
                 if (_messagesAppComponent == null) {
                     Melon<Core>.Logger.Error("MarkAllRead Error: MessagesApp instance is null.");
                     SendSimpleNotification("Error", "Cannot access messages app.", 5f, true); return;
                 }

                Il2CppSystem.Collections.Generic.List<MSGConversation> il2cppUnreadList = _messagesAppComponent.unreadConversations;
                if (il2cppUnreadList == null || il2cppUnreadList.Count == 0) {
                    Melon<Core>.Logger.Msg("MarkAllRead: No unread conversations found.");
                    SendSimpleNotification("Messages", "No unread messages.", 4f, false);
                    return;
                }

                // Convert IL2CPP List to C# List for safe iteration
                var csharpUnreadList = new System.Collections.Generic.List<MSGConversation>(il2cppUnreadList.Count);
                // Copies the unread list into a managed list and drops null entries. The loop
                // below then runs over a snapshot, so any change SetRead makes to
                // unreadConversations does not affect the iteration.
                for (int i = 0; i < il2cppUnreadList.Count; i++) {
                    MSGConversation conv = il2cppUnreadList[i];
                    if (conv != null) csharpUnreadList.Add(conv);
                }

                if (csharpUnreadList.Count == 0) {
                    Melon<Core>.Logger.Msg("MarkAllRead: No valid unread conversations after filtering.");
                    return;
                }
                
                Melon<Core>.Logger.Msg($"MarkAllRead: Found {csharpUnreadList.Count} unread conversations. Marking...");
                int markedCount = 0;
                // Marking continues past a conversation whose SetRead throws. markedCount counts
                // only the successes, so two of three succeeding reports 2.
                foreach (MSGConversation conversation in csharpUnreadList) { // Iterate over C# list
                    if (conversation != null) {
                        try { conversation.SetRead(true); markedCount++; }
                        catch (System.Exception ex) {
                             Melon<Core>.Logger.Error($"MarkAllRead Error marking conversation '{conversation.contactName ?? "Unknown"}' as read: {ex.Message}");
                        }
                    }
                }
                Melon<Core>.Logger.Msg($"MarkAllRead: Marked {markedCount} conversations as read.");
                if (markedCount > 0) {
                    SendSimpleNotification("Messages", $"Marked {markedCount} conversation(s) as read.", 4f, false);
                }

            } catch (System.Exception ex) {
                 Melon<Core>.Logger.Error($"Exception during OnMarkAllReadClicked: {ex}");
                 SendSimpleNotification("Error", "Failed to mark messages.", 5f, true);
            }
        }

        /// <summary>
        /// The new state is saved to the preference file right away, so it survives a restart.
        /// Turning it on also runs a clear pass at once instead of waiting for the timer. The
        /// sprite is updated last so it matches the final flag.
        /// </summary>
        private static void OnToggleClicked()
        {
            try {
                if (!_hideToggleButton && _toggleButtonTransform != null) StartBounceAnimation(_toggleButtonTransform);
                _isAutoClearEnabled = !_isAutoClearEnabled;
                if (_prefIsEnabled != null) {
                    _prefIsEnabled.Value = _isAutoClearEnabled;
                    MelonPreferences.Save();
                } else { 
                    Melon<Core>.Logger.Error("Cannot save IsEnabled preference for Auto Clear Toggle."); 
                }
                Melon<Core>.Logger.Msg($"Auto Clear Toggled: {(_isAutoClearEnabled ? "ON" : "OFF")}");
                if (_isAutoClearEnabled) ExecuteImmediateClearLogic("Manual Toggle ON");
                UpdateButtonVisuals();
            } catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception during OnToggleClicked: {ex}"); }
        }
        
        /// <summary>
        /// Hides settled deal conversations. The source string is used only to tag log lines. The
        /// MessagesApp is looked up only so the list can be repositioned afterwards. A missing app
        /// does not stop the hiding.
        /// </summary>
        private static void ExecuteImmediateClearLogic(string source) // Source for logging from Update/Toggle
        {
            int hiddenCount = 0;
            try {
                if (_messagesAppComponent == null) {
                     try { _messagesAppComponent = PlayerSingleton<MessagesApp>.Instance; } 
                     catch { }
                }

                // Accessing Il2Cpp list
                Il2CppSystem.Collections.Generic.List<Customer> il2cppUnlocked = Customer.UnlockedCustomers;
                // An empty unlocked-customer list means there is nothing to check, so no
                // conversation is hidden.
                if (il2cppUnlocked == null || il2cppUnlocked.Count == 0) { return; }

                List<MSGConversation> csharpConversationsToClear = new List<MSGConversation>();
                for (int i = 0; i < il2cppUnlocked.Count; i++) {
                    Customer customer = il2cppUnlocked[i];
                    if (customer == null || customer.NPC == null) continue;
                    MSGConversation npcConvo = customer.NPC.MSGConversation;
                    if (npcConvo == null) continue;

                    // A conversation qualifies only when all four tests pass: the customer has no
                    // current contract and no offered one, no responses are waiting, and the entry
                    // is visible and still has its UI object. Example: a finished deal with a
                    // reply still pending is kept until the player answers.
                    bool noPendingContract = (customer.CurrentContract == null && customer.OfferedContractInfo == null);
                    // Check if player choice is still needed for this specific conversation instance
                    bool playerHasResponded = !npcConvo.AreResponsesActive; 
                    bool convoEntryIsVisible = npcConvo.EntryVisible;
                    bool convoEntryObjectExists = npcConvo.entry != null;

                    if (noPendingContract && playerHasResponded && convoEntryIsVisible && convoEntryObjectExists) {
                        // The Contains check keeps a shared conversation from being queued twice,
                        // so hiddenCount counts each conversation once.
                        if (!csharpConversationsToClear.Contains(npcConvo)) csharpConversationsToClear.Add(npcConvo);
                    }
                }

                if (csharpConversationsToClear.Count == 0) { return; }
                
                // The visibility and entry checks are repeated, because hiding one conversation
                // can change another's state before its turn.
                foreach (MSGConversation convToClear in csharpConversationsToClear) { // Iterate over C# List
                    if (convToClear != null && convToClear.entry != null && convToClear.EntryVisible) {
                        try {
                            convToClear.SetEntryVisibility(false);
                            hiddenCount++;
                        } catch (Il2CppInterop.Runtime.Il2CppException il2cppEx) when (il2cppEx.InnerException is System.NullReferenceException) {
                            Melon<Core>.Logger.Error($"[{source}] NRE inside SetEntryVisibility for '{convToClear?.contactName ?? "Unknown"}'. Associated UI .entry likely destroyed by game. IL2CPP Ex: {il2cppEx.Message}. Conversation obj still valid: {convToClear != null}.");
                        } catch (System.Exception ex) {
                            Melon<Core>.Logger.Error($"[{source}] General error during SetEntryVisibility for '{convToClear?.contactName ?? "Unknown"}': {ex.Message}");
                        }
                    }
                }

                if (hiddenCount > 0) {
                    Melon<Core>.Logger.Msg($"[{source}] Successfully hid {hiddenCount} conversation(s).");
                    // Entries are repositioned only if something was hidden and the home page is
                    // showing.
                    if (_messagesAppComponent != null && _messagesAppComponent.gameObject.activeInHierarchy && _messagesAppComponent.homePage.activeSelf) {
                        try { 
                            _messagesAppComponent.RepositionEntries(); 
                        } catch (System.Exception ex) { 
                            Melon<Core>.Logger.Error($"[{source}] Error repositioning message entries: {ex.Message}"); 
                        }
                    }
                }
            } catch (System.Exception exOuter) {
                Melon<Core>.Logger.Error($"[{source}] Unexpected major error in ExecuteImmediateClearLogic: {exOuter}");
            }
        }
        
        /// <summary>
        /// Sets the toggle's sprite from the auto-clear flag. The Image is re-fetched from the
        /// cached transform when its reference was lost. If there is still no Image, or the sprite
        /// is null, the current sprite is left as it is.
        /// </summary>
        private static void UpdateButtonVisuals()
        {
            if (_hideToggleButton) return; // If toggle button is supposed to be hidden, don't update visuals

            try
            {
                if (_toggleButtonImage == null) {
                    if (_toggleButtonTransform != null) {
                        _toggleButtonImage = _toggleButtonTransform.GetComponent<Image>();
                    }
                    if (_toggleButtonImage == null) return; // Still null, cannot update
                }

                EnsureSpritesAreLoaded(); // Ensure sprites are valid before use
                
                Sprite targetSprite = _isAutoClearEnabled ? _clearOnIcon : _clearOffIcon;
                if (targetSprite != null)
                {
                    _toggleButtonImage.sprite = targetSprite;
                }
                else
                {
                    Melon<Core>.Logger.Error($"UpdateButtonVisuals: Target sprite ({(_isAutoClearEnabled ? "ON" : "OFF")}) is NULL/Invalid!");
                }
            }
            catch (System.Exception ex) { Melon<Core>.Logger.Error($"Exception during UpdateButtonVisuals: {ex}"); }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Tries the local player object first. If that fails, it looks for an active-scene root
        /// object whose name contains "Player_Local". It returns null when neither works, and
        /// TryAddButtons retries on a later frame.
        /// </summary>
        static GameObject FindPlayerRootObject()
        {
            GameObject foundObject = null;
            try { foundObject = Player.Local?.gameObject; } catch { /* Ignore */ }
            if (foundObject == null) {
                try { foundObject = SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(go => go != null && go.name.Contains("Player_Local")); }
                catch (System.Exception ex) { Melon<Core>.Logger.Error($"Error finding Player_Local in scene: {ex}"); }
            }
            return foundObject;
        }

        /// <summary>
        /// Passing null means the cached field is used for that button. An existing entry is never
        /// overwritten, so a scale recorded before any bounce stays the reference even if this is
        /// called during a bounce.
        /// </summary>
        static void StoreOriginalScales(Transform toggleButtonT = null, Transform markAllButtonT = null)
        {
            if (toggleButtonT == null) toggleButtonT = _toggleButtonTransform;
            if (markAllButtonT == null) markAllButtonT = _markAllButtonTransform;

            if (toggleButtonT != null && !_originalButtonScales.ContainsKey(toggleButtonT))
                _originalButtonScales[toggleButtonT] = toggleButtonT.localScale;
            if (markAllButtonT != null && !_originalButtonScales.ContainsKey(markAllButtonT))
                _originalButtonScales[markAllButtonT] = markAllButtonT.localScale;
        }

        /// <summary>
        /// Restarting a bounce first stops the old coroutine and restores the recorded scale.
        /// Without this, a second click during the shrink phase would record and grow from the
        /// reduced size.
        /// </summary>
        static void StartBounceAnimation(Transform targetTransform)
        {
            if (targetTransform == null) return;
            if (_runningBounceAnimations.TryGetValue(targetTransform, out object existingCoroutine)) {
                if(existingCoroutine != null) MelonCoroutines.Stop(existingCoroutine);
                _runningBounceAnimations.Remove(targetTransform);
            }
            // A missing record is filled with Vector3.one, and the button is reset to that scale.
            if (_originalButtonScales.TryGetValue(targetTransform, out Vector3 originalScale))
                targetTransform.localScale = originalScale;
            else {
                targetTransform.localScale = Vector3.one;
                Melon<Core>.Logger.Warning($"Original scale for {targetTransform.name} not found, resetting.");
                _originalButtonScales[targetTransform] = Vector3.one; // Store default if missing
            }
            object coroutine = MelonCoroutines.Start(AnimateButtonBounce(targetTransform));
            _runningBounceAnimations[targetTransform] = coroutine;
        }
        /// <summary>
        /// Scales the button in three phases using unscaled time, so it still plays when game time
        /// is paused: down to 90% over 0.06 s, up to 105% over 0.08 s, then back over 0.07 s.
        /// Example: scale 1 goes to 0.9, then 1.05, then 1.0, in about 0.21 s.
        /// </summary>
        static System.Collections.IEnumerator AnimateButtonBounce(Transform buttonTransform)
        {
            if (buttonTransform == null) yield break;
            if (!_originalButtonScales.TryGetValue(buttonTransform, out Vector3 originalScale)) {
                 originalScale = buttonTransform.localScale; // Use current if not stored
                 Melon<Core>.Logger.Warning($"Original scale missing during AnimateButtonBounce for {buttonTransform.name}. Using current.");
                 _originalButtonScales[buttonTransform] = originalScale; // Store it now
            }

            Vector3 targetScaleDown = originalScale * 0.90f;
            Vector3 targetScaleUp = originalScale * 1.05f;
            float timer = 0f; try {
                timer = 0f;
                // Each loop reads the transform again and quits quietly if the button was
                // destroyed. The exact end value is set after each loop, because the last Lerp
                // step stops just short of t = 1.
                while (timer < 0.06f) {
                    if (buttonTransform == null) yield break;
                    buttonTransform.localScale = Vector3.Lerp(originalScale, targetScaleDown, timer / 0.06f);
                    timer += Time.unscaledDeltaTime; yield return null;
                }
                if (buttonTransform == null) yield break;
                buttonTransform.localScale = targetScaleDown;
                timer = 0f;
                while (timer < 0.08f) {
                    if (buttonTransform == null) yield break;
                    buttonTransform.localScale = Vector3.Lerp(targetScaleDown, targetScaleUp, timer / 0.08f);
                    timer += Time.unscaledDeltaTime; yield return null;
                }
                if (buttonTransform == null) yield break;
                buttonTransform.localScale = targetScaleUp;
                timer = 0f;
                while (timer < 0.07f) {
                    if (buttonTransform == null) yield break;
                    buttonTransform.localScale = Vector3.Lerp(targetScaleUp, originalScale, timer / 0.07f);
                    // When the coroutine ends, by finishing or by yield break, the finally block
                    // restores the recorded scale if the button still exists and removes this
                    // button's entry from the running map.
                    timer += Time.unscaledDeltaTime; yield return null;
                }
            } finally { if (buttonTransform != null) buttonTransform.localScale = originalScale; _runningBounceAnimations.Remove(buttonTransform); }
        }
        #endregion
    }
}
