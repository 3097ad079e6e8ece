// Drives the plug-in through the example's joins (the mod loader adds Plugin; the game; a Photon
// room; the engine's frames) and reads what a user sees: the panel's draws, the clipboard, the log
// and the config file. The engine's state is shared, so every test is in this one class.
using System;
using System.IO;
using System.Linq;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// xUnit builds a fresh instance for each test and runs one class's tests one after another, so the
/// constructor below resets the shared state before every test.
/// </summary>
public class LobbyNameTests
{
    /// <summary>
    /// The stub BaseUnityPlugin builds this path from the plug-in's GUID, relative to the working
    /// folder.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/fenbevo.lobbyname.cfg";
    /// <summary>
    /// Collects everything the stub ManualLogSource prints once the constructor points Console at
    /// it; the log assertions search this text.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();

    public LobbyNameTests()
    {
        Engine.Clear();
        LoadingUI.instance = null;
        FadeOverlay.Instance = null;
        PhotonNetwork.CurrentRoom = null;
        GUIUtility.systemCopyBuffer = "";
        Screen.SetResolution(1920, 1080, false);
        // Without the file, Bind appends the setting with its default again, which the first test
        // expects.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Console.SetOut(_log);
    }

    // The panel's own draws come last, after its shadow: the title, the orange line, the name.
    private static GUIDraw Title => Engine.Draws[^3];
    private static GUIDraw Line => Engine.Draws[^2];
    private static GUIDraw Name => Engine.Draws[^1];

    // The plug-in is loaded, the client is in a room with this name and the escape menu is open.
    private static MenuPage Shown(object lobbyName)
    {
        var esc = Host.Start();
        Host.Join(lobbyName);
        Host.Open(esc);
        // Half a second is longer than the 0.18 s fade checked below, so later reads see the panel
        // at full strength.
        Host.Run(0.5f);
        return esc;
    }

    [Fact]
    public void Load_WritesTheSettingWithItsDefaultAndDrawsThePanel()
    {
        Shown("Friday Night");
        Assert.Contains("LobbyName loaded.", _log.ToString());
        // The stub writes a bool default in lower case, so the line reads true, not True.
        Assert.Contains("Copy To Clipboard = true", File.ReadAllText(ConfigPath));
        Assert.Equal("Friday Night", Name.Text);
    }

