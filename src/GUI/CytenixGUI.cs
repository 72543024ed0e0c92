/*
 * Builds and drives a modal settings window for one Cytenix ward, using a prefab taken from the
 * loaded asset bundle. Init instantiates the prefab once, caches its child widgets by hierarchy
 * path and clones the weather chime panel into a second utility panel. It also wires slider,
 * toggle and button listeners that write directly to the ward held in s_activeWard. Show fills the
 * widgets from a ward without firing those listeners, lays the window out and opens it. A runner
 * component then calls Tick every frame to re-center once, keep player input locked, and close on
 * Escape, on another game menu or when the local player is gone. All state is static, so one
 * window edits one ward at a time; Close clears that ward and restores the cursor state that Open
 * saved.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace GalveNor.GUI
{
    /// <summary>
    /// Every member is static, so all callers share the one window, the one set of cached widgets
    /// and the one active ward.
    /// </summary>
    public class CytenixGUI
    {
        /// <summary>
        /// Set only as the last step of Init, so any early return leaves it false and the next Show
        /// tries Init again; InvalidateUiIfStale also clears it to force a rebuild.
        /// </summary>
        private static bool s_initialized = false;
        /// <summary>
        /// The instantiated prefab root, kept across scene loads; Show and Close switch it active
        /// and inactive to open and hide the window.
        /// </summary>
        private static GameObject s_wardGUI;

        /// <summary>
        /// Found by fixed paths under AegisRoot/AegisCanvas/Aegis in Init, so each of those paths
        /// must exist in the prefab.
        /// </summary>
        private static Text s_titleText;
        private static Slider s_radiusSlider;
        private static Text s_radiusText;
        private static Text s_limitText;

        /// <summary>
        /// Each toggle stands for one ActionType through the listener added in Init; Show sets them
        /// from the ward's public settings without firing those listeners.
        /// </summary>
        private static Toggle s_containerToggle;
        private static Toggle s_doorToggle;
        private static Toggle s_signToggle;
        private static Toggle s_itemStandToggle;
        private static Toggle s_harvestableToggle;
        private static Toggle s_fermenterToggle;
        private static Toggle s_beehiveToggle;
        private static Toggle s_productsToggle;
        private static Toggle s_cartsToggle;
        private static Toggle s_shipsToggle;
        private static Toggle s_weatherProtectionToggle;

        /// <summary>
        /// s_stormChimePanel is the prefab's own panel; s_utilityChimePanel is a runtime copy of it
        /// made by EnsureUtilityChimePanel, with its own read-out and arrow buttons.
        /// </summary>
        private static GameObject s_stormChimePanel;
        private static GameObject s_utilityChimePanel;
        private static Text s_stormChimeText;
        private static Text s_utilityChimeText;
        /// <summary>
        /// Description texts that CreateDescUnderPanel hangs below each chime panel;
        /// UpdateEffectPanel fills them.
        /// </summary>
        private static Text s_weatherDescText;
        private static Text s_utilityDescText;
        private static Button s_stormChimePrevButton;
        private static Button s_stormChimeNextButton;
        private static Button s_utilityChimePrevButton;
        private static Button s_utilityChimeNextButton;
        private static Button s_doneButton;

        /// <summary>
        /// Browse lists for the two chime panels. Index 0 always holds null, shown as "None", and
        /// the chimes the ward carries follow in a fixed order set by RefreshChimeEntries.
        /// </summary>
        private static List<Cytenix.ChimeType?> s_weatherEntries = new List<Cytenix.ChimeType?>();
        private static List<Cytenix.ChimeType?> s_utilityEntries = new List<Cytenix.ChimeType?>();
        /// <summary>
        /// Set at the end of every ApplyCenteredLayout pass.
        /// </summary>
        private static bool s_chimeLayoutDone;
        /// <summary>
        /// Makes SaveLayoutSnapshots capture prefab values once per build, before any layout change
        /// overwrites them.
        /// </summary>
        private static bool s_snapshotsSaved;
        /// <summary>
        /// Set by Show so that Tick runs ApplyCenteredLayout once more on the next frame.
        /// </summary>
        private static bool s_centerNextFrame;
        /// <summary>
        /// Limits the centering of Zone, Protections, Title and the decorations to one run per
        /// build, because those steps build on current positions.
        /// </summary>
        private static bool s_internalsWidened;
        /// <summary>Bump when Show-layout code changes; forces prefab GUI rebuild for existing.</summary>
        private const int UiLayoutVersion = 14;
        /// <summary>Extra width beyond measured parchment so features never hug the edge.</summary>
        private const float ContentExtraW = 0f;
        /// <summary>Horizontal shift for the whole prefab tree under AegisRoot (Title, Zone, Protections).</summary>
        private const float ContentShiftX = 0f;
        /// <summary>Lift the protections grid after centering (prefab shifts it a few pt off true center).</summary>
        private const float ProtectionsLiftY = 16f;
        /// <summary>Chime panels: centered, side by side, near the bottom of Aegis.</summary>
        private const float ChimeBottomY = 118f;
        /// <summary>
        /// Size of each chime panel, and the inset that WidenChimeInner applies inside a stretched
        /// Weather child.
        /// </summary>
        private const float ChimeWidth = 272f;
        private const float ChimeHeight = 88f;
        private const float ChimeGutter = 4f;
        /// <summary>Column X offsets from panel center (~left / right of parchment center).</summary>
        private const float ChimeColumnX = 138f;
        /// <summary>
        /// Lower bound for the parchment width before the 60 pt margin; it equals the two chime
        /// columns side by side (2 × 138 + 272 = 548).
        /// </summary>
        private const float ChimeRowSpan = 548f;
        /// <summary>
        /// Starts at 0, so on the first Show it differs from UiLayoutVersion and
        /// InvalidateUiIfStale runs its reset once before Init.
        /// </summary>
        private static int s_uiLayoutVersion;
        /// <summary>
        /// StormChime's anchoredPosition as captured by SaveLayoutSnapshots; it is set only when
        /// that snapshot is valid.
        /// </summary>
        private static Vector2 s_stormChimeOrigin;
        /// <summary>
        /// Prefab RectTransform values captured once per build. A default value has Valid false,
        /// which ApplyRt and ApplyCenteredLayout read as "no snapshot".
        /// </summary>
        private static RtSnap s_snapAegisRoot = default(RtSnap);
        private static RtSnap s_snapAegisCanvas = default(RtSnap);
        private static RtSnap s_snapAegis = default(RtSnap);
        private static RtSnap s_snapDonePanel = default(RtSnap);
        private static RtSnap s_snapStormChime = default(RtSnap);
        /// <summary>
        /// Positions in s_weatherEntries and s_utilityEntries. The Next and Prev handlers wrap them
        /// around, and UpdateChimeBrowsers resets any out-of-range value to 0.
        /// </summary>
        private static int s_weatherBrowseIndex;
        private static int s_utilityBrowseIndex;
        /// <summary>
        /// The ward being edited. Show sets it and Close clears it, and every change handler
        /// returns without doing anything while it is null.
        /// </summary>
        private static Cytenix s_activeWard;

        /// <summary>
        /// Open saves the cursor visibility and lock mode here when the window opens, and Close
        /// puts them back.
        /// </summary>
        private static bool s_isOpen;
        private static bool s_prevCursorVisible;
        private static CursorLockMode s_prevCursorLockState;

        /// <summary>
        /// Player members looked up by reflection in Init. Any of them can be null, and
        /// SetPlayerInputEnabled uses only the ones that were found.
        /// </summary>
        private static MethodInfo s_miSetTakeInput;
        private static MethodInfo s_miSetControlsEnabled;
        private static FieldInfo s_fTakeInput;
        private static FieldInfo s_fControlsEnabled;

        /// <summary>
        /// Read-only view of the open flag for other code in the assembly.
        /// </summary>
        internal static bool IsOpen => s_isOpen;

        // Status panel layout (runtime-built rows inside the Zone section).
        private const int StatusFontSize = 14;
        /// <summary>
        /// Row pitch for the status panel: EnsureStatusPanel places its rows 0, 21, 42 and 63 pt
        /// below the panel top.
        /// </summary>
        private const float StatusRowHeight = 21f;
        /// <summary>
        /// Status rows built at runtime. UpdateAllText fills these rows when s_statusPowerText is
        /// non-null and otherwise writes to the prefab's limit text.
        /// </summary>
        private static Text s_statusPowerText;
        private static Text s_statusAreaText;
        private static Text s_statusChimeText;
        private static Text s_statusOwnedText;
        /// <summary>
        /// s_statusBuilt marks a finished panel; the two Reported flags keep their diagnostic log
        /// lines to once per build.
        /// </summary>
        private static bool s_statusBuilt;
        private static bool s_statusFillReported;
        private static bool s_sizeReported;

        /// <summary>
        /// Builds the window once: it instantiates the prefab, finds the player input members,
        /// caches widgets, clones the utility panel, lays everything out and attaches listeners. If
        /// it returns early, s_initialized stays false.
        /// </summary>
        public static void Init()
        {
            // Once Init has succeeded, later calls return here, so listeners are never attached
            // twice to the same widgets.
            if (s_initialized)
            {
                return;
            }

            // Without loaded prefabs there is nothing to build; Show calls Assets.LoadAssets
            // before it gets here.
            if (Assets.s_prefabs == null)
            {
                UnityEngine.Debug.LogWarning("[Cytenix] CytenixGUI.Init called but Assets.s_prefabs is null (asset bundle not loaded?)");
                return;
            }

            // Only the first prefab whose name is exactly CytenixGUI is used.
            foreach (var item in Assets.s_prefabs)
            {
                if (item.name == "CytenixGUI")
                {
                    s_wardGUI = UnityEngine.Object.Instantiate(item);
                    break;
                }
            }
            if (s_wardGUI == null)
            {
                UnityEngine.Debug.LogWarning("[Cytenix] Could not find 'CytenixGUI' prefab in asset bundle.");
                return;
            }

            // Keeps the instance alive across scene changes; it starts hidden until Show activates
            // it.
            UnityEngine.Object.DontDestroyOnLoad(s_wardGUI);
            s_wardGUI.SetActive(false);

            // The runner's Update is what calls Tick. Unity does not call Update while its
            // GameObject is inactive, so Tick runs only while the window is shown.
            s_wardGUI.AddComponent<CytenixGUIRunner>();

            // Reflection fallbacks for input lock (Valheim version-dependent)
            s_miSetTakeInput = FindBoolSetterMethod(typeof(Player), new[] { "SetTakeInput", "SetInput", "SetPlayerInput" });
            // Each name list is tried in order and the first match wins: a method taking exactly
            // one bool, or a field of type bool. When nothing matches, the result is null and
            // input locking skips that member.
            s_miSetControlsEnabled = FindBoolSetterMethod(typeof(Player), new[] { "SetControlsEnabled", "SetControls", "SetControlEnabled", "SetEnableControls" });
            s_fTakeInput = FindBoolField(typeof(Player), new[] { "m_takeInput", "takeInput", "m_takeinput" });
            s_fControlsEnabled = FindBoolField(typeof(Player), new[] { "m_controlsEnabled", "controlsEnabled", "m_controlsenabled", "m_canMove", "m_canMoveInput" });

            var t = s_wardGUI.transform;

            // These Find paths are fixed, and GetComponent is called on the result directly, so
            // each path must exist in the prefab.
            s_titleText = t.Find("AegisRoot/AegisCanvas/Aegis/Title").GetComponent<Text>();
            s_radiusSlider = t.Find("AegisRoot/AegisCanvas/Aegis/Zone/RadiusSegment/RadiusSlider").GetComponent<Slider>();
            s_radiusText = t.Find("AegisRoot/AegisCanvas/Aegis/Zone/RadiusSegment/RadiusText").GetComponent<Text>();
            s_limitText = t.Find("AegisRoot/AegisCanvas/Aegis/Zone/LimitSegment/LimitText").GetComponent<Text>();

            s_containerToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/ContainerToggle").GetComponent<Toggle>();
            s_doorToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/DoorToggle").GetComponent<Toggle>();
            s_signToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/SignToggle").GetComponent<Toggle>();
            s_itemStandToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/ItemStandToggle").GetComponent<Toggle>();
            s_harvestableToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/HarvestableToggle").GetComponent<Toggle>();
            s_fermenterToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/FermenterToggle").GetComponent<Toggle>();
            s_beehiveToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/BeehiveToggle").GetComponent<Toggle>();
            s_productsToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/ProductsToggle").GetComponent<Toggle>();
            s_cartsToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/CartsToggle").GetComponent<Toggle>();
            s_shipsToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/ShipsToggle").GetComponent<Toggle>();
            s_weatherProtectionToggle = t.Find("AegisRoot/AegisCanvas/Aegis/Protections/WeatherProtectionToggle").GetComponent<Toggle>();

            // The panel's GameObject is kept so it can be cloned, re-parented and shown or hidden
            // as a whole.
            s_stormChimePanel = t.Find("AegisRoot/AegisCanvas/StormChime").gameObject;

            // Chime panels: name read-out + ◀▶ only.
            s_stormChimeText = t.Find("AegisRoot/AegisCanvas/StormChime/Weather/bkg/Text").GetComponent<Text>();
            // EnsureUtilityChimePanel looks up the same relative paths (Weather/bkg/Text,
            // Weather/Left, Weather/Right) inside its clone.
            s_stormChimePrevButton = t.Find("AegisRoot/AegisCanvas/StormChime/Weather/Left").GetComponent<Button>();
            s_stormChimeNextButton = t.Find("AegisRoot/AegisCanvas/StormChime/Weather/Right").GetComponent<Button>();

            // The Done button sits inside the parchment; ApplyCenteredLayout later pins its panel
            // to the bottom edge.
            s_doneButton = t.Find("AegisRoot/AegisCanvas/Aegis/Done_Button_Panel/Done").GetComponent<Button>();

            // Both labels stop best-fit sizing and wrap instead; a size of 0 or less would keep
            // the prefab's font size.
            FitLabel(s_stormChimeText, 14);
            FitLabel(s_limitText, 12);

            // The order matters. Snapshots are taken before any layout change, so they hold prefab
            // values. The clone is made before the description texts exist, so it does not copy
            // them. Titles are set before ApplyCenteredLayout, because CenterPanelTitle looks for
            // the exact title text.
            SaveLayoutSnapshots();
            EnsureUtilityChimePanel();
            // Restore prefab titles ("Weather Chime"); Utility clone must not show Weather copy.
            SetPanelTitle(s_stormChimePanel, "Weather Chime");
            SetPanelTitle(s_utilityChimePanel, "Utility Chime");
            ApplyCenteredLayout();

            // Only the storm panel arrows are wired here; the utility arrows got their handlers
            // when the clone was made.
            s_stormChimePrevButton.onClick.AddListener(PrevWeather);
            s_stormChimeNextButton.onClick.AddListener(NextWeather);
            s_doneButton.onClick.AddListener(HideGUI);

            // The lambda ignores the slider's value argument, because OnRadiusChanged reads
            // s_radiusSlider.value itself.
            s_radiusSlider.onValueChanged.AddListener(_ => OnRadiusChanged());
            // Every protection toggle sends its ActionType and new state to the same handler,
            // which writes it to the active ward.
            s_containerToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_CONTAINER, v));
            s_doorToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_DOOR, v));
            s_signToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_SIGN, v));
            s_itemStandToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_ITEMSTAND, v));
            s_harvestableToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_PICKABLE, v));
            s_fermenterToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_FERMENTER, v));
            s_beehiveToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_BEEHIVE, v));
            s_productsToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_PICKUP_FACTORY_OUTPUT, v));
            s_cartsToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_WAGON, v));
            s_shipsToggle.onValueChanged.AddListener(v => OnProtectionToggleChanged(Cytenix.ActionType.ACTION_USE_SHIP, v));
            // The weather protection toggle has its own handler, because turning it off also
            // resets the weather chime selection.
            s_weatherProtectionToggle.onValueChanged.AddListener(OnWeatherProtectionChanged);

            // Fresh, empty lists for this build; Show fills them through RefreshChimeEntries for
            // the chosen ward.
            s_weatherEntries = new List<Cytenix.ChimeType?>();
            s_utilityEntries = new List<Cytenix.ChimeType?>();

            // Reached only when every step above has succeeded.
            s_initialized = true;
        }

        /// <summary>
        /// Opens the window for ward, or closes it when it is already open for that same ward. It
        /// loads assets, rebuilds the UI if the layout version changed, initialises, fills the
        /// widgets without firing their listeners, lays out, activates the window and schedules one
        /// more layout pass for the next frame.
        /// </summary>
        public static void Show(Player player, Cytenix ward)
        {
            Assets.LoadAssets();
            // This must run before the s_initialized check, because it clears that flag when the
            // version changed and forces Init below to rebuild.
            InvalidateUiIfStale();

            if (!s_initialized)
            {
                Init();
            }

            // A failed Init leaves s_wardGUI null, so the window stays closed and only a warning
            // is logged.
            if (s_wardGUI == null || ward == null)
            {
                UnityEngine.Debug.LogWarning("[Cytenix] Config UI not ready (missing prefab or ward).");
                return;
            }

            // Invoke-style toggle: same ward + already open => close
            if (s_isOpen && s_activeWard == ward)
            {
                // Calling Show again for the open ward works as a toggle and closes the window.
                Close();
                return;
            }

            // The ward and its chime lists are set before any widget is filled, so handlers and
            // text updates refer to the new ward.
            s_activeWard = ward;
            // Open saves the cursor state, unlocks the cursor and blocks player input; if the
            // window is already open (another ward), it keeps the state saved earlier.
            RefreshChimeEntries(ward);
            Open();

            s_titleText.text = "Runic Skýla";

            // A maximum of zero or less becomes a 0..0 range, which pins the slider to 0.
            float max = LocalManager.GetMaxRadiusForCytenix(s_activeWard);
            if (max <= 0f)
            {
                max = 0f;
            }

            // The previous ward's value goes first, so the new range clamps nothing and does not
            // call OnRadiusChanged with it on this ward.
            s_radiusSlider.SetValueWithoutNotify(0f);
            s_radiusSlider.minValue = 0f;
            s_radiusSlider.maxValue = max;
            // Slider clamps the value to its range without telling the ward. For example, a ward
            // radius of 30 with a maximum of 20 shows 20, while the ward keeps 30 until the slider
            // is moved.
            s_radiusSlider.SetValueWithoutNotify(s_activeWard.GetRadius());

            // SetIsOnWithoutNotify keeps OnProtectionToggleChanged from firing and writing each
            // loaded value straight back to the ward.
            s_containerToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_CONTAINER));
            s_doorToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_DOOR));
            s_signToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_SIGN));
            s_itemStandToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_ITEMSTAND));
            s_harvestableToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_PICKABLE));
            s_fermenterToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_FERMENTER));
            s_beehiveToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_BEEHIVE));
            s_productsToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_PICKUP_FACTORY_OUTPUT));
            s_cartsToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_WAGON));
            s_shipsToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.ACTION_USE_SHIP));

            // Weather protection is loaded the same way, so OnWeatherProtectionChanged does not
            // reset the weather mode while the window opens.
            s_weatherProtectionToggle.SetIsOnWithoutNotify(s_activeWard.GetPublicSetting(Cytenix.ActionType.PROTECTION_WEATHER));

            // Picks the entries that match the ward's current chimes in the lists just rebuilt;
            // UpdateChimeBrowsers then draws the labels and descriptions.
            SelectEntriesForCurrent(ward);
            UpdateChimeBrowsers();
            SetChimePanelsVisible(true);
            // Text is filled before the layout pass and again after it, because
            // ApplyCenteredLayout can rebuild the status rows, which start empty.
            UpdateAllText();

            s_wardGUI.SetActive(true);
            // Moves the root after its siblings so it is drawn above them; any exception here is
            // ignored.
            try { s_wardGUI.transform.SetAsLastSibling(); } catch { }
            ApplyCenteredLayout();
            UpdateAllText();
            // Tick runs ApplyCenteredLayout once more on the next frame and then clears this flag.
            s_centerNextFrame = true;
        }

        /// <summary>
        /// Does nothing while the stored version matches. Otherwise it destroys the instance and
        /// clears every cached widget and build flag, so Init builds again from the prefab. Unity
        /// defers Destroy to the end of the frame, while Init creates the new instance right away.
        /// </summary>
        private static void InvalidateUiIfStale()
        {
            if (s_uiLayoutVersion == UiLayoutVersion) return;
            if (s_wardGUI != null)
            {
                UnityEngine.Object.Destroy(s_wardGUI);
            }
            s_wardGUI = null;
            s_initialized = false;
            s_snapshotsSaved = false;
            s_chimeLayoutDone = false;
            s_internalsWidened = false;
            s_utilityChimePanel = null;
            s_stormChimePanel = null;
            s_weatherDescText = null;
            s_utilityDescText = null;
            s_utilityChimeText = null;
            s_stormChimeText = null;
            s_statusBuilt = false;
            s_statusFillReported = false;
            s_sizeReported = false;
            s_statusPowerText = null;
            s_statusAreaText = null;
            s_statusChimeText = null;
            s_statusOwnedText = null;
            // Storing the version last means this reset runs once per version change, not on every
            // Show.
            s_uiLayoutVersion = UiLayoutVersion;
        }

        /// <summary>
        /// Moves forward with wrap-around and writes the new choice to the ward at once. With three
        /// entries, Next from index 2 goes to 0.
        /// </summary>
        private static void NextWeather()
        {
            if (s_weatherEntries.Count == 0) return;
            s_weatherBrowseIndex++;
            if (s_weatherBrowseIndex >= s_weatherEntries.Count) s_weatherBrowseIndex = 0;
            UpdateChimeBrowsers();
            ApplyWeatherSelection();
        }

        /// <summary>
        /// Moves back with wrap-around. With three entries, Prev from index 0 goes to 2; the choice
        /// is written to the ward at once.
        /// </summary>
        private static void PrevWeather()
        {
            if (s_weatherEntries.Count == 0) return;
            s_weatherBrowseIndex--;
            if (s_weatherBrowseIndex < 0) s_weatherBrowseIndex = s_weatherEntries.Count - 1;
            UpdateChimeBrowsers();
            ApplyWeatherSelection();
        }

        /// <summary>
        /// Same wrap-around as NextWeather, but on the utility list, and the result is applied
        /// through ApplyUtilitySelection.
        /// </summary>
        private static void NextUtility()
        {
            if (s_utilityEntries.Count == 0) return;
            s_utilityBrowseIndex++;
            if (s_utilityBrowseIndex >= s_utilityEntries.Count) s_utilityBrowseIndex = 0;
            UpdateChimeBrowsers();
            ApplyUtilitySelection();
        }

        /// <summary>
        /// Same wrap-around as PrevWeather, but on the utility list.
        /// </summary>
        private static void PrevUtility()
        {
            if (s_utilityEntries.Count == 0) return;
            s_utilityBrowseIndex--;
            if (s_utilityBrowseIndex < 0) s_utilityBrowseIndex = s_utilityEntries.Count - 1;
            UpdateChimeBrowsers();
            ApplyUtilitySelection();
        }

        /// <summary>
        /// Turns off best fit, wraps long text onto new lines and cuts off what does not fit
        /// vertically. A null label is ignored, and a fontSize of 0 or less keeps the current size.
        /// </summary>
        private static void FitLabel(Text text, int fontSize)
        {
            if (text == null) return;
            text.resizeTextForBestFit = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            if (fontSize > 0) text.fontSize = fontSize;
        }

        // Parchment-style palette for the runtime-built status rows (sampled from the
        // prefab's own labels/body text so the panel reads as part of the GUI).
        private static readonly Color StatusLabelColor = new Color(0.78f, 0.71f, 0.56f, 1f);
        private static readonly Color StatusValueColor = new Color(0.96f, 0.92f, 0.84f, 1f);

        /// <summary>Reuse an existing runtime row (GUI may be reinitialized mid-session,
        /// which resets the static refs and would otherwise add a second set of rows).</summary>
        private static Text MakeStatusRow(Transform parent, string name, float yOffset, float width, float height)
        {
            Text text;
            // Looks for an existing child by name first and re-enables it if found.
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                text = existing.GetComponent<Text>();
            }
            else
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                go.transform.SetParent(parent, false);
                text = go.GetComponent<Text>();
            }
            if (text == null)
            {
                // An existing child with that name but no Text component gives null; the caller
                // stores that as is.
                return null;
            }
            // Anchor and pivot sit at the parent's top-left, so yOffset counts down from the top
            // edge: a yOffset of 21 puts the row's top 21 pt below the panel top.
            RectTransform rt = text.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0f, -yOffset);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;

            // Takes the font from the radius text, then from the limit text; if neither exists,
            // the new Text keeps its default font.
            Text src = s_radiusText != null ? s_radiusText : s_limitText;
            if (src != null)
            {
                text.font = src.font;
            }
            text.resizeTextForBestFit = false;
            text.fontSize = StatusFontSize;
            text.fontStyle = FontStyle.Normal;
            text.color = StatusValueColor;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.lineSpacing = 1f;
            // Rich text must be on, because StatusRow and UpdateAllText put color tags in these
            // strings.
            text.supportRichText = true;
            // Not a raycast target, so the rows do not catch clicks meant for the widgets under
            // them.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>Build Power / Area left / Active / Carried rows in a panel
        /// anchored along the top of the Zone section.</summary>
        private static void EnsureStatusPanel(Transform aegis)
        {
            // Needs the parchment transform; it returns early if it is missing.
            if (aegis == null)
            {
                return;
            }
            Transform zone = aegis.Find("Zone");
            if (zone == null)
            {
                // Without a Zone child there are no status rows, and UpdateAllText falls back to
                // the limit text.
                Report("Zone NOT FOUND; status rows not built.");
                return;
            }
            // A healthy panel under the Zone is kept; otherwise it is rebuilt.
            if (s_statusBuilt
                && s_statusPowerText != null
                && s_statusPowerText.transform.IsChildOf(zone))
            {
                return;
            }
            // Clearing these flags marks the panel unbuilt and lets the fill report log again for
            // the new rows.
            s_statusBuilt = false;
            s_statusFillReported = false;

            // These dumps write only when the guiLayout logging option is on.
            DumpSection(aegis, "Aegis");
            DumpSection(zone, "Zone");

            // Prefab's own status strip is replaced by the runtime rows. Keep it hidden.
            Transform limit = zone.Find("LimitSegment");
            if (limit != null)
            {
                // Best fit is turned off on every text in the strip, inactive ones included,
                // before the strip is hidden.
                Text[] limitTexts = limit.GetComponentsInChildren<Text>(true);
                for (int li = 0; li < limitTexts.Length; li++)
                {
                    limitTexts[li].resizeTextForBestFit = false;
                }
                limit.gameObject.SetActive(false);
            }

            // A panel left from an earlier build is reused and re-enabled instead of adding a
            // second one.
            Transform existing = zone.Find("CytenixStatusPanel");
            GameObject rootGo;
            if (existing != null)
            {
                rootGo = existing.gameObject;
            }
            else
            {
                rootGo = new GameObject("CytenixStatusPanel", typeof(RectTransform));
            }
            rootGo.SetActive(true);
            rootGo.transform.SetParent(zone, false);
            RectTransform root = rootGo.GetComponent<RectTransform>();
            // Anchored at the top-center of Zone but pivoted at its own top-left, so the 250×100
            // panel starts 10 pt left of Zone's center and 48 pt below Zone's top.
            root.anchorMax = root.anchorMin = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(250f, 100f);
            root.anchoredPosition = new Vector2(-10f, -48f);
            root.localScale = Vector3.one;
            root.localRotation = Quaternion.identity;

            // Each row is 250 pt wide and 21 pt tall, placed at its offset from the panel top; an
            // existing row with the same name is reused.
            s_statusPowerText = MakeStatusRow(root.transform, "CytenixStatusPower", 0f, 250f, StatusRowHeight);
            s_statusAreaText = MakeStatusRow(root.transform, "CytenixStatusArea", StatusRowHeight, 250f, StatusRowHeight);
            s_statusChimeText = MakeStatusRow(root.transform, "CytenixStatusChimes", 42f, 250f, StatusRowHeight);
            // The last row is 42 pt tall, two row heights, so the carried list can wrap onto a
            // second line.
            s_statusOwnedText = MakeStatusRow(root.transform, "CytenixStatusOwned", 63f, 250f, 42f);

            RectTransform z = zone as RectTransform;
            // This line is always logged, not only with the guiLayout option; rows=FAILED means
            // the power row could not be made.
            Report(string.Format(
                "Status panel: zone={0} panel={1:0}x{2:0} at (-10,-48) rows={3}",
                z != null ? string.Format("{0:0}x{1:0}", z.rect.width, z.rect.height) : "?",
                250f,
                100f,
                s_statusPowerText != null ? "ok" : "FAILED"));
            s_statusBuilt = true;
        }

        /// <summary>
        /// Writes through Mod.Log when it exists; otherwise it writes to the Unity console with a
        /// "[Cytenix]" prefix.
        /// </summary>
        private static void Report(string message)
        {
            if (Mod.Log != null)
            {
                Mod.Log.LogInfo(message);
            }
            else
            {
                UnityEngine.Debug.Log("[Cytenix] " + message);
            }
        }

        /// <summary>
        /// Logs the section's size and anchors, any layout components on it, and up to three levels
        /// of children. It does nothing for a null root, and catches any exception.
        /// </summary>
        private static void DumpSection(Transform root, string label)
        {
            if (root == null)
            {
                return;
            }
            // The hierarchy dump stays behind the guiLayout flag so release logs stay readable.
            if (CytenixConfig.s_logGuiLayout == null || CytenixConfig.s_logGuiLayout.Value == false)
            {
                return;
            }
            try
            {
                var sb = new StringBuilder();
                var rt0 = root as RectTransform;
                // Transforms that are not RectTransforms get no size or anchor part.
                string own = rt0 != null
                    ? string.Format(" [{0:0}x{1:0}] anch=({2:0.##},{3:0.##})-({4:0.##},{5:0.##})",
                        rt0.rect.width, rt0.rect.height,
                        rt0.anchorMin.x, rt0.anchorMin.y, rt0.anchorMax.x, rt0.anchorMax.y)
                    : "";
                if (root.GetComponent<LayoutGroup>() != null)
                {
                    own += " +LayoutGroup";
                }
                if (root.GetComponent<ContentSizeFitter>() != null)
                {
                    own += " +ContentSizeFitter";
                }
                sb.Append("[Cytenix] GUI section '" + label + "'" + own + ":");
                Describe(root, 1, sb);
                Report(sb.ToString());
            }
            catch { /* diagnostics must never break the panel */ }
        }

        /// <summary>
        /// Appends one indented line per child, two spaces per level, and recurses while depth is
        /// below 3. So children of a root called with depth 1 appear at levels 1, 2 and 3.
        /// </summary>
        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            foreach (Transform child in t)
            {
                var txt = child.GetComponent<Text>();
                var rt = child as RectTransform;
                string size = rt != null
                    ? string.Format("{0:0}x{1:0}", rt.rect.width, rt.rect.height)
                    : "-";
                // Newlines in label text are escaped so each child stays on one line of the log.
                string content = txt != null
                    ? string.Format(" text=\"{0}\" size={1} bestFit={2}",
                        (txt.text ?? "").Replace("\n", "\\n"), txt.fontSize, txt.resizeTextForBestFit)
                    : "";
                // Surface layout drivers that could keep widening / shifting a row
                // after we've laid it out.
                string drivers = "";
                if (child.GetComponent<LayoutGroup>() != null)
                {
                    drivers += " +LayoutGroup";
                }
                if (child.GetComponent<ContentSizeFitter>() != null)
                {
                    drivers += " +ContentSizeFitter";
                }
                if (child.GetComponent<LayoutElement>() != null)
                {
                    drivers += " +LayoutElement";
                }
                var img = child.GetComponent<Image>();
                if (img != null)
                {
                    drivers += string.Format(
                        " +Image(sprite={0},aspect={1},type={2})",
                        img.sprite != null ? img.sprite.name : "none",
                        img.preserveAspect,
                        img.type);
                }
                if (!child.gameObject.activeSelf)
                {
                    drivers += " (inactive)";
                }
                // Each line has the name, the size, the layout components or Image settings,
                // "(inactive)" when switched off, and then the text details.
                sb.Append("\n" + new string(' ', depth * 2) + child.name + " [" + size + "]" + drivers + content);
                if (depth < 3)
                {
                    Describe(child, depth + 1, sb);
                }
            }
        }

        /// <summary>
        /// Wraps the label in a color tag built from StatusLabelColor. ToHtmlStringRGB gives six
        /// hex digits with no alpha, so the result looks like
        /// "&lt;color=#RRGGBB&gt;Power&lt;/color&gt;  75%".
        /// </summary>
        private static string StatusRow(string label, string value)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(StatusLabelColor) + ">" + label + "</color>  " + value;
        }

        /// <summary>
        /// Switches both chime panels on or off together, skipping either one if it is missing.
        /// </summary>
        private static void SetChimePanelsVisible(bool visible)
        {
            if (s_stormChimePanel != null)
            {
                s_stormChimePanel.SetActive(visible);
            }
            if (s_utilityChimePanel != null)
            {
                s_utilityChimePanel.SetActive(visible);
            }
        }

        /// <summary>
        /// Gives panel its title. The first text (inactive ones too) whose trimmed content contains
        /// Chime, Weather, Storm, Utility or Applied gets the new title, and the search stops
        /// there. The panel's read-out and both description texts are skipped, so the browsed chime
        /// name is never overwritten. The clone starts with the storm panel's title, so this is
        /// what relabels it.
        /// </summary>
        private static void SetPanelTitle(GameObject panel, string title)
        {
            if (panel == null || string.IsNullOrEmpty(title)) return;
            Text activeLabel = panel == s_stormChimePanel ? s_stormChimeText : s_utilityChimeText;
            Text[] all = panel.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Text t = all[i];
                if (t == activeLabel) continue;
                if (t == s_weatherDescText || t == s_utilityDescText) continue;
                string cur = t.text != null ? t.text.Trim() : "";
                if (cur.Length == 0) continue;
                bool looksLikeTitle = cur.IndexOf("Chime", StringComparison.OrdinalIgnoreCase) >= 0
                    || cur.IndexOf("Weather", StringComparison.OrdinalIgnoreCase) >= 0
                    || cur.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0
                    || cur.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0
                    || cur.IndexOf("Applied", StringComparison.OrdinalIgnoreCase) >= 0;
                if (looksLikeTitle)
                {
                    t.text = title;
                    return;
                }
            }
        }

        /// <summary>
        /// Copies every RectTransform value ApplyRt needs. A null transform, or one without a
        /// RectTransform, returns the default struct with Valid false.
        /// </summary>
        private static RtSnap CaptureRt(Transform t)
        {
            var snap = default(RtSnap);
            if (t == null) return snap;
            var rt = t.GetComponent<RectTransform>();
            if (rt == null) return snap;
            snap.Valid = true;
            snap.AnchorMin = rt.anchorMin;
            snap.AnchorMax = rt.anchorMax;
            snap.Pivot = rt.pivot;
            snap.AnchoredPosition = rt.anchoredPosition;
            snap.SizeDelta = rt.sizeDelta;
            snap.OffsetMin = rt.offsetMin;
            snap.OffsetMax = rt.offsetMax;
            snap.LocalPosition = rt.localPosition;
            snap.LocalScale = rt.localScale;
            return snap;
        }

        /// <summary>
        /// Writes a snapshot back. Anchors and pivot go first so the size and offset values are
        /// read against them, and localPosition is written last, so its captured value decides the
        /// final position. Invalid snapshots and missing targets are ignored.
        /// </summary>
        private static void ApplyRt(Transform t, RtSnap snap)
        {
            if (!snap.Valid || t == null) return;
            var rt = t.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = snap.AnchorMin;
            rt.anchorMax = snap.AnchorMax;
            rt.pivot = snap.Pivot;
            rt.sizeDelta = snap.SizeDelta;
            rt.offsetMin = snap.OffsetMin;
            rt.offsetMax = snap.OffsetMax;
            rt.anchoredPosition = snap.AnchoredPosition;
            rt.localPosition = snap.LocalPosition;
            rt.localScale = snap.LocalScale;
        }

        /// <summary>
        /// Runs once per build, from Init, before ApplyCenteredLayout changes anything, so every
        /// snapshot holds the prefab's own values.
        /// </summary>
        private static void SaveLayoutSnapshots()
        {
            if (s_snapshotsSaved || s_wardGUI == null) return;

            var t = s_wardGUI.transform;
            s_snapAegisRoot = CaptureRt(t.Find("AegisRoot"));
            s_snapAegisCanvas = CaptureRt(t.Find("AegisRoot/AegisCanvas"));
            s_snapAegis = CaptureRt(t.Find("AegisRoot/AegisCanvas/Aegis"));
            s_snapDonePanel = CaptureRt(t.Find("AegisRoot/AegisCanvas/Aegis/Done_Button_Panel"));
            s_snapStormChime = CaptureRt(t.Find("AegisRoot/AegisCanvas/StormChime"));
            if (s_snapStormChime.Valid)
            {
                // The storm panel's origin is recorded only when its snapshot is valid.
                s_stormChimeOrigin = s_snapStormChime.AnchoredPosition;
            }
            s_snapshotsSaved = true;
        }

        /// <summary>
        /// Puts AegisRoot, the canvas, the parchment and the Done panel back to their snapshots,
        /// and moves both chime panels back under the canvas. Only the storm panel has a snapshot,
        /// so the utility panel keeps its current rect. It does nothing before snapshots have been
        /// saved.
        /// </summary>
        private static void RestorePrefabLayout()
        {
            if (!s_snapshotsSaved || s_wardGUI == null) return;

            var t = s_wardGUI.transform;
            var canvas = t.Find("AegisRoot/AegisCanvas");
            ApplyRt(t.Find("AegisRoot"), s_snapAegisRoot);
            ApplyRt(canvas, s_snapAegisCanvas);
            ApplyRt(t.Find("AegisRoot/AegisCanvas/Aegis"), s_snapAegis);
            ApplyRt(t.Find("AegisRoot/AegisCanvas/Aegis/Done_Button_Panel"), s_snapDonePanel);

            if (canvas != null)
            {
                if (s_stormChimePanel != null)
                {
                    s_stormChimePanel.transform.SetParent(canvas, false);
                }
                if (s_utilityChimePanel != null)
                {
                    s_utilityChimePanel.transform.SetParent(canvas, false);
                }
            }
            ApplyRt(s_stormChimePanel != null ? s_stormChimePanel.transform : null, s_snapStormChime);
        }

        /// <summary>
        /// Makes the utility panel by cloning the storm panel under the same parent, finds its
        /// read-out and arrows by the same relative paths, and gives them their own settings and
        /// handlers. It runs once per build and needs the storm panel to exist.
        /// </summary>
        private static void EnsureUtilityChimePanel()
        {
            if (s_utilityChimePanel != null) return;
            if (s_stormChimePanel == null) return;

            s_utilityChimePanel = UnityEngine.Object.Instantiate(
                s_stormChimePanel,
                s_stormChimePanel.transform.parent);
            // The clone is renamed; its title text is still the storm panel's until SetPanelTitle
            // changes it.
            s_utilityChimePanel.name = "UtilityChime";

            var t = s_utilityChimePanel.transform;
            var textT = t.Find("Weather/bkg/Text");
            var leftT = t.Find("Weather/Left");
            var rightT = t.Find("Weather/Right");
            if (textT != null) s_utilityChimeText = textT.GetComponent<Text>();
            if (leftT != null) s_utilityChimePrevButton = leftT.GetComponent<Button>();
            if (rightT != null) s_utilityChimeNextButton = rightT.GetComponent<Button>();

            // Same as stock UI: short read-out + arrows.
            FitLabel(s_utilityChimeText, 14);
            // The read-out is set to one centered line at size 15; ApplyCenteredLayout later sets
            // it to 16.
            if (s_utilityChimeText != null)
            {
                s_utilityChimeText.alignment = TextAnchor.MiddleCenter;
                s_utilityChimeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                s_utilityChimeText.verticalOverflow = VerticalWrapMode.Truncate;
                s_utilityChimeText.fontSize = 15;
            }

            if (s_utilityChimePrevButton != null)
            {
                // The clone's arrows end up with only the utility handlers. Init adds the weather
                // handlers to the storm arrows after this clone already exists.
                s_utilityChimePrevButton.onClick.RemoveAllListeners();
                s_utilityChimePrevButton.onClick.AddListener(PrevUtility);
            }
            if (s_utilityChimeNextButton != null)
            {
                s_utilityChimeNextButton.onClick.RemoveAllListeners();
                s_utilityChimeNextButton.onClick.AddListener(NextUtility);
            }
        }

        /// <summary>
        /// The main layout pass, run from Init, from Show, and on the frame after Show. It makes
        /// every canvas an overlay, stretches the containers, resizes and centers the parchment,
        /// builds the status rows, puts both chime panels at the bottom, pins Done and adds the
        /// description texts. Sizes come from snapshots rather than the live rect, so running it
        /// again gives the same result.
        /// </summary>
        private static void ApplyCenteredLayout()
        {
            if (s_wardGUI == null) return;
            if (s_stormChimePanel == null || s_utilityChimePanel == null)
            {
                // Prefab not wired yet (Init may have failed) — don't half-re-parent.
                return;
            }

            var root = s_wardGUI.transform;
            var aegisRoot = root.Find("AegisRoot");
            var canvas = root.Find("AegisRoot/AegisCanvas");
            var aegis = root.Find("AegisRoot/AegisCanvas/Aegis");
            if (aegis == null) return;

            // Every canvas, inactive ones included, becomes a screen overlay with override sorting
            // at order 5000, so the window draws above overlay canvases with a lower order.
            foreach (var c in s_wardGUI.GetComponentsInChildren<Canvas>(true))
            {
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.overrideSorting = true;
                c.sortingOrder = 5000;
            }

            // The prefab root, AegisRoot and AegisCanvas are made to fill their parents exactly,
            // so the parchment is centered on the whole screen.
            StretchFull(root);
            StretchFull(aegisRoot);
            StretchFull(canvas);

            var parchment = aegis.GetComponent<RectTransform>();
            if (parchment == null) return;

            // Session baseline only — never re-read parchment.sizeDelta here (we
            // apply deltas; re-reading causes drift).
            Vector2 baseline = s_snapAegis.Valid
                ? s_snapAegis.SizeDelta
                : parchment.sizeDelta;
            // If a snapshot dimension is under 50 (as happens with stretched anchors, where
            // sizeDelta is relative), the rendered rect is used instead. If that is still under
            // 50, a fallback of 720 wide or 900 tall is used for that axis.
            if (Mathf.Abs(baseline.x) < 50f || Mathf.Abs(baseline.y) < 50f)
            {
                var r = parchment.rect;
                baseline = new Vector2(Mathf.Abs(r.width), Mathf.Abs(r.height));
            }
            if (baseline.x < 50f) baseline.x = 720f;
            if (baseline.y < 50f) baseline.y = 900f;

            // Parchment widens so both chime panels fit side by side.
            float wFull = Mathf.Max(baseline.x + ContentExtraW, ChimeRowSpan) + 60f;
            // Worked numbers: a baseline of 720×900 gives a width of max(720 + 0, 548) + 60 = 780
            // and a height of 940. A baseline 400 wide gives 548 + 60 = 608.
            var size = new Vector2(wFull, baseline.y + 40f);
            // Center anchors, center pivot and a zero position put the parchment in the middle of
            // the canvas.
            parchment.anchorMin = parchment.anchorMax = new Vector2(0.5f, 0.5f);
            parchment.pivot = new Vector2(0.5f, 0.5f);
            parchment.sizeDelta = size;
            parchment.anchoredPosition = Vector2.zero;
            parchment.localScale = Vector3.one;
            parchment.localRotation = Quaternion.identity;

            // The parchment size is logged once per build.
            if (!s_sizeReported)
            {
                s_sizeReported = true;
                var parImg = parchment.GetComponent<Image>();
                Report(string.Format(
                    "Parchment {0:0}x{1:0}; contentExtra={2:0} chimeSpan={3:0}{4}",
                    size.x, size.y, ContentExtraW, ChimeRowSpan,
                    parImg != null
                        ? string.Format(" image preserveAspect={0} type={1}", parImg.preserveAspect, parImg.type)
                        : " (no Image on Aegis)"));
            }
            // CenterOnParchment adds liftY to the current position, so a second run would raise
            // Protections another 16 pt; this flag keeps these steps to one run per build.
            if (!s_internalsWidened)
            {
                WidenCenteredChild(aegis, "Zone", 0f, 0f);
                WidenCenteredChild(aegis, "Protections", 0f, 0f);
                CenterChildX(aegis, "Bkg");
                CenterChildX(aegis, "Darken");
                CenterChildX(aegis, "BraidLineTop");
                CenterOnParchment(aegis, "Zone");
                CenterOnParchment(aegis, "Protections", ProtectionsLiftY);
                CenterOnParchment(aegis, "Title");
                s_internalsWidened = true;
            }

            // The radius read-out is set to size 16 with wrapping on every pass.
            FitLabel(s_radiusText, 16);
            EnsureStatusPanel(aegis);

            // SetParent with worldPositionStays false keeps local values; PlaceBottomColumn then
            // sets the rect in parchment space.
            s_stormChimePanel.transform.SetParent(aegis, false);
            s_utilityChimePanel.transform.SetParent(aegis, false);

            var stormRt = s_stormChimePanel.GetComponent<RectTransform>();
            var utilityRt = s_utilityChimePanel.GetComponent<RectTransform>();
            var chimeSize = new Vector2(ChimeWidth, ChimeHeight);
            // Worked numbers: the centers are at x = −138 and +138, and each panel is 272 wide, so
            // they span −274..−2 and 2..274 with a 4 pt gap in the middle. Their bottoms sit 118
            // pt above the parchment's bottom edge.
            PlaceBottomColumn(stormRt, -ChimeColumnX, ChimeBottomY, chimeSize);
            PlaceBottomColumn(utilityRt, ChimeColumnX, ChimeBottomY, chimeSize);

            WidenChimeInner(s_stormChimePanel);
            WidenChimeInner(s_utilityChimePanel);
            CenterPanelTitle(s_stormChimePanel);
            CenterPanelTitle(s_utilityChimePanel);

            // DONE in the bottom strip, not floating far below the hanger box.
            var donePanel = aegis.Find("Done_Button_Panel");
            // The Done panel uses the size from its snapshot and is anchored and pivoted at the
            // parchment's bottom-center.
            if (donePanel != null)
            {
                var doneRt = donePanel.GetComponent<RectTransform>();
                if (doneRt != null)
                {
                    Vector2 doneSize = s_snapDonePanel.Valid
                        ? s_snapDonePanel.SizeDelta
                        : doneRt.sizeDelta;
                    doneRt.anchorMin = doneRt.anchorMax = new Vector2(0.5f, 0f);
                    doneRt.pivot = new Vector2(0.5f, 0f);
                    // A snapshot width of 1 or less is not applied, so the panel keeps its current
                    // sizeDelta.
                    if (Mathf.Abs(doneSize.x) > 1f)
                    {
                        doneRt.sizeDelta = doneSize;
                    }
                    // Sits 14 pt above the bottom edge and is moved to the last sibling, so it
                    // draws over the other parchment children.
                    doneRt.anchoredPosition = new Vector2(0f, 14f);
                    doneRt.SetAsLastSibling();
                }
            }

            // Both read-outs end up the same: one centered line at size 16, overriding the sizes
            // set in Init and EnsureUtilityChimePanel.
            if (s_stormChimeText != null)
            {
                s_stormChimeText.alignment = TextAnchor.MiddleCenter;
                s_stormChimeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                s_stormChimeText.verticalOverflow = VerticalWrapMode.Truncate;
                s_stormChimeText.fontSize = 16;
            }
            if (s_utilityChimeText != null)
            {
                s_utilityChimeText.alignment = TextAnchor.MiddleCenter;
                s_utilityChimeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                s_utilityChimeText.verticalOverflow = VerticalWrapMode.Truncate;
                s_utilityChimeText.fontSize = 16;
            }

            // Reuses the description child if it exists, otherwise creates it; its placement and
            // style are set again on every pass.
            s_weatherDescText = CreateDescUnderPanel(s_stormChimePanel, "WeatherDesc");
            s_utilityDescText = CreateDescUnderPanel(s_utilityChimePanel, "UtilityDesc");

            s_chimeLayoutDone = true;
            // Forces a canvas rebuild now, so later reads of rect sizes already see this layout.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Grows a named child by extraW and extraH. It does nothing if the parent, the name, the
        /// child or its RectTransform is missing.
        /// </summary>
        private static void WidenCenteredChild(Transform parent, string childName, float extraW, float extraH)
        {
            if (parent == null || string.IsNullOrEmpty(childName)) return;
            var child = parent.Find(childName);
            if (child == null) return;
            var rt = child.GetComponent<RectTransform>();
            if (rt == null) return;

            // Horizontally stretched children grow through their offsets; others through sizeDelta.
            if (rt.anchorMin.x <= 0.05f && rt.anchorMax.x >= 0.95f)
            {
                // A child stretched across the parent (anchors within 0.05 of each edge) grows
                // through its offsets, split in half per side: an extraW of 20 moves the left edge
                // 10 left and the right edge 10 right.
                rt.offsetMin = new Vector2(rt.offsetMin.x - extraW * 0.5f, rt.offsetMin.y - extraH * 0.5f);
                rt.offsetMax = new Vector2(rt.offsetMax.x + extraW * 0.5f, rt.offsetMax.y + extraH * 0.5f);
                return;
            }

            // A child that is not stretched grows through sizeDelta, around its pivot.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x + extraW, rt.sizeDelta.y + extraH);
        }

        /// <summary>
        /// Re-anchors a child to the horizontal center of its parent and moves it onto
        /// the center line, keeping its vertical placement.
        /// </summary>
        private static void CenterChildX(Transform parent, string childName)
        {
            // A missing child or a missing RectTransform is ignored.
            var child = parent.Find(childName);
            var rt = child != null ? child.GetComponent<RectTransform>() : null;
            if (rt == null) return;

            // The world position is saved before the anchors and pivot change and written back
            // afterwards, so the element does not jump; only then is x set to the center line.
            var worldPos = rt.position;
            rt.pivot = new Vector2(0.5f, rt.pivot.y);
            rt.anchorMin = new Vector2(0.5f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(0.5f, rt.anchorMax.y);
            rt.position = worldPos;
            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
        }

        /// <summary>
        /// Like CenterChildX, but both anchors go to the parent's top-center (0.5, 1). It keeps the
        /// vertical placement and adds liftY, so a positive value moves the child up.
        /// </summary>
        private static void CenterOnParchment(Transform aegis, string childName, float liftY = 0f)
        {
            var child = aegis.Find(childName);
            var rt = child != null ? child.GetComponent<RectTransform>() : null;
            if (rt == null) return;

            // Writing the world position back after re-anchoring keeps the child where it was,
            // before x is reset and the lift is added.
            var worldPos = rt.position;
            rt.pivot = new Vector2(0.5f, rt.pivot.y);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.position = worldPos;
            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y + liftY);
        }

        /// <summary>
        /// Finds the text whose trimmed content exactly matches the title SetPanelTitle wrote, and
        /// centers it across the panel. It depends on Init having set the titles before the first
        /// layout pass; without a match nothing changes.
        /// </summary>
        private static void CenterPanelTitle(GameObject panel)
        {
            if (panel == null) return;
            var panelRt = panel.GetComponent<RectTransform>();
            if (panelRt == null) return;
            string want = panel == s_stormChimePanel ? "Weather Chime" : "Utility Chime";
            var texts = panel.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                var t = texts[i];
                if (t.text == null || !string.Equals(t.text.Trim(), want, StringComparison.Ordinal)) continue;
                var rt = t.rectTransform;
                rt.anchorMin = new Vector2(0.5f, rt.anchorMin.y);
                rt.anchorMax = new Vector2(0.5f, rt.anchorMax.y);
                rt.pivot = new Vector2(0.5f, rt.pivot.y);
                // The title is 8 pt narrower than the panel: 272 − 8 = 264 once PlaceBottomColumn
                // has sized the panel.
                rt.sizeDelta = new Vector2(panelRt.rect.width - 8f, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
                t.alignment = TextAnchor.MiddleCenter;
                break;
            }
        }

        /// <summary>
        /// Adjusts the panel's Weather child: a stretched child gets a 4 pt inset on both sides;
        /// any other child is made at least 300 wide (272 + 28).
        /// </summary>
        private static void WidenChimeInner(GameObject panel)
        {
            if (panel == null) return;
            var weather = panel.transform.Find("Weather");
            if (weather == null) return;
            var rt = weather.GetComponent<RectTransform>();
            if (rt == null) return;
            if (rt.anchorMin.x <= 0.05f && rt.anchorMax.x >= 0.95f)
            {
                rt.offsetMin = new Vector2(ChimeGutter, rt.offsetMin.y);
                rt.offsetMax = new Vector2(-ChimeGutter, rt.offsetMax.y);
                return;
            }
            // Max keeps a Weather child that is already wider than 300 at its width.
            rt.sizeDelta = new Vector2(Mathf.Max(rt.sizeDelta.x, ChimeWidth + 28f), rt.sizeDelta.y);
        }

        /// <summary>
        /// Anchors and pivots rt at the parent's bottom-center, so x is measured from the center
        /// line and yFromBottom from the bottom edge. It also sets the size and resets the scale.
        /// </summary>
        private static void PlaceBottomColumn(RectTransform rt, float x, float yFromBottom, Vector2 size)
        {
            if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = size;
            rt.anchoredPosition = new Vector2(x, yFromBottom);
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Makes t fill its parent exactly, with zero offsets, a centered pivot, unit scale and no
        /// rotation.
        /// </summary>
        private static void StretchFull(Transform t)
        {
            if (t == null) return;
            var rt = t.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Runs the full ApplyCenteredLayout pass.
        /// </summary>
        private static void LayoutChimeSection()
        {
            ApplyCenteredLayout();
        }

        /// <summary>
        /// Runs the full ApplyCenteredLayout pass.
        /// </summary>
        private static void CenterConfigPopup()
        {
            ApplyCenteredLayout();
        }

        /// <summary>
        /// Returns the named description text under panel, creating it if needed, and returns null
        /// if the panel is null or the child has no Text. It hangs below the panel: anchored at the
        /// bottom-center with its pivot at its own top, 4 pt down, 320 wide (272 + 48) and 56 tall,
        /// so it reaches 24 pt past each side of the panel.
        /// </summary>
        private static Text CreateDescUnderPanel(GameObject panel, string name)
        {
            if (panel == null) return null;
            Text text;
            var existing = panel.transform.Find(name);
            if (existing != null)
            {
                text = existing.GetComponent<Text>();
            }
            else
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                go.transform.SetParent(panel.transform, false);
                text = go.GetComponent<Text>();
            }
            if (text == null) return null;

            var rt = text.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -4f);
            rt.sizeDelta = new Vector2(ChimeWidth + 48f, 56f);
            // Description below the title plate should read as parchment ink (not crisp white).
            Text src = s_stormChimeText != null ? s_stormChimeText : s_limitText;
            // Takes the font from the storm read-out, then from the limit text, with a
            // parchment-toned color; with neither source it keeps the default font in white.
            if (src != null)
            {
                text.font = src.font;
                text.fontStyle = FontStyle.Normal;
                text.color = new Color(0.88f, 0.82f, 0.68f, 1f);
            }
            else
            {
                text.color = Color.white;
            }
            text.fontSize = 13;
            text.alignment = TextAnchor.UpperCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.lineSpacing = 1.05f;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Rebuilds both browse lists for ward. Each starts with null ("None"), followed by only
        /// the chimes the ward carries, in the fixed order below. A ward carrying cooking and
        /// warmth gives the utility list [null, CHIME_COOKING, CHIME_WARMTH].
        /// </summary>
        private static void RefreshChimeEntries(Cytenix ward)
        {
            s_weatherEntries.Clear();
            s_utilityEntries.Clear();
            s_weatherEntries.Add(null);
            s_utilityEntries.Add(null);

            // A null ward leaves both lists holding only the None entry.
            if (ward == null) return;

            var utilityOrder = new[]
            {
                Cytenix.ChimeType.CHIME_FARMING,
                Cytenix.ChimeType.CHIME_COOKING,
                Cytenix.ChimeType.CHIME_COMFORT,
                Cytenix.ChimeType.CHIME_INDUSTRY,
                Cytenix.ChimeType.CHIME_VIGOUR,
                Cytenix.ChimeType.CHIME_WARMTH,
                Cytenix.ChimeType.CHIME_EMBERS
            };
            for (int i = 0; i < utilityOrder.Length; i++)
            {
                if (ward.HasChime(utilityOrder[i])) s_utilityEntries.Add(utilityOrder[i]);
            }

            var weatherOrder = new[]
            {
                Cytenix.ChimeType.CHIME_CLEAR,
                Cytenix.ChimeType.CHIME_SNOW,
                Cytenix.ChimeType.CHIME_SNOWSTORM,
                Cytenix.ChimeType.CHIME_STORM,
                Cytenix.ChimeType.CHIME_MISTLANDS_STORM,
                Cytenix.ChimeType.CHIME_ASHRAIN
            };
            for (int i = 0; i < weatherOrder.Length; i++)
            {
                if (ward.HasChime(weatherOrder[i])) s_weatherEntries.Add(weatherOrder[i]);
            }
        }

        /// <summary>
        /// Points both browsers at the ward's current choices, with None (index 0) as the default.
        /// The utility chime is matched directly. The weather setting is stored as a mode, so the
        /// first s_weatherChimeMap key with that mode that is in the weather list is used.
        /// </summary>
        private static void SelectEntriesForCurrent(Cytenix ward)
        {
            s_weatherBrowseIndex = 0;
            s_utilityBrowseIndex = 0;
            if (ward == null) return;

            var utility = ward.GetActiveUtilityChime();
            if (utility.HasValue)
            {
                // IndexOf compares the nullable values. A chime the ward no longer carries is not
                // in the list, so the index stays 0.
                int ui = s_utilityEntries.IndexOf(utility);
                if (ui >= 0) s_utilityBrowseIndex = ui;
            }

            var mode = ward.GetWeatherMode();
            // WEATHER_NONE, or a mode whose chime is not in the list, leaves the weather browser
            // on None.
            if (mode == PerkConfig.WeatherMode.WEATHER_NONE) return;
            foreach (var kv in Cytenix.s_weatherChimeMap)
            {
                if (kv.Value != mode) continue;
                int wi = s_weatherEntries.IndexOf(kv.Key);
                if (wi >= 0)
                {
                    s_weatherBrowseIndex = wi;
                    return;
                }
            }
        }

        /// <summary>
        /// null is shown as "None"; any other entry uses PerkConfig's display name.
        /// </summary>
        private static string EntryLabel(Cytenix.ChimeType? entry)
        {
            if (!entry.HasValue)
            {
                return "None";
            }
            return PerkConfig.GetChimeDisplayName(entry.Value);
        }

        /// <summary>
        /// Draws each browser's current entry and then refreshes the descriptions. An out-of-range
        /// index is first reset to 0; for example, after the lists shrink from four entries to two,
        /// index 3 becomes 0.
        /// </summary>
        private static void UpdateChimeBrowsers()
        {
            if (s_stormChimeText != null)
            {
                if (s_weatherBrowseIndex < 0 || s_weatherBrowseIndex >= s_weatherEntries.Count)
                {
                    s_weatherBrowseIndex = 0;
                }
                Cytenix.ChimeType? wEntry = s_weatherEntries.Count > 0
                    ? s_weatherEntries[s_weatherBrowseIndex]
                    : null;
                s_stormChimeText.text = EntryLabel(wEntry);
            }

            if (s_utilityChimeText != null)
            {
                if (s_utilityBrowseIndex < 0 || s_utilityBrowseIndex >= s_utilityEntries.Count)
                {
                    s_utilityBrowseIndex = 0;
                }
                Cytenix.ChimeType? uEntry = s_utilityEntries.Count > 0
                    ? s_utilityEntries[s_utilityBrowseIndex]
                    : null;
                s_utilityChimeText.text = EntryLabel(uEntry);
            }

            UpdateEffectPanel();
        }

        /// <summary>
        /// Fills the two description texts from the browsed entries and from whether the ward is
        /// active. It checks the indexes again itself, so it is safe to call when the lists have
        /// just changed.
        /// </summary>
        private static void UpdateEffectPanel()
        {
            bool active = s_activeWard != null && s_activeWard.IsActive();

            Cytenix.ChimeType? utility = null;
            if (s_utilityEntries.Count > 0
                && s_utilityBrowseIndex >= 0
                && s_utilityBrowseIndex < s_utilityEntries.Count)
            {
                utility = s_utilityEntries[s_utilityBrowseIndex];
            }
            Cytenix.ChimeType? weather = null;
            if (s_weatherEntries.Count > 0
                && s_weatherBrowseIndex >= 0
                && s_weatherBrowseIndex < s_weatherEntries.Count)
            {
                weather = s_weatherEntries[s_weatherBrowseIndex];
            }

            if (s_utilityDescText != null)
            {
                if (utility == null)
                {
                    // A count of 1 or less means the list holds only the None entry, so the ward
                    // carries no chime of this kind.
                    s_utilityDescText.text = s_utilityEntries.Count <= 1
                        ? "Apply a utility chime,\nthen select it here."
                        : "Pick one to enable.\n(Only one at a time.)";
                }
                else
                {
                    // An entry that is not None shows its effect text from PerkConfig, plus one
                    // line that depends on the ward being active.
                    string line = active ? "Enabled now." : "Turn Skýla ON to use.";
                    s_utilityDescText.text =
                        PerkConfig.GetChimeEffect(utility.Value)
                        + "\n" + line;
                }
            }

            if (s_weatherDescText != null)
            {
                if (weather == null)
                {
                    s_weatherDescText.text = s_weatherEntries.Count <= 1
                        ? "Apply a weather chime,\nthen select it here."
                        : "Biome sky.\nPick a stored weather.";
                }
                else
                {
                    string line = active
                        ? "Needs Weather Damage on."
                        : "Turn Skýla ON to force sky.";
                    s_weatherDescText.text =
                        PerkConfig.GetChimeEffect(weather.Value)
                        + "\n" + line;
                }
            }
        }

        /// <summary>
        /// Writes the browsed weather entry to the ward. None sets WEATHER_NONE. A chime with no
        /// entry in s_weatherChimeMap leaves the ward's mode as it was, but the text is still
        /// refreshed.
        /// </summary>
        private static void ApplyWeatherSelection()
        {
            if (s_activeWard == null)
            {
                return;
            }
            if (s_weatherBrowseIndex < 0 || s_weatherBrowseIndex >= s_weatherEntries.Count)
            {
                return;
            }

            var entry = s_weatherEntries[s_weatherBrowseIndex];
            if (entry == null)
            {
                s_activeWard.SetWeatherMode(PerkConfig.WeatherMode.WEATHER_NONE);
                UpdateAllText();
                return;
            }

            PerkConfig.WeatherMode mode;
            if (Cytenix.s_weatherChimeMap.TryGetValue(entry.Value, out mode))
            {
                s_activeWard.SetWeatherMode(mode);
            }
            UpdateAllText();
        }

        /// <summary>
        /// Writes the browsed utility entry to the ward as is, which is null for the None entry.
        /// </summary>
        private static void ApplyUtilitySelection()
        {
            if (s_activeWard == null)
            {
                return;
            }
            if (s_utilityBrowseIndex < 0 || s_utilityBrowseIndex >= s_utilityEntries.Count)
            {
                return;
            }

            s_activeWard.SetActiveUtilityChime(s_utilityEntries[s_utilityBrowseIndex]);
            UpdateAllText();
        }

        /// <summary>
        /// Refreshes the radius read-out and the status text. A slider value of 12.34 shows as
        /// "12.3 m". It uses the status rows when they exist and otherwise writes all four lines
        /// into the prefab's limit text.
        /// </summary>
        private static void UpdateAllText()
        {
            s_radiusText.text = s_radiusSlider.value.ToString("0.0") + " m";

            float remainingArea = LocalManager.GetRemainingArea();

            string powerLine;
            if (s_activeWard != null && s_activeWard.IsActive())
            {
                // Power is clamped to 0..1, so the time left ranges from 0 up to the full
                // PowerUpTimeSecs.
                float power = Mathf.Clamp01(s_activeWard.GetCytenixPower());
                // Worked numbers: power 0.75 with a power-up time of 7200 s leaves 1800 s, which
                // shows as "30m 0s". Power 0.25 leaves 5400 s, which is 1.5 hours and shows as "1h
                // 30m".
                double secsLeft = Math.Max(0.0, (1.0 - power) * CytenixConfig.PowerUpTimeSecs());
                TimeSpan ts = TimeSpan.FromSeconds(secsLeft);
                string timeLeft = ts.TotalHours >= 1
                    ? string.Format("{0}h {1}m", (int)ts.TotalHours, ts.Minutes)
                    : string.Format("{0}m {1}s", ts.Minutes, ts.Seconds);
                powerLine = string.Format(
                    "{0:0}%  <color=#9AA88A>full in {1}</color>",
                    power * 100f, timeLeft);
            }
            else
            {
                powerLine = "<color=#B08A7A>Inactive</color>";
            }

            string activeLine;
            string ownedLine;
            BuildChimeLines(s_activeWard, out activeLine, out ownedLine);

            // The power row decides which path is used; the area and active rows are written
            // alongside it, and the carried row only when it exists.
            if (s_statusPowerText != null)
            {
                s_statusPowerText.text = StatusRow("Power", powerLine);
                s_statusAreaText.text = StatusRow("Area left", string.Format("{0:0} m²", remainingArea));
                s_statusChimeText.text = StatusRow("Active", activeLine);
                if (s_statusOwnedText != null)
                {
                    s_statusOwnedText.text = StatusRow("Carried", ownedLine);
                }
                // Logs the first filled values once per build, to confirm the rows are showing
                // text.
                if (!s_statusFillReported)
                {
                    s_statusFillReported = true;
                    Report("Status rows filled: power=\"" + s_statusPowerText.text + "\" area=\"" + s_statusAreaText.text + "\" active=\"" + s_statusChimeText.text + "\"");
                }
            }
            else if (s_limitText != null)
            {
                // Fallback when the status rows were not built, for example when Zone was missing.
                s_limitText.text =
                    "Power: " + powerLine + "\n"
                    + string.Format("Area left: {0:0} m²", remainingArea)
                    + "\nActive: " + activeLine
                    + "\nCarried: " + ownedLine;
            }
        }

        /// <summary>
        /// Builds a two-line summary: an On or Off prefix, the active utility and weather names,
        /// then "Have:" followed by every carried chime. A weather name is shown only if the ward's
        /// mode maps to a chime the ward carries.
        /// </summary>
        private static string BuildChimeSummary(Cytenix ward)
        {
            if (ward == null) return "Chimes: —";
            var u = ward.GetActiveUtilityChime();
            string utilityName = u.HasValue ? PerkConfig.GetChimeDisplayName(u.Value) : "None";

            string weatherName = "None";
            var wm = ward.GetWeatherMode();
            if (wm != PerkConfig.WeatherMode.WEATHER_NONE)
            {
                foreach (var kv in Cytenix.s_weatherChimeMap)
                {
                    if (kv.Value == wm && ward.HasChime(kv.Key))
                    {
                        weatherName = PerkConfig.GetChimeDisplayName(kv.Key);
                        break;
                    }
                }
            }

            var owned = new System.Collections.Generic.List<string>();
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_FARMING);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_VIGOUR);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_WARMTH);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_EMBERS);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_COOKING);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_COMFORT);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_INDUSTRY);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_CLEAR);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_SNOW);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_SNOWSTORM);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_STORM);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_MISTLANDS_STORM);
            AddIf(ward, owned, Cytenix.ChimeType.CHIME_ASHRAIN);

            string ownedStr = owned.Count == 0 ? "none" : string.Join(", ", owned.ToArray());
            // The prefix depends only on IsActive.
            string prefix = ward.IsActive() ? "On: " : "Off — ";
            return prefix + utilityName + " | " + weatherName + "\nHave: " + ownedStr;
        }

        /// <summary>
        /// Adds chime's display name to owned when the ward carries it.
        /// </summary>
        private static void AddIf(Cytenix ward, List<string> owned, Cytenix.ChimeType chime)
        {
            if (ward.HasChime(chime))
            {
                owned.Add(PerkConfig.GetChimeDisplayName(chime));
            }
        }

        /// <summary>
        /// Produces the Active and Carried status values; a null ward gives "—" and "none". The
        /// active line is wrapped in a muted color tag while the ward is inactive. The carried list
        /// is shortened for the small status row.
        /// </summary>
        private static void BuildChimeLines(Cytenix ward, out string active, out string owned)
        {
            active = "—";
            owned = "none";
            if (ward == null) return;

            var u = ward.GetActiveUtilityChime();
            string utilityName = u.HasValue ? PerkConfig.GetChimeDisplayName(u.Value) : "None";

            string weatherName = "None";
            var wm = ward.GetWeatherMode();
            if (wm != PerkConfig.WeatherMode.WEATHER_NONE)
            {
                foreach (var kv in Cytenix.s_weatherChimeMap)
                {
                    if (kv.Value == wm && ward.HasChime(kv.Key))
                    {
                        weatherName = PerkConfig.GetChimeDisplayName(kv.Key);
                        break;
                    }
                }
            }

            var list = new System.Collections.Generic.List<string>();
            var all = new[]
            {
                Cytenix.ChimeType.CHIME_FARMING,
                Cytenix.ChimeType.CHIME_COOKING,
                Cytenix.ChimeType.CHIME_VIGOUR,
                Cytenix.ChimeType.CHIME_WARMTH,
                Cytenix.ChimeType.CHIME_EMBERS,
                Cytenix.ChimeType.CHIME_COMFORT,
                Cytenix.ChimeType.CHIME_INDUSTRY,
                Cytenix.ChimeType.CHIME_CLEAR,
                Cytenix.ChimeType.CHIME_SNOW,
                Cytenix.ChimeType.CHIME_SNOWSTORM,
                Cytenix.ChimeType.CHIME_STORM,
                Cytenix.ChimeType.CHIME_MISTLANDS_STORM,
                Cytenix.ChimeType.CHIME_ASHRAIN
            };
            for (int i = 0; i < all.Length; i++)
            {
                if (ward.HasChime(all[i]))
                {
                    list.Add(PerkConfig.GetChimeDisplayName(all[i]));
                }
            }

            active = ward.IsActive()
                ? utilityName + " | " + weatherName
                : "<color=#B08A7A>" + utilityName + " | " + weatherName + "</color>";

            if (list.Count == 0)
            {
                owned = "none";
                return;
            }
            // Up to three carried chimes are listed in full.
            if (list.Count <= 3)
            {
                owned = string.Join(", ", list.ToArray());
                return;
            }
            // More than three show the first two names plus a count. With five carried chimes,
            // that gives "A, B +3 more".
            owned = string.Format("{0} +{1} more", string.Join(", ", list.GetRange(0, 2).ToArray()), list.Count - 2);
        }

        /// <summary>
        /// Handler for the Done button; it closes the window the same way Escape does.
        /// </summary>
        private static void HideGUI()
        {
            Close();
        }

        /// <summary>
        /// Writes the slider value to the ward, then reads the maximum back and sets the slider to
        /// the radius the ward actually kept. For example, dragging to 25 when the ward keeps 18
        /// snaps the slider back to 18.
        /// </summary>
        private static void OnRadiusChanged()
        {
            if (s_activeWard == null)
                return;
            s_activeWard.SetRadius(s_radiusSlider.value);

            // The ward clamps to remaining area, so the slider's cap must shrink to match.
            float max = LocalManager.GetMaxRadiusForCytenix(s_activeWard);
            // A negative maximum becomes 0, which pins the slider at 0.
            if (max < 0f)
            {
                max = 0f;
            }
            s_radiusSlider.maxValue = max;
            // SetValueWithoutNotify keeps this write from starting OnRadiusChanged again.
            s_radiusSlider.SetValueWithoutNotify(s_activeWard.GetRadius());

            UpdateAllText();
        }

        /// <summary>
        /// Writes one protection setting to the active ward and refreshes the text; it does nothing
        /// while no ward is active.
        /// </summary>
        private static void OnProtectionToggleChanged(Cytenix.ActionType action, bool value)
        {
            if (s_activeWard == null)
                return;
            s_activeWard.SetPublicSetting(action, value);
            UpdateAllText();
        }

        /// <summary>
        /// Writes the weather protection setting. Turning it off also clears the ward's weather
        /// mode and rebuilds the browse lists, so the weather browser shows None; turning it on
        /// only redraws. Both chime panels stay visible either way.
        /// </summary>
        private static void OnWeatherProtectionChanged(bool value)
        {
            if (s_activeWard == null)
                return;
            s_activeWard.SetPublicSetting(Cytenix.ActionType.PROTECTION_WEATHER, value);
            SetChimePanelsVisible(true);

            if (!value)
            {
                // Weather chime selection does nothing while protection is off.
                s_activeWard.SetWeatherMode(PerkConfig.WeatherMode.WEATHER_NONE);
                // The lists are rebuilt and the selection matched again after the mode change, so
                // the browser agrees with the ward.
                RefreshChimeEntries(s_activeWard);
                SelectEntriesForCurrent(s_activeWard);
                UpdateChimeBrowsers();
            }
            else
            {
                UpdateChimeBrowsers();
            }
            UpdateAllText();
        }

        /// <summary>
        /// Per-frame work while the window is shown, called by the runner. In order: the pending
        /// re-center, closing when another game menu is open, input lock applied again, closing on
        /// Escape, and closing when there is no local player. Returns at once when closed or
        /// hidden.
        /// </summary>
        private static void Tick()
        {
            if (!s_isOpen || s_wardGUI == null || !s_wardGUI.activeSelf)
                return;

            // The flag is cleared before laying out, so this extra pass runs once per Show.
            if (s_centerNextFrame)
            {
                s_centerNextFrame = false;
                ApplyCenteredLayout();
            }

            // Mirror stock-style GUIs: if another menu is open, bail
            if (IsOtherGuiOpen())
            {
                // Another menu being open closes this window instead of drawing both.
                Close();
                return;
            }

            // Keep player input locked while open
            SetPlayerInputEnabled(false);

            // Esc closes our GUI
            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                Close();
                return;
            }

            // Without a local player there is no input to lock, so the window closes.
            if (Player.m_localPlayer == null)
            {
                Close();
            }
        }

        /// <summary>
        /// Marks the window open, saves the cursor state, unlocks the cursor and blocks player
        /// input. If the window is already open it returns here, so the saved state is never
        /// overwritten with the unlocked cursor.
        /// </summary>
        private static void Open()
        {
            if (s_isOpen)
                return;
            s_isOpen = true;

            s_prevCursorVisible = Cursor.visible;
            s_prevCursorLockState = Cursor.lockState;

            // The cursor is unlocked and shown before input is blocked, so the window can be used
            // with the mouse.
            EnforceCursorUnlocked();
            SetPlayerInputEnabled(false);
        }

        /// <summary>
        /// Hides the window and clears the active ward in every case. The cursor and input are
        /// restored only when the window was actually open, because only Open saved their state.
        /// </summary>
        private static void Close()
        {
            if (!s_isOpen)
            {
                if (s_wardGUI != null)
                {
                    s_wardGUI.SetActive(false);
                }
                s_activeWard = null;
                return;
            }

            // The flag is cleared first, so a second Close takes the short path above.
            s_isOpen = false;
            if (s_wardGUI != null)
            {
                s_wardGUI.SetActive(false);
            }
            s_activeWard = null;

            // Puts back the cursor state that Open saved.
            Cursor.lockState = s_prevCursorLockState;
            Cursor.visible = s_prevCursorVisible;

            // Player input is given back last, after the window is hidden.
            SetPlayerInputEnabled(true);
        }

        /// <summary>
        /// Shows and unlocks the cursor, ignoring any exception from the cursor API.
        /// </summary>
        private static void EnforceCursorUnlocked()
        {
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies enabled to every member Init found: the two methods are invoked and the two
        /// fields are set. All steps share one try, so an exception in one of them skips the rest.
        /// </summary>
        private static void SetPlayerInputEnabled(bool enabled)
        {
            try
            {
                // With no local player there is nothing to change.
                if (Player.m_localPlayer == null)
                {
                    return;
                }

                // The controls setter and the controls field are both applied when both exist.
                if (s_miSetControlsEnabled != null)
                {
                    s_miSetControlsEnabled.Invoke(Player.m_localPlayer, new object[] { enabled });
                }
                if (s_fControlsEnabled != null)
                {
                    s_fControlsEnabled.SetValue(Player.m_localPlayer, enabled);
                }

                // The take-input setter and field are applied after the controls ones.
                if (s_miSetTakeInput != null)
                {
                    s_miSetTakeInput.Invoke(Player.m_localPlayer, new object[] { enabled });
                }
                if (s_fTakeInput != null)
                {
                    s_fTakeInput.SetValue(Player.m_localPlayer, enabled);
                }
            }
            catch
            {
                // Ignore - GUI still works via cursor override; input block is best-effort
            }
        }

        /// <summary>
        /// Reports whether the inventory, the minimap or a text input is showing. Each check has
        /// its own try, so one that throws does not stop the others; if none reports open, it
        /// returns false.
        /// </summary>
        private static bool IsOtherGuiOpen()
        {
            try
            {
                if (InventoryGui.IsVisible())
                {
                    return true;
                }
            }
            catch { }

            // An exception in one check is treated as that menu being closed.
            try
            {
                if (Minimap.IsOpen())
                {
                    return true;
                }
            }
            catch { }

            try
            {
                if (TextInput.IsVisible())
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Searches instance members; the other overload adds public and non-public visibility.
        /// </summary>
        private static MethodInfo FindBoolSetterMethod(Type type, params string[] names)
        {
            return FindBoolSetterMethod(type, BindingFlags.Instance, names);
        }

        /// <summary>
        /// Tries each name in order and returns the first match, or null when no name matches.
        /// </summary>
        private static MethodInfo FindBoolSetterMethod(Type type, BindingFlags flags, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // An exact parameter list of one bool skips overloads with any other signature.
                var mi = type.GetMethod(names[i], BindingFlags.Public | BindingFlags.NonPublic | flags, null, new Type[] { typeof(bool) }, null);
                if (mi != null)
                {
                    return mi;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries each name as an instance or static field of any visibility. A field that exists
        /// but is not bool is skipped, and the search moves on to the next name.
        /// </summary>
        private static FieldInfo FindBoolField(Type type, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                var fi = type.GetField(names[i], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(bool))
                {
                    return fi;
                }
            }
            return null;
        }

        /// <summary>
        /// Hidden component added to the window root; it forwards each frame's Update to Tick.
        /// </summary>
        private class CytenixGUIRunner : MonoBehaviour
        {
            private void Update()
            {
                CytenixGUI.Tick();
            }
        }

        /// <summary>Exact values from the prefab before we re-parent / resize (session reopen safe).</summary>
        private struct RtSnap
        {
            /// <summary>
            /// False in a default value, which is what CaptureRt returns when there is nothing to
            /// capture; ApplyRt ignores snapshots where this is false.
            /// </summary>
            public bool Valid;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 AnchoredPosition;
            public Vector2 SizeDelta;
            public Vector2 OffsetMin;
            public Vector2 OffsetMax;
            public Vector3 LocalPosition;
            public Vector3 LocalScale;
        }
    }
}
