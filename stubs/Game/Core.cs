// Stand-in for the game's core services: singletons, run settings, run clock, day and night,
// run achievements, the loading screen, menu windows and the GUI manager.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance != null ? _instance : null;

        protected virtual void Awake() => _instance = (T)this;

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }

    // Made on a kept object the first time it is asked for.
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }
    }
}

// Map segments in climbing order; the names are the slots, whatever biome a level puts there.
public enum Segment
{
    Beach,
    Tropics,
    Alpine,
    Caldera,
    TheKiln,
    Peak
}

public static class RunSettings
{
    private static bool _miniRun;

    public static bool IsCustomRun { get; set; }
    public static int Ascent { get; set; }

    public static bool isMiniRun
    {
        get { return _miniRun; }
    }

    public static byte[] Serialize() => new[] { (byte)(IsCustomRun ? 1 : 0) };

    public static void Apply(byte[] data) => IsCustomRun = data != null && data.Length > 0 && data[0] == 1;
}

public class SceneSwitchingStatus
{
}

public static class GameHandler
{
    private static readonly List<object> Services = new List<object>();
    private static readonly List<object> Statuses = new List<object>();

    public static bool IsOnIsland
    {
        get
        {
            var name = SceneManager.GetActiveScene().name ?? "";
            return name.StartsWith("Level_") || name.EndsWith("Island");
        }
    }

    public static T GetService<T>() where T : new()
    {
        var s = Services.OfType<T>().FirstOrDefault();
        if (s == null) Services.Add(s = new T());
        return s;
    }

    public static void AddStatus<T>(T status) => Statuses.Add(status);

    internal static void ClearStatuses() => Statuses.Clear();
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }

    public System.Guid RunId { get; private set; }
    private float _startedAt;

    public float TimeSinceRunStarted => Time.time - _startedAt;

    private void Awake()
    {
        Instance = this;
        RunId = System.Guid.NewGuid();
        _startedAt = Time.time;
    }

    public static void SetUpFromQuicksave(System.Guid runId, float timeSinceRunStarted)
    {
        Instance.RunId = runId;
        Instance._startedAt = Time.time - timeSinceRunStarted;
    }
}

public class DayNightManager : MonoBehaviour
{
    // Sim seconds for a whole day.
    private const float DayLength = 600f;

    public static DayNightManager instance;

    public int dayCount = 1;
    public float timeOfDay = 9f;

    private void Awake() => instance = this;

    private void Update()
    {
        timeOfDay += Time.deltaTime * 24f / DayLength;
        if (timeOfDay < 24f) return;
        timeOfDay -= 24f;
        dayCount++;
    }
}

public class SerializableRunBasedValues
{
    public int campfiresLit;
    public int deaths;
}

public class AchievementManager : Zorro.Core.Singleton<AchievementManager>
{
    public SerializableRunBasedValues runBasedValueData = new SerializableRunBasedValues();

    public void InitRunBasedValues(SerializableRunBasedValues values) => runBasedValueData = values;
}

public static class CustomTypeRPCSerialization
{
    public static byte[] SerializeAchievementProgress(SerializableRunBasedValues values)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(values.campfiresLit);
        w.Write(values.deaths);
        return ms.ToArray();
    }

    public static object DeserializeAchievementProgress(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        return new SerializableRunBasedValues { campfiresLit = r.ReadInt32(), deaths = r.ReadInt32() };
    }
}

public class LoadingScreen
{
    public enum LoadingScreenType { Basic, Plane }
}

public class LoadingScreenHandler : Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;

    public void Load(LoadingScreen.LoadingScreenType type, System.Action onComplete, params IEnumerator[] processes)
    {
        loading = true;
        StartCoroutine(Run(type, onComplete, processes));
    }

    private IEnumerator Run(LoadingScreen.LoadingScreenType type, System.Action onComplete, IEnumerator[] processes)
    {
        foreach (var p in processes) yield return p;
        loading = false;
        GameHandler.ClearStatuses();
        onComplete?.Invoke();
    }

    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraWait)
    {
        yield return new WaitForSeconds(0.5f);
        SceneManager.LoadScene(sceneName);
        float start = Time.time;
        while (yieldForCharacterSpawn && GameHandler.IsOnIsland && Character.localCharacter == null && Time.time - start < 60f)
            yield return null;
        if (extraWait > 0f) yield return new WaitForSeconds(extraWait);
    }
}

public class MenuWindow : MonoBehaviour
{
    private static readonly List<MenuWindow> Open = new List<MenuWindow>();
    private bool _initialized;

    public bool isOpen { get; private set; }

    public void Show()
    {
        if (!_initialized)
        {
            _initialized = true;
            Initialize();
        }
        if (isOpen) return;
        isOpen = true;
        Open.Add(this);
        OnOpen();
    }

    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        Open.Remove(this);
        OnClose();
    }

    public virtual void Initialize()
    {
    }

    public virtual void OnOpen()
    {
    }

    public virtual void OnClose()
    {
    }

    public static void CloseAllWindows()
    {
        foreach (var w in Open.ToArray())
            if (w != null) w.Close();
        Open.Clear();
    }
}

public class EndScreen : MonoBehaviour
{
    public bool isOpen;

    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public TextMeshProUGUI heroText;
    public EndScreen endScreen;

    private void Awake() => instance = this;
}