    [Fact]
    public void Name_IsReadOncePerRoomUnderTheGamesKeyTrimmedOfAnyTypeAndGoneOnLeaving()
    {
        Shown("  Friday Night ");
        Assert.Equal("Friday Night", Name.Text);
        // After half a second of frames only one log line names R1, and the padding spaces are
        // gone from it.
        Assert.Single(_log.ToString().Split('\n'), l => l.Contains("Joined room R1: \"Friday Night\""));

        // A number as the name is shown as its text, and a new room id brings a fresh read and log
        // line.
        Host.Join(42, room: "R2");
        Host.Run(0.5f);
        Assert.Equal("42", Name.Text);
        Assert.Contains("Joined room R2: \"42\"", _log.ToString());

        PhotonNetwork.CurrentRoom = null;
        Host.Run(0.5f);
        Assert.Empty(Engine.Draws);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Clipboard_GetsTheNameOnlyWhenTheSettingIsTrue(bool copy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Written before the plug-in loads, so Bind finds the key under General and appends no
        // default.
        File.WriteAllText(ConfigPath, $"[General]\nCopy To Clipboard = {(copy ? "true" : "false")}\n");
        Shown("Friday Night");
        Assert.Equal(copy ? "Friday Night" : "", GUIUtility.systemCopyBuffer);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    public void NamelessOrBlankRoom_DrawsPrivateLobbyAndCopiesNothing(string lobbyName)
    {
        Shown(lobbyName);
        Assert.Contains("Joined room R1: private lobby (no name)", _log.ToString());
        Assert.Equal("Private Lobby", Name.Text);
        Assert.Equal("", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void Panel_IsHiddenWhileTheMenuIsClosedLoadingOrBehindAFullPage_AndBackAtOnceAfterLoading()
    {
        var esc = Host.Start();
        Host.Join("Friday Night");
        Host.Run(0.5f);
        Assert.Empty(Engine.Draws);

        Host.Open(esc);
        esc.currentPageState = 3;   // a state whose slide the panel does not follow
        LoadingUI.instance = new GameObject("Loading").AddComponent<LoadingUI>();
        Host.Run(0.5f);
        Assert.Empty(Engine.Draws);
        // One frame after LoadingUI is deactivated the title is already at full alpha, so the fade
        // does not start again after loading.
        LoadingUI.instance.gameObject.SetActive(false);
        Engine.Frame(Host.FrameTime);
        Assert.Equal(1f, Title.Color.a);

        // GameDirector state 1, state 2 with the level not generated, and escape page state 5 each
        // leave the frame without draws.
        GameDirector.instance.currentState = 1;
        Engine.Frame(Host.FrameTime);
        Assert.Empty(Engine.Draws);
        GameDirector.instance.currentState = 2;
        LevelGenerator.Instance.Generated = false;
        Engine.Frame(Host.FrameTime);
        Assert.Empty(Engine.Draws);
        LevelGenerator.Instance.Generated = true;
        esc.currentPageState = 5;
        Engine.Frame(Host.FrameTime);
        Assert.Empty(Engine.Draws);

        Host.Open(Host.NewPage("Settings"));
        Host.Run(0.5f);
        Assert.Empty(Engine.Draws);
    }

    [Fact]
    public void Panel_IsDimmedUnderAnOpenPopupOrMenuLibPage_NotUnderAClosedOrInactivePopup()
    {
        var esc = Shown("Friday Night");
        var popup = Host.NewPage("Popup");
        popup.popUpAnimation = true;
        Host.Open(popup);
        Host.Run(0.1f);
        // Under the open popup the title's red drops from 1 to about 0.13 within 0.1 s.
        Assert.Equal(0.13f, Title.Color.r, 3);

        var modPage = Host.NewPage("Mod Page");
        var menuLib = new GameObject("MenuLib Page");
        menuLib.AddComponent<REPOPopupPage>();
        // REPOPopupPage is on the page's parent, not on the page, so the dimming below is found
        // through the parent chain.
        modPage.transform.parent = menuLib.transform;
        Host.Open(modPage);
        Host.Run(0.1f);
        Assert.Equal(0.13f, Title.Color.r, 3);

        Host.Open(esc);
        // Popup states 2 and 5 count as closed, and so does state 1 while the popup's object is
        // inactive.
        foreach (int closed in new[] { 2, 5 })
        {
            popup.currentPageState = closed;
            Host.Run(0.1f);
            Assert.Equal(1f, Title.Color.r);
        }
        popup.currentPageState = 1;
        popup.gameObject.SetActive(false);
        Host.Run(0.1f);
        Assert.Equal(1f, Title.Color.r);
        popup.gameObject.SetActive(true);
        Host.Run(0.1f);
        Assert.Equal(0.13f, Title.Color.r, 3);
    }

    [Fact]
    public void FadeImage_HidesThePanelOnlyAboveAlphaFiveHundredths()
    {
        Shown("Friday Night");
        FadeOverlay.Instance = new GameObject("Fade Overlay").AddComponent<FadeOverlay>();
        FadeOverlay.Instance.Image = FadeOverlay.Instance.gameObject.AddComponent<Image>();
        // 0.05 sits exactly on the limit and still draws; 0.06 hides the panel.
        FadeOverlay.Instance.Image.color = new Color(0f, 0f, 0f, 0.05f);
        Host.Run(0.1f);
        Assert.NotEmpty(Engine.Draws);
        FadeOverlay.Instance.Image.color = new Color(0f, 0f, 0f, 0.06f);
        Host.Run(0.1f);
        Assert.Empty(Engine.Draws);
    }

    [Fact]
    public void Panel_FadesInOver180Ms()
    {
        var esc = Host.Start();
        Host.Join("Friday Night");
        Host.Run(0.5f);
        Host.Open(esc);
        esc.currentPageState = 3;   // a state whose slide the panel does not follow
        Engine.Frame(Host.FrameTime);
        // A single frame covers only part of the fade, so alpha lands between 0.1 and 0.9; 0.18 s
        // more reaches 1.
        Assert.InRange(Title.Color.a, 0.1f, 0.9f);
        Host.Run(0.18f);
        Assert.Equal(1f, Title.Color.a);
    }

    [Fact]
    public void Panel_FollowsTheEscapePageWhileItSlidesIn()
    {
        var esc = Host.Start();
        Host.Join("Friday Night");
        Host.Run(0.5f);
        Host.Open(esc);
        esc.currentPageState = 0;
        esc.rectTransform.localPosition = new Vector3(0f, 300f, 0f);   // half the page's height away
        Engine.Frame(Host.FrameTime);
        // Halfway through the slide the alpha is 0.5, and finishing it moves the title down by 127
        // / 2 = 63.5 px, so a full slide shifts it 127 px.
        Assert.Equal(0.5f, Title.Color.a, 3);
        float halfwayY = Title.Rect.y;

        esc.rectTransform.localPosition = Vector3.zero;
        Engine.Frame(Host.FrameTime);
        Assert.Equal(1f, Title.Color.a);
        Assert.Equal(127f / 2f, Title.Rect.y - halfwayY, 3);
    }

    [Fact]
    public void Panel_DrawsTheOrangeTitleAndLineAndTheNameAsTyped_ScaledToA720LineScreen()
    {
        Screen.SetResolution(1280, 720, false);
        Shown("<b>Boss</b> lobby");
        Assert.Equal("Lobby<color=#FF8C00FF>Name</color>", Title.Text);
        Assert.True(Title.RichText);
        Assert.Equal((1f, 140f / 255f, 0f), (Line.Color.r, Line.Color.g, Line.Color.b));
        Assert.Equal("<b>Boss</b> lobby", Name.Text);
        Assert.False(Name.RichText);
        // Draws[0] is the shadow, drawn in black, so its red is 0.
        Assert.Equal(0f, Engine.Draws[0].Color.r);
        // Sizes scale by 720 / 1080 here: the 840 px title becomes 560 px wide and is centred at x
        // = (1280 - 560) / 2 = 360.
        Assert.Equal(840f * 720f / 1080f, Title.Rect.width, 3);
        Assert.Equal((1280f - Title.Rect.width) / 2f, Title.Rect.x, 3);
    }

    [Fact]
    public void LongName_IsCutWithAnEllipsisToFitTheBox()
    {
        // Twenty copies of the 13-character phrase give 260 characters; at fontSize 18 the stub
        // measures 9 px each, 2340 px, wider than the 1920 px screen, so the name must be cut.
        string longName = string.Concat(Enumerable.Repeat("Friday Night ", 20));
        Shown(longName);
        Assert.EndsWith("…", Name.Text);
        Assert.StartsWith(Name.Text.TrimEnd('…'), longName);
        Assert.InRange(new GUIStyle { fontSize = 18 }.CalcSize(new GUIContent(Name.Text)).x, 0f, Name.Rect.width);
    }
}
