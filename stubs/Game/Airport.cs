// Stand-in for the game's airport: the check-in kiosk that starts a run on the map of the day, and
// the boarding pass window (ascent, start, custom run options).
using Photon.Pun;
using TMPro;
using UnityEngine;

public class AirportCheckInKiosk : MonoBehaviourPun
{
    private const int MapOfTheDay = 2;

    public void StartGame(int ascent) => LoadIslandMaster(ascent, RunSettings.Serialize());

    public void LoadIslandMaster(int ascent, byte[] serializedRunSettings)
    {
        photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, MapBaker.Instance.GetLevel(MapOfTheDay), ascent, serializedRunSettings);
    }

    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] serializedRunSettings)
    {
        RunSettings.Ascent = ascent;
        RunSettings.Apply(serializedRunSettings);
        MenuWindow.CloseAllWindows();
        GameHandler.AddStatus(new SceneSwitchingStatus());
        var handler = LoadingScreenHandler.Instance;
        handler.Load(LoadingScreen.LoadingScreenType.Plane, null, handler.LoadSceneProcess(sceneName, true, true, 0f));
    }
}

public class BoardingPass : MenuWindow
{
    private const int MaxAscent = 7;

    public AirportCheckInKiosk kiosk;
    public GameObject customOptionsWindow;
    public GameObject pass;
    public TextMeshProUGUI ascentText;
    public TextMeshProUGUI customRunLabel;
    private int _ascent;

    public override void Initialize() => ChangeAscent(0);

    public override void OnOpen() => pass.SetActive(true);

    public override void OnClose()
    {
        pass.SetActive(false);
        customOptionsWindow.SetActive(false);
    }

    public void ChangeAscent(int delta)
    {
        _ascent = Mathf.Clamp(_ascent + delta, 0, MaxAscent);
        ascentText.text = "ASCENT " + _ascent;
    }

    public void StartRun() => kiosk.StartGame(_ascent);

    public void OpenCustom() => customOptionsWindow.SetActive(true);

    public void ToggleCustomRun()
    {
        RunSettings.IsCustomRun = !RunSettings.IsCustomRun;
        customRunLabel.text = "CUSTOM RUN: " + (RunSettings.IsCustomRun ? "ON" : "OFF");
    }
}
