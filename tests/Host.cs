using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameSide;
using PeakAtlas;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoutePlannerTests
{
    /// <summary>
    /// Boots the plug-in once per process the way the example does (Harmony patches and the
    /// plug-in's statics are per process), in a fresh folder, and records everything printed.
    /// </summary>
    public static class Host
    {
        private static StringWriter _log;
        public static string Dir { get; private set; }
        /// <summary>What was printed while the plug-in loaded and the airport was reached.</summary>
        public static string BootLog { get; private set; }

        /// <summary>Boots once, puts every setting back to its default, goes solo and to the airport.</summary>
        public static void Fresh()
        {
            if (_log == null)
            {
                Dir = Path.Combine(Path.GetTempPath(), "routeplanner-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Dir);
                Directory.SetCurrentDirectory(Dir);
                _log = new StringWriter();
                Console.SetOut(_log);
                PlayerDriver.Boot(Path.Combine(AppContext.BaseDirectory, "RoutePlanner.dll"));
                BootLog = _log.ToString();
            }
            foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                         .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>)))
            {
                var entry = f.GetValue(null);
                var value = f.FieldType.GetProperty("Value");
                value.SetValue(entry, f.FieldType.GetProperty("DefaultValue").GetValue(entry));
            }
            // Every map bundle starts out of memory.
            foreach (var b in (System.Collections.IEnumerable)HarmonyLib.AccessTools.Field(typeof(MapBundleService), "m_bundles")
                         .GetValue(GameHandler.GetService<MapBundleService>()))
            {
                HarmonyLib.AccessTools.Field(b.GetType(), "m_loaded").SetValue(b, false);
                HarmonyLib.AccessTools.Field(b.GetType(), "m_loading").SetValue(b, false);
            }
            // A load left running by the last test ends here.
            LoadingScreenHandler.Instance.StopAllCoroutines();
            LoadingScreenHandler.loading = false;
            Photon.Pun.PhotonNetwork.LeaveRoom();
            Do("close");
            Do("scene Airport");
            _log.GetStringBuilder().Clear();
        }

        public static string Do(string command) => PlayerDriver.Do(command);

        /// <summary>Runs each command in turn and returns what the last one printed.</summary>
        public static string Play(params string[] commands)
        {
            string last = "";
            foreach (var c in commands) last = Do(c);
            return last;
        }

        /// <summary>How many lines of the text are exactly this line (trimmed).</summary>
        public static int Count(string text, string line) => text.Split('\n').Count(l => l.Trim() == line);

        /// <summary>Everything printed since the last Fresh.</summary>
        public static string Log => _log.ToString();

        public static string Config => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".cfg"));
    }
}
