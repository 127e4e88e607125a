// Stand-in for the game's level side: the map and its segments, campfires, the scouts and how they
// are spawned and restored.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class MapHandler : Zorro.Core.Singleton<MapHandler>
{
    [System.Serializable]
    public class MapSegment
    {
        private Biome.BiomeType _biome;
        private GameObject _segmentParent;
        private GameObject _segmentCampfire;
        private DayNightProfile _dayNightProfile;

        public GameObject wallNext;
        public GameObject wallPrevious;
        public Transform reconnectSpawnPos;
        public bool isVariant;
        public bool hasVariant;
        public int variantBiomeIndex;

        public Biome.BiomeType biome => _biome;
        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
        public DayNightProfile dayNightProfile => _dayNightProfile;

        public MapSegment()
        {
        }

        public MapSegment(Biome.BiomeType biome, GameObject parent, GameObject campfire, DayNightProfile profile = null)
        {
            _biome = biome;
            _segmentParent = parent;
            _segmentCampfire = campfire;
            _dayNightProfile = profile;
        }
    }

    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];
    public Transform baseCamp;
    private Segment currentSegment;
    private bool _initialized;

    public static bool ExistsAndInitialized => Instance != null && Instance._initialized;
    public static Segment CurrentSegmentNumber => Instance.currentSegment;
    public static Campfire PreviousCampfire => Instance.CampfireAt((int)Instance.currentSegment - 1);
    public static Campfire CurrentCampfire => Instance.CampfireAt((int)Instance.currentSegment);

    private void Start() => StartCoroutine(Initialize());

    // The map takes a moment to come up after the scene loads.
    private IEnumerator Initialize()
    {
        yield return new WaitForSeconds(1f);
        GoToSegment(currentSegment);
        _initialized = true;
    }

    public Campfire CampfireAt(int segment)
    {
        if (segment < 0 || segment >= segments.Length || segments[segment]?.segmentCampfire == null) return null;
        return segments[segment].segmentCampfire.GetComponentInChildren<Campfire>(true);
    }

    public void GoToSegment(Segment s)
    {
        currentSegment = s;
        for (int i = 0; i < segments.Length; i++)
            segments[i]?.segmentParent?.SetActive(i == (int)s);
        var seg = (int)s < segments.Length ? segments[(int)s] : null;
        seg?.segmentCampfire?.SetActive(true);
        Debug.Log($"Map on segment {(int)s} ({seg?.biome}).");
    }

    // Moves the map to a segment and brings the scout to its start.
    public static void JumpToSegment(Segment s)
    {
        Instance.GoToSegment(s);
        var start = (int)s == 0 ? Instance.baseCamp : PreviousCampfire?.transform;
        var c = Character.localCharacter;
        if (c != null && start != null) c.WarpPlayerRPC(start.position, true);
    }

    public static void JumpToNextSegment()
    {
        if (CurrentSegmentNumber < Segment.Peak) JumpToSegment(CurrentSegmentNumber + 1);
    }
}

public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    private bool skipMoraleBoost;
    private PhotonView view;

    public bool Lit { get; private set; }

    private void Awake() => view = GetComponent<PhotonView>();

    public void Light_Rpc(bool updateSegment, float lightDelay)
    {
        Lit = true;
        skipMoraleBoost = !updateSegment;
        var am = AchievementManager.Instance;
        if (am != null) am.runBasedValueData.campfiresLit++;
        Debug.Log($"Campfire lit (leads to segment {(int)advanceToSegment}).");
        if (updateSegment) MapHandler.Instance.GoToSegment(advanceToSegment);
    }
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;

    public bool dead;
    public bool isSkeleton;
    public float deathTimer;
    public bool fullyPassedOut;

    public bool IsInitialized { get; private set; }
    public Vector3 Center => transform.position;

    private void Start() => IsInitialized = true;

    public void Die()
    {
        if (dead) return;
        dead = true;
        deathTimer = 0f;
        var am = AchievementManager.Instance;
        if (am != null) am.runBasedValueData.deaths++;
        Debug.Log("Scout died.");
    }

    private void EndGame()
    {
        Debug.Log($"End of the run (mini run: {RunSettings.isMiniRun}).");
        if (GUIManager.instance != null) GUIManager.instance.endScreen.Open();
    }

    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;
}

public struct ReconnectData
{
    public bool isValid;
    public bool dead;
    public bool isSkeleton;
    public float deathTimer;
    public bool fullyPassedOut;
    public Vector3 position;
    public Segment mapSegment;

    public static ReconnectData CreateFromCharacter(Character character) => new ReconnectData
    {
        isValid = true,
        dead = character.dead,
        isSkeleton = character.isSkeleton,
        deathTimer = character.deathTimer,
        fullyPassedOut = character.fullyPassedOut,
        position = character.Center,
        mapSegment = MapHandler.CurrentSegmentNumber
    };
}

public class CharacterSpawner : MonoBehaviour
{
    public enum SpawnFlavor { BaseCamp, BasecampHeli }

    public static Vector3 RandomBaseCampOffset
        => new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-2f, 2f));

    public Transform baseCamp;
    private bool _spawned;

    // The host hands each player its spawn once the map is up. Only the local player is simulated
    // here, so its spawn is run on every client.
    private void Update()
    {
        if (_spawned || !MapHandler.ExistsAndInitialized) return;
        _spawned = true;
        var at = MapHandler.CurrentSegmentNumber;
        RPC_NewPlayerSpawn(at, true, (int)at, new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
    }

    public void RPC_NewPlayerSpawn(Segment currentMapStage, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
    {
        if (Character.localCharacter != null) return;
        // Arriving once the climb has left the beach (by the host's word or this map's): dead at
        // base camp.
        if (currentMapStage != Segment.Beach || MapHandler.CurrentSegmentNumber != Segment.Beach) SpawnDeadAtBaseCamp();
        else SpawnMyPlayerCharacter(SpawnFlavor.BasecampHeli, null, Vector3.zero, true);
    }

    private void SpawnMyPlayerCharacter(SpawnFlavor spawnFlavor, Transform spawnOverride, Vector3 spawnOffset, bool initializeNewScout)
    {
        var at = (spawnOverride != null ? spawnOverride.position : baseCamp.position) + spawnOffset;
        Spawn(at);
        Debug.Log($"Scout spawned at {at} ({spawnFlavor}{(initializeNewScout ? ", new scout" : "")}).");
    }

    private void SpawnDeadAtBaseCamp()
    {
        Spawn(baseCamp.position).dead = true;
        Debug.Log("Scout spawned dead at base camp.");
    }

    private static Character Spawn(Vector3 at)
    {
        var go = new GameObject("Character", typeof(PhotonView), typeof(Character));
        go.transform.position = at;
        return Character.localCharacter = go.GetComponent<Character>();
    }

    private static void ApplyAndPushReconnectData(Character character, ReconnectData data, bool sendToOthers)
    {
        if (!data.isValid) return;
        character.dead = data.dead;
        character.isSkeleton = data.isSkeleton;
        character.deathTimer = data.deathTimer;
        character.fullyPassedOut = data.fullyPassedOut;
        character.transform.position = data.position;
    }
}
