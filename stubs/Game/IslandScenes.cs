// Stand-in for the game's island scenes: WilIsland (the island a seamless route is built on) and
// TestIsland (the lab's), each holding every biome with its segment and campfire area, the map
// with its segments, walls, reconnect spawns and day-night profiles, the fog, spawning and GameUtils.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace GameSide
{
    public static class IslandScenes
    {
        // Where each slot's climb starts; slot i's campfire stands at the start of slot i + 1.
        private static readonly Vector3[] Starts =
        {
            new Vector3(0f, 0f, 0f), new Vector3(5f, 280f, 260f), new Vector3(-14.7f, 565.3f, 521.5f),
            new Vector3(-20f, 850f, 780f), new Vector3(-10f, 1130f, 1040f), new Vector3(0f, 1400f, 1300f),
            new Vector3(0f, 1650f, 1550f)
        };

        private static readonly (Biome.BiomeType Type, string Segment, string Prefix, int Slot)[] Biomes =
        {
            (Biome.BiomeType.Shore, "Beach_Segment", "Beach", 0),
            (Biome.BiomeType.Tropics, "Jungle_Segment", "Jungle", 1),
            (Biome.BiomeType.Roots, "Roots Segment", "Roots", 1),
            (Biome.BiomeType.Alpine, "Snow_Segment", "Snow", 2),
            (Biome.BiomeType.Mesa, "Desert_Segment", "Desert", 2),
            (Biome.BiomeType.Volcano, "Caldera_Segment", "Caldera", 3),
            (Biome.BiomeType.Swamp, "Swamp_Segment", "Swamp", 3),
            (Biome.BiomeType.Peak, "Peak_Segment", "Peak", 5),
        };

        public static bool Knows(string scene) => scene == "WilIsland" || scene == "TestIsland";

        // Of each pair of alternatives one is active: TestIsland has the Mesa where WilIsland has
        // the Alpine.
        public static void Build(string scene)
        {
            new GameObject("RunManager", typeof(RunManager), typeof(DayNightManager), typeof(AchievementManager));
            new GameObject("GameUtils", typeof(PhotonView), typeof(GameUtils)).GetComponent<PhotonView>().ViewID = 2;
            var active = new[] { Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Volcano, Biome.BiomeType.Peak,
                scene == "TestIsland" ? Biome.BiomeType.Mesa : Biome.BiomeType.Alpine };

            var map = new GameObject("Map");
            var segments = new MapHandler.MapSegment[6];
            var variants = new List<MapHandler.MapSegment>();
            for (int k = 0; k < Biomes.Length; k++)
            {
                var (type, segName, prefix, slot) = Biomes[k];
                var root = new GameObject(type.ToString(), typeof(Biome), typeof(PropGrouper));
                root.GetComponent<Biome>().biomeType = type;
                root.transform.SetParent(map.transform);
                root.transform.position = Starts[slot];
                var seg = Climb(root.transform, segName, prefix, slot);
                var area = slot < 5 ? CampfireArea(root.transform, prefix, slot, 100 + k) : null;
                var ms = new MapHandler.MapSegment(type, seg, area, new DayNightProfile { name = prefix + "_DayNight" });
                if (type == Biome.BiomeType.Volcano)
                {
                    // The caldera's root also holds the kiln, the slot after it.
                    var kiln = Climb(root.transform, "Volcano_Segment", "Kiln", 4);
                    segments[4] = new MapHandler.MapSegment(Biome.BiomeType.Kiln, kiln,
                        CampfireArea(kiln.transform, "Kiln", 4, 120), new DayNightProfile { name = "Kiln_DayNight" });
                }
                if (active.Contains(type)) segments[slot] = ms;
                else
                {
                    ms.isVariant = true;
                    variants.Add(ms);
                    root.SetActive(false);
                }
            }
            var baseCamp = new GameObject("BaseCamp", typeof(SpawnPoint)).transform;
            baseCamp.SetParent(segments[0].segmentParent.transform, false);
            baseCamp.localPosition = new Vector3(0f, 2f, 0f);

            // Boundary walls, shared by the segments on either side; reconnect spawns at each start.
            var walls = Enumerable.Range(0, 6).Select(i => i == 0 ? null : Child(map.transform, "Wall_" + i, Starts[i])).ToArray();
            for (int i = 0; i < 6; i++)
            {
                segments[i].wallPrevious = walls[i];
                segments[i].wallNext = i < 5 ? walls[i + 1] : null;
                segments[i].reconnectSpawnPos = Child(map.transform, "Reconnect_" + i, Starts[i] + Vector3.up * 2f).transform;
            }
            Child(map.transform, "VOID", new Vector3(0f, -200f, 0f));

            // One fog orb origin per segment; the fog moves on once the climb nears the next start.
            var fog = new GameObject("OrbFog");
            for (int i = 0; i < 6; i++)
            {
                var o = Child(fog.transform, "FogOrigin_" + i, (Starts[i] + Starts[i + 1]) * 0.5f).AddComponent<FogSphereOrigin>();
                o.moveOnHeight = Starts[i + 1].y - 20f;
                o.moveOnForward = Starts[i + 1].z - 20f;
            }
            fog.AddComponent<OrbFogHandler>();

            var handler = map.AddComponent<MapHandler>();
            handler.segments = segments;
            handler.variantSegments = variants.ToArray();
            handler.biomes = segments.Select(s => s.biome).ToList();
            handler.baseCamp = baseCamp;
            new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>().baseCamp = baseCamp;
        }

        private static GameObject Child(Transform parent, string name, Vector3 world)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = world;
            return go;
        }

        // A climb: rocks kept to a height band, two variants of networked props, and luggage
        // whose pool depends on how high and far up the island it stands.
        private static GameObject Climb(Transform root, string name, string prefix, int slot)
        {
            var at = Starts[slot];
            var seg = Child(root, name, at);
            seg.SetActive(slot == 0);
            var rocks = Child(seg.transform, "Rocks", at + new Vector3(0f, 60f, 60f)).AddComponent<PropSpawner>();
            rocks.prop = prefix + " rock";
            rocks.count = 5;
            rocks.constraints.Add(new PSC_Height { minHeight = at.y + 45f, maxHeight = at.y + 80f });
            var group = Child(seg.transform, "Variants", at + new Vector3(0f, 120f, 120f));
            for (int v = 1; v <= 2; v++)
            {
                var variant = Child(group.transform, $"{prefix}_Variant{v}", group.transform.position);
                variant.AddComponent<BiomeVariant>();
                var props = variant.AddComponent<PropSpawner>();
                props.prop = v == 1 ? "Berry bush" : "Rope anchor";
                props.count = v + 1;
                props.networked = true;
                props.constraints.Add(new PSC_Height { minHeight = at.y + 95f });
            }
            var luggage = Child(seg.transform, "Luggage", at + new Vector3(0f, 200f, 200f));
            luggage.AddComponent<Peak.SpawnedItemTracker>();
            luggage.AddComponent<Spawner>().heightBasedSpawnPools = new List<Spawner.HeightBasedSpawnListEntry>
            {
                new Spawner.HeightBasedSpawnListEntry { item = "Luggage" },
                new Spawner.HeightBasedSpawnListEntry { minimumHeight = at.y + 150f, minimumZ = at.z + 150f, item = "Big luggage" },
                new Spawner.HeightBasedSpawnListEntry { minimumHeight = at.y + 250f, minimumZ = at.z + 250f, item = "Ancient luggage" },
            };
            return seg;
        }

        // The area at the top of the slot with its networked campfire, which opens the next slot.
        private static GameObject CampfireArea(Transform parent, string prefix, int slot, int viewId)
        {
            var area = Child(parent, prefix + "_Campfire", Starts[slot + 1]);
            var fire = new GameObject("Campfire", typeof(PhotonView), typeof(Campfire));
            fire.transform.SetParent(area.transform, false);
            fire.GetComponent<Campfire>().advanceToSegment = (Segment)(slot + 1);
            fire.GetComponent<PhotonView>().ViewID = viewId;
            return area;
        }
    }
}
