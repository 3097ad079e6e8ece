// The start: plays the mod loader and the game around the LobbyName plug-in. It joins a Photon
// room, runs a second of frames with the escape menu closed and one with it open, then prints what
// the panel drew in the last frame and what the clipboard holds.
// Usage: dotnet run --project example -- ["<lobby name>" [<host nick>]]
using System;
using ExitGames.Client.Photon;
using LobbyName;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    public static void Main(string[] args)
    {
        var esc = Start();
        Join(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null);
        Run(1f);
        Open(esc);
        Run(1f);
        Console.WriteLine("Drawn in the last frame:");
        foreach (var draw in Engine.Draws) Console.WriteLine("  " + draw);
        Console.WriteLine($"Clipboard: \"{GUIUtility.systemCopyBuffer}\"");
    }

    /// <summary>The mod loader adds the plug-in, and the game is in a generated level with the
    /// escape menu closed. Returns the escape menu's page.</summary>
    public static MenuPage Start()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
        GameDirector.instance.currentState = 2;
        LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        LevelGenerator.Instance.Generated = true;
        MenuManager.instance = new GameObject("Menu Manager").AddComponent<MenuManager>();
        var page = NewPage("Menu Page Esc");
        MenuPageEsc.instance = page.gameObject.AddComponent<MenuPageEsc>();
        MenuPageEsc.instance.menuPage = page;
        return page;
    }

    /// <summary>A closed menu page of 600 x 600 at its resting place, listed by the menu manager.</summary>
    public static MenuPage NewPage(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var page = go.AddComponent<MenuPage>();
        page.rectTransform = go.AddComponent<RectTransform>();
        page.rectTransform.rect = new Rect(0f, 0f, 600f, 600f);
        page.currentPageState = 2;
        MenuManager.instance.allPages.Add(page);
        return page;
    }

    /// <summary>Opens a page in place and puts it in front.</summary>
    public static void Open(MenuPage page)
    {
        page.gameObject.SetActive(true);
        page.currentPageState = 1;
        MenuManager.instance.currentMenuPage = page;
    }

    /// <summary>The server puts the client in a room; a null name leaves the room without one.</summary>
    public static void Join(object lobbyName, string hostNick = null, string room = "R1")
    {
        var props = new Hashtable();
        if (lobbyName != null) props[DataDirector.SERVER_NAME_PROP_KEY] = lobbyName;
        PhotonNetwork.CurrentRoom = new Room(room, props);
        PhotonNetwork.MasterClient = new Player(hostNick);
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - FrameTime / 2f; t += FrameTime) Engine.Frame(FrameTime);
    }
}
