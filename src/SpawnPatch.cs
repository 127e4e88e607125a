/*
 * Three Harmony prefixes on CharacterSpawner: one gates its Update on
 * RouteController.HostSpawnGate, and two redirect spawning to RouteController.ArrivalSpawnPoint,
 * leaving the game's own behaviour in place whenever that returns null.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakAtlas
{
    // The host's spawner only runs while RouteController lets it.
    [HarmonyPatch(typeof(CharacterSpawner), "Update")]
    internal static class SpawnerGatePatch
    {
        /// <summary>
        /// Returning false skips the spawner's Update for that frame.
        /// </summary>
        private static bool Prefix()
        {
            return RouteController.HostSpawnGate();
        }
    }

    // On a route arrival the player spawns at the stage campfire.
    [HarmonyPatch(typeof(CharacterSpawner), "SpawnMyPlayerCharacter")]
    internal static class ArrivalSpawnPatch
    {
        private static void Prefix(ref CharacterSpawner.SpawnFlavor spawnFlavor,
                                   ref Transform spawnOverride, ref Vector3 spawnOffset,
                                   ref bool initializeNewScout)
        {
            // The helicopter base camp spawn is left to the game.
            if (spawnFlavor == CharacterSpawner.SpawnFlavor.BasecampHeli)
                return;

            var spawn = RouteController.ArrivalSpawnPoint();
            if (spawn == null) return;

            spawnFlavor    = CharacterSpawner.SpawnFlavor.BaseCamp;
            spawnOverride  = spawn;
            spawnOffset    = CharacterSpawner.RandomBaseCampOffset;

            // On a hop the scout is not set up as a new one.
            if (RouteController.ArrivalIsHop)
                initializeNewScout = false;
        }
    }

    // Instead of spawning dead at base camp, a player arriving on a route
    // spawns at the stage campfire.
    [HarmonyPatch(typeof(CharacterSpawner), "SpawnDeadAtBaseCamp")]
    internal static class ArrivalLateSpawnPatch
    {
        /// <summary>
        /// Looked up once; if the lookup fails, the game's dead spawn runs unchanged.
        /// </summary>
        private static readonly MethodInfo Spawn =
            AccessTools.Method(typeof(CharacterSpawner), "SpawnMyPlayerCharacter");

        private static bool Prefix(CharacterSpawner __instance)
        {
            var spawn = RouteController.ArrivalSpawnPoint();
            if (spawn == null || Spawn == null) return true;

            Plugin.Log.LogInfo("Spawning at the stage campfire (route arrival).");
            // Arguments follow SpawnMyPlayerCharacter's order: flavor, override transform, offset,
            // initializeNewScout, the last inverted from ArrivalIsHop just as in
            // ArrivalSpawnPatch.
            Spawn.Invoke(__instance, new object[]
            {
                CharacterSpawner.SpawnFlavor.BaseCamp, spawn,
                CharacterSpawner.RandomBaseCampOffset,
                !RouteController.ArrivalIsHop
            });
            // False stops the original, so the player is not spawned dead.
            return false;
        }
    }
}
