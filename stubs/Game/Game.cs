// Stand-in for the game's own classes that LobbyName's plug-in finds by name, and for the MenuLib
// mod's REPOPopupPage: each carries only the fields that the plug-in reads. The host sets them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class DataDirector
{
    // A key of the stand-in's own, so a run shows that the key was read from the game.
    public const string SERVER_NAME_PROP_KEY = "lobby_display_name";
}

public class MenuPage : MonoBehaviour
{
    public int currentPageState;   // 0 sliding in, 1 and 4 in place, 2 and 5 closed
    public bool popUpAnimation;
    public bool pageIsOnTopOfOtherPage;
    public RectTransform rectTransform;
    public Vector2 originalPosition;
}

public class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;
    public MenuPage menuPage;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public List<MenuPage> allPages = new List<MenuPage>();
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public int currentState;   // 2 = in a level
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public Image fadeImage;
}

public class FadeOverlay : MonoBehaviour
{
    public static FadeOverlay Instance;
    public Image Image;
}

namespace MenuLib.MonoBehaviors
{
    public class REPOPopupPage : MonoBehaviour { }
}
