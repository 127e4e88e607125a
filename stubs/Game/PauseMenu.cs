// Stand-in for the game's pause menu: a canvas holding the main page, whose panel has the game's
// RESUME, SETTINGS and QUIT buttons (each with a TMP label) placed one under another. Build and
// Open are the stand-in's way in for the scene builder and the player's driver.
using GameSide;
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
        _menu = Scenes.MakeCanvas("PauseMenu", 30);
        _menu.SetActive(false);

        var page = Scenes.MakeRect("MainPage", _menu.transform).gameObject.AddComponent<PauseMenuMainPage>();
        var panel = Scenes.MakeRect("Panel", page.transform);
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

    private static Button MakeButton(Transform panel, string name, string label, float y)
    {
        var image = Scenes.MakeImage(panel, name, null, new Color(0.1f, 0.1f, 0.1f, 0.8f));
        image.rectTransform.sizeDelta = new Vector2(340f, 56f);
        image.rectTransform.anchoredPosition = new Vector2(0f, y);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Scenes.MakeText(image.transform, "Label", label, 32f, Color.white);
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
