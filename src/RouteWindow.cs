/*
 * A route editor window built once, on its first opening, on a persistent overlay canvas and then
 * only shown or hidden. Open stores the boarding pass, loads the level catalog, builds the window
 * if needed, rereads both route lists from config, shows the window and redraws it. Every edit
 * changes the in-memory _custom or _all list, writes both lists back through Save and calls
 * Rebuild. Rebuild repaints the mode buttons, the option toggles, the hint, the subtitle, the
 * stage rows and the summary from the current config values. Rebuild uses fields that only Build
 * assigns, so it can only run after Build.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using Zorro.Core;
using UnityEngine;
using UnityEngine.UI;

namespace PeakAtlas
{
    /// <summary>
    /// The in-game route editor, opened from the boarding pass. It lives on its own overlay
    /// canvas and is adopted by the boarding pass.
    /// </summary>
    internal static class RouteWindow
    {
        /// <summary>
        /// Null until the first Open. After that it is reused, and its active flag is what IsOpen
        /// reports.
        /// </summary>
        static GameObject _root;
        /// <summary>
        /// Content rect of the scroll view. Rebuild empties it and refills it with one row per
        /// stage.
        /// </summary>
        static RectTransform _list;
        static ScrollRect _scroll;
        static TextMeshProUGUI _hint;
        static TextMeshProUGUI _summary;
        /// <summary>
        /// Rebuild highlights each of these mode buttons when Plugin.Mode equals the mode it
        /// selects.
        /// </summary>
        static UiKit.PButton _modeVanilla;
        static UiKit.PButton _modeCustom;
        static UiKit.PButton _modeAll;
        /// <summary>
        /// Rebuild gives each toggle an ON or OFF label and a highlight through SetOption.
        /// </summary>
        static UiKit.PButton _optMinimize;
        static UiKit.PButton _optPreload;
        static UiKit.PButton _optRevive;
        static UiKit.PButton _optBanner;
        static UiKit.PButton _optSeamless;
        static TextMeshProUGUI _subtitle;
        /// <summary>
        /// Shown only in Custom mode, so the add, fill and clear tools are hidden for the fixed
        /// all-biomes list.
        /// </summary>
        static GameObject _customToolbar;

        /// <summary>
        /// Read live from config, so flipping it changes the validation and seed rules on the very
        /// next Rebuild.
        /// </summary>
        static bool SeamlessOn => Plugin.Seamless.Value;
        /// <summary>
        /// Working copy of the custom route. Open and ResetRoute replace it, and row actions change
        /// it in place before Save writes it back.
        /// </summary>
        static List<StageSpec> _custom = new List<StageSpec>();
        /// <summary>
        /// The all-biomes stages. Their order is fixed and only their seeds are edited here.
        /// </summary>
        static List<StageSpec> _all = new List<StageSpec>();
        /// <summary>
        /// Kept so OpenModifiers can hand control back to the boarding pass after closing.
        /// </summary>
        static BoardingPass _pass;

        public static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// The catalog is loaded before Build and Rebuild use it. Both lists are reread from config
        /// on every opening, so the window always starts from the stored values.
        /// </summary>
        public static void Open(BoardingPass pass)
        {
            _pass = pass;
            UiKit.Adopt(pass);
            LevelCatalog.EnsureLoaded();
            if (_root == null) Build();

            _custom = RouteSpec.Parse(Plugin.CustomRoute.Value);
            _all = RouteSpec.AllBiomesStages(Plugin.AllBiomesSeeds.Value);
            _root.SetActive(true);
            Rebuild();
        }

        /// <summary>
        /// Only hides the canvas and keeps it for reuse. AirportUI.Refresh runs so the airport
        /// reflects any mode change.
        /// </summary>
        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            AirportUI.Refresh();
        }

        // ------------------------------------------------------------------ build (once)

        static void Build()
        {
            // DontDestroyOnLoad keeps the canvas across scene loads, so while _root survives this
            // build runs only once. Sorting order 1000 draws it above overlay canvases with a
            // lower order.
            _root = new GameObject("PeakAtlas_RouteWindow", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            var scaler = _root.AddComponent<CanvasScaler>();
            // Scales against 1920x1080 and weights width and height equally, so the 1700x950
            // window keeps its proportions on other screen sizes.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();

            // Dim the boarding pass behind us.
            UiKit.Stretch(UiKit.Panel(_root.transform, UiKit.Dim, "BG").rectTransform);

            // The board itself, centered.
            var window = UiKit.Rect("Window", _root.transform);
            window.sizeDelta = new Vector2(1700f, 950f);

            var paper = UiKit.RoundedPanel(window, UiKit.Paper, 3f, "Panel");
            UiKit.Stretch(paper.rectTransform);
            // Clip the panel contents to the rounded sheet.
            paper.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            // The blue part: a header band at the top of the paper.
            var blueBand = UiKit.RoundedPanel(paper.transform, UiKit.HeaderBlue, 2.04f, "BlueTop", false);
            var bandRt = blueBand.rectTransform;
            bandRt.anchorMin = new Vector2(0f, 1f);
            bandRt.anchorMax = new Vector2(1f, 1f);
            bandRt.pivot = new Vector2(0.5f, 0.5f);
            // The anchors span the paper's width, so a sizeDelta x of 58 makes the band 58 wider
            // than the paper, 29 on each side. The paper's Mask clips the overflow.
            bandRt.sizeDelta = new Vector2(58f, 125f);
            // With a centre pivot and a height of 125, the band runs from 11.5 above the paper's
            // top edge to 113.5 below it. The part above the edge is clipped away.
            bandRt.anchoredPosition = new Vector2(0f, -51f);

            var title = UiKit.Text(paper.transform, "ROUTE PLANNER", 46, Color.white, TextAlignmentOptions.MidlineLeft, "Title");
            // Anchored top-left with a left-middle pivot, so the title starts 40 in from the left
            // and grows to the right.
            Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(40, -57.7f), new Vector2(560f, 79f), new Vector2(0f, 0.5f));
            // No wrapping and overflow allowed, so the title stays on one line even when wider
            // than its 560 box.
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Overflow;

            _subtitle = UiKit.Text(paper.transform, "", 26, new Color(1f, 1f, 1f, 0.612f), TextAlignmentOptions.MidlineRight, "Subtitle");
            // The right edge sits 330 in from the right. The reset button spans 105 to 305 in from
            // the right, and the close button spans about 34 to 84, so the subtitle ends 25 before
            // the reset button.
            Place(_subtitle.rectTransform, new Vector2(1f, 1f), new Vector2(-330f, -62f), new Vector2(760f, 64f), new Vector2(1f, 0.5f));

            var reset = UiKit.Button(paper.transform, "RESET ROUTE", 200f, 55f, ResetRoute, true, 20f);
            Place(reset.Button.transform.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-105f, -57f), new Vector2(200, 55), new Vector2(1f, 0.5f));

            // Close button: the sprite when it is present, otherwise a drawn X.
            var close = UiKit.Panel(paper.transform, UiKit.CloseTint, "CloseButton");
            if (UiKit.CloseSprite != null) close.sprite = UiKit.CloseSprite;
            Place(close.rectTransform, new Vector2(1f, 1f), new Vector2(-59.2f, -56f), new Vector2(50f, 50f), new Vector2(0.5f, 0.5f));
            var closeButton = close.gameObject.AddComponent<Button>();
            closeButton.targetGraphic = close;
            closeButton.onClick.AddListener(Close);
            if (UiKit.CloseSprite == null)
            {
                // The image stays nearly invisible but remains the button's target graphic, while
                // the text child draws the X.
                close.color = new Color(1, 1, 1, 0.01f);
                UiKit.Stretch(UiKit.Text(close.transform, "X", 36, UiKit.CloseTint, TextAlignmentOptions.Center).rectTransform);
            }

            // Body: a wide left column (route and biomes) and a right column (options and summary).
            var panels = UiKit.Rect("Panels", paper.transform);
            panels.anchorMin = Vector2.zero;
            panels.anchorMax = Vector2.one;
            panels.offsetMin = new Vector2(20f, 20f);
            // Insets of 20 on the sides and bottom, and 105 at the top to clear the header.
            panels.offsetMax = new Vector2(-20f, -105f);
            // Column widths come from the children's sizes because expand-width is off, while the
            // heights stretch to fill the body.
            var row = panels.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;

            var left = UiKit.Rect("LeftPanel", panels);
            // 1045 plus 615 is 1660, and with the two 20 insets that makes the window's 1700.
            UiKit.Size(left, 1045f, -1f);
            UiKit.Column(left).childForceExpandHeight = false;

            var right = UiKit.Rect("RightPanel", panels);
            UiKit.Size(right, 615f, -1f);
            UiKit.Column(right).childForceExpandHeight = false;

            // ROUTE: the biome modes and a hint about them.
            var modesSection = Section(left, "ROUTE", 215f);
            var modeRow = UiKit.Row(modesSection, 44f, 14f, "Modes");
            _modeVanilla = UiKit.Button(modeRow.transform, "NORMAL RUN", 230f, 40f, () => SetMode(RouteMode.Vanilla), false, 20f);
            _modeCustom = UiKit.Button(modeRow.transform, "CUSTOM ROUTE", 230f, 40f, () => SetMode(RouteMode.Custom), false, 20f);
            _modeAll = UiKit.Button(modeRow.transform, "EVERY BIOME", 230f, 40f, () => SetMode(RouteMode.AllBiomes), false, 20f);
            _hint = UiKit.Text(modesSection, "", 19, UiKit.InkSoft, TextAlignmentOptions.TopLeft, "Hint");
            UiKit.Size(_hint, -1f, 78f);

            // BIOMES: only relevant to the two non-normal modes, the rest hides itself.
            var biomeSection = Section(left, "BIOMES", 610f);
            var customTools = UiKit.Row(biomeSection, 40f, 12f, "Tools");
            _customToolbar = customTools.gameObject;
            UiKit.Button(customTools.transform, "+ ADD BIOME", 190f, 36f, AddStage, true, 18f);
            UiKit.Button(customTools.transform, "FILL EVERY BIOME", 220f, 36f, () =>
            {
                // Replaces the custom route with every biome in the all-biomes order, each on a
                // random seed.
                _custom = new List<RouteBiome>(RouteSpec.AllBiomesOrder)
                    .ConvertAll(b => new StageSpec(b, StageSpec.Random));
                Save();
                Rebuild();
            }, false, 18f);
            // Empties the custom list in place, so Save writes an empty route and Rebuild shows
            // the empty-state message.
            UiKit.Button(customTools.transform, "CLEAR", 120f, 36f, () => { _custom.Clear(); Save(); Rebuild(); }, false, 18f);

            // The scroll area holding the stages.
            _list = UiKit.ScrollList(biomeSection, out _scroll);
            // A 35% white background under the stage rows.
            _scroll.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.35f);
            if (UiKit.PanelSprite != null)
            {
                var panelImage = _scroll.GetComponent<Image>();
                panelImage.sprite = UiKit.PanelSprite;
                panelImage.type = Image.Type.Sliced;
                // A higher pixels-per-unit multiplier draws the sliced corners of the panel sprite
                // smaller.
                panelImage.pixelsPerUnitMultiplier = 6f;
            }
            // The flexible height lets the scroll area take whatever height the section's column
            // leaves over.
            UiKit.Size(_scroll, -1f, 420f).flexibleHeight = 1f;

            // RUN OPTIONS.
            var optionsSection = Section(right, "OPTIONS", 413f);
            // Each option flips its config entry and redraws. The button text is set only by
            // Rebuild, never by the button itself.
            _optSeamless = OptionRow(optionsSection, "SEAMLESS BIOMES (BETA)", () => Toggle(Plugin.Seamless));
            _optMinimize = OptionRow(optionsSection, "FEWEST LOADS (RANDOM SEEDS)", () => Toggle(Plugin.MinimizeLoads));
            _optPreload = OptionRow(optionsSection, "PRELOAD NEXT LEVEL", () => Toggle(Plugin.PreloadUpcomingLevels));
            _optRevive = OptionRow(optionsSection, "REVIVE DEAD ON NEW LEVEL", () => Toggle(Plugin.ReviveDeadOnNewLevel));
            _optBanner = OptionRow(optionsSection, "SHOW BIOME BANNER", () => Toggle(Plugin.ShowBiomeBanner));
            LineBreak(optionsSection);
            var customRow = UiKit.Row(optionsSection, 34f, 10f, "Modifiers");
            UiKit.Size(UiKit.Text(customRow.transform, "ASCENT & HAZARDS", 20, UiKit.Ink, TextAlignmentOptions.MidlineLeft), -1f, 30f, 1f);
            // Leaves this window and opens the boarding pass's own custom options through
            // OpenModifiers.
            UiKit.Button(customRow.transform, "CUSTOM OPTIONS", 170f, 30f, OpenModifiers, true, 16f);

            var summarySection = Section(right, "SUMMARY", 412f);
            _summary = UiKit.Text(summarySection, "", 21, UiKit.Ink, TextAlignmentOptions.TopLeft, "Summary");
            UiKit.Size(_summary, -1f, 200f).flexibleHeight = 1f;
            // The flexible spacer takes up the row's free width, which pushes DONE to the right
            // edge.
            var bottomRow = UiKit.Row(summarySection, 70f, 0f, "DoneRow");
            bottomRow.childAlignment = TextAnchor.MiddleRight;
            UiKit.Spacer(bottomRow.transform, 1f);
            UiKit.Button(bottomRow.transform, "DONE", 220f, 64f, Close, true, 32f);

            // Crisp printed border on top of all of it, transparent centre.
            var border = UiKit.Panel(window, UiKit.BorderNavy, "Border");
            UiKit.Stretch(border.rectTransform);
            border.raycastTarget = false;
            if (UiKit.BorderSprite != null)
            {
                border.sprite = UiKit.BorderSprite;
                border.type = Image.Type.Sliced;
                border.pixelsPerUnitMultiplier = 2.5f;
            }
            else
            {
                // Fully transparent when no border sprite exists, so nothing is drawn.
                border.color = new Color(0, 0, 0, 0);
            }

            // Built hidden. Open is what shows it.
            _root.SetActive(false);
        }

        /// <summary>
        /// With both anchors set to one point, sizeDelta is the absolute size and anchoredPosition
        /// is the pivot's offset from that point.
        /// </summary>
        static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2 pivot)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        // One heading per section, plus its rounded content paper, filling the column width.
        static RectTransform Section(Transform column, string heading, float height)
        {
            // The title spans 18 to 60 below the section top, and the content starts 62 below it,
            // inset 30 at the sides and 26 at the bottom. The section's children therefore go
            // inside the returned content rect.
            var section = UiKit.Rect("Section_" + heading, column);
            UiKit.Size(section, -1f, height);
            UiKit.Stretch(UiKit.RoundedPanel(section, UiKit.PaperDark, 4f, "BG", false).rectTransform, 6f);

            var title = UiKit.Text(section, heading, 28, UiKit.Navy, TextAlignmentOptions.TopLeft, "Title");
            var rt = title.rectTransform;
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.offsetMin = new Vector2(30f, -60f);
            rt.offsetMax = new Vector2(-30f, -18f);
            title.overflowMode = TextOverflowModes.Overflow;

            var content = UiKit.Rect("Content", section);
            content.anchorMin = Vector2.zero;
            content.anchorMax = Vector2.one;
            content.offsetMin = new Vector2(30f, 26f);
            content.offsetMax = new Vector2(-30f, -62f);
            var col = UiKit.Column(content, 8f, 0);
            col.childAlignment = TextAnchor.UpperLeft;
            return content;
        }

        /// <summary>
        /// Returns the toggle so Rebuild can relabel it. The starting "ON" label is replaced by
        /// SetOption on the first Rebuild.
        /// </summary>
        static UiKit.PButton OptionRow(Transform parent, string label, Action onClick)
        {
            var row = UiKit.Row(parent, 34f, 10f, "Opt_" + label);
            UiKit.Size(UiKit.Text(row.transform, label, 20, UiKit.Ink, TextAlignmentOptions.MidlineLeft), -1f, 30f, 1f);
            return UiKit.Button(row.transform, "ON", 96f, 26f, onClick, true, 17f);
        }

        static void LineBreak(Transform parent)
        {
            // 60 copies of ". " make 120 characters, and truncation cuts the line to the column
            // width.
            var dots = UiKit.Text(parent, string.Concat(System.Linq.Enumerable.Repeat(". ", 60)), 16, UiKit.InkSoft, TextAlignmentOptions.MidlineLeft, "LineBreak");
            dots.textWrappingMode = TextWrappingModes.NoWrap;
            dots.overflowMode = TextOverflowModes.Truncate;
            UiKit.Size(dots, -1f, 22f);
        }

        // ------------------------------------------------------------------ contents

        static void Rebuild()
        {
            // Repaints every part of the window from config and the two lists. Every action ends
            // by calling it.
            RouteMode mode = Plugin.Mode.Value;
            _modeVanilla.SetPrimary(mode == RouteMode.Vanilla);
            _modeCustom.SetPrimary(mode == RouteMode.Custom);
            _modeAll.SetPrimary(mode == RouteMode.AllBiomes);

            SetOption(_optSeamless, Plugin.Seamless.Value);
            SetOption(_optMinimize, Plugin.MinimizeLoads.Value);
            _optMinimize.SetInteractable(!SeamlessOn);   // seamless is always one load
            _optPreload.SetInteractable(!SeamlessOn);    // nothing to preload when nothing loads
            // The stored value still shows when the button is disabled by seamless mode.
            SetOption(_optPreload, Plugin.PreloadUpcomingLevels.Value);
            SetOption(_optRevive, Plugin.ReviveDeadOnNewLevel.Value);
            SetOption(_optBanner, Plugin.ShowBiomeBanner.Value);

            _customToolbar.SetActive(mode == RouteMode.Custom);
            // The stage list is hidden only in Vanilla mode. In All Biomes the rows show without
            // the custom toolbar.
            _scroll.gameObject.SetActive(mode != RouteMode.Vanilla);

            string hint;
            switch (mode)
            {
                case RouteMode.Custom:
                    hint = "Pick each biome in order and a seed for it, or RANDOM. Finishing the last biome's campfire wins the run; add PEAK at the end to finish at the summit instead.";
                    break;
                case RouteMode.AllBiomes:
                    hint = "Shore, Tropics, Roots, Alpine, Mesa, Caldera, the Kiln, Gloom, the Citadel and the Peak in one run, each with a random or fixed seed.";
                    break;
                default:
                    hint = "Today's map, as normal. Choose CUSTOM ROUTE or EVERY BIOME to plan your own climb.";
                    break;
            }
            // In a non-normal mode with seamless on, the seamless text replaces the mode hint. The
            // missing-data note is appended only when that replacement does not happen.
            if (mode != RouteMode.Vanilla && SeamlessOn)
                hint = "SEAMLESS: biomes are built on one island behind the fog, so they flow into each other with no loading, in any order. A seed is any number you like (0-99999) and decides that biome's own layout.";
            else if (!LevelCatalog.HaveBiomeData)
                hint += "  (Level biome data not found: seeds are not checked.)";
            _hint.text = hint;

            // A guest in a Photon room, one that is not the master client, is told the host's
            // route wins. Offline players and the host see the tagline.
            _subtitle.text = PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                ? "Only the host's route is used in multiplayer."
                : "PEAK Atlas  -  plan any climb you like.";

            // The rows are emptied first. Without this, each Rebuild would add a second set of
            // rows.
            UiKit.Clear(_list);
            if (mode == RouteMode.Custom)
            {
                if (_custom.Count == 0)
                    UiKit.Size(UiKit.Text(_list, "No biomes yet. Press + ADD BIOME.", 22, UiKit.InkSoft, TextAlignmentOptions.Center), -1f, 80f);
                // Custom rows can be edited. All-biomes rows, filled below, allow seed changes
                // only.
                for (int i = 0; i < _custom.Count; i++)
                    StageRow(_custom, i, editable: true);
            }
            else if (mode == RouteMode.AllBiomes)
            {
                for (int i = 0; i < _all.Count; i++)
                    StageRow(_all, i, editable: false);
            }

            UpdateSummary();
        }

        static void SetOption(UiKit.PButton button, bool on)
        {
            button.SetLabel(on ? "ON" : "OFF");
            button.SetPrimary(on);
        }

        /// <summary>
        /// The button lambdas capture the list and the index. Every action ends in Rebuild, which
        /// recreates all rows, so a captured index always matches the row's current position.
        /// </summary>
        static void StageRow(List<StageSpec> list, int index, bool editable)
        {
            var spec = list[index];

            // One row per stage: the biome, its seed, a line of help and the move buttons.
            var stage = UiKit.Row(_list, 44f, 6f, "Stage" + index);
            stage.padding = new RectOffset(4, 4, 0, 0);
            // The row number is 1-based, so index 0 shows "1.".
            UiKit.Size(UiKit.Text(stage.transform, (index + 1) + ".", 22, UiKit.Navy, TextAlignmentOptions.MidlineRight), 36f, 40f);
            if (editable)
            {
                UiKit.Button(stage.transform, "<", 34f, 34f, () => CycleBiome(list, index, -1), true, 18f);
                var label = UiKit.Text(stage.transform, RouteSpec.Display(spec.Biome), 22, UiKit.Navy, TextAlignmentOptions.Center);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // Long biome names shrink from 22 down to 14 to fit the 150-wide label.
                label.enableAutoSizing = true;
                label.fontSizeMin = 14f;
                label.fontSizeMax = 22f;
                UiKit.Size(label, 150f, 40f);
                UiKit.Button(stage.transform, ">", 34f, 34f, () => CycleBiome(list, index, +1), true, 18f);
            }
            else
            {
                var fixedLabel = UiKit.Text(stage.transform, RouteSpec.Display(spec.Biome), 22, UiKit.Navy, TextAlignmentOptions.Center);
                fixedLabel.textWrappingMode = TextWrappingModes.NoWrap;
                UiKit.Size(fixedLabel, 230f, 40f);
            }

            UiKit.Size(UiKit.Text(stage.transform, "SEED", 16, UiKit.InkSoft, TextAlignmentOptions.MidlineRight), 46f, 40f);
            UiKit.Button(stage.transform, "<", 34f, 34f, () => StepSeed(list, index, -1), true, 18f);
            // A negative seed leaves the field empty, so its "RANDOM" placeholder shows. The text
            // is set without notification so that filling the field does not run TypeSeed.
            UiKit.NumberField(stage.transform, 108f, 34f, "RANDOM", s => TypeSeed(list, index, s))
                 .SetTextWithoutNotify(spec.Seed >= 0 ? spec.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
            UiKit.Button(stage.transform, ">", 34f, 34f, () => StepSeed(list, index, +1), true, 18f);
            // The flag argument is true only while the seed is already random.
            UiKit.Button(stage.transform, "RND", 56f, 34f, () => { list[index].Seed = StageSpec.Random; Save(); Rebuild(); }, spec.Seed < 0, 16f);

            var help = UiKit.Text(stage.transform, Describe(list, index), 15, UiKit.InkSoft, TextAlignmentOptions.MidlineLeft);
            help.textWrappingMode = TextWrappingModes.Normal;
            help.overflowMode = TextOverflowModes.Ellipsis;
            UiKit.Size(help, -1f, 42f, 1f);
            // The help line turns red whenever IsInvalid flags the stage.
            if (IsInvalid(list, index)) help.color = UiKit.Danger;

            if (editable)
            {
                // Move and remove act on _custom directly, since editable rows are only built for
                // _custom.
                UiKit.Button(stage.transform, "^", 34f, 34f, () => Move(index, -1), false, 18f);
                UiKit.Button(stage.transform, "v", 34f, 34f, () => Move(index, +1), false, 18f);
                var remove = UiKit.Button(stage.transform, "X", 34f, 34f, () => { _custom.RemoveAt(index); Save(); Rebuild(); }, false, 18f);
                remove.Image.color = UiKit.Danger;
                remove.Label.color = Color.white;
            }
        }

        /// <summary>
        /// Checks run in order and the first match returns. For example, with 10 levels a seed of
        /// 12 gives "Seed 12 does not exist (0 - 9).".
        /// </summary>
        static string Describe(List<StageSpec> list, int index)
        {
            var spec = list[index];

            // Seamless biomes share one island instead of one level each, so the level rules
            // (Peak only last, seeds to a single level) do not apply.
            if (SeamlessOn)
            {
                // In seamless mode, an unsupported biome gets either the Shore-must-be-first
                // message or the not-yet-seamless message. Its seed is never checked.
                if (!SeamlessCatalog.Supports(spec.Biome, index == 0))
                    return spec.Biome == RouteBiome.Shore ? "SEAMLESS: SHORE CAN ONLY BE THE FIRST BIOME." : "NOT IN SEAMLESS MODE YET (Kiln, Citadel and Peak come later). The run will use level changes.";
                return spec.Seed < 0
                    ? "Random seed, rolled when the run starts."
                    : $"Seed {spec.Seed}: this {spec.Biome}'s own layout, the same every time.";
            }

            // Peak anywhere but last is reported before any seed check.
            if (spec.Biome == RouteBiome.Peak && index < list.Count - 1)
                return "PEAK MUST BE THE LAST BIOME (it has no campfire).";

            if (spec.Seed >= 0)
            {
                if (spec.Seed >= LevelCatalog.LevelCount) return $"Seed {spec.Seed} does not exist (0 - {LevelCatalog.LevelCount - 1}).";
                string result = "Seed " + spec.Seed + ": " + LevelCatalog.Describe(spec.Seed);
                // A seed that exists but lacks the biome keeps its description, with the warning
                // put in front of it.
                if (!LevelCatalog.HasBiome(spec.Seed, spec.Biome))
                    result = "NO " + RouteSpec.Display(spec.Biome) + " ON THIS SEED.  " + result;
                return result;
            }

            // A random seed reports how many catalog levels contain the biome.
            int count = LevelCatalog.LevelsWith(spec.Biome).Count;
            string text = $"Random - {count} seeds have {spec.Biome}.";
            // The note is added only with Fewest Loads on, and only when this biome's segment is
            // later than the previous stage's.
            if (index > 0 && Plugin.MinimizeLoads.Value)
                if (RouteSpec.SegmentOf(spec.Biome) > RouteSpec.SegmentOf(list[index - 1].Biome))
                    text += " Continues on the previous level when it can (no load).";
            return text;
        }

        /// <summary>
        /// Flags the same error cases that Describe words, so changing one of the two means
        /// changing the other to match.
        /// </summary>
        static bool IsInvalid(List<StageSpec> list, int index)
        {
            var spec = list[index];
            if (SeamlessOn) return !SeamlessCatalog.Supports(spec.Biome, index == 0);
            if (spec.Biome == RouteBiome.Peak && index < list.Count - 1) return true;
            if (spec.Seed >= 0)
            {
                if (spec.Seed >= LevelCatalog.LevelCount) return true;
                if (!LevelCatalog.HasBiome(spec.Seed, spec.Biome)) return true;
            }
            return false;
        }

        static void UpdateSummary()
        {
            RouteMode mode = Plugin.Mode.Value;
            // Shared by every summary variant as its last line.
            string custom = RunSettings.IsCustomRun ? "Custom options are ON." : "Standard options.";

            if (mode == RouteMode.Vanilla)
            {
                _summary.text = "Normal run on today's map.\n\n" +
                                "Ascent: set on the boarding pass.\n" + custom;
                return;
            }

            // The custom route is summarised from a sanitised copy, which leaves _custom
            // untouched. The all-biomes list is used as it is.
            var list = mode == RouteMode.Custom ? RouteSpec.Sanitize(new List<StageSpec>(_custom)) : _all;
            if (list.Count == 0)
            {
                _summary.text = "Add at least one biome, or the run will be a normal run.";
                return;
            }

            int loads = RouteSpec.EstimateLoads(list);
            // Joins the display names, for example "A  >  B  >  C", with the separator added only
            // between names.
            string chain = string.Join("  >  ", System.Linq.Enumerable.Select(list, s => RouteSpec.Display(s.Biome)));
            if (SeamlessOn)
            {
                bool allSeamless = RouteSpec.SeamlessSupported(list);
                // The plural follows the count, so 1 gives "1 BIOME" and 3 gives "3 BIOMES". The
                // size tag is TextMeshPro rich text that shrinks the chain line.
                _summary.text = $"{list.Count} BIOME{(list.Count == 1 ? "" : "S")}\n<size=17>{chain}</size>\n\n" +
                                (allSeamless
                                    ? "Seamless: one load at the start, then no loading between biomes.\nBest solo for now (beta)."
                                    : "<color=#C33>Some biomes aren't seamless yet, so this run will use level changes.</color>") +
                                "\nAscent: set on the boarding pass.\n" + custom;
                return;
            }
            _summary.text = $"{list.Count} BIOME{(list.Count == 1 ? "" : "S")}\n<size=17>{chain}</size>\n\n" +
                            $"About {loads} level load{(loads == 1 ? "" : "s")}.\n" +
                            "Ascent: set on the boarding pass.\n" + custom;
        }

        // ------------------------------------------------------------------ actions

        static void SetMode(RouteMode mode) { Plugin.Mode.Value = mode; Rebuild(); AirportUI.Refresh(); }
        /// <summary>
        /// Flips the boolean entry and redraws, which also re-enables or disables the options that
        /// depend on seamless mode.
        /// </summary>
        static void Toggle(ConfigEntry<bool> entry) { entry.Value = !entry.Value; Rebuild(); }

        static void ResetRoute()
        {
            // The custom route goes back to its config entry's default, and the all-biomes list
            // goes back to the default seeds. Both are saved at once.
            _custom = RouteSpec.Parse((string)Plugin.CustomRoute.DefaultValue);
            _all = RouteSpec.AllBiomesStages(RouteSpec.DefaultAllBiomes);
            Save();
            Rebuild();
        }

        static void AddStage()
        {
            // An empty route starts at Shore. Otherwise the new stage is the natural successor of
            // the last biome, with a random seed.
            RouteBiome biome = RouteBiome.Shore;
            if (_custom.Count > 0)
            {
                RouteBiome last = _custom[_custom.Count - 1].Biome;
                if (last == RouteBiome.Peak) return;   // nothing comes after it
                biome = RouteSpec.NaturalNext(last);
            }
            _custom.Add(new StageSpec(biome, StageSpec.Random));
            Save();
            Rebuild();
            // Forces the layout to update first, so the new row exists when the scroll jumps to
            // the bottom, where 0 is the lowest position.
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = 0f;
        }

        static void CycleBiome(List<StageSpec> list, int index, int dir)
        {
            int count = System.Enum.GetValues(typeof(RouteBiome)).Length;
            var spec = list[index];
            // Adding count before the modulo keeps the index from going negative. Going back from
            // value 0 with N values gives (0 - 1 + N) % N = N - 1, the last value.
            spec.Biome = (RouteBiome)(((int)spec.Biome + dir + count) % count);
            // A seed that does not even have this biome is replaced by a random one.
            if (!SeamlessOn && spec.Seed >= 0 && !LevelCatalog.HasBiome(spec.Seed, spec.Biome))
                spec.Seed = StageSpec.Random;
            Save();
            Rebuild();
        }

        static void StepSeed(List<StageSpec> list, int index, int dir)
        {
            var spec = list[index];
            if (SeamlessOn)
            {
                // From random, ">" starts at 0 and "<" starts at 99999. Stepping past either end
                // goes back to random, so 99999 plus 1 gives 100000 and then random.
                spec.Seed = spec.Seed < 0 ? (dir > 0 ? 0 : 99999) : spec.Seed + dir;
                if (spec.Seed > 99999 || spec.Seed < 0) spec.Seed = StageSpec.Random;
                Save();
                Rebuild();
                return;
            }
            // Outside seamless mode, the catalog chooses the next seed in the given direction for
            // this biome.
            spec.Seed = LevelCatalog.Step(spec.Biome, spec.Seed, dir);
            Save();
            Rebuild();
        }

        static void TypeSeed(List<StageSpec> list, int index, string text)
        {
            // Guards against a row whose index is now past the end of the list.
            if (index >= list.Count) return;
            var spec = list[index];
            if (string.IsNullOrWhiteSpace(text)) { spec.Seed = StageSpec.Random; }
            else if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) && value >= 0)
                spec.Seed = SeamlessOn
                    ? Mathf.Min(value, 99999)
                    : (LevelCatalog.LevelCount > 0 ? Mathf.Min(value, LevelCatalog.LevelCount - 1) : value);
            Save();
            Rebuild();
        }

        static void Move(int index, int dir)
        {
            // Swaps the stage with its neighbour. A move past either end does nothing.
            int target = index + dir;
            if (target < 0 || target >= _custom.Count) return;
            (_custom[index], _custom[target]) = (_custom[target], _custom[index]);
            Save();
            Rebuild();
        }

        static void Save()
        {
            // Both lists are written on every change, whichever one was edited.
            Plugin.CustomRoute.Value = RouteSpec.Format(_custom);
            Plugin.AllBiomesSeeds.Value = RouteSpec.Format(_all);
        }

        static void OpenModifiers()
        {
            // The pass is copied before Close, and the custom options open only when a pass was
            // stored.
            var pass = _pass;
            Close();
            if (pass != null) pass.OpenCustom();
        }
    }
}
