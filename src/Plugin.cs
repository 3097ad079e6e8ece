using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using static LobbyName.Plugin;

namespace LobbyName
{
    /// <summary>
    /// The controller lives on its own GameObject, so it keeps running across scene loads whatever
    /// the game does with its own objects.
    /// </summary>
    [BepInPlugin("fenbevo.lobbyname", "LobbyName", "1.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log = null!;

        // --------------------------------------------------------------------
        // Panel position. Edit these to move, resize or tweak the look.
        //
        // The panel sits at the top of the screen, centred horizontally.
        internal const float PositionY = -27f;  // vertical position (0 = top, larger = lower)
        internal const float BoxWidth = 840f;   // width of the border
        internal const float BoxHeight = 144f;  // height of the border
        internal const float LineWidth = 145f;              // width of the orange line
        internal const float LineThickness = 2f;            // thickness of the orange line

        // Font sizes
        internal const int TitleFontSize = 16;    // "LobbyName"
        internal const int NameFontSize = 18;     // the lobby name
        internal const float NameSpacing = 5f;            // gap between the orange line and the lobby name

        // Animation times in milliseconds.
        internal const int FadeInMs = 180;      // how long the panel takes to appear
        internal const int SlideInMs = 180;     // how long the panel takes to slide into place
        internal const int FadeOutMs = 0;       // 0 = when the escape menu closes, disappear immediately (no animation on close)
        internal const int SlideOutMs = 0;      // 0 = slide while disappearing immediately, without animation
        // Dimming while a pop-up covers the escape menu.
        internal const int DimStrength = 87;    // 0-100: how strongly the panel is dimmed
        internal const int DimIn = 20;          // milliseconds: how long the dimming takes
        internal const int DimOut = 20;         // milliseconds: how long the undimming takes
        internal const int ShadowStrength = 100;  // 0-100: how strongly the drop shadow is visible

        internal const bool SlideAfterLoading = false;
        internal const int DelayAfterLoading = 0;     // how long it must wait after loading; 0 = no delay
        internal static ConfigEntry<bool> CopyToClipboard;
        // --------------------------------------------------------------------


        private void Awake()
        {
            Log = Logger;
            CopyToClipboard = Config.Bind("General", "Copy To Clipboard", true, "true = the lobby name is copied to your clipboard when you join a lobby, false = nothing is copied");
            // HideAndDontSave together with DontDestroyOnLoad keeps this object through scene
            // changes and out of the hierarchy and scene saves.
            var go = new GameObject("LobbyName");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<LobbyNameController>();
            Log.LogInfo("LobbyName loaded.");
        }
    }

    internal class LobbyNameController : MonoBehaviour
    {
        private string _room;                       // room we last looked at (cheap "did the room change?" check)
        private string _lobbyName;
        private string _host;
        private float _nextCheck;
        private static readonly Color Orange = new Color32(255, 140, 0, 255);
        private static readonly Color Grey = new Color32(138, 142, 160, 255);
        // Reflection cache for the escape menu.
        private Type _escType; private bool _escLookupDone;
        private FieldInfo _escInstance, _escMenuPage;
        private FieldInfo _pageState;   // currentPageState of the MenuPage script
        private float _nextFallbackSearch;
        private Behaviour _fallbackObj;
        private Mode _mode;
        private bool _escErrorLogged;
        private static string _serverNameKey;
        private Type _menuLibPage;

        private enum Mode { Hidden, Normal, PopupDim, ModsDim }

        private void Update()
        {
            // Polls four times a second on real time, so it keeps working while the game is paused
            // and timeScale is 0.
            if (Time.realtimeSinceStartup < _nextCheck) return;
            _nextCheck = Time.realtimeSinceStartup + 0.25f;
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    _room = null;
                    _lobbyName = null;
                    _host = null;
                }
                else
                {
                    var room = PhotonNetwork.CurrentRoom;
                    // The name lookup, the log line and the clipboard copy happen once per room,
                    // not on every poll.
                    if (room != null && room.Name != _room)
                    {
                        _room = room.Name;
                        string found = FindLobbyName(room);
                        if (string.IsNullOrWhiteSpace(found))
                        {
                            // Whitespace-only names also end up here, and nothing is copied for
                            // them.
                            _lobbyName = "Private Lobby";
                        }
                        else
                        {
                            _lobbyName = found;
                            CopyToClipboard(_lobbyName);
                        }
                    }
                    // Read on every poll because the master client can change while staying in the
                    // same room.
                    _host = PhotonNetwork.MasterClient?.NickName;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }

        /// <summary>
        /// Does nothing when the config option is off or the name is blank. A clipboard failure is
        /// only logged as a warning.
        /// </summary>
        private void CopyToClipboard(string name)
        {
            if (!Plugin.CopyToClipboard.Value) return;
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                GUIUtility.systemCopyBuffer = name;
                Plugin.Log.LogInfo("Lobby name copied: " + name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Copying to the clipboard failed: " + ex.Message);
            }
        }

        // The room property key that holds the lobby name (read from the game if possible).
        private static string ServerNameKey()
        {
            // Cached in a static field, so the assembly scan runs once per process. The default is
            // set before the scan, so if the game's field is missing or throws, "server_name" is
            // used.
            if (_serverNameKey != null) return _serverNameKey;
            _serverNameKey = "server_name";
            try
            {
                var field = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("DataDirector", false)).FirstOrDefault(t => t != null)
                    ?.GetField("SERVER_NAME_PROP_KEY", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field?.GetValue(null) is string key && !string.IsNullOrWhiteSpace(key)) _serverNameKey = key;
            }
            catch { }
            return _serverNameKey;
        }

        private static string FindLobbyName(Room room)
        {
            string name = null;
            try
            {
                string key = ServerNameKey();
                var props = room.CustomProperties;
                // Any value type is accepted and turned into a trimmed string.
                if (props != null && props.ContainsKey(key)) name = props[key]?.ToString()?.Trim();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Reading the lobby name failed: " + ex.Message);
            }
            Plugin.Log.LogInfo(string.IsNullOrWhiteSpace(name)
                ? $"Joined room {room.Name}: private lobby (no name)"
                : $"Joined room {room.Name}: \"{name}\"");
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        private Mode GetMode()
        {
            // Cleared on every call so TryEscProgress never reads a page from an earlier frame. It
            // stays null whenever the mode is decided before the page is read.
            _escPage = null;
            // The reflection lookup runs once. Anything not found stays null and the checks below
            // fall back for it.
            if (!_escLookupDone)
            {
                _escLookupDone = true;
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                _escType = asms.Select(a => a.GetType("MenuPageEsc", false)).FirstOrDefault(t => t != null);
                _escInstance = _escType?.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _escMenuPage = _escType?.GetField("menuPage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _pageState = _escMenuPage?.FieldType.GetField("currentPageState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _popUpAnimation = _escMenuPage?.FieldType.GetField("popUpAnimation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _onTopOfOther = _escMenuPage?.FieldType.GetField("pageIsOnTopOfOtherPage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var mmType = asms.Select(a => a.GetType("MenuManager", false)).FirstOrDefault(t => t != null);
                _mmInstance = mmType?.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _mmCurrentPage = mmType?.GetField("currentMenuPage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _mmAllPages = mmType?.GetField("allPages", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _pageRect = _escMenuPage?.FieldType.GetField("rectTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _pageOriginal = _escMenuPage?.FieldType.GetField("originalPosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _menuLibPage = asms.Select(a => a.GetType("MenuLib.MonoBehaviors.REPOPopupPage", false)).FirstOrDefault(t => t != null);
                Plugin.Log.LogInfo($"Esc menu found: {_escType != null}, page state: {_pageState != null}, " +
                                   $"menu manager: {_mmCurrentPage != null}, MenuLib: {_menuLibPage != null}");
            }
            if (_escType == null) return Mode.Hidden;
            if (!LevelReady()) return Mode.Hidden;

            // Without the instance or page fields, this only tests whether any escape-menu object
            // is active. That search walks the scene, so it is limited to once every 0.25 s.
            if (_escInstance == null || _escMenuPage == null || _pageState == null)
            {
                if (Time.realtimeSinceStartup >= _nextFallbackSearch)
                {
                    _nextFallbackSearch = Time.realtimeSinceStartup + 0.25f;
                    _fallbackObj = FindAnyObjectByType(_escType) as Behaviour;
                }
                if (_fallbackObj != null && _fallbackObj.isActiveAndEnabled) return Mode.Normal;
                return Mode.Hidden;
            }

            var obj = _escInstance.GetValue(null) as Behaviour;
            if (obj == null || !obj.isActiveAndEnabled) return Mode.Hidden;
            var page = _escMenuPage.GetValue(obj) as Component;
            _escPage = page;
            if (page == null) return Mode.Normal;
            int state = Convert.ToInt32(_pageState.GetValue(page));
            // States 2 and 5 hide the panel here. IsPopup treats the same two states as not open.
            if (state == 2 || state == 5) return Mode.Hidden;
            Component current = null;
            var menuManager = _mmInstance?.GetValue(null);
            if (menuManager != null) current = _mmCurrentPage?.GetValue(menuManager) as Component;
            // Another page is in front of the escape menu. A MenuLib page or a pop-up dims the
            // panel, and any other full page hides it.
            if (current != null && current != page)
            {
                if (_menuLibPage != null && (current.GetComponent(_menuLibPage) != null ||
                                             current.GetComponentInParent(_menuLibPage) != null))
                {
                    return Mode.ModsDim;             // a MenuLib pop-up page is open
                }

                return IsPopup(current) ? Mode.PopupDim : Mode.Hidden;
            }

            // The escape menu is the current page, but a pop-up can still be open over it
            // somewhere in the page list.
            if (_mmAllPages != null && menuManager != null && _mmAllPages.GetValue(menuManager) is IList allPages)
                foreach (var o in allPages)
                {
                    var c = o as Component;
                    if (c == null || c == page) continue;
                    if (IsPopup(c)) return Mode.PopupDim;
                }
            return Mode.Normal;
        }
        private FieldInfo _mmInstance, _mmCurrentPage;    // MenuManager
        private FieldInfo _mmAllPages;
        private FieldInfo _popUpAnimation, _onTopOfOther; // MenuPage
        private FieldInfo _pageRect, _pageOriginal;       // MenuPage: rectTransform, originalPosition
        private Component _escPage;                       // cached instance, for TryEscProgress
        private float _dim, _fade, _slide;                // value 0-1 (visual, may slightly lag behind the state)
        private static readonly (float dx, float dy, float a)[] ShadowSpots = {
            (2f, 2f, 0.55f), (1f, 2f, 0.25f), (2f, 1f, 0.25f), (3f, 3f, 0.30f), (1f, 1f, 0.20f) };

        // A value that goes from 0 to 1 over the given time (or immediately from 1 to 0 if time is 0).
        private static float Step(float t, bool up, int ms, float dt)
        {
            // A time of 0 or less jumps straight to the end value. Otherwise each frame moves by
            // dt/ms, so at 60 fps with 180 ms that is about 0.09 per frame, roughly 11 frames.
            if (ms <= 0) return up ? 1f : 0f;
            float d = dt * 1000f / ms;
            return Mathf.Clamp01(up ? t + d : t - d);
        }

        /// <summary>
        /// Cubic ease-out: fast start and slow finish. Ease(0.5) = 0.875.
        /// </summary>
        private static float Ease(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        private FieldInfo _gdInstance, _gdState;              // GameDirector.instance.currentState
        private FieldInfo _lgInstance, _lgGenerated;          // LevelGenerator.Instance.Generated (level ready)
        private FieldInfo _loadingInstance, _loadingFade;     // LoadingUI.instance.fadeImage (loading screen)
        private FieldInfo _fadeOverlayInstance, _fadeOverlayImage; // FadeOverlay.Instance.Image
        private bool _levelLookupDone;
        private static PropertyInfo _graphicColor;            // "color" property of Image/RawImage

        // True if the graphic object is enabled, active and not (almost) transparent.
        private static bool Covering(object gObj)
        {
            // A graphic that is disabled, inactive or almost transparent (alpha 0.05 or less) does
            // not count as covering the screen.
            if (!(gObj is Behaviour g) || g == null) return false;
            if (!g.enabled || !g.gameObject.activeInHierarchy) return false;
            // The "color" property is cached from the first graphic seen and reused for the other
            // one.
            if (_graphicColor == null) _graphicColor = g.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
            if (!(_graphicColor?.GetValue(g) is Color c)) return false;
            return c.a > 0.05f;
        }

        // Is there really a level loaded right now (not a loading screen or fade)?
        // Checks the director state, the level generator, the loading screen and
        // the fade overlay.
        private bool InLevel()
        {
            // Each check below is skipped if its type or field was not found, so a missing piece
            // never hides the panel on its own.
            if (!_levelLookupDone)
            {
                _levelLookupDone = true;
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                Type T(string n) => asms.Select(a => a.GetType(n, false)).FirstOrDefault(t => t != null);
                var gd = T("GameDirector");
                _gdInstance = gd?.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _gdState = gd?.GetField("currentState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var lg = T("LevelGenerator");
                _lgInstance = lg?.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _lgGenerated = lg?.GetField("Generated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var loading = T("LoadingUI");
                _loadingInstance = loading?.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _loadingFade = loading?.GetField("fadeImage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var fo = T("FadeOverlay");
                _fadeOverlayInstance = fo?.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _fadeOverlayImage = fo?.GetField("Image", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Plugin.Log.LogInfo($"Level check found: {_gdState != null && _lgGenerated != null}, loading screen: {_loadingInstance != null}");
            }
            try
            {
                var gdObj = _gdInstance?.GetValue(null);
                // The director must be in state 2. Any other state counts as not in a level.
                if (gdObj != null && _gdState != null && Convert.ToInt32(_gdState.GetValue(gdObj)) != 2) return false;
                var lgObj = _lgInstance?.GetValue(null) as UnityEngine.Object;
                if (lgObj != null && _lgGenerated?.GetValue(lgObj) is bool gen && !gen) return false;
                var loading = _loadingInstance?.GetValue(null) as Component;
                if (loading != null && loading.gameObject.activeInHierarchy) return false;
                if (loading != null && Covering(_loadingFade?.GetValue(loading))) return false;
                var fo = _fadeOverlayInstance?.GetValue(null);
                if (fo != null && Covering(_fadeOverlayImage?.GetValue(fo))) return false;
                return true;
            }
            catch { return true; }
        }

        // The moment since which everything has been ready (-1 = state not yet seen).
        private float _readySince = -1f; // when was the current session ready (level loaded)?
        private bool _justLoaded;        // in the first frame of ready state: zero animation times should be skipped

        private bool LevelReadyNow()
        {
            return _readySince >= 0f && (Time.realtimeSinceStartup - _readySince) * 1000f >= DelayAfterLoading;
        }

        // True if the level counts as loaded now.
        private bool LevelReady()
        {
            float now = Time.realtimeSinceStartup;
            if (!InLevel())
            {
                _readySince = -1f;
                // Marks the next ready frame, so LateUpdate can show the panel at once instead of
                // animating it in after a load.
                _justLoaded = true;
                return false;
            }
            if (_readySince < 0f) _readySince = now;
            if ((now - _readySince) * 1000f < DelayAfterLoading) { _justLoaded = true; return false; }
            return true;
        }

        // Does this page count as a pop-up: it uses the pop-up animation or lies
        // on top of another page, is active, and is not closed.
        private bool IsPopup(Component p)
        {
            // Either flag is enough to count as a pop-up. A flag that cannot be read counts as
            // false.
            bool pop = false; if (_popUpAnimation?.GetValue(p) is bool pa) pop = pa;
            bool top = false; if (_onTopOfOther?.GetValue(p) is bool pt) top = pt;
            if (!pop && !top) return false;
            if (!p.gameObject.activeInHierarchy) return false;
            int st = Convert.ToInt32(_pageState.GetValue(p));
            return st != 2 && st != 5;
        }

        private GUIStyle _labelStyle, _nameStyle, _unknownStyle, _shadowStyle, _shadowNameStyle;
        private Texture2D _lineTex;

        private void Styles()
        {
            // The styles are built lazily and only once. GUI.skin can only be read from inside
            // OnGUI.
            if (_labelStyle != null) return;
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0)
            };
            _labelStyle.normal.textColor = Color.white;

            // Rich text is off, so angle brackets in a lobby name are shown as typed.
            _nameStyle = new GUIStyle(_labelStyle) { richText = false };
            _nameStyle.normal.textColor = Color.white;

            // Rich text stays on here because the host part carries its own colour tag.
            _unknownStyle = new GUIStyle(_labelStyle) { richText = true };

            // Shadow variants: the same text in black (richText off, so that the name is also black).
            _shadowStyle = new GUIStyle(_labelStyle) { richText = false };
            _shadowStyle.normal.textColor = Color.black;
            _shadowNameStyle = new GUIStyle(_shadowStyle);

            // One-pixel white texture, tinted for drawing the orange line.
            _lineTex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _lineTex.SetPixel(0, 0, Color.white);
            _lineTex.Apply();
        }

        private void OnGUI()
        {
            // Nothing is drawn outside a room or once the panel has fully faded and slid away.
            if (_room == null || (_fade <= 0f && _slide <= 0f)) return;
            // Drawing only on Repaint means the layout and CalcSize work runs once per frame
            // instead of once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            Styles();
            // Scale the panel to the screen height (1080p is the base), and
            // apply that to the entire screen coordinates.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.5f, 4f);
            // Layout is in 1080p units. At 720p s = 0.667, so a 1280-wide screen gives w = 1920,
            // and the panel keeps the same share of the screen.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float w = Screen.width / s;
            // At slide 0 the panel sits 127 units higher, above the top edge.
            float yOffset = -127f * (1f - Ease(_slide));
            float k = Ease(_fade);                      // opacity

            // Leaves at least 10 units of margin on each side on narrow screens.
            float boxW = Mathf.Min(BoxWidth, w - 20f);
            var box = new Rect((w - boxW) / 2f, PositionY + yOffset, boxW, BoxHeight);

            // Brightness factor for the whole panel while dimmed.
            float r = 1f - (DimStrength / 100f) * Ease(_dim);

            // The colour tag is pre-multiplied by the dim factor r and the opacity k, so the
            // orange word dims and fades with the rest. At full dim, r = 1 - 0.87 = 0.13.
            var titleC = new GUIContent($"Lobby<color=#{Hex(Orange, r, k)}>Name</color>");
            _labelStyle.fontSize = TitleFontSize;
            float titleH = _labelStyle.CalcSize(titleC).y;
            float lineW = Mathf.Min(LineWidth, box.width - 6f);
            float gapName = lineW > 0f ? LineThickness : 0f;
            float nameW = box.width - 28f;

            GUIContent nameC; GUIStyle nameStyle; float nameH;
            if (!string.IsNullOrEmpty(_lobbyName))
            {
                nameStyle = _nameStyle;
                nameStyle.fontSize = NameFontSize;
                // Cut to fit the name area, which is the box minus 14 units on each side.
                nameC = new GUIContent(Shorten(nameStyle, _lobbyName, nameW));
            }
            else
            {
                string host = string.IsNullOrEmpty(_host) ? ""
                    : $"<color=#{Hex(Grey, r, k)}><b>  ·  </b>Host: {_host.Replace("<", "‹").Replace(">", "›")}</color>";
                nameC = new GUIContent($"Name unknown{host}");
                nameStyle = _unknownStyle;
                nameStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(NameFontSize * 0.85f));
            }
            nameH = nameStyle.CalcSize(nameC).y;

            float gapTitle = TitleFontSize * 0.3f;   // gap between the title and the line
            float blockH = titleH + gapTitle + gapName + NameSpacing + nameH;
            float blockTop = box.y + (box.height - blockH) / 2f;
            var titleRect = new Rect(box.x, blockTop, box.width, titleH);
            blockTop += titleH + gapTitle;
            var lineRect = new Rect(box.x + (box.width - lineW) / 2f, blockTop, lineW, LineThickness);
            blockTop += gapName + NameSpacing;
            var nameRect = new Rect(box.x + 14f, blockTop, nameW, nameH);

            // Drop shadow: the title, name and line drawn in black at a few
            // small offsets, each with its own weight.
            float shadowA = (ShadowStrength / 100f) * k;
            // Each shadow copy's alpha is the shadow strength times the opacity times its own
            // weight. At full opacity the heaviest copy is drawn at 0.55.
            if (shadowA > 0f)
            {
                _shadowStyle.fontSize = TitleFontSize;
                var shadowTitle = new GUIContent("LobbyName");
                _shadowNameStyle.fontSize = nameStyle.fontSize;
                // The shadow style has rich text off, so tags are stripped here or they would show
                // as literal text.
                var shadowName = new GUIContent(nameStyle.richText ? StripTags(nameC.text) : nameC.text);
                foreach (var (dx, dy, wgt) in ShadowSpots)
                {
                    GUI.color = new Color(1f, 1f, 1f, shadowA * wgt);
                    GUI.Label(Move(titleRect, dx, dy), shadowTitle, _shadowStyle);
                    GUI.Label(Move(nameRect, dx, dy), shadowName, _shadowNameStyle);
                    if (lineW > 0f)
                    {
                        GUI.color = new Color(0f, 0f, 0f, shadowA * wgt);
                        GUI.DrawTexture(Move(lineRect, dx, dy), _lineTex);
                    }
                }
            }

            // The panel itself, tinted by the dimming factor
            var white = new Color(r, r, r, k);
            // GUI.color (r, r, r, k) darkens and fades everything drawn until it is reset.
            GUI.color = white; GUI.Label(titleRect, titleC, _labelStyle);
            if (lineW > 0f)
            {
                GUI.color = new Color(Orange.r * r, Orange.g * r, Orange.b * r, k);
                GUI.DrawTexture(lineRect, _lineTex);
                GUI.color = white;
            }

            GUI.Label(nameRect, nameC, nameStyle); // the grey host part is coloured inside the GUIContent
            // Reset so later GUI drawing in the same frame is not tinted.
            GUI.color = Color.white;
        }

        private static Rect Move(Rect r, float dx, float dy) => new Rect(r.x + dx, r.y + dy, r.width, r.height);
        private static string StripTags(string t) => System.Text.RegularExpressions.Regex.Replace(t ?? "", "<.*?>", "");
        // Put a colour into a hex string, multiplied by k (0=black, 1=unchanged), plus opacity.
        private static string Hex(Color c, float k, float alpha) => ColorUtility.ToHtmlStringRGBA(new Color(c.r * k, c.g * k, c.b * k, alpha));

        private static string Shorten(GUIStyle style, string text, float width)
        {
            if (style.CalcSize(new GUIContent(text)).x <= width) return text;
            int n = text.Length;
            while (n > 1 && style.CalcSize(new GUIContent(text.Substring(0, n).TrimEnd() + "…")).x > width) n--;
            return text.Substring(0, n).TrimEnd() + "…";
        }
        private void LateUpdate()
        {
            try
            {
                // LateUpdate runs after the game's own Update, so the mode reflects this frame's
                // menu state. Errors here hide the panel and are logged only once.
                _mode = GetMode();
            }
            catch (Exception ex)
            {
                _mode = Mode.Hidden;
                if (!_escErrorLogged) { _escErrorLogged = true; Plugin.Log.LogError(ex); }
            }
            // Unscaled time keeps the animations running while the game is paused.
            float dt = Time.unscaledDeltaTime;

            // No lobby joined: everything starts at zero
            if (_room == null)
            {
                // Outside a room all animation values go to 0, so the next room starts from
                // nothing.
                _fade = 0f; _slide = 0f; _dim = 0f; return;
            }

            bool on = _mode != Mode.Hidden; // is the panel currently being shown?
            // On the first ready frame after loading, the panel appears at full opacity and
            // position instead of animating in, unless SlideAfterLoading is set.
            if (_justLoaded && LevelReadyNow())
            {
                _justLoaded = false;
                if (on && !SlideAfterLoading) { _fade = 1f; _slide = 1f; }
            }

            // While the escape menu page moves, the panel follows its progress;
            // otherwise it animates on its own timing.
            if (on && _mode == Mode.Normal && TryEscProgress(out float prog))
            {
                // This is the inverse of Ease, so Ease(pv) = prog and the panel tracks the menu
                // exactly. prog 0.875 gives pv 0.5. Values only rise here, so the panel never
                // moves back while the menu is opening.
                float pv = 1f - Mathf.Pow(1f - prog, 1f / 3f);
                if (pv > _slide) _slide = pv;
                if (pv > _fade) _fade = pv;
            }
            else
            {
                _fade = Step(_fade, on, on ? FadeInMs : FadeOutMs, dt);
                _slide = Step(_slide, on, on ? SlideInMs : SlideOutMs, dt);
            }

            // Dimming has its own speed.
            if (_mode == Mode.PopupDim || _mode == Mode.ModsDim)
                _dim = Step(_dim, true, DimIn, dt);
            else if (_mode == Mode.Normal)
                _dim = Step(_dim, false, DimOut, dt);
            else if (_fade <= 0f && _slide <= 0f)
                _dim = 0f;
        }

        // Returns how far the escape menu page has moved into place (1 = in place), if it could be read.
        private bool TryEscProgress(out float progress)
        {
            progress = 0f;
            var p = _escPage;
            if (p == null || _pageState == null || _pageRect == null || _pageOriginal == null) return false;
            int state = Convert.ToInt32(_pageState.GetValue(p));
            // States 1 and 4 count as fully in place. Any other state except 0 leaves the panel to
            // its own timing.
            if (state == 1 || state == 4) { progress = 1f; return true; }
            if (state != 0) return false;

            // The page is no longer listed by the menu manager, so the panel keeps its own timing.
            var menuManager = _mmInstance?.GetValue(null);
            if (menuManager != null && _mmAllPages?.GetValue(menuManager) is IList allPages && !allPages.Contains(p)) return false;

            var rt = _pageRect.GetValue(p) as RectTransform;
            if (rt == null) return false;
            var orig = (Vector2)_pageOriginal.GetValue(p);
            float h = rt.rect.height;
            // A page with almost no height counts as in place, which also avoids dividing by zero.
            if (h < 1f) { progress = 1f; return true; }
            float dist = Vector2.Distance(rt.localPosition, orig);
            // The distance from the resting position is measured in page heights. With h = 600 and
            // a distance of 150, progress = 0.75. A full height away or more gives 0.
            progress = Mathf.Clamp01(1f - dist / h);
            return true;
        }
    }
}
