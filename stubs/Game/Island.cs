// Stand-in for the game's island generation parts (biomes, variants, prop placement, spawners, fog,
// day-night profiles). Plain members for now.
using System.Collections.Generic;
using UnityEngine;

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Mesa, Roots, Swamp, Kiln, Citadel }

    public BiomeType biomeType;
}

public class BiomeVariant : MonoBehaviour
{
}

public class BiomeSelector : MonoBehaviour
{
    [System.Serializable]
    public class BiomeOption
    {
        public Biome biomeParent;
        public float Weight = 1f;
    }

    public List<BiomeOption> Biomes = new List<BiomeOption>();
}

public class PropGrouper : MonoBehaviour
{
    public enum PropGrouperTiming { Immediate, Deferred }

    // RunAll's state machine must be named <RunAll>d__13, which Roslyn derives from RunAll's
    // position among the members: keep exactly 13 members above it (the placeholders included).
    public PropGrouperTiming timing;
    private bool _running;
    private int _runs;
    private float _lastRun;
    private int _reserved5;
    private int _reserved6;
    private int _reserved7;
    private int _reserved8;
    private int _reserved9;
    private int _reserved10;
    private int _reserved11;
    private int _reserved12;

    public async Awaitable RunAll(bool a, bool sync)
    {
        _running = true;
        if (!sync) await Awaitable.NextFrameAsync();
        _runs++;
        _lastRun = Time.time;
        _running = false;
    }
}

public abstract class PropSpawnerConstraint
{
}

public class PSC_Height : PropSpawnerConstraint
{
    public float minHeight = float.NegativeInfinity;
    public float maxHeight = float.PositiveInfinity;
}

public class PropSpawner : MonoBehaviour
{
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();
}

public class Spawner : MonoBehaviour
{
    [System.Serializable]
    public class HeightBasedSpawnListEntry
    {
        public float minimumHeight;
        public float minimumZ;
    }

    public List<HeightBasedSpawnListEntry> heightBasedSpawnPools = new List<HeightBasedSpawnListEntry>();
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 100f;
    public float moveOnHeight;
    public float moveOnForward;
    public bool disableFog;
}

public class OrbFogHandler : Zorro.Core.Singleton<OrbFogHandler>
{
    private FogSphereOrigin[] origins = new FogSphereOrigin[0];

    public int currentID;
    public float currentSize;
    public bool isMoving;
    public bool hasArrived;
    public float currentStartHeight;
    public float currentStartForward;
}

public class FogCutoutZone : MonoBehaviour
{
}

public class SpawnPoint : MonoBehaviour
{
}

public class GameUtils : MonoBehaviour
{
    public void RPC_WarpToSegment(int segment) => MapHandler.JumpToSegment((Segment)segment);
}

public class LevelGeneration : MonoBehaviour
{
    public int seed;
}

public abstract class LevelGenStep : MonoBehaviour
{
}

public class DayNightProfile : Object
{
}

namespace Peak
{
    public class SpawnedItemTracker : MonoBehaviour
    {
        public void Init()
        {
        }
    }
}
