// Stand-in for the game's scenes: builds the Airport and each Level_N (from the level table) the way
// the game's scene files lay them out, as far as the plug-in and the player's driver look at them.
using System;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameSide
{
    public static class Scenes
    {
        private static readonly Color Paper = new Color(0.96f, 0.93f, 0.85f, 1f);
        private static readonly Color Ink = new Color(0.12f, 0.16f, 0.3f, 1f);
        private static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "PassFont" };
        private static readonly Sprite ButtonSprite = Sprite.Create("PassButton", new Vector4(8f, 8f, 8f, 8f));

        public static Action Resolve(string scene)
        {
            if (scene == "Airport") return BuildAirport;
            if (IslandScenes.Knows(scene)) return () => { BuildGui(); IslandScenes.Build(scene); };
            if (scene.StartsWith("Level_") && int.TryParse(scene.Substring(6), out int level)
                && level >= 0 && level < MapBaker.Instance.ScenePaths.Length)
                return () => BuildLevel(level);
            return null;
        }

        private static void BuildAirport()
        {
            BuildGui();
            var kiosk = new GameObject("AirportCheckInKiosk", typeof(PhotonView), typeof(AirportCheckInKiosk))
                .GetComponent<AirportCheckInKiosk>();
            kiosk.photonView.ViewID = 1;

            var canvas = MakeCanvas("BoardingPassCanvas", 20);
            var window = canvas.AddComponent<BoardingPass>();
            window.kiosk = kiosk;

            var pass = MakeRect("BoardingPass", canvas.transform);
            var panel = MakeImage(pass, "Panel", Sprite.Create("PassPanel", new Vector4(20f, 20f, 20f, 20f)), Paper).transform;
            MakeImage(panel, "Border", Sprite.Create("PassBorder", new Vector4(12f, 12f, 12f, 12f)), Ink);
            MakeText(panel, "Title", "BOARDING PASS", 48f, Ink);
            window.ascentText = MakeText(panel, "Ascent", "", 30f, Ink);
            MakeButton(panel, "AscentDown", "<", () => window.ChangeAscent(-1));
            MakeButton(panel, "AscentUp", ">", () => window.ChangeAscent(1));
            MakeButton(panel, "StartButton", "START", window.StartRun);
            MakeButton(panel, "CustomButton", "CUSTOM", window.OpenCustom);
            var close = MakeImage(panel, "CloseButton", Sprite.Create("PassClose"), Ink);
            var closeButton = close.gameObject.AddComponent<Button>();
            closeButton.targetGraphic = close;
            closeButton.onClick.AddListener(window.Close);
            pass.gameObject.SetActive(false);
            window.pass = pass.gameObject;

            var custom = MakeRect("CustomOptionsWindow", canvas.transform);
            MakeImage(custom, "Background", Sprite.Create("PassPanel", new Vector4(20f, 20f, 20f, 20f)), Paper);
            MakeText(custom, "Title", "CUSTOM OPTIONS", 40f, Ink);
            window.customRunLabel = MakeButton(custom, "CustomRunToggle", "CUSTOM RUN: OFF", window.ToggleCustomRun)
                .GetComponentInChildren<TextMeshProUGUI>(true);
            MakeButton(custom, "BackButton", "BACK", () => custom.gameObject.SetActive(false));
            custom.gameObject.SetActive(false);
            window.customOptionsWindow = custom.gameObject;
        }

        private static void BuildLevel(int level)
        {
            BuildGui();
            new GameObject("RunManager", typeof(RunManager), typeof(DayNightManager), typeof(AchievementManager));
            var id = MapBaker.Instance.GetBiomeID(level);

            var map = new GameObject("Map");
            var baseCamp = new GameObject("BaseCamp", typeof(SpawnPoint)).transform;
            baseCamp.SetParent(map.transform);
            baseCamp.position = new Vector3(0f, 2f, 0f);

            // Six segments up the mountain; each but the peak ends at a campfire that opens the next.
            var segments = new MapHandler.MapSegment[6];
            for (int i = 0; i < segments.Length; i++)
            {
                var type = i == 0 ? Biome.BiomeType.Shore
                    : i <= 3 ? MapBaker.TypeOf(id[i], i)
                    : i == 4 ? (id[3] == 'V' ? Biome.BiomeType.Kiln : Biome.BiomeType.Citadel)
                    : Biome.BiomeType.Peak;
                var parent = new GameObject(SegmentName(type) + "_Segment", typeof(Biome));
                parent.GetComponent<Biome>().biomeType = type;
                parent.transform.SetParent(map.transform);
                parent.transform.position = new Vector3(0f, 100f * i, 20f * i);
                parent.SetActive(i == 0);

                GameObject area = null;
                if (i < segments.Length - 1)
                {
                    area = new GameObject(SegmentName(type) + "_Campfire");
                    area.transform.SetParent(map.transform);
                    area.transform.position = new Vector3(0f, 100f * i + 90f, 20f * i + 15f);
                    var fire = new GameObject("Campfire", typeof(PhotonView), typeof(Campfire));
                    fire.transform.SetParent(area.transform, false);
                    fire.GetComponent<Campfire>().advanceToSegment = (Segment)(i + 1);
                    fire.GetComponent<PhotonView>().ViewID = 100 + i;
                }
                segments[i] = new MapHandler.MapSegment(type, parent, area);
            }

            var handler = map.AddComponent<MapHandler>();
            handler.segments = segments;
            handler.biomes = segments.Select(s => s.biome).ToList();
            handler.baseCamp = baseCamp;
            new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>().baseCamp = baseCamp;
            GameHandler.GetService<MapBundleService>().MarkPlayed(level);
        }

        private static string SegmentName(Biome.BiomeType type)
        {
            switch (type)
            {
                case Biome.BiomeType.Shore: return "Beach";
                case Biome.BiomeType.Tropics: return "Jungle";
                case Biome.BiomeType.Alpine: return "Snow";
                case Biome.BiomeType.Mesa: return "Desert";
                case Biome.BiomeType.Volcano: return "Caldera";
                default: return type.ToString();
            }
        }

        // The HUD every scene has: the hero text line, the end screen and the (closed) pause menu.
        private static void BuildGui()
        {
            var canvas = MakeCanvas("GUIManager", 10);
            var gui = canvas.AddComponent<GUIManager>();
            gui.heroText = MakeText(canvas.transform, "HeroText", "", 60f, Color.white);
            gui.heroText.gameObject.SetActive(false);
            var end = MakeRect("EndScreen", canvas.transform);
            MakeText(end, "Title", "END OF RUN", 64f, Color.white);
            end.gameObject.SetActive(false);
            gui.endScreen = end.gameObject.AddComponent<EndScreen>();
            PauseMenuMainPage.Build();
        }

        internal static GameObject MakeCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        internal static RectTransform MakeRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        internal static Image MakeImage(Transform parent, string name, Sprite sprite, Color color)
        {
            var image = MakeRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        internal static TextMeshProUGUI MakeText(Transform parent, string name, string text, float size, Color color)
        {
            var tmp = MakeRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.font = Font;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            return tmp;
        }

        private static Button MakeButton(Transform parent, string name, string label, UnityAction onClick)
        {
            var image = MakeImage(parent, name, ButtonSprite, Ink);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            MakeText(image.transform, "Label", label, 28f, Paper);
            return button;
        }
    }
}
