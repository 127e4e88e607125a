// Stand-in for the game's island generation parts: biomes and their variants, prop placement
// (grouper, spawners, height rules), item spawners with height-based pools, the fog orbs and the
// day-night profiles.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Mesa, Roots, Swamp, Kiln, Citadel }

    public BiomeType biomeType;
}

// One of several alternatives under the same parent; one per parent is kept.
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

// Runs a biome's generation: each prop spawner, then each item spawner, one step at a time.
public class PropGrouper : MonoBehaviour
{
    public enum PropGrouperTiming { Immediate, Deferred }

    // RunAll's state machine is named <RunAll>d__13 after RunAll's position among the members:
    // keep exactly 13 members above it.
    public PropGrouperTiming timing;
    public bool running;
    private int _startFrame;
    public int stepsDone;
    public int lastPlaced;
    public int lastFrames;
    public string lastLayout = "";

    public static GameObject Place(Transform parent, string name, Vector3 local, bool networked)
    {
        var go = networked ? new GameObject(name, typeof(PhotonView)) : new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    private List<Component> Steps(bool includeInactive)
    {
        var steps = new List<Component>(GetComponentsInChildren<PropSpawner>(includeInactive));
        steps.AddRange(GetComponentsInChildren<Spawner>(includeInactive));
        return steps;
    }

    private void Step(Component step)
    {
        if (step is PropSpawner ps) ps.Spawn();
        else ((Spawner)step).Spawn();
        stepsDone++;
    }

    // A short code for where everything under the spawners sits, relative to its spawner.
    private static string Layout(List<Component> spawners, out int placed)
    {
        uint h = 17;
        placed = 0;
        foreach (var s in spawners)
            foreach (Transform t in s.transform)
            {
                placed++;
                var p = t.localPosition;
                foreach (var v in new[] { p.x, p.y, p.z }) h = h * 31 + (uint)(int)System.Math.Round(v * 100f);
            }
        return h.ToString("X8");
    }

    private void Done(List<Component> steps)
    {
        running = false;
        lastFrames = Time.frameCount - _startFrame;
        lastLayout = Layout(steps, out lastPlaced);
        Debug.Log($"{name}: {lastPlaced} props placed in {stepsDone} steps over {lastFrames} frames, layout {lastLayout}.");
    }

    // Every step at once when sync; otherwise one step a frame.
    public async Awaitable RunAll(bool includeInactive, bool sync)
    {
        running = true;
        _startFrame = Time.frameCount;
        stepsDone = 0;
        var steps = Steps(includeInactive);
        foreach (var step in steps)
        {
            if (!sync) await Awaitable.NextFrameAsync();
            if (step) Step(step);
        }
        Done(steps);
    }
}

[System.Serializable]
public abstract class PropSpawnerConstraint
{
    public abstract bool Allows(Vector3 position);
}

// World heights between which a prop may stand.
[System.Serializable]
public class PSC_Height : PropSpawnerConstraint
{
    public float minHeight = float.NegativeInfinity;
    public float maxHeight = float.PositiveInfinity;

    public override bool Allows(Vector3 position) => position.y >= minHeight && position.y <= maxHeight;
}

// Scatters props at random spots in its box that pass its constraints.
public class PropSpawner : MonoBehaviour
{
    public string prop = "Rock";
    public int count = 4;
    public bool networked;
    public Vector3 area = new Vector3(20f, 30f, 20f);
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();

    public void Spawn()
    {
        for (int i = 0; i < count; i++)
            for (int tries = 0; tries < 8; tries++)
            {
                var local = new Vector3(Random.Range(-area.x, area.x), Random.Range(-area.y, area.y), Random.Range(-area.z, area.z));
                if (!constraints.TrueForAll(c => c.Allows(transform.position + local))) continue;
                PropGrouper.Place(transform, prop, local, networked);
                break;
            }
    }
}

// Drops items from the last pool whose height and forward minimums its spot reaches.
public class Spawner : MonoBehaviour
{
    [System.Serializable]
    public class HeightBasedSpawnListEntry
    {
        public float minimumHeight;
        public float minimumZ;
        public string item;
    }

    public int count = 2;
    public List<HeightBasedSpawnListEntry> heightBasedSpawnPools = new List<HeightBasedSpawnListEntry>();

    public void Spawn()
    {
        HeightBasedSpawnListEntry pool = null;
        foreach (var e in heightBasedSpawnPools)
            if (transform.position.y >= e.minimumHeight && transform.position.z >= e.minimumZ) pool = e;
        if (pool == null) return;
        for (int i = 0; i < count; i++)
            PropGrouper.Place(transform, pool.item, new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f)), false);
    }
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 300f;
    public float moveOnHeight;
    public float moveOnForward;
    public bool disableFog;
}

// The fog follows the map's segment: one origin per segment.
public class OrbFogHandler : Zorro.Core.Singleton<OrbFogHandler>
{
    private FogSphereOrigin[] origins = new FogSphereOrigin[0];

    public int currentID;
    public float currentSize;
    public bool isMoving;
    public bool hasArrived = true;
    public float currentStartHeight;
    public float currentStartForward;

    protected override void Awake()
    {
        base.Awake();
        origins = GetComponentsInChildren<FogSphereOrigin>(true);
    }

    private void Update()
    {
        if (!MapHandler.ExistsAndInitialized) return;
        currentID = (int)MapHandler.CurrentSegmentNumber;
        var o = currentID < origins.Length ? origins[currentID] : null;
        if (o == null) return;
        currentSize = o.size;
        currentStartHeight = o.moveOnHeight;
        currentStartForward = o.moveOnForward;
    }
}

public class FogCutoutZone : MonoBehaviour
{
}

public class SpawnPoint : MonoBehaviour
{
}

public class GameUtils : MonoBehaviour
{
    // Sent by the host to every player: moves the map to the segment and the scout to its start.
    public void RPC_WarpToSegment(int segment)
    {
        Debug.Log($"Warp to segment {segment}.");
        MapHandler.JumpToSegment((Segment)segment);
    }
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
