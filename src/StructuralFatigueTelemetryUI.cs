/*
 * Shows a flight-scene window, opened from a toolbar button, that lists every part the kernel
 * simulates with its material tag, integrity bar, percentage and dominant stress source. Update
 * rebuilds the two header lines at most once per configured refresh interval from the kernel's
 * vessel-wide figures, and OnGUI only draws the cached text plus live per-row values. The window
 * can filter rows, toggle the kernel's 3D heatmap and pin one part with a cyan highlight. It looks
 * up StructuralFatigueKernel.Instance on each use and shows only a notice when no kernel exists.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using KSP.UI.Screens;

namespace StructuralFatigue
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class StructuralFatigueTelemetryUI : MonoBehaviour
    {
        /// <summary>
        /// Fixed ID passed to GUILayout.Window so the window keeps its identity from frame to
        /// frame.
        /// </summary>
        private const int WindowId = 847291;

        private bool _isWindowOpen = false;
        private Rect _windowRect = new Rect(120f, 120f, 460f, 430f);
        private Vector2 _scrollPos = Vector2.zero;

        private enum FilterMode { All = 0, DamagedOnly = 1, ThermalActive = 2, EnginesAndTanks = 3 }
        private FilterMode _filterMode = FilterMode.All;
        /// <summary>
        /// The one part currently highlighted by pinning. It is restored to its default highlight
        /// when unpinned, when the window closes and when the toolbar button turns off.
        /// </summary>
        private Part _pinnedPart = null;

        // Cache para strings para evitar alojamiento de garbage / gc
        private readonly StringBuilder _sb = new StringBuilder(256);
        /// <summary>
        /// Header text is rebuilt in Update and only read in OnGUI, so OnGUI's several calls per
        /// frame do not rebuild strings.
        /// </summary>
        private string _cachedHeaderLine1 = "Sin telemetría";
        private string _cachedHeaderLine2 = string.Empty;
        /// <summary>
        /// A value of 0 means refresh on the next Update; opening the window sets it back to 0.
        /// </summary>
        private float _nextRefreshTime = 0f;

        private ApplicationLauncherButton _appButton;
        private Texture2D _launcherIconTex;

        // GUI Styles
        private GUIStyle _windowStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _boldStyle;
        private GUIStyle _rowLabelStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _activeButtonStyle;
        private bool _stylesReady = false;

        // GUILayoutOption cacheados nativamente
        private static readonly GUILayoutOption[] ScrollLayoutOpts = new GUILayoutOption[] { GUILayout.Height(255f) };
        /// <summary>
        /// Layout option arrays are built once and reused, so the filter buttons and row labels do
        /// not allocate them each frame.
        /// </summary>
        private static readonly GUILayoutOption[] FilterBtnOpts = new GUILayoutOption[] { GUILayout.Height(24f) };
        private static readonly GUILayoutOption[] RowTagOpts = new GUILayoutOption[] { GUILayout.Width(48f) };
        private static readonly GUILayoutOption[] RowPctOpts = new GUILayoutOption[] { GUILayout.Width(52f) };
        private static readonly GUILayoutOption[] RowDriverOpts = new GUILayoutOption[] { GUILayout.Width(52f) };

        /// <summary>
        /// Subscribes in Awake so the button can be added whenever the launcher signals it is
        /// ready.
        /// </summary>
        public void Awake()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(OnAppLauncherUnreadifying);
        }

        /// <summary>
        /// Adds the button directly in case the launcher is already ready when this component
        /// starts; the null check avoids adding a second one.
        /// </summary>
        public void Start()
        {
            if (ApplicationLauncher.Ready && _appButton == null)
            {
                OnAppLauncherReady();
            }
        }

        /// <summary>
        /// Unsubscribes, removes the button and destroys the icon texture, which was created with
        /// HideAndDontSave and is not unloaded with the scene.
        /// </summary>
        public void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Remove(OnAppLauncherUnreadifying);
            RemoveLauncherButton();

            if (_launcherIconTex != null)
            {
                Object.Destroy(_launcherIconTex);
                _launcherIconTex = null;
            }
        }

        private void OnAppLauncherReady()
        {
            // Guards against adding a second button when the ready event fires more than once.
            if (_appButton != null || ApplicationLauncher.Instance == null) return;

            if (_launcherIconTex == null)
            {
                _launcherIconTex = BuildToolbarIconTexture();
            }

            // Only the on and off callbacks are supplied, and the button appears only in the
            // flight scene.
            _appButton = ApplicationLauncher.Instance.AddModApplication(
                OnToolbarToggleOn,
                OnToolbarToggleOff,
                null,
                null,
                null,
                null,
                ApplicationLauncher.AppScenes.FLIGHT,
                _launcherIconTex);
        }

        /// <summary>
        /// The window is closed along with the button removal, so it is not left open without its
        /// toolbar toggle.
        /// </summary>
        private void OnAppLauncherUnreadifying(GameScenes scene)
        {
            _isWindowOpen = false;
            RemoveLauncherButton();
        }

        private void RemoveLauncherButton()
        {
            if (_appButton != null && ApplicationLauncher.Instance != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(_appButton);
                _appButton = null;
            }
        }

        private void OnToolbarToggleOn()
        {
            _isWindowOpen = true;
            _nextRefreshTime = 0f;
        }

        /// <summary>
        /// Also drops any pinned highlight so it does not outlive the window.
        /// </summary>
        private void OnToolbarToggleOff()
        {
            _isWindowOpen = false;
            ClearPinnedPart();
        }

        /// <summary>
        /// Paints a 38 × 38 icon: a 2-pixel border, with three horizontal bars inside it in green,
        /// yellow and a shorter red. Texture rows count up from the bottom, so the green bar at
        /// rows 24 to 29 sits at the top of the icon.
        /// </summary>
        private static Texture2D BuildToolbarIconTexture()
        {
            Texture2D tex = new Texture2D(38, 38, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };

            Color bg = new Color(0.12f, 0.14f, 0.18f, 0.95f);
            Color borderCol = new Color(0.45f, 0.80f, 0.95f, 1f);
            Color iconCol = new Color(0.30f, 0.85f, 0.35f, 1.0f);
            Color iconYellow = new Color(1.00f, 0.72f, 0.15f, 1.0f);
            Color iconRed = new Color(0.95f, 0.25f, 0.22f, 1.0f);

            for (int y = 0; y < 38; y++)
            {
                for (int x = 0; x < 38; x++)
                {
                    bool bord = (x <= 1 || x >= 36 || y <= 1 || y >= 36);
                    Color c = bord ? borderCol : bg;

                    if (x >= 7 && x <= 30)
                    {
                        if (y >= 24 && y <= 29) c = iconCol;
                        else if (y >= 16 && y <= 21) c = iconYellow;
                        else if (y >= 8 && y <= 13 && x <= 20) c = iconRed;
                    }
                    tex.SetPixel(x, y, c);
                }
            }

            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Styles are copied from the game skin once, on the first OnGUI call, and reused
        /// afterwards; the active button style differs only by bold green text.
        /// </summary>
        private void EnsureStyles()
        {
            if (_stylesReady) return;

            GUISkin skin = HighLogic.Skin;
            _windowStyle = new GUIStyle(skin.window);
            _labelStyle = new GUIStyle(skin.label) { fontSize = 12, wordWrap = false };
            _boldStyle = new GUIStyle(skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
            _rowLabelStyle = new GUIStyle(skin.label) { fontSize = 11, clipping = TextClipping.Clip, wordWrap = false };
            _buttonStyle = new GUIStyle(skin.button) { fontSize = 11 };
            _activeButtonStyle = new GUIStyle(skin.button) { fontSize = 11, fontStyle = FontStyle.Bold };
            _activeButtonStyle.normal.textColor = new Color(0.35f, 0.95f, 0.45f, 1f);

            _stylesReady = true;
        }

        /// <summary>
        /// Throttled by unscaled time so refreshes keep to real-time intervals during warp. With
        /// the default 0.2 s interval the header changes five times a second, and a config value is
        /// clamped to 0.05 to 1 s.
        /// </summary>
        public void Update()
        {
            if (!_isWindowOpen) return;

            float now = Time.unscaledTime;
            if (now < _nextRefreshTime) return;

            StructuralFatigueKernel kernel = StructuralFatigueKernel.Instance;
            if (kernel == null) return;

            float refreshInterval = StructuralFatigueConfigManager.ProfileAsset.telemetryRefreshInterval;
            _nextRefreshTime = now + refreshInterval;

            // One StringBuilder is reset and reused for both lines, so each refresh allocates only
            // the two result strings and the number formatting.
            _sb.Length = 0;
            _sb.Append("Integridad Media: ")
               .Append(kernel.VesselMeanIntegrity.ToString("F1"))
               .Append("%   |   Mínima: ")
               .Append(kernel.VesselWorstIntegrity.ToString("F1"))
               .Append("% (")
               .Append(kernel.VesselWorstPartTitle)
               .Append(")");
            _cachedHeaderLine1 = _sb.ToString();

            _sb.Length = 0;
            _sb.Append("Carga G: ")
               .Append(kernel.VesselCurrentG.ToString("F2"))
               .Append(" G   |   Max-Q: ")
               .Append(kernel.VesselDynamicPressureKPa.ToString("F1"))
               .Append(" kPa   |   Piel Máx: ")
               .Append(kernel.VesselPeakSkinTempK.ToString("F0"))
               .Append(" K   |   Piezas: ")
               .Append(kernel.ActivePartCount);
            _cachedHeaderLine2 = _sb.ToString();
        }

        public void OnGUI()
        {
            if (!_isWindowOpen || !HighLogic.LoadedSceneIsFlight) return;

            EnsureStyles();
            // GUILayout.Window returns the rectangle after any drag, so storing it keeps the
            // window where the user moved it.
            _windowRect = GUILayout.Window(
                WindowId,
                _windowRect,
                DrawTelemetryWindow,
                "StructuralFatigue — Telemetría y Mapa de Calor",
                _windowStyle);
        }

        /// <summary>
        /// Draws the window body in order: the header, the heatmap toggle and close button, the
        /// filter row, then a scroll list with one row per entry that passes the filter. Entries
        /// with a missing part or module are skipped.
        /// </summary>
        private void DrawTelemetryWindow(int id)
        {
            StructuralFatigueKernel kernel = StructuralFatigueKernel.Instance;
            if (kernel == null)
            {
                GUILayout.Label("Kernel de simulación no activo.", _labelStyle);
                GUI.DragWindow();
                return;
            }

            GUILayout.BeginVertical();
            GUILayout.Label(_cachedHeaderLine1, _boldStyle);
            GUILayout.Label(_cachedHeaderLine2, _labelStyle);
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            GUIStyle hstyle = kernel.Heatmap3DEnabled ? _activeButtonStyle : _buttonStyle;
            string hLabel = kernel.Heatmap3DEnabled ? "Mapa de Calor 3D: ON" : "Mapa de Calor 3D: OFF";
            if (GUILayout.Button(hLabel, hstyle, FilterBtnOpts))
            {
                kernel.Heatmap3DEnabled = !kernel.Heatmap3DEnabled;
            }

            // Closing from inside the window also sets the toolbar button to off and clears the
            // pin, matching what turning the button off does.
            if (GUILayout.Button("Cerrar", _buttonStyle, GUILayout.Width(72f), GUILayout.Height(24f)))
            {
                _isWindowOpen = false;
                if (_appButton != null) _appButton.SetFalse(false);
                ClearPinnedPart();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            DrawFilterButton("Todas", FilterMode.All);
            DrawFilterButton("Dañadas (<75%)", FilterMode.DamagedOnly);
            DrawFilterButton("Térmicas", FilterMode.ThermalActive);
            DrawFilterButton("Motor/Tanque", FilterMode.EnginesAndTanks);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            _scrollPos = GUILayout.BeginScrollView(_scrollPos, ScrollLayoutOpts);

            List<CachedPartFatigueEntry> list = kernel.ActiveEntries;
            int len = list.Count;
            for (int i = 0; i < len; i++)
            {
                CachedPartFatigueEntry entry = list[i];
                if (entry == null || entry.part == null || entry.module == null) continue;
                if (!PassesFilter(entry)) continue;

                float integrity = entry.module.structuralIntegrity;

                GUILayout.BeginHorizontal();
                GUILayout.Label($"[{entry.profile.displayTag}]", _rowLabelStyle, RowTagOpts);

                // The part title is drawn as a button in the label style, so clicking it toggles
                // the pin for that part.
                if (GUILayout.Button(entry.cachedTitle, _rowLabelStyle, GUILayout.ExpandWidth(true)))
                {
                    TogglePinPart(entry.part);
                }

                // Reserves an 80 × 14 pixel slot in the row for the integrity bar.
                Rect barRect = GUILayoutUtility.GetRect(80f, 14f, GUILayout.Width(80f), GUILayout.Height(14f));
                DrawHeatBar(barRect, integrity);

                GUILayout.Label($"{integrity:F0}%", _rowLabelStyle, RowPctOpts);
                GUILayout.Label(GetDriverShortLabel(entry.dominantDriver), _rowLabelStyle, RowDriverOpts);
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private void DrawFilterButton(string title, FilterMode mode)
        {
            GUIStyle style = _filterMode == mode ? _activeButtonStyle : _buttonStyle;
            if (GUILayout.Button(title, style, FilterBtnOpts))
            {
                _filterMode = mode;
            }
        }

        /// <summary>
        /// Damaged means integrity under 75%, and thermal means any thermal fatigue rate or
        /// softening in the last step. The engine and tank filter uses the material class, not
        /// whether an engine is running.
        /// </summary>
        private bool PassesFilter(CachedPartFatigueEntry entry)
        {
            switch (_filterMode)
            {
                case FilterMode.DamagedOnly:
                    return entry.module.structuralIntegrity < 75f;
                case FilterMode.ThermalActive:
                    return entry.lastThermalStressRate > 0.001f || entry.lastThermalSoftening > 0.01f;
                case FilterMode.EnginesAndTanks:
                    return entry.materialClass == StructuralMaterialClass.HighVibrationEngine || 
                           entry.materialClass == StructuralMaterialClass.PressurizedTank;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Draws a dark background, then a fill whose width is the integrity fraction of the inner
        /// width, coloured by the status bounds of 20, 50 and 75 percent. For example, 62% fills
        /// about 48 of the 78 inner pixels in yellow-green. GUI.color is restored afterwards so
        /// later controls are not tinted.
        /// </summary>
        private static void DrawHeatBar(Rect rect, float integrityPercent)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0.15f, 0.15f, 0.18f, 0.9f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);

            float health = Mathf.Clamp01(integrityPercent * 0.01f);
            Rect innerRect = new Rect(rect.x + 1f, rect.y + 1f, Mathf.Max(0f, (rect.width - 2f) * health), rect.height - 2f);

            if (health <= 0.20f) GUI.color = new Color(0.95f, 0.18f, 0.18f, 1f);
            else if (health <= 0.50f) GUI.color = new Color(1.00f, 0.72f, 0.15f, 1f);
            else if (health <= 0.75f) GUI.color = new Color(0.75f, 0.92f, 0.12f, 1f);
            else GUI.color = new Color(0.25f, 0.85f, 0.35f, 1f);

            GUI.DrawTexture(innerRect, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Clicking a different part moves the highlight to it; clicking the pinned part again
        /// restores its default highlight and clears the pin.
        /// </summary>
        private void TogglePinPart(Part target)
        {
            if (_pinnedPart != null && _pinnedPart != target)
            {
                _pinnedPart.SetHighlightDefault();
            }

            if (_pinnedPart == target)
            {
                target.SetHighlightDefault();
                _pinnedPart = null;
            }
            else
            {
                _pinnedPart = target;
                _pinnedPart.SetHighlightColor(new Color(0.2f, 0.9f, 1.0f, 1.0f));
                _pinnedPart.SetHighlight(true, false);
            }
        }

        private void ClearPinnedPart()
        {
            if (_pinnedPart != null)
            {
                _pinnedPart.SetHighlightDefault();
                _pinnedPart = null;
            }
        }

        /// <summary>
        /// Short codes for the driver column; None shows a dash.
        /// </summary>
        private static string GetDriverShortLabel(StressDriverType driver)
        {
            switch (driver)
            {
                case StressDriverType.GeeLoad: return "G";
                case StressDriverType.DynamicPressure: return "Max-Q";
                case StressDriverType.Jerk: return "JERK";
                case StressDriverType.ThermalReentry: return "TEMP";
                case StressDriverType.EngineVibration: return "VIB";
                default: return "-";
            }
        }
    }
}
