// Stand-in for the game's pause menu main page (resume, settings, quit). Plain members for now.
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuMainPage : MonoBehaviour
{
    private Button m_resumeButton;
    private Button m_settingsButton;
    private Button m_quitButton;

    private void Start()
    {
    }

    private void OnEnable()
    {
    }

    private void OnResumeClicked()
    {
    }
}
