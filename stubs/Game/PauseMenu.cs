// Stand-in for the game's pause menu: a canvas holding the main page, whose panel has the game's
// RESUME, SETTINGS and QUIT buttons (each with a TMP label) placed one under another. Build and
// Open are the stand-in's way in for the scene builder and the player's driver.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuMainPage : MonoBehaviour
{
    private static GameObject _menu;

    private Button m_resumeButton;
    private Button m_settingsButton;
    private Button m_quitButton;

    /// <summary>Adds the pause menu to the scene being built, closed.</summary>
    public static void Build()
    {
        _menu = new GameObject("PauseMenu", typeof(RectTransform));
        var canvas = _menu.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30;
        _menu.SetActive(false);

        var page = Rect("MainPage", _menu.transform).gameObject.AddComponent<PauseMenuMainPage>();
        var panel = Rect("Panel", page.transform);
        panel.sizeDelta = new Vector2(420f, 640f);
        page.m_resumeButton = MakeButton(panel, "ResumeButton", "RESUME", 200f);
        page.m_settingsButton = MakeButton(panel, "SettingsButton", "SETTINGS", 136f);
        page.m_quitButton = MakeButton(panel, "QuitButton", "QUIT", 72f);
    }

    /// <summary>Opens the menu of the current scene; false when it has none.</summary>
    public static bool Open()
    {
        if (_menu == null) return false;
        _menu.SetActive(true);
        return true;
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    private static Button MakeButton(Transform panel, string name, string label, float y)
    {
        var rt = Rect(name, panel);
        rt.sizeDelta = new Vector2(340f, 56f);
        rt.anchoredPosition = new Vector2(0f, y);
        var image = rt.gameObject.AddComponent<Image>();
        image.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        var text = Rect("Label", rt).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = label;
        text.fontSize = 32f;
        text.alignment = TextAlignmentOptions.Center;
        return button;
    }

    private void Start()
    {
        m_resumeButton.onClick.AddListener(OnResumeClicked);
        m_settingsButton.onClick.AddListener(() => Debug.Log("Settings page (not rebuilt)."));
        m_quitButton.onClick.AddListener(() => Debug.Log("Quit to the main menu (not rebuilt)."));
    }

    private void OnEnable()
    {
        Debug.Log("Pause menu open.");
    }

    private void OnResumeClicked()
    {
        transform.root.gameObject.SetActive(false);
        Debug.Log("Pause menu closed.");
    }
}
