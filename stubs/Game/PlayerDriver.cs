// Stand-in for the player at the keyboard: runs one command at a time against the game (wait,
// walk to the kiosk, click and type in the UI, start a run, light campfires, die) and returns what
// it has to say. Not part of the game; used by the example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameSide
{
    public static class PlayerDriver
    {
        public const string QuitMarker = "<quit>";

        /// <summary>Appended to the output of "state" (the example adds the route's stage).</summary>
        public static Func<string> Extra;

        private static bool _booted;

        public static void Boot(string pluginDll)
        {
            if (!_booted)
            {
                _booted = true;
                SceneManager.AddBuilder(Scenes.Resolve);
                BepInEx.Bootstrap.Chainloader.LoadPlugins(pluginDll);
            }
            SceneManager.LoadScene("Airport");
        }

        public static string Do(string commandLine)
        {
            var line = (commandLine ?? "").Trim();
            int space = line.IndexOf(' ');
            var command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (command)
                {
                    case "": return "";
                    case "wait": Engine.Run(float.Parse(rest, CultureInfo.InvariantCulture)); return "";
                    case "pass": return Pass(true);
                    case "close": return Pass(false);
                    case "click": return Click(rest);
                    case "type": return Type(rest);
                    case "ui": return Screen();
                    case "scene": SceneManager.LoadScene(rest); return "";
                    case "kiosk": return Kiosk(rest);
                    case "campfire": return LightCampfire(rest);
                    case "die": return Die();
                    case "state": return State();
                    case "key": UnityEngine.InputSystem.Keyboard.current.Press(rest); Engine.Frame(); return "";
                    case "warp": return Warp(rest);
                    case "pause": return PauseMenuMainPage.Open() ? Tick() : "no pause menu here";
                    case "resume": return Click("RESUME");
                    case "room": return Room(rest);
                    case "join": return PhotonNetwork.InRoom ? $"player {PhotonNetwork.AddPlayer()} entered the room" : "not in a room";
                    case "recv": return Receive(rest);
                    case "quit": return QuitMarker;
                    default: return "unknown command: " + command;
                }
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
        }

        // ------------------------------------------------------------------ the airport

        private static string Pass(bool open)
        {
            var pass = UnityEngine.Object.FindAnyObjectByType<BoardingPass>();
            if (pass == null) return "no boarding pass here";
            if (open) pass.Show();
            else pass.Close();
            return "";
        }

        private static string Kiosk(string rest)
        {
            var kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
            if (kiosk == null) return "no kiosk here";
            kiosk.StartGame(rest.Length > 0 ? int.Parse(rest, CultureInfo.InvariantCulture) : 0);
            if (!Engine.RunUntil(() => !LoadingScreenHandler.loading, 120f)) return "the load did not finish";
            return "";
        }

        // ------------------------------------------------------------------ the screen

        private class Item
        {
            public string Line;
            public string Label;
            public Button Button;
            public TMP_InputField Field;
        }

        // Every shown canvas (creation order, then by sorting order), depth first in child order.
        private static List<(string Canvas, List<Item> Items)> Walk()
        {
            var result = new List<(string, List<Item>)>();
            int fields = 0;
            var roots = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(c => c.transform.parent == null)
                .OrderBy(c => c.sortingOrder).ThenBy(c => c.gameObject.GetInstanceID());
            foreach (var canvas in roots)
            {
                var items = new List<Item>();
                Visit(canvas.transform, items, ref fields);
                result.Add((canvas.name, items));
            }
            return result;
        }

        private static void Visit(Transform t, List<Item> items, ref int fields)
        {
            if (!t.gameObject.activeSelf) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f) return;

            var field = t.GetComponent<TMP_InputField>();
            if (field != null)
            {
                var placeholder = (field.placeholder as TMP_Text)?.text ?? "";
                items.Add(new Item { Field = field, Line = $"field {++fields}: \"{field.text}\" ({placeholder})" });
                return;
            }
            var button = t.GetComponent<Button>();
            if (button != null)
            {
                var label = button.GetComponentInChildren<TMP_Text>()?.text ?? button.name;
                items.Add(new Item
                {
                    Button = button,
                    Label = label,
                    Line = $"[{Flat(label)}]" + (button.interactable ? "" : " (disabled)")
                });
                return;
            }
            var text = t.GetComponent<TMP_Text>();
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
                items.Add(new Item { Line = $"text \"{Flat(text.text)}\" ({Hex(text.color)})" });
            foreach (Transform child in t) Visit(child, items, ref fields);
        }

        private static string Flat(string s) => s.Replace("\n", "\\n");

        private static string Hex(Color c)
        {
            int B(float v) => Mathf.Clamp((int)Math.Round(v * 255f), 0, 255);
            return $"#{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}" + (c.a < 1f ? $"{B(c.a):X2}" : "");
        }

        private static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var (canvas, items) in Walk())
            {
                if (items.Count == 0) continue;
                sb.AppendLine("== " + canvas + " ==");
                foreach (var item in items) sb.AppendLine("  " + item.Line);
            }
            return sb.ToString().TrimEnd();
        }

        private static List<Item> Items() => Walk().SelectMany(w => w.Items).ToList();

        private static string Click(string rest)
        {
            // "click LABEL N" picks the N-th button of that label, unless the whole text is a label.
            var label = rest;
            int n = 1;
            var all = Items().Where(i => i.Button != null).ToList();
            bool Is(Item i, string want) => string.Equals(i.Label.Trim(), want, StringComparison.OrdinalIgnoreCase);
            int cut = rest.LastIndexOf(' ');
            if (!all.Any(i => Is(i, rest)) && cut > 0 && int.TryParse(rest.Substring(cut + 1), out int parsed))
            {
                label = rest.Substring(0, cut).Trim();
                n = parsed;
            }
            var matches = all.Where(i => Is(i, label)).ToList();
            if (matches.Count == 0) return $"no button [{label}]";
            if (n < 1 || n > matches.Count) return $"only {matches.Count} button(s) [{label}]";
            var hit = matches[n - 1];
            if (!hit.Button.interactable) return $"[{Flat(hit.Label)}] is disabled";
            hit.Button.onClick.Invoke();
            return "";
        }

        private static string Type(string rest)
        {
            int space = rest.IndexOf(' ');
            int n = int.Parse(space < 0 ? rest : rest.Substring(0, space), CultureInfo.InvariantCulture);
            var text = space < 0 ? "" : rest.Substring(space + 1);
            var fields = Items().Where(i => i.Field != null).ToList();
            if (n < 1 || n > fields.Count) return $"no field {n}";
            var field = fields[n - 1].Field;
            field.SetTextWithoutNotify(text);
            field.onEndEdit.Invoke(text);
            return "";
        }

        // ------------------------------------------------------------------ the room

        // One frame, so a page opened for the first time gets its Start.
        private static string Tick()
        {
            Engine.Frame();
            return "";
        }

        private static string Room(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts.Length > 0 ? parts[0].ToLowerInvariant() : "")
            {
                case "host": PhotonNetwork.HostRoom(parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 2); break;
                case "client": PhotonNetwork.JoinAsClient(); break;
                case "off": PhotonNetwork.LeaveRoom(); break;
                default: return "room host N | room client | room off";
            }
            return PhotonNetwork.InRoom
                ? $"in a room as {PhotonNetwork.LocalPlayer}, master {PhotonNetwork.MasterClient}, players {string.Join(" ", PhotonNetwork.PlayerList.Select(p => p.ToString()))}"
                : "solo";
        }

        // "recv SENDER PAYLOAD": a route event (code 187) from that actor, payload as the send lines print it.
        private static string Receive(string rest)
        {
            int space = rest.IndexOf(' ');
            int sender = int.Parse(space < 0 ? rest : rest.Substring(0, space), CultureInfo.InvariantCulture);
            PhotonNetwork.Receive(sender, 187, PhotonNetwork.ParsePayload(space < 0 ? "" : rest.Substring(space + 1)));
            return "";
        }

        // ------------------------------------------------------------------ on the island

        private static string LightCampfire(string rest)
        {
            var map = MapHandler.Instance;
            if (!MapHandler.ExistsAndInitialized) return "no map here";
            int segment = rest.Length == 0 ? (int)MapHandler.CurrentSegmentNumber
                : int.TryParse(rest, out int number) ? number
                : (int)Enum.Parse<Segment>(rest, true);
            var fire = map.CampfireAt(segment);
            if (fire == null) return $"segment {segment} has no campfire";
            // The scout walks up to the fire first.
            var scout = Character.localCharacter;
            if (scout != null && !scout.dead) scout.transform.position = fire.transform.position;
            fire.GetComponent<PhotonView>().RPC("Light_Rpc", RpcTarget.All, true, 0f);
            return "";
        }

        // "warp N": the host's RPC_WarpToSegment(N) reaches this player.
        private static string Warp(string rest)
        {
            var utils = UnityEngine.Object.FindAnyObjectByType<GameUtils>();
            if (utils == null) return "no GameUtils here";
            utils.RPC_WarpToSegment(int.Parse(rest, CultureInfo.InvariantCulture));
            return "";
        }

        private static string Die()
        {
            var scout = Character.localCharacter;
            if (scout == null) return "no scout";
            scout.Die();
            return "";
        }

        private static string State()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("scene: " + SceneManager.GetActiveScene().name);
            if (MapHandler.Instance != null)
            {
                var at = MapHandler.CurrentSegmentNumber;
                sb.AppendLine(MapHandler.ExistsAndInitialized
                    ? $"map: segment {(int)at} ({MapHandler.Instance.segments[(int)at]?.biome})"
                    : "map: loading");
            }
            var scout = Character.localCharacter;
            sb.AppendLine(scout != null ? $"scout: {(scout.dead ? "dead" : "alive")} at {scout.Center}" : "scout: none");
            var run = RunManager.Instance;
            if (run != null)
                sb.AppendLine(string.Format(inv, "run: {0} time {1:0.0}s", run.RunId.ToString().Substring(0, 8), run.TimeSinceRunStarted));
            var day = DayNightManager.instance;
            if (day != null) sb.AppendLine(string.Format(inv, "day: {0} at {1:0.0}h", day.dayCount, day.timeOfDay));
            var am = AchievementManager.Instance;
            if (am != null)
                sb.AppendLine($"run values: campfires {am.runBasedValueData.campfiresLit}, deaths {am.runBasedValueData.deaths}");
            var gui = GUIManager.instance;
            sb.AppendLine("end screen: " + (gui != null && gui.endScreen.isOpen ? "open" : "closed"));
            sb.AppendLine($"settings: mini run {RunSettings.isMiniRun}, custom run {RunSettings.IsCustomRun}, ascent {RunSettings.Ascent}");
            sb.AppendLine("bundles: " + GameHandler.GetService<MapBundleService>().Describe());
            var extra = Extra?.Invoke();
            if (!string.IsNullOrEmpty(extra)) sb.AppendLine(extra);
            return sb.ToString().TrimEnd();
        }
    }
}
