/*
 * Draws an in-game admin console with Unity's immediate-mode GUI for viewing, launching and
 * editing raids held in RaidManager.Database. Update watches the toggle key and allows opening
 * only when RaidNetworkSync.LocalIsAdmin is true. When opening, it loads the database if that is
 * empty. OnGUI then redraws the scaled window every frame: a telemetry bar, a tab toolbar, and one
 * of four tab bodies. The Global, Editor and Presets tabs write straight into the shared in-memory
 * database, and those changes are sent on only by the calls to RaidNetworkSync (Apply & Push Live,
 * pause, reset, launch, stop, import). Selection indices, text buffers and scroll positions
 * persist in fields between frames, because IMGUI keeps no widget state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaidMaster.Core;
using RaidMaster.Models;
using UnityEngine;

namespace RaidMaster.UI
{
    /// <summary>
    /// Clean modern IMGUI dashboard for RaidMaster administrators.
    /// </summary>
    public class RaidMasterUI : MonoBehaviour
    {
        /// <summary>
        /// Static so other code can read whether the console is showing; only Update and the
        /// window's close paths change it.
        /// </summary>
        public static bool IsOpen { get; private set; } = false;

        /// <summary>
        /// Starting position and size only; OnGUI recomputes width and height every frame and
        /// clamps x and y to the visible area.
        /// </summary>
        private Rect _windowRect = new Rect(40f, 40f, 1020f, 680f);

        /// <summary>
        /// The order must match the case numbers in DrawMainWindow's switch, since the toolbar
        /// index selects the tab body.
        /// </summary>
        private readonly string[] _tabNames = new[]
        {
            "GM Director",
            "Global & Siege Breaker",
            "Raid & Wave Editor",
            "Presets & Import"
        };

        /// <summary>
        /// Used as the toggle set in the raid editor; the row break at index 5 puts the first five
        /// biomes on one row and the other four on a second row.
        /// </summary>
        private static readonly string[] AllBiomes = new string[]
        {
            "Meadows", "BlackForest", "Swamp", "Mountain",
            "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean"
        };

        // UI State
        private int _activeTab = 0;
        /// <summary>
        /// Index into the full Raids list rather than the filtered view; it is clamped before use
        /// because the list can shrink through deletes or resets.
        /// </summary>
        private int _directorSelectedRaidIdx = 0;
        /// <summary>
        /// Zero means the sender's own position, and N means OnlinePlayers[N - 1] in the latest
        /// telemetry.
        /// </summary>
        private int _directorSelectedPlayerIdx = 0;
        /// <summary>
        /// Case-insensitive substring filter on raid name or category in the Director list.
        /// </summary>
        private string _directorSearch = "";
        /// <summary>
        /// One-off overrides sent with a launch. They are kept between launches and are not cleared
        /// after sending.
        /// </summary>
        private string _narrativeStartMsg = "";
        private string _narrativeEndMsg = "";
        /// <summary>
        /// Raw text; parsed only when the launch button is pressed.
        /// </summary>
        private string _narrativeDurationStr = "";
        private string _narrativeEnv = "";

        /// <summary>
        /// Filter text for the editor's raid list, applied the same way as the Director filter.
        /// </summary>
        private string _editorSearch = "";
        private int _editorSelectedRaidIdx = 0;
        private Vector2 _editorListScroll = Vector2.zero;
        private Vector2 _editorDetailScroll = Vector2.zero;
        /// <summary>
        /// Last comma-separated text typed for required keys, kept so a half-typed entry survives
        /// the rebuild of the key list.
        /// </summary>
        private string _keysReqText = "";
        private string _keysNotText = "";
        /// <summary>
        /// One typing buffer shared by every DrawFloatField call; it is shown only in a field whose
        /// current value parses equal to it.
        /// </summary>
        private string _typedFloatText = "";

        /// <summary>
        /// -1 shows the raid detail form; a valid wave index swaps the right pane to the prefab
        /// picker for that wave.
        /// </summary>
        private int _pickingWaveIndex = -1;
        private string _prefabSearch = "";
        private Vector2 _prefabScroll = Vector2.zero;
        private Vector2 _directorListScroll = Vector2.zero;

        /// <summary>
        /// Filled on first use of the picker and reused after that; it stays null until then.
        /// </summary>
        private List<string> _cachedCreaturePrefabs = null;

        private string _statusMessage = "";
        /// <summary>
        /// Seconds left before the status line clears, counted down in Update.
        /// </summary>
        private float _statusTimer = 0f;

        // Styles
        private GUIStyle _headerStyle;
        private GUIStyle _boxStyle;
        private GUIStyle _listButtonStyle;
        private bool _stylesBuilt = false;

        /// <summary>
        /// Runs every frame even while the window is closed, so the status countdown and the toggle
        /// key keep working.
        /// </summary>
        private void Update()
        {
            if (_statusTimer > 0f)
            {
                // Unscaled time keeps the countdown running even when the game's time scale is
                // reduced or paused.
                _statusTimer -= Time.unscaledDeltaTime;
                if (_statusTimer <= 0f) _statusMessage = "";
            }

            // The toggle key comes from plugin configuration, so it is read on every frame rather
            // than cached.
            if (Input.GetKeyDown(Plugin.ToggleGuiKey.Value))
            {
                // Admin check on toggle press
                if (Player.m_localPlayer == null) return;
                // Non-admins get a center-screen message and the window state is left unchanged.
                if (!RaidNetworkSync.LocalIsAdmin)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "RaidMaster: Admin privileges required.");
                    return;
                }

                // The same key both opens and closes the window.
                IsOpen = !IsOpen;

                if (IsOpen)
                {
                    // A null database, a null list or an empty list all trigger a load, so the
                    // tabs always have a Raids list to read when opening.
                    if (RaidManager.Database == null || RaidManager.Database.Raids == null || RaidManager.Database.Raids.Count == 0)
                        RaidManager.LoadFromDiskOrCreateDefaults();

                    // Frees the mouse so the window can be clicked; this runs only on opening.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }

            // Escape closes the window as well as the toggle key and the X button.
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
                IsOpen = false;
        }

        /// <summary>
        /// GUI.skin can only be read during OnGUI, so the styles are built lazily there rather than
        /// in Awake or Start; the flag limits this to one build.
        /// </summary>
        private void BuildStyles()
        {
            if (_stylesBuilt) return;
            _stylesBuilt = true;

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 14
            };
            // Gold text for section headers in every tab.
            _headerStyle.normal.textColor = new Color(1f, 0.84f, 0.45f);

            _boxStyle = new GUIStyle(GUI.skin.box);

            _listButtonStyle = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 6, 4, 4)
            };
        }

        /// <summary>
        /// Unity can call this several times per frame for layout and events; it draws nothing
        /// while the window is closed.
        /// </summary>
        private void OnGUI()
        {
            if (!IsOpen) return;

            BuildStyles();

            // Clamped to the same 0.8 to 2.2 range as the +/- buttons, so an out-of-range config
            // value cannot make the window unusable.
            float scale = Mathf.Clamp(Plugin.UiScale.Value, 0.8f, 2.2f);
            Matrix4x4 previousMatrix = GUI.matrix;
            // Scales every GUI coordinate uniformly. Layout therefore works in unscaled units and
            // is restored after the window is drawn.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            float baseWidth = 1040f;
            float baseHeight = 680f;

            // Screen size expressed in scaled units. For example, 1920x1080 at scale 1.5 gives
            // 1280x720.
            float sw = Screen.width / scale;
            float sh = Screen.height / scale;

            // Clamp to the scaled screen dimensions
            _windowRect.width = Mathf.Min(baseWidth, sw - 20f);
            // In the 1.5 example, width = min(1040, 1260) = 1040 and height = min(680, 700) = 680.
            _windowRect.height = Mathf.Min(baseHeight, sh - 20f);
            // The position stays at least 10 units from every edge. With sw 1280 and width 1040, x
            // is clamped to the range 10 to 230. Max keeps the upper bound from dropping below 10
            // on tiny screens.
            _windowRect.x = Mathf.Clamp(_windowRect.x, 10f, Mathf.Max(10f, sw - _windowRect.width - 10f));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 10f, Mathf.Max(10f, sh - _windowRect.height - 10f));

            GUI.backgroundColor = new Color(0.14f, 0.16f, 0.20f, 0.98f);
            // The fixed id keeps Unity's window identity stable across frames. The returned rect
            // carries any drag into the next frame.
            _windowRect = GUI.Window(948271, _windowRect, DrawMainWindow, $"{Plugin.PluginName} v{Plugin.PluginVersion} — Game Master Raid Console");

            // Restores the matrix so other mods' or the game's GUI drawn later in the frame is not
            // scaled.
            GUI.matrix = previousMatrix;
        }

        /// <summary>
        /// Window callback: each Begin call here is paired with an End, because unbalanced layout
        /// groups make IMGUI throw.
        /// </summary>
        private void DrawMainWindow(int id)
        {
            // Resets the tint set by OnGUI so child controls start from the default colour.
            GUI.backgroundColor = Color.white;
            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));

            DrawTelemetryBar();

            GUILayout.BeginHorizontal();
            // The returned index picks the tab body in the switch below.
            _activeTab = GUILayout.Toolbar(_activeTab, _tabNames, GUILayout.Height(28f));
            GUILayout.Space(8f);

            // The tint applies only to the following button and is reset after the X button.
            GUI.backgroundColor = new Color(0.25f, 0.72f, 0.35f, 1f);
            if (GUILayout.Button("Apply & Push Live", GUILayout.Width(145f), GUILayout.Height(28f)))
            {
                // The only path on this screen that pushes edits made in the Global, Editor and
                // Presets tabs.
                RaidNetworkSync.PushDatabaseLive();
                ShowStatus("Pushed raid configuration LIVE to server & all connected players!");
            }

            GUI.backgroundColor = new Color(0.72f, 0.22f, 0.22f, 1f);
            if (GUILayout.Button("X", GUILayout.Width(30f), GUILayout.Height(28f)))
                IsOpen = false;

            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            // Shown until Update's timer clears it, about six seconds after ShowStatus.
            if (!string.IsNullOrEmpty(_statusMessage))
            {
                GUI.color = new Color(0.55f, 1f, 0.65f);
                GUILayout.Label(_statusMessage);
                GUI.color = Color.white;
            }

            GUILayout.Space(6f);

            switch (_activeTab)
            {
                case 0: DrawTabDirector(); break;
                case 1: DrawTabGlobalSettings(); break;
                case 2: DrawTabRaidEditor(); break;
                case 3: DrawTabPresetsAndImport(); break;
            }

            GUILayout.EndVertical();
            // Only the top 24-unit strip, which holds the title bar, drags the window; the large
            // width covers any window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// Reads the last telemetry from RaidNetworkSync for the top bar, and hosts the UI scale
        /// buttons.
        /// </summary>
        private void DrawTelemetryBar()
        {
            var t = RaidNetworkSync.LatestTelemetry;
            GUILayout.BeginHorizontal(_boxStyle);

            string activeLabel = string.IsNullOrEmpty(t.ActiveEventName)
                ? "Active Raid: NONE"
                : $"ACTIVE: {t.ActiveEventName} ({t.ActiveEventElapsed:F0}s / {t.ActiveEventDuration:F0}s)";
            GUILayout.Label(activeLabel, GUILayout.Width(280f));

            // Priority is paused, then cooldown, then next check. For example,
            // CooldownRemainingSeconds 90 shows "Cooldown: 1.5m"; at 0 it shows the next-check
            // time instead.
            string scheduleLabel = t.AutoRaidsPaused
                ? "Auto-Raids: PAUSED"
                : (t.CooldownRemainingSeconds > 0 ? $"Cooldown: {t.CooldownRemainingSeconds / 60f:F1}m" : $"Next Check: {t.NextCheckSeconds / 60f:F1}m");
            GUILayout.Label(scheduleLabel, GUILayout.Width(150f));

            GUILayout.Label($"Raids: {RaidManager.Database.Raids.Count}", GUILayout.Width(85f));
            GUILayout.Label($"Siege Breaker: {RaidManager.Database.Global.SiegeBreaker}", GUILayout.Width(175f));

            GUILayout.FlexibleSpace();

            GUILayout.Label($"UI: {Mathf.RoundToInt(Plugin.UiScale.Value * 100f)}%", GUILayout.Width(64f));
            if (GUILayout.Button("-", GUILayout.Width(24f)))
            {
                // Steps by 0.1 and rounds to one decimal so repeated clicks do not drift. At 0.8,
                // 0.7 is clamped back to 0.8; 1.0 becomes 0.9.
                Plugin.UiScale.Value = Mathf.Clamp(Mathf.Round((Plugin.UiScale.Value - 0.1f) * 10f) / 10f, 0.8f, 2.2f);
            }
            if (GUILayout.Button("+", GUILayout.Width(24f)))
            {
                Plugin.UiScale.Value = Mathf.Clamp(Mathf.Round((Plugin.UiScale.Value + 0.1f) * 10f) / 10f, 0.8f, 2.2f);
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Left column lists the raids to choose from. The right column sets the target and
        /// overrides, then sends a launch, stop or pause request.
        /// </summary>
        private void DrawTabDirector()
        {
            var raids = RaidManager.Database.Raids;

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            GUILayout.BeginVertical(_boxStyle, GUILayout.Width(350f), GUILayout.ExpandHeight(true));
            GUILayout.Label($"Select Raid to Execute ({raids.Count} loaded)", _headerStyle);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter:", GUILayout.Width(42f));
            _directorSearch = GUILayout.TextField(_directorSearch);
            if (!string.IsNullOrEmpty(_directorSearch) && GUILayout.Button("Clear", GUILayout.Width(48f))) _directorSearch = "";
            GUILayout.EndHorizontal();

            // With no raids, the column offers defaults instead of a list, and the right column
            // shows only its header.
            if (raids.Count == 0)
            {
                GUILayout.Space(12f);
                GUILayout.Label("No raids loaded in memory.");
                if (GUILayout.Button("Load 29 Built-In Default Raids", GUILayout.Height(32f)))
                {
                    // Resets and pushes in one click, unlike edits that wait for Apply.
                    RaidManager.ResetToDefaults();
                    RaidNetworkSync.PushDatabaseLive();
                    ShowStatus("Loaded 29 built-in default raids!");
                }
            }
            else
            {
                _directorListScroll = GUILayout.BeginScrollView(_directorListScroll, GUILayout.ExpandHeight(true));
                for (int i = 0; i < raids.Count; i++)
                {
                    var r = raids[i];
                    // A raid stays in the list when the name or the category contains the filter,
                    // ignoring case; a null category counts as empty text.
                    if (!string.IsNullOrEmpty(_directorSearch) &&
                        r.Name.IndexOf(_directorSearch, StringComparison.OrdinalIgnoreCase) < 0 &&
                        (r.Category ?? "").IndexOf(_directorSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // Orange marks the selection by its index in the full list, so a selected raid
                    // hidden by the filter is still the one used.
                    GUI.backgroundColor = (i == _directorSelectedRaidIdx) ? new Color(0.95f, 0.65f, 0.2f) : new Color(0.75f, 0.78f, 0.85f);
                    if (GUILayout.Button($"[{r.Category}] {r.Name}", _listButtonStyle, GUILayout.Height(26f)))
                        _directorSelectedRaidIdx = i;
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndScrollView();
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            GUILayout.Label("Live Narrative Execution Controls", _headerStyle);
            if (raids.Count > 0)
            {
                // Clamped because the list can shrink between frames, through deletes in the
                // editor or a reset.
                _directorSelectedRaidIdx = Mathf.Clamp(_directorSelectedRaidIdx, 0, raids.Count - 1);
                var selected = raids[_directorSelectedRaidIdx];

                GUILayout.Label($"Selected Raid: {selected.Name} ({selected.Waves.Count} waves, default {selected.Duration}s)");
                GUILayout.Label("Last Spawn Event: " + RaidManager.LastSpawnSummary);
                GUILayout.Space(8f);

                // Entry 0 is always the sender's position, so online players start at index 1.
                var playerChoices = new List<string> { "At My Position" };
                if (RaidNetworkSync.LatestTelemetry.OnlinePlayers != null)
                {
                    foreach (var p in RaidNetworkSync.LatestTelemetry.OnlinePlayers)
                        playerChoices.Add("On Player: " + p);
                }

                // Clamped because players can leave; with no players online the only choice is
                // index 0.
                _directorSelectedPlayerIdx = Mathf.Clamp(_directorSelectedPlayerIdx, 0, playerChoices.Count - 1);
                GUILayout.Label("Target Location:");
                // Three columns per row in the selection grid.
                _directorSelectedPlayerIdx = GUILayout.SelectionGrid(_directorSelectedPlayerIdx, playerChoices.ToArray(), 3);

                GUILayout.Space(10f);
                GUILayout.Label("Optional One-Off Narrative Overrides (Leave blank to use preset defaults):", _headerStyle);

                GUILayout.BeginHorizontal();
                GUILayout.Label("Custom Start Banner:", GUILayout.Width(150f));
                _narrativeStartMsg = GUILayout.TextField(_narrativeStartMsg);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("Custom End Banner:", GUILayout.Width(150f));
                _narrativeEndMsg = GUILayout.TextField(_narrativeEndMsg);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("Override Duration (s):", GUILayout.Width(150f));
                _narrativeDurationStr = GUILayout.TextField(_narrativeDurationStr, GUILayout.Width(90f));
                GUILayout.Space(16f);
                GUILayout.Label("Force Weather:", GUILayout.Width(100f));
                _narrativeEnv = GUILayout.TextField(_narrativeEnv);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("Weather Quick-Pick:", GUILayout.Width(130f));
                // The buttons only fill the Force Weather text; nothing is sent until launch.
                string[] weatherPicks = new[] { "Misty", "ThunderStorm", "SnowStorm", "Ashrain", "Clear" };
                foreach (string w in weatherPicks)
                {
                    if (GUILayout.Button(w, GUILayout.Width(90f)))
                        _narrativeEnv = w;
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(16f);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.95f, 0.4f, 0.18f);
                if (GUILayout.Button("LAUNCH RAID NOW", GUILayout.Height(40f)))
                {
                    // Empty or unparsable text leaves parsedDur at 0, and that value is what goes
                    // into OverrideDuration.
                    float.TryParse(_narrativeDurationStr, out float parsedDur);

                    // Without a local player the position sent is the origin; the position is
                    // filled in even when a target player is chosen.
                    Vector3 pos = (Player.m_localPlayer != null) ? Player.m_localPlayer.transform.position : Vector3.zero;
                    bool useSender = (_directorSelectedPlayerIdx == 0);
                    // Maps the grid index back to the player list by subtracting the "At My
                    // Position" entry.
                    string targetName = useSender ? "" : RaidNetworkSync.LatestTelemetry.OnlinePlayers[_directorSelectedPlayerIdx - 1];

                    var req = new TriggerRaidRequest
                    {
                        RaidName = selected.Name,
                        UseSenderPosition = useSender,
                        TargetPlayerName = targetName,
                        PosX = pos.x,
                        PosY = pos.y,
                        PosZ = pos.z,
                        OverrideStartMessage = _narrativeStartMsg,
                        OverrideEndMessage = _narrativeEndMsg,
                        OverrideDuration = parsedDur,
                        OverrideEnvironment = _narrativeEnv
                    };
                    // The whole request, including empty override strings, goes through
                    // RaidNetworkSync.
                    RaidNetworkSync.SendTriggerRaid(req);
                    ShowStatus($"Launched '{selected.Name}' {(useSender ? "at your location" : "on " + targetName)}!");
                }

                GUI.backgroundColor = new Color(0.75f, 0.2f, 0.2f);
                if (GUILayout.Button("FORCE STOP ACTIVE RAID", GUILayout.Height(40f), GUILayout.Width(210f)))
                {
                    RaidNetworkSync.SendStopRaid();
                    ShowStatus("Force-stopped active raid event.");
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(12f);
                // Unlike the checkbox on the Global tab, this button pushes the database right
                // away after flipping the flag.
                bool paused = RaidManager.Database.Global.AutoRaidsPaused;
                GUI.backgroundColor = paused ? new Color(0.9f, 0.7f, 0.2f) : new Color(0.35f, 0.58f, 0.85f);
                if (GUILayout.Button(paused ? "Auto-Raids PAUSED (Click to Resume & Push)" : "Pause Automatic Background Raids", GUILayout.Height(30f)))
                {
                    RaidManager.Database.Global.AutoRaidsPaused = !paused;
                    RaidNetworkSync.PushDatabaseLive();
                    ShowStatus(RaidManager.Database.Global.AutoRaidsPaused ? "Automatic raids PAUSED server-wide." : "Automatic raids RESUMED server-wide.");
                }
                GUI.backgroundColor = Color.white;
            }
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Edits RaidManager.Database.Global in place every frame. Nothing here is sent until Apply
        /// &amp; Push Live, as the footer label says.
        /// </summary>
        private void DrawTabGlobalSettings()
        {
            var g = RaidManager.Database.Global;
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(true));

            GUILayout.Label("Master Raid Scheduler (Replaces Vanilla EventRate)", _headerStyle);
            g.AutoRaidsPaused = GUILayout.Toggle(g.AutoRaidsPaused, " Pause Automatic Background Raids");
            g.UseIndividualRaidChecks = GUILayout.Toggle(g.UseIndividualRaidChecks, " Use Individual Per-Raid Timers & Chances (Unchecked = Master Clock Mode)");
            GUILayout.Space(8f);

            // The master interval and chance sliders are hidden, not reset, while per-raid timers
            // are in use.
            if (!g.UseIndividualRaidChecks)
            {
                g.CheckIntervalMinutes = DrawFloatSlider("Master Check Interval (minutes):", g.CheckIntervalMinutes, 1f, 120f);
                g.TriggerChancePercent = DrawFloatSlider("Master Trigger Chance (%):", g.TriggerChancePercent, 1f, 100f);
            }

            g.MinCooldownMinutes = DrawFloatSlider("Minimum Cooldown Between Raids (minutes):", g.MinCooldownMinutes, 0f, 120f);

            GUILayout.Space(10f);
            GUILayout.Label("Boss Progression Key Mode:", _headerStyle);
            // The toolbar index is cast straight to the enum, so the label order must follow
            // ProgressionMode's numeric values.
            g.Progression = (ProgressionMode)GUILayout.Toolbar((int)g.Progression, new[] { "Player Keys (playerevents)", "Global World Keys", "Ignore All Keys (Free-For-All)" }, GUILayout.Height(26f));

            GUILayout.Space(16f);
            GUILayout.Label("Live Siege Breaker (Anti-Spawn-Cheese Bypass)", _headerStyle);
            GUILayout.Label("Overrides Workbenches, Campfires, and Wards ONLY during active raids:");
            // Same cast rule: the three labels map to SiegeBreakerMode values 0, 1 and 2 in order.
            g.SiegeBreaker = (SiegeBreakerMode)GUILayout.Toolbar((int)g.SiegeBreaker, new[] {
                "Off (Use Per-Wave InsidePlayerBase)",
                "Outdoors Only (Roof Check — Safe Bedrooms)",
                "Full Bypass (Apocalypse Mode)"
            }, GUILayout.Height(28f));

            GUILayout.Space(16f);
            GUILayout.Label("Global Spawn Ring Override (Tower Defense Tuning)", _headerStyle);
            g.OverrideGlobalSpawnRadius = GUILayout.Toggle(g.OverrideGlobalSpawnRadius, " Override ALL Wave Spawn Radii Globally (e.g., push mobs into outer turret kill-zones)");
            if (g.OverrideGlobalSpawnRadius)
            {
                g.GlobalSpawnRadiusMin = DrawFloatSlider("Global Spawn Radius Min (m):", g.GlobalSpawnRadiusMin, 5f, 120f);
                g.GlobalSpawnRadiusMax = DrawFloatSlider("Global Spawn Radius Max (m):", g.GlobalSpawnRadiusMax, 10f, 150f);
                // Keeps the ring valid after the two overlapping sliders move. For example, with
                // min 80 and max 60, max is raised to 80.
                if (g.GlobalSpawnRadiusMax < g.GlobalSpawnRadiusMin) g.GlobalSpawnRadiusMax = g.GlobalSpawnRadiusMin;
            }

            GUILayout.Space(12f);
            g.KeepVanillaNonRandomEvents = GUILayout.Toggle(g.KeepVanillaNonRandomEvents, " Keep Vanilla Boss Fight Events (Recommended: ON)");

            GUILayout.FlexibleSpace();
            GUILayout.Label("Remember to click 'Apply & Push Live' in the top bar to save and sync changes to all players.");

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Left column holds the raid list and its add, clone and delete buttons. The right column
        /// shows either the selected raid's form or the prefab picker.
        /// </summary>
        private void DrawTabRaidEditor()
        {
            var raids = RaidManager.Database.Raids;

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            GUILayout.BeginVertical(_boxStyle, GUILayout.Width(285f), GUILayout.ExpandHeight(true));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ New Raid"))
            {
                // The name is built from the list count, so with 29 raids it is custom_raid_30. It
                // is not checked against existing names.
                var newRaid = new RaidDefinition
                {
                    Name = $"custom_raid_{raids.Count + 1}",
                    Category = "Custom",
                    Waves = new List<WaveDefinition>
                    {
                        new WaveDefinition { Name = "Wave_0", PrefabName = "Greydwarf" }
                    }
                };
                raids.Add(newRaid);
                _editorSelectedRaidIdx = raids.Count - 1;
            }
            // The button is drawn before the count check, so it always shows. A clone is appended
            // after the original and becomes the selection.
            if (GUILayout.Button("Clone") && raids.Count > 0)
            {
                var copy = raids[_editorSelectedRaidIdx].DeepClone();
                copy.Name = copy.Name + "_copy";
                raids.Add(copy);
                _editorSelectedRaidIdx = raids.Count - 1;
            }
            GUI.backgroundColor = new Color(0.8f, 0.25f, 0.25f);
            // Deletion needs at least two raids, so this button never empties the list.
            if (GUILayout.Button("Del", GUILayout.Width(42f)) && raids.Count > 1)
            {
                raids.RemoveAt(_editorSelectedRaidIdx);
                // Deleting the last entry moves the selection to the new last one; otherwise the
                // next raid slides into the same index.
                _editorSelectedRaidIdx = Mathf.Clamp(_editorSelectedRaidIdx, 0, raids.Count - 1);
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter:", GUILayout.Width(42f));
            _editorSearch = GUILayout.TextField(_editorSearch);
            if (!string.IsNullOrEmpty(_editorSearch) && GUILayout.Button("X", GUILayout.Width(24f))) _editorSearch = "";
            GUILayout.EndHorizontal();

            _editorListScroll = GUILayout.BeginScrollView(_editorListScroll, GUILayout.ExpandHeight(true));
            for (int i = 0; i < raids.Count; i++)
            {
                var r = raids[i];
                if (!string.IsNullOrEmpty(_editorSearch) &&
                    r.Name.IndexOf(_editorSearch, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (r.Category ?? "").IndexOf(_editorSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Orange marks the selection, blue-grey an enabled raid, and dark red a disabled
                // one, which also gets an [OFF] prefix.
                GUI.backgroundColor = (i == _editorSelectedRaidIdx) ? new Color(0.95f, 0.65f, 0.2f) : (r.Enabled ? new Color(0.75f, 0.78f, 0.85f) : new Color(0.5f, 0.35f, 0.35f));
                if (GUILayout.Button((r.Enabled ? "" : "[OFF] ") + r.Name, _listButtonStyle, GUILayout.Height(24f)))
                {
                    _editorSelectedRaidIdx = i;
                    // Leaves any open prefab picker, since its wave index belonged to the previous
                    // raid.
                    _pickingWaveIndex = -1;
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            if (raids.Count > 0)
            {
                _editorSelectedRaidIdx = Mathf.Clamp(_editorSelectedRaidIdx, 0, raids.Count - 1);
                var activeRaid = raids[_editorSelectedRaidIdx];

                // An index that does not fit this raid's waves falls back to the detail form.
                if (_pickingWaveIndex >= 0 && _pickingWaveIndex < activeRaid.Waves.Count)
                    DrawPrefabPicker(activeRaid.Waves[_pickingWaveIndex]);
                else
                    DrawRaidDetailForm(activeRaid);
            }
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Every control writes back into the RaidDefinition on every frame, so edits apply to the
        /// in-memory raid immediately.
        /// </summary>
        private void DrawRaidDetailForm(RaidDefinition raid)
        {
            _editorDetailScroll = GUILayout.BeginScrollView(_editorDetailScroll, GUILayout.ExpandHeight(true));

            GUILayout.Label($"Editing Raid: {raid.Name}", _headerStyle);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Raid ID:", GUILayout.Width(65f));
            raid.Name = GUILayout.TextField(raid.Name, GUILayout.Width(210f));
            GUILayout.Label("Category:", GUILayout.Width(65f));
            raid.Category = GUILayout.TextField(raid.Category, GUILayout.Width(145f));
            raid.Enabled = GUILayout.Toggle(raid.Enabled, " Enabled");
            raid.Random = GUILayout.Toggle(raid.Random, " Random Pool");
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            raid.NearBaseOnly = GUILayout.Toggle(raid.NearBaseOnly, " Near Base Only (>=3 base pieces)");
            raid.PauseIfNoPlayerInArea = GUILayout.Toggle(raid.PauseIfNoPlayerInArea, " Pause If No Player Nearby");
            GUILayout.EndHorizontal();

            // Sliders return values rounded to one decimal by DrawFloatSlider.
            raid.Duration = DrawFloatSlider("Duration (seconds):", raid.Duration, 10f, 600f);
            raid.RaidFrequencyMinutes = DrawFloatSlider("Individual Frequency (mins):", raid.RaidFrequencyMinutes, 5f, 300f);
            raid.RaidChancePercent = DrawFloatSlider("Individual Chance (%):", raid.RaidChancePercent, 1f, 100f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Start Banner:", GUILayout.Width(105f));
            raid.StartMessage = GUILayout.TextField(raid.StartMessage);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("End Banner:", GUILayout.Width(105f));
            raid.EndMessage = GUILayout.TextField(raid.EndMessage);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Force Weather:", GUILayout.Width(105f));
            raid.ForceEnvironment = GUILayout.TextField(raid.ForceEnvironment, GUILayout.Width(170f));
            GUILayout.Label("Music:", GUILayout.Width(50f));
            raid.ForceMusic = GUILayout.TextField(raid.ForceMusic);
            GUILayout.EndHorizontal();

            GUILayout.Label("Allowed Biomes:");
            GUILayout.BeginHorizontal();
            for (int b = 0; b < AllBiomes.Length; b++)
            {
                // Closes the first row after five biomes and opens a second for the rest.
                if (b == 5) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }

                string biome = AllBiomes[b];
                // Membership ignores case. Ticking adds the canonical spelling, and unticking
                // removes every case variant.
                bool has = raid.Biomes.Any(x => x.Equals(biome, StringComparison.OrdinalIgnoreCase));
                bool toggled = GUILayout.Toggle(has, biome, GUILayout.Width(115f));
                if (toggled && !has) raid.Biomes.Add(biome);
                if (!toggled && has) raid.Biomes.RemoveAll(x => x.Equals(biome, StringComparison.OrdinalIgnoreCase));
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Must Have Key(s):", GUILayout.Width(125f));
            // Keys are edited as comma-separated text. The list is rebuilt only when the text
            // changes, trimming entries and dropping empty ones, so "a, ,b" becomes ["a", "b"]. The
            // typed text is shown again while it reads as the same keys, so a comma awaits the next key.
            string keysReq = string.Join(", ", raid.RequiredKeysAny);
            if (ParseKeys(_keysReqText).SequenceEqual(raid.RequiredKeysAny)) keysReq = _keysReqText;
            string newKeysReq = GUILayout.TextField(keysReq);
            if (newKeysReq != keysReq)
                raid.RequiredKeysAny = ParseKeys(newKeysReq);
            // Stored every frame so the buffer always holds the text last shown; after switching
            // raids it no longer parses to the new raid's keys, so the joined list shows instead.
            _keysReqText = newKeysReq;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Must NOT Have:", GUILayout.Width(125f));
            string keysNot = string.Join(", ", raid.NotRequiredKeysAny);
            // Same scheme as the required keys, with its own buffer so the two fields do not
            // overwrite each other's typing.
            if (ParseKeys(_keysNotText).SequenceEqual(raid.NotRequiredKeysAny)) keysNot = _keysNotText;
            string newKeysNot = GUILayout.TextField(keysNot);
            if (newKeysNot != keysNot)
                raid.NotRequiredKeysAny = ParseKeys(newKeysNot);
            _keysNotText = newKeysNot;
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Spawn Waves ({raid.Waves.Count})", _headerStyle);
            // The new wave is named after the wave count before adding, so with 3 waves it becomes
            // Wave_3.
            if (GUILayout.Button("+ Add Wave", GUILayout.Width(110f)))
                raid.Waves.Add(new WaveDefinition { Name = $"Wave_{raid.Waves.Count}", PrefabName = "Greydwarf" });
            GUILayout.EndHorizontal();

            for (int w = 0; w < raid.Waves.Count; w++)
            {
                var wave = raid.Waves[w];
                GUILayout.BeginVertical(_boxStyle);
                GUILayout.BeginHorizontal();
                // Unlabelled checkbox that enables or disables just this wave.
                wave.Enabled = GUILayout.Toggle(wave.Enabled, "", GUILayout.Width(20f));
                wave.Name = GUILayout.TextField(wave.Name, GUILayout.Width(170f));
                GUILayout.Label("Prefab:", GUILayout.Width(48f));
                wave.PrefabName = GUILayout.TextField(wave.PrefabName, GUILayout.Width(165f));
                if (GUILayout.Button("Browse...", GUILayout.Width(75f)))
                {
                    // The picker appears on the next pass of DrawTabRaidEditor, with a fresh
                    // search.
                    _pickingWaveIndex = w;
                    _prefabSearch = "";
                }
                GUILayout.FlexibleSpace();
                GUI.backgroundColor = new Color(0.8f, 0.25f, 0.25f);
                // After removal, the open horizontal and vertical groups are closed before leaving
                // the loop, keeping layout calls balanced. Later waves are skipped for this frame.
                if (GUILayout.Button("Remove", GUILayout.Width(65f)))
                {
                    raid.Waves.RemoveAt(w);
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    break;
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                wave.InsidePlayerBase = GUILayout.Toggle(wave.InsidePlayerBase, " Breach (Ignore Wards/Campfires)");
                wave.HuntPlayer = GUILayout.Toggle(wave.HuntPlayer, " Hunt Player Immediately");
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Each field is clamped on its own; min and max level or group size are not
                // compared with each other here.
                wave.MinLevel = DrawIntField("Min Lvl:", wave.MinLevel, 1, 5);
                wave.MaxLevel = DrawIntField("Max Lvl:", wave.MaxLevel, 1, 5);
                wave.GroupSizeMin = DrawIntField("Grp Min:", wave.GroupSizeMin, 1, 20);
                wave.GroupSizeMax = DrawIntField("Grp Max:", wave.GroupSizeMax, 1, 20);
                wave.MaxSpawned = DrawIntField("Max Alive:", wave.MaxSpawned, 1, 50);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Float fields share the single typing buffer described at DrawFloatField.
                wave.SpawnInterval = DrawFloatField("Interval(s):", wave.SpawnInterval, 1f, 300f);
                wave.SpawnChancePerInterval = DrawFloatField("Chance(%):", wave.SpawnChancePerInterval, 0f, 100f);
                wave.SpawnRadiusMin = DrawFloatField("Rad Min(m):", wave.SpawnRadiusMin, 0f, 150f);
                wave.SpawnRadiusMax = DrawFloatField("Rad Max(m):", wave.SpawnRadiusMax, 5f, 200f);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                wave.StartAfterSeconds = DrawFloatField("Phase Start(s):", wave.StartAfterSeconds, 0f, 600f);
                wave.StopAfterSeconds = DrawFloatField("Phase Stop(s, 0=end):", wave.StopAfterSeconds, 0f, 600f);
                wave.SpawnDistance = DrawFloatField("Min Spacing(m):", wave.SpawnDistance, 1f, 100f);
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
            }

            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Lists creature prefab names filtered by search; a click writes the name into the wave
        /// and returns to the form.
        /// </summary>
        private void DrawPrefabPicker(WaveDefinition wave)
        {
            EnsureCreaturePrefabsCached();

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Pick Creature Prefab for '{wave.Name}'", _headerStyle);
            // Leaves the wave unchanged and returns to the detail form.
            if (GUILayout.Button("Cancel", GUILayout.Width(80f))) _pickingWaveIndex = -1;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search (Vanilla + Monstrum + Modded):", GUILayout.Width(240f));
            _prefabSearch = GUILayout.TextField(_prefabSearch);
            GUILayout.EndHorizontal();

            _prefabScroll = GUILayout.BeginScrollView(_prefabScroll, GUILayout.ExpandHeight(true));
            int shown = 0;
            // The list may be empty if no scene instance existed when the cache was built.
            foreach (var name in _cachedCreaturePrefabs)
            {
                if (!string.IsNullOrEmpty(_prefabSearch) && name.IndexOf(_prefabSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;

                if (GUILayout.Button(name, _listButtonStyle, GUILayout.Height(24f)))
                {
                    // Choosing a name closes the picker. The break leaves the loop, but
                    // EndScrollView below still runs.
                    wave.PrefabName = name;
                    _pickingWaveIndex = -1;
                    break;
                }
                // At most 150 matching names are drawn, keeping a broad search from creating
                // thousands of buttons.
                if (++shown >= 150) break;
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Cached list of creature prefab names from ZNetScene.instance.m_prefabs.
        /// </summary>
        private void EnsureCreaturePrefabsCached()
        {
            // Only a non-empty cache counts as built, so an empty result is rebuilt on later calls
            // until the scene has prefabs.
            if (_cachedCreaturePrefabs != null && _cachedCreaturePrefabs.Count > 0) return;

            _cachedCreaturePrefabs = new List<string>();
            if (ZNetScene.instance == null) return;

            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                // Keeps prefabs with a Character component but no Player component, so the player
                // prefab is left out.
                if (p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null)
                    _cachedCreaturePrefabs.Add(p.name);
            }
            // Sorted ignoring case so the picker reads alphabetically.
            _cachedCreaturePrefabs.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows per-category enable counts with bulk toggles, a server import request and a full
        /// reset.
        /// </summary>
        private void DrawTabPresetsAndImport()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(true));
            GUILayout.Label("Built-In Raid Packs", _headerStyle);

            // Grouping follows the current list every frame. Raids with a null category form their
            // own group, shown with an empty name.
            var groups = RaidManager.Database.Raids.GroupBy(r => r.Category);
            foreach (var g in groups)
            {
                int enabled = g.Count(r => r.Enabled);
                GUILayout.BeginHorizontal();
                GUILayout.Label($"• {g.Key}: {enabled} / {g.Count()} enabled", GUILayout.Width(350f));
                // Bulk toggles change only local data until Apply & Push Live.
                if (GUILayout.Button("Enable All", GUILayout.Width(90f))) foreach (var r in g) r.Enabled = true;
                if (GUILayout.Button("Disable All", GUILayout.Width(90f))) foreach (var r in g) r.Enabled = false;
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(20f);
            GUILayout.Label("Import Legacy Custom Raids (.cfg) Files", _headerStyle);
            GUILayout.Label("Drop any custom_raid.supplemental.*.cfg files (e.g., turret_sieges.cfg or modded_raids.cfg) into:\n" + Plugin.ImportDir);

            GUILayout.Space(6f);
            if (GUILayout.Button("Import .cfg Files from Server & Sync Live", GUILayout.Height(34f), GUILayout.Width(340f)))
            {
                // Only a request is sent from here; the label text in ShowStatus reports the
                // request, not a finished import.
                RaidNetworkSync.SendImportCfgRequest();
                ShowStatus("Requested server import from RaidMaster/import/ folder!");
            }

            GUILayout.Space(24f);
            GUILayout.Label("Safety Reset", _headerStyle);
            GUI.backgroundColor = new Color(0.8f, 0.25f, 0.25f);
            // Replaces the whole raid list and pushes it straight away, without a confirmation
            // step.
            if (GUILayout.Button("Reset Database to 29 Built-In Default Raids", GUILayout.Height(30f), GUILayout.Width(340f)))
            {
                RaidManager.ResetToDefaults();
                RaidNetworkSync.PushDatabaseLive();
                ShowStatus("Reset database to the 29 built-in default raids and pushed live.");
            }
            GUI.backgroundColor = Color.white;

            GUILayout.EndVertical();
        }

        // ---------- Helper UI Components ----------

        private float DrawFloatSlider(string label, float value, float min, float max)
        {
            // The label shows the value from before this frame's slider move.
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{label} {value:F1}", GUILayout.Width(280f));
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndHorizontal();
            // Rounds to one decimal. For example, 37.46 becomes 374.6, then 375, then 37.5.
            return Mathf.Round(value * 10f) / 10f;
        }

        /// <summary>
        /// The text is rebuilt from the int each frame, so text that does not parse, such as an
        /// emptied field, is dropped and the old value returns.
        /// </summary>
        private int DrawIntField(string label, int value, int min, int max)
        {
            GUILayout.Label(label, GUILayout.Width(68f));
            string s = GUILayout.TextField(value.ToString(), GUILayout.Width(42f));
            if (int.TryParse(s, out int parsed))
                value = Mathf.Clamp(parsed, min, max);
            return value;
        }

        /// <summary>
        /// Shows at most one decimal, or the text last typed while it reads as the value, so that
        /// "12." stays for a decimal to follow. Values typed outside [min, max] are clamped, and
        /// unparsable text is dropped as in DrawIntField.
        /// </summary>
        private float DrawFloatField(string label, float value, float min, float max)
        {
            GUILayout.Label(label, GUILayout.Width(105f));
            // Typing "12." parses to 12. If the value is 12, that text is kept; otherwise the
            // value is formatted, so 7.5 shows "7.5" and 12 shows "12".
            string shown = float.TryParse(_typedFloatText, out float typed) && typed == value ? _typedFloatText : value.ToString("0.#");
            string s = GUILayout.TextField(shown, GUILayout.Width(50f));
            // The buffer changes only when the user edits this field's text, not on redraws.
            if (s != shown) _typedFloatText = s;
            if (float.TryParse(s, out float parsed))
                value = Mathf.Clamp(parsed, min, max);
            return value;
        }

        /// <summary>Comma-separated keys, trimmed, with empty entries dropped.</summary>
        private static List<string> ParseKeys(string text)
        {
            // For example, " a, ,b " gives ["a", "b"], and an empty string gives an empty list.
            return text.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// Replaces any current message and restarts the six-second countdown run by Update.
        /// </summary>
        private void ShowStatus(string msg)
        {
            _statusMessage = msg;
            _statusTimer = 6f;
        }
    }
}
