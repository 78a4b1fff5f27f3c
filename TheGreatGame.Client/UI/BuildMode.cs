/*
 * Drives the build-mode UI. It has a bottom dock of category tabs and cards, a scrolling side
 * panel, and a per-frame map overlay for marking blocks, laying roads and ordering buildings on
 * plots. Picking a card sets the current tool through PickBlock, PickRoad or PickBuilding, and
 * each of these first calls Cancel, so only one tool's state is live at a time. The host calls
 * Update every frame: it clears the overlay, turns the pointer into a town Spot and hands off to
 * the tool's own update method, which draws previews and, on a click, calls Planner or queues a
 * BuildOrder. RefreshSide rebuilds the side panel from the current tool, and ShowIfChanged limits
 * per-frame rebuilds to frames where a summary string of the visible state has changed. Game state
 * comes from the static GameSession instance, and the player's Settlement is used throughout as
 * Town.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// Режим строительства: разметка кварталов и дорог, заказ построек на участках, контроль стройки.
    public sealed class BuildMode
    {
        /// <summary>
        /// The current tool. None means pointing mode, where a click selects a marked block instead
        /// of placing anything.
        /// </summary>
        private enum Tool { None, Block, Road, Building }

        /// <summary>
        /// Overlay tints given as RGBA with partial alpha. Fits and Blocked colour a block preview
        /// by its survey result. StreetGhost draws streets, roads and link paths. FreePlot and
        /// Spoken mark free plots without and with a pending order, and Hovered marks the aimed
        /// plot and the placed road points.
        /// </summary>
        private static readonly Color Fits = new Color(0.45f, 0.95f, 0.45f, 0.42f);
        private static readonly Color Blocked = new Color(1f, 0.32f, 0.25f, 0.45f);
        private static readonly Color StreetGhost = new Color(0.85f, 0.72f, 0.45f, 0.5f);
        private static readonly Color FreePlot = new Color(0.45f, 0.95f, 0.45f, 0.3f);
        private static readonly Color Hovered = new Color(1f, 0.86f, 0.4f, 0.6f);
        private static readonly Color Spoken = new Color(1f, 0.86f, 0.4f, 0.25f);

        private readonly VisualElement _dock;
        private readonly VisualElement _side;
        private readonly VisualElement _categories;
        private readonly VisualElement _cards;
        private readonly VisualElement _sideBody;
        /// <summary>
        /// Pairs each tab id with its button, so ShowCategory can toggle the selected class on the
        /// right one.
        /// </summary>
        private readonly List<(string, Button)> _categoryTabs = new List<(string, Button)>();
        /// <summary>
        /// These providers are called anew on each use instead of being cached, so a view or rig
        /// that appears later is still found. Either may return null, and the callers check for
        /// that.
        /// </summary>
        private readonly Func<WorldView> _world;
        private readonly Func<CameraRig> _rig;
        private readonly Func<Vector2, bool> _overUi;
        /// <summary>
        /// Shows a short message to the player; it carries both errors and confirmations.
        /// </summary>
        private readonly Action<string> _say;

        private static GameSession Game { get { return GameSession.Instance; } }
        private static Settlement Town { get { return Game.Player; } }

        public bool Active { get; private set; }

        /// <summary>
        /// The last category shown; Show(true) reopens it.
        /// </summary>
        private string _category = "plan";
        private Tool _tool;
        private BlockKind _kind;
        /// <summary>
        /// The block length, one of the values from Block.LengthsOf. PickBlock resets it and the
        /// size buttons in the side panel set it.
        /// </summary>
        private int _length = 3;
        /// <summary>
        /// Free rotation in degrees, kept within [0, 360). When a block snaps along a road, this
        /// value also decides which way the block faces.
        /// </summary>
        private float _angle;
        private BuildingDef _def;
        private readonly List<Spot> _road = new List<Spot>();
        private Block _selected;
        /// <summary>
        /// This frame's pointer position in town coordinates. It is null when the pointer is over
        /// UI, misses the land, or the camera is not in strategy view.
        /// </summary>
        private Spot? _cursor;
        /// <summary>
        /// The preview block and its survey from the last UpdateBlock frame; SideBlock reads both.
        /// </summary>
        private Block _ghost;
        private BlockSurvey _survey;
        /// <summary>
        /// The free plot of the needed kind under the pointer in building mode; a click orders the
        /// building on it.
        /// </summary>
        private Plot _hover;
        /// <summary>
        /// Unscaled time of the last road click, used to detect a double click.
        /// </summary>
        private float _lastClick;
        /// <summary>
        /// The summary string the side panel was last built from. Setting it to null makes the next
        /// ShowIfChanged rebuild the panel.
        /// </summary>
        private string _shown;

        /// Для проверок без мыши: указатель «встаёт» в данную точку мира.
        public Vector3? FakePointer;

        /// <summary>
        /// Builds the dock with five category tabs and the side panel under root, then hides both.
        /// The tab id is copied into a loop local so that each button's lambda opens its own
        /// category.
        /// </summary>
        public BuildMode(VisualElement root, Func<WorldView> world, Func<CameraRig> rig, Func<Vector2, bool> overUi, Action<string> say)
        {
            _world = world;
            _rig = rig;
            _overUi = overUi;
            _say = say;

            _dock = UiKit.Box("build-dock");
            _categories = UiKit.Box("build-categories");
            (string, string, string)[] tabs =
            {
                ("plan", "homes-block", "Разметка"),
                ("homes", "house", "Жильё"),
                ("land", "farm", "Промыслы"),
                ("crafts", "workshop", "Мастерские"),
                ("other", "build", "Прочее")
            };
            foreach (var tab in tabs)
            {
                var id = tab.Item1;
                var tabButton = UiKit.Button("", () => ShowCategory(id), "build-category");
                tabButton.Add(UiKit.Icon(tab.Item2));
                tabButton.Add(UiKit.Text(tab.Item3));
                _categoryTabs.Add((id, tabButton));
                _categories.Add(tabButton);
            }
            _dock.Add(_categories);
            _cards = UiKit.Box("build-cards");
            _dock.Add(_cards);
            root.Add(_dock);

            // The side body sits inside a vertical ScrollView, so long lists of sites and orders
            // can scroll.
            _side = UiKit.Box("side-panel", "build-side");
            _sideBody = UiKit.Box("side-body");
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("side-scroll");
            scroll.Add(_sideBody);
            _side.Add(scroll);
            root.Add(_side);

            // Starts hidden. The Cancel call inside Show(false) runs while Active is false, so
            // RefreshSide draws nothing yet.
            Show(false);
        }

        /// <summary>
        /// Toggles both panels. Showing reopens the remembered category and switches the camera to
        /// strategy view, which Update needs for mouse picking. Hiding drops any tool and clears
        /// the overlay.
        /// </summary>
        public void Show(bool on)
        {
            Active = on;
            _dock.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            _side.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
            {
                ShowCategory(_category);
                if (_rig() != null) _rig().SetMode(ViewMode.Strategy);
            }
            else
            {
                Cancel();
                var view = _world();
                if (view?.Overlay != null) view.Overlay.Clear();
            }
        }

        /// <summary>
        /// Returns false when there is no tool or selection to drop, so the caller can give Escape
        /// another meaning. Otherwise it cancels and reports the key as consumed.
        /// </summary>
        public bool Escape()
        {
            if (_tool == Tool.None && _selected == null) return false;
            Cancel();
            return true;
        }

        /// <summary>
        /// Public entry points that pick a tool just as a card click would.
        /// </summary>
        public void Choose(BlockKind kind) { PickBlock(kind); }

        public void Choose(BuildingDef def) { PickBuilding(def); }

        /// Готова ли текущая разметка к подтверждению (для автотеста).
        public bool GhostFits => _tool == Tool.Block && _ghost != null && _survey != null && _survey.Ok;

        /// <summary>
        /// Returns to pointing mode. It clears the tool, the building def, the road points and the
        /// selection, and nulls _shown so the next ShowIfChanged rebuilds the panel. Every Pick
        /// method calls this first, so state from one tool never carries into another.
        /// </summary>
        private void Cancel()
        {
            _tool = Tool.None;
            _def = null;
            _road.Clear();
            _selected = null;
            _shown = null;
            MarkCards();
            RefreshSide();
        }

        #region Категории и карточки

        /// <summary>
        /// Rebuilds the card list for a tab. The plan cards are fixed. The other tabs filter the
        /// catalogue by what the settlement has unlocked or can build, so their contents follow sim
        /// state. An empty tab gets a placeholder text, and MarkCards then highlights the active
        /// tool's card if it is listed.
        /// </summary>
        private void ShowCategory(string id)
        {
            _category = id;
            foreach (var (catId, button) in _categoryTabs) button.EnableInClassList("selected", catId == id);
            _cards.Clear();
            var s = Town;
            switch (id)
            {
                case "plan":
                    foreach (var kind in new[] { BlockKind.Homes, BlockKind.Crafts, BlockKind.Fields })
                    {
                        // Copy of the loop variable, so each card's lambda picks its own kind.
                        var k = kind;
                        AddCard(Block.NameOf(kind), KindIcon(kind),
                            UiKit.Coins(Block.CostPerPlot(kind)) + " за участок",
                            () => PickBlock(k), "block-" + kind, BlockHint(kind));
                    }
                    AddCard("Дорога", "road", string.Format("{0:0.#} за 10 м", 1f),
                        PickRoad, "road", "Проложить дорогу по точкам: соединить кварталы, срезать путь к полям.");
                    break;
                case "homes":
                    foreach (var house in Catalog.Houses.Where(s.IsUnlocked).OrderBy(h => h.Comfort))
                        AddBuilding(house);
                    break;
                case "land":
                    foreach (var wp in Catalog.Workplaces.Where(w => w.IsExtraction && s.CanBuild(w)))
                        AddBuilding(wp);
                    break;
                case "crafts":
                    foreach (var wp in Catalog.Workplaces.Where(w => !w.IsExtraction && s.CanBuild(w)))
                        AddBuilding(wp);
                    break;
                default:
                    // Forest clearing is offered only while some free land yields wood.
                    if (s.FreeLand(Resource.Wood) > 0) AddBuilding(Catalog.ClearForest);
                    break;
            }
            if (_cards.childCount == 0)
            {
                _cards.Add(UiKit.Text(id == "other" ? "Пока нечего." : "В эту эпоху здесь ничего не строят.",
                    "muted", "build-empty"));
            }
            MarkCards();
        }

        /// <summary>
        /// The cost line lists each material in lower case with its amount. An empty cost array
        /// gives a no-materials text instead.
        /// </summary>
        private void AddBuilding(BuildingDef def)
        {
            var cost = def.Cost.Length == 0
                ? "без материалов"
                : string.Join(", ", def.Cost.Select(c => ResourceInfo.DisplayName(c.Resource).ToLowerInvariant() + " " + UiKit.Num(c.Amount)));
            AddCard(def.Name, IconOf(def), cost, () => PickBuilding(def), "def-" + def.Id, Describe(def));
        }

        /// <summary>
        /// The key stored in userData lets MarkCards find the current tool's card. The tip is
        /// attached to the card as a tooltip.
        /// </summary>
        private void AddCard(string title, string icon, string cost, Action pick, string key, string tip)
        {
            var card = UiKit.Button("", pick, "build-card");
            card.userData = key;
            card.Add(UiKit.Icon(icon, "build-card-icon"));
            card.Add(UiKit.Text(title, "build-card-title"));
            card.Add(UiKit.Text(cost, "build-card-cost"));
            _cards.Add(Tips.Attach(card, tip));
        }

        /// <summary>
        /// Builds the key in the same format AddCard uses, for example "block-Homes" for the Homes
        /// block tool, "road", or "def-" plus the building id. Only the matching card is marked;
        /// with no tool, every card is unmarked.
        /// </summary>
        private void MarkCards()
        {
            var current = _tool == Tool.Block ? "block-" + _kind
                : _tool == Tool.Road ? "road"
                : _tool == Tool.Building ? "def-" + _def.Id
                : null;
            foreach (var card in _cards.Children())
                card.EnableInClassList("selected", current != null && (card.userData as string) == current);
        }

        /// <summary>
        /// Any kind other than Homes and Crafts falls through to the field icon.
        /// </summary>
        private static string KindIcon(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Homes: return "homes-block";
                case BlockKind.Crafts: return "workshop";
                default: return "farm";
            }
        }

        private static string BlockHint(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Homes: return "Участки под дома по обе стороны улицы. Семьи и ваши подряды строят жильё только здесь.";
                case BlockKind.Crafts: return "Большие участки под мастерские и усадьбы.";
                default: return "Широкие полосы земли под поля, сады, вырубки, карьеры и рыбацкие хижины.";
            }
        }

        /// <summary>
        /// The Manor house gets a keep icon, and workplaces take the icon of their output resource.
        /// </summary>
        private static string IconOf(BuildingDef def)
        {
            switch (def)
            {
                case HouseDef _: return def == Catalog.Manor ? "keep" : "house";
                case ClearingDef _: return "wood";
                case WorkplaceDef wp: return UiKit.IconOf(wp.Output);
                default: return "build";
            }
        }

        /// Краткое описание здания для подсказок и боковой панели.
        public static string Describe(BuildingDef def)
        {
            // Case order matters here. A workplace that pays coins per worker is matched before
            // the general workplace case, so it is described by its coins rather than by output
            // and inputs. A workplace with no inputs is described as working from the land, and
            // unknown types give an empty string.
            switch (def)
            {
                case HouseDef house:
                    return "Дом на " + house.Capacity + " " + (house.Capacity == 1 ? "семью" : "семьи") + ", уют " + UiKit.Pct(house.Comfort) + ".";
                case ClearingDef clearing:
                    return "Расчистить лес под поле: +" + UiKit.Num(clearing.Yield.Amount) + " дерева.";
                case WorkplaceDef wp when wp.CoinsPerWorker > 0:
                    return "Чеканка: " + UiKit.Coins(wp.CoinsPerWorker) + " монет в день на работника.";
                case WorkplaceDef wp:
                    var inputs = wp.InputsPerWorker.Length == 0
                        ? "с земли"
                        : "из " + string.Join(" и ", wp.InputsPerWorker.Select(i => ResourceInfo.DisplayName(i.Resource).ToLowerInvariant()));
                    return ResourceInfo.DisplayName(wp.Output) + ": " + UiKit.Num(wp.OutputPerWorker) + " в день на работника, до "
                        + wp.MaxWorkers + " работников, " + inputs + ".";
                default:
                    return "";
            }
        }

        #endregion

        #region Категории разметки

        private void PickBlock(BlockKind kind)
        {
            Cancel();
            _tool = Tool.Block;
            _kind = kind;
            var lengths = Block.LengthsOf(kind);
            // Takes the second offered length when there are two or more, otherwise the only one.
            // For lengths {2, 3, 4} the default is 3; for {3} it is 3.
            _length = lengths[Mathf.Min(1, lengths.Length - 1)];
            MarkCards();
            RefreshSide();
        }

        private void PickRoad()
        {
            Cancel();
            _tool = Tool.Road;
            MarkCards();
            RefreshSide();
        }

        private void PickBuilding(BuildingDef def)
        {
            Cancel();
            _tool = Tool.Building;
            _def = def;
            MarkCards();
            RefreshSide();
        }

        #endregion

        #region Указатель на карте

        /// <summary>
        /// Per-frame entry point. It does nothing while the mode is inactive or before the world
        /// view has an overlay and land. The overlay is cleared and fully redrawn every frame.
        /// </summary>
        public void Update()
        {
            var view = _world();
            var overlay = view?.Overlay;
            if (!Active || overlay == null || view.Land == null) return;
            overlay.Clear();

            var town = view.Town(Town);
            var rig = _rig();
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;

            _cursor = null;
            // FakePointer overrides the mouse entirely.
            if (FakePointer.HasValue)
            {
                _cursor = town.SpotOf(FakePointer.Value);
            }
            else if (rig != null && rig.Mode == ViewMode.Strategy && mouse != null
                && !_overUi(mouse.position.ReadValue()))
            {
                // Mouse picking needs strategy view and a pointer that is not over the UI. The ray
                // is cast against the land up to 8000 units.
                var ray = rig.Camera.ScreenPointToRay(mouse.position.ReadValue());
                if (view.Land.Raycast(ray, out var hit, 8000)) _cursor = town.SpotOf(hit);
            }

            // A click needs a fresh left press on a resolved spot. While FakePointer is set there
            // is never a click, so previews can be driven without placing anything.
            bool click = FakePointer == null && mouse != null && mouse.leftButton.wasPressedThisFrame && _cursor.HasValue;
            // Shift both turns off snapping and reverses the direction of R rotation.
            bool free = keyboard != null && keyboard.shiftKey.isPressed;

            // R turns by +15° and Shift+R by −15°, and Mathf.Repeat wraps the result. Starting
            // from 0, Shift+R gives 345.
            if (keyboard != null && keyboard.rKey.wasPressedThisFrame)
                _angle = Mathf.Repeat(_angle + (free ? -15f : 15f), 360f);

            switch (_tool)
            {
                case Tool.Block: UpdateBlock(town, overlay, click, free); break;
                case Tool.Road: UpdateRoad(town, overlay, click, keyboard); break;
                case Tool.Building: UpdateBuilding(town, overlay, click); break;
                default: UpdatePointing(town, overlay, click); break;
            }
        }

        private void UpdateBlock(TownLayout town, PlanOverlay overlay, bool click, bool free)
        {
            // With no cursor the preview is dropped, so the side panel shows its hint again;
            // _survey keeps its last value.
            if (_cursor == null) { _ghost = null; return; }
            (Spot at, float rotation) = Snap(_cursor.Value, free);
            // The preview uses id 0. It only exists for drawing and for the survey and is not
            // added to the plan.
            _ghost = new Block(0, _kind, at, rotation, _length);
            _survey = Planner.Survey(Town, _kind, at, rotation, _length);
            DrawBlock(town, overlay, _ghost, _survey.Ok ? Fits : Blocked);
            // The survey's link path to the road network is drawn as a polyline when it has at
            // least two points.
            if (_survey.Link != null && _survey.Link.Count > 1)
            {
                for (int i = 1; i < _survey.Link.Count; i++)
                    overlay.Line(town.At(_survey.Link[i - 1]), town.At(_survey.Link[i]), 4f, StreetGhost, 0.45f);
            }
            // The key covers every value SideBlock shows, so the panel rebuilds only when one of
            // them changes. Market distance is divided by 10 before rounding, so it refreshes in
            // steps of about 10 m: 134 m gives 13 and 138 m gives 14.
            ShowIfChanged(_length + "|" + _survey.InTown + "|" + _survey.Clear + "|" + _survey.Linked + "|"
                + _survey.Affordable + "|" + _survey.LinkLength.ToString("0") + "|" + _survey.Cost.ToString("0") + "|"
                + (_survey.ToMarket / 10f).ToString("0") + "|" + _survey.Problem);

            // On a click, a failing survey only reports its problem. A passing one asks Planner to
            // lay the block for real, and a null result gives no message.
            if (click)
            {
                if (!_survey.Ok) _say(_survey.Problem);
                else
                {
                    var block = Planner.LayOut(Game.World, Town, _kind, at, rotation, _length);
                    if (block != null) _say("Размечено: " + Block.NameOf(_kind) + ", участков " + block.Plots.Count + ".");
                    RefreshSide();
                }
            }
        }

        /// «Приклеивание» разметки к ближайшей дороге или к стене уже размеченного квартала.
        /// Дорога (или стена) — это прямо, к ней линия выравнивается и останавливается у ближайшей точки,
        /// поэтому участки встают, смотря на улицу. Далеко от всего прикрепить нечего, и линия ставится свободно.
        private (Spot at, float rotation) Snap(Spot cursor, bool free)
        {
            // Scans every segment of every road for the point nearest the cursor, keeping that
            // segment's unit direction and the road's width. With no roads, best stays at
            // float.MaxValue and the cursor with _angle is used.
            if (!free)
            {
                float best = float.MaxValue;
                Spot nearest = cursor;
                Spot axis = new Spot(1, 0);
                float width = 6f;

                foreach (var road in Town.Plan.Roads)
                {
                    for (int i = 1; i < road.Points.Count; i++)
                    {
                        float d = cursor.DistanceToSegment(road.Points[i - 1], road.Points[i], out var near);
                        if (d >= best) continue;
                        best = d;
                        nearest = near;
                        Spot along = road.Points[i] - road.Points[i - 1];
                        // The lower bound keeps a zero-length segment from causing a division by
                        // zero.
                        axis = along * (1f / Mathf.Max(along.Length, 0.001f));
                        width = road.Width;
                    }
                }

                // A throwaway block at the cursor, used only for the HalfLength of the current
                // kind and length.
                var being = new Block(0, _kind, cursor, 0, _length);
                // Within 9 m the block sits on the road point and runs along the road. The
                // direction is flipped when it differs from _angle by more than 90°, so R still
                // picks the facing. Example: for an east-running road the rotation is 0; with
                // _angle 200, DeltaAngle is −160, so the rotation becomes 180.
                if (best < 9f)
                {
                    float rotation = Mathf.Atan2(axis.Z, axis.X) * Mathf.Rad2Deg;
                    if (Mathf.Abs(Mathf.DeltaAngle(rotation, _angle)) > 90f) rotation += 180f;
                    return (nearest, rotation);
                }
                // Farther away, but within twice HalfLength plus 25 m, the block is turned to face
                // away from the road and pushed out to HalfLength + width/2 + 1 from the nearest
                // point. With HalfLength 12 and a 6 m road, that reach is 24 + 25 = 49 m, and the
                // centre goes 12 + 3 + 1 = 16 m from the road.
                if (best < being.HalfLength * 2f + 25f)
                {
                    Spot to = (cursor - nearest) * (1f / Mathf.Max(best, 0.001f));
                    float rotation = Mathf.Atan2(to.Z, to.X) * Mathf.Rad2Deg;
                    return (nearest + to * (being.HalfLength + width / 2f + 1f), rotation);
                }
            }
            return (cursor, _angle);
        }

        /// <summary>
        /// Draws the street strip at the block centre, then each plot inset by 0.7 m per side so
        /// neighbouring plots show gaps.
        /// </summary>
        private static void DrawBlock(TownLayout town, PlanOverlay overlay, Block block, Color color)
        {
            var along = new Vector3(block.Along.X, 0, block.Along.Z);
            overlay.Rect(town.At(block.At), along, block.HalfLength, block.StreetWidth / 2f, StreetGhost, 0.35f);
            foreach (var plot in block.Plots)
                overlay.Rect(town.At(plot.At), along, plot.Size / 2f - 0.7f, plot.Size / 2f - 0.7f, color, 0.35f);
        }

        private void UpdateRoad(TownLayout town, PlanOverlay overlay, bool click, Keyboard keyboard)
        {
            // The preview is the placed points plus the snapped cursor. The whole chain turns red
            // when Planner reports a problem for it.
            Spot? endpoint = _cursor.HasValue ? SnapToRoads(_cursor.Value) : (Spot?)null;
            var points = new List<Spot>(_road);
            if (endpoint != null) points.Add(endpoint.Value);

            var failed = points.Count >= 2 ? Planner.RoadProblem(Town, points) : null;
            var shown = failed == null ? StreetGhost : Blocked;
            for (int i = 1; i < points.Count; i++)
                overlay.Line(town.At(points[i - 1]), town.At(points[i]), 5f, shown, 0.45f);
            foreach (var point in _road) overlay.Dot(town.At(point), 2.2f, Hovered);

            // The panel key uses only the placed points, so moving the cursor alone never rebuilds
            // the panel.
            ShowIfChanged(_road.Count + "|" + Planner.RoadCost(_road).ToString("0") + "|"
                + (_road.Count >= 2 ? Planner.RoadProblem(Town, _road) : ""));

            // Backspace removes the last point. Enter or keypad Enter tries to finish the road.
            if (keyboard != null && keyboard.backspaceKey.wasPressedThisFrame && _road.Count > 0)
                _road.RemoveAt(_road.Count - 1);
            if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
                FinishRoad();

            if (click && endpoint.HasValue)
            {
                // Второй клик на том же месте и быстрый двойной клик — закончить дорогу.
                if ((_road.Count > 0 && _road[_road.Count - 1].DistanceTo(endpoint.Value) < 2f)
                    || Time.unscaledTime - _lastClick < 0.3f) FinishRoad();
                else _road.Add(endpoint.Value);
                // The click time is stored even when the road finishes, so a third quick click
                // counts as another double click. FinishRoad then only warns, because the points
                // were cleared.
                _lastClick = Time.unscaledTime;
                RefreshSide();
            }
        }

        /// <summary>
        /// Snaps a road point. For each road, its two ends are checked first. Once any candidate
        /// within 6 m has been found, the road bodies of this and later roads are skipped, so a
        /// later road can win only with a closer end. Otherwise, a spot on a road body within 4 m
        /// is used. Example: on one road, an end 5 m away beats a point on the road 1 m away. Far
        /// from all roads, the point is returned unchanged.
        /// </summary>
        private static Spot SnapToRoads(Spot p)
        {
            float best = 6f;
            Spot snapped = p;
            foreach (var road in Town.Plan.Roads)
            {
                foreach (var end in new[] { road.Points[0], road.Points[road.Points.Count - 1] })
                {
                    if (end.DistanceTo(p) >= best) continue;
                    best = end.DistanceTo(p);
                    snapped = end;
                }
                if (best < 6f) continue;
                float d = road.DistanceTo(p, out var onto);
                if (d < 4f && d < best)
                {
                    best = d;
                    snapped = onto;
                }
            }
            return snapped;
        }

        /// <summary>
        /// Fewer than two points, or a route Planner reports a problem for, is refused and the
        /// points are kept for editing. On success the cost is computed before LayRoad and the
        /// points are cleared.
        /// </summary>
        private void FinishRoad()
        {
            if (_road.Count < 2) { _say("Отметьте на карте хотя бы две точки дороги."); return; }
            var failed = Planner.RoadProblem(Town, _road);
            if (failed != null) { _say(failed); return; }
            float cost = Planner.RoadCost(_road);
            Planner.LayRoad(Game.World, Town, _road);
            _say("Дорога проложена: " + UiKit.Coins(cost) + " монет.");
            _road.Clear();
            RefreshSide();
        }

        private void UpdateBuilding(TownLayout town, PlanOverlay overlay, bool click)
        {
            // Only free plots in blocks of the kind this building needs are shown, and plots that
            // already hold an order get the Spoken tint. A building whose kind is null needs no
            // plot: nothing is drawn, map clicks do nothing, and it is ordered from the side
            // panel.
            var kind = TownPlan.KindFor(_def);
            _hover = null;
            if (kind != null)
            {
                foreach (var block in Town.Plan.Blocks)
                {
                    if (block.Kind != kind.Value) continue;
                    var along = new Vector3(block.Along.X, 0, block.Along.Z);
                    foreach (var plot in block.Plots)
                    {
                        if (!plot.IsFree) continue;
                        overlay.Rect(town.At(plot.At), along, plot.Size / 2f - 0.7f, plot.Size / 2f - 0.7f,
                            Planner.IsSpoken(Town, plot) ? Spoken : FreePlot, 0.35f);
                    }
                }
                // The aimed plot becomes the click target only if it is free and of the right
                // kind. Its outline uses a smaller inset than the other plots so it stands out.
                var aim = _cursor == null ? null : Town.Plan.PlotAt(_cursor.Value);
                if (aim != null && aim.IsFree && aim.Kind == kind.Value)
                {
                    _hover = aim;
                    var along = new Vector3(aim.Block.Along.X, 0, aim.Block.Along.Z);
                    overlay.Rect(town.At(aim.At), along, aim.Size / 2f - 0.4f, aim.Size / 2f - 0.4f, Hovered, 0.35f);
                }
            }
            if (click && _hover != null) Order(_hover);
        }

        private void Order(Plot plot)
        {
            // plot may be null for buildings that need none. The order is queued whether or not
            // stock covers the cost; the message only tells the player whether the missing
            // materials will be bought at market.
            if (plot != null && Planner.IsSpoken(Town, plot))
            {
                _say("Этот участок уже ждёт заказанную постройку.");
                return;
            }
            Town.BuildQueue.Add(new BuildOrder(_def, null, plot));
            bool paid = Town.Stock.Has(_def.Cost);
            _say(paid ? "Заказано: " + _def.Name + ". Стройка начнётся завтра." : "Заказано: " + _def.Name + ". Недостающие материалы купят на рынке.");
            RefreshSide();
        }

        /// <summary>
        /// Pointing mode. It draws a faint outline around the block under the cursor and a stronger
        /// one around the selected block while that block is still in the plan. A click selects the
        /// block under the cursor, or clears the selection on empty ground.
        /// </summary>
        private void UpdatePointing(TownLayout town, PlanOverlay overlay, bool click)
        {
            var aim = _cursor == null ? null : Town.Plan.PlotAt(_cursor.Value);
            if (aim != null) DrawOutline(town, overlay, aim.Block, new Color(1f, 0.86f, 0.4f, 0.18f));
            if (_selected != null && Town.Plan.Blocks.Contains(_selected))
                DrawOutline(town, overlay, _selected, new Color(1f, 0.86f, 0.4f, 0.35f));
            if (click)
            {
                _selected = aim == null ? null : aim.Block;
                RefreshSide();
            }
        }

        private static void DrawOutline(TownLayout town, PlanOverlay overlay, Block block, Color color)
        {
            var along = new Vector3(block.Along.X, 0, block.Along.Z);
            // The outline sits 0.5 m outside the block's half length and half width.
            overlay.Rect(town.At(block.At), along, block.HalfLength + 0.5f, block.HalfWidth + 0.5f, color, 0.35f);
        }

        /// Перерисовать боковую панель, только когда то, ради чего она открыта, изменилось.
        private void ShowIfChanged(string state)
        {
            // UpdateBlock and UpdateRoad call this every frame, so a plain RefreshSide in their
            // place would rebuild the panel on every frame.
            if (state == _shown) return;
            _shown = state;
            RefreshSide();
        }

        /// Перерисовать панель режима, когда её данные обновились в симуляции (очередь, бюджет).
        public void Refresh()
        {
            // Plan cards do not depend on sim state, so only the other tabs are re-listed, picking
            // up entries that became unlocked or stopped being buildable.
            if (Active)
            {
                RefreshSide();
                if (_category != "plan") ShowCategory(_category);
            }
        }

        #endregion

        #region Боковая панель

        private void RefreshSide()
        {
            // Clears and rebuilds the side body from scratch, and is skipped while hidden. In
            // pointing mode, a selected block that is no longer in the plan falls back to the
            // works overview.
            if (!Active) return;
            _sideBody.Clear();
            switch (_tool)
            {
                case Tool.Block: SideBlock(); break;
                case Tool.Road: SideRoad(); break;
                case Tool.Building: SideBuilding(); break;
                default:
                    if (_selected != null && Town.Plan.Blocks.Contains(_selected)) SideSelected();
                    else SideWorks();
                    break;
            }
        }

        private void Header(string icon, string title, string text)
        {
            var head = UiKit.Box("side-head");
            head.Add(UiKit.Icon(icon, "side-icon"));
            head.Add(UiKit.Text(title, "side-title"));
            _sideBody.Add(head);
            if (!string.IsNullOrEmpty(text)) _sideBody.Add(UiKit.Text(text, "side-text"));
        }

        private void Section(string title) { _sideBody.Add(UiKit.Text(title, "side-section")); }

        private void Check(bool ok, string text)
        {
            var row = UiKit.Box("check-row");
            row.Add(UiKit.Icon(ok ? "check" : "cross", ok ? "check-ok" : "check-bad"));
            row.Add(UiKit.Text(text));
            _sideBody.Add(row);
        }

        private void Keys(params string[] lines)
        {
            var box = UiKit.Box("side-keys");
            foreach (var line in lines)
            {
                // Each line is split at its first " — " into a key label and a description. A line
                // without that separator gets an empty description.
                var parts = line.Split(new[] { " — " }, 2, StringSplitOptions.None);
                var row = UiKit.Box("key-row");
                row.Add(UiKit.Text(parts[0], "key"));
                row.Add(UiKit.Text(parts.Length > 1 ? parts[1] : ""));
                box.Add(row);
            }
            _sideBody.Add(box);
        }

        private void SideBlock()
        {
            Header(KindIcon(_kind), Block.NameOf(_kind), BlockHint(_kind));

            Section("Размер");
            var sizes = UiKit.Box("size-row");
            foreach (var length in Block.LengthsOf(_kind))
            {
                var l = length;
                // A size button sets the length and redraws the panel; the preview picks up the
                // new length on the next frame.
                var button = UiKit.Button("2×" + length, () => { _length = l; RefreshSide(); }, "btn-size");
                button.EnableInClassList("selected", l == _length);
                sizes.Add(button);
            }
            _sideBody.Add(sizes);

            var sample = new Block(0, _kind, new Spot(0, 0), 0, _length);
            Section("Стоимость");
            // The survey cost is used only when the last preview has the selected length. Right
            // after a size change, the cost of a sample block at the origin is shown instead, and
            // the same sample supplies the plot count and size.
            float cost = _survey != null && _ghost != null && _ghost.Length == _length ? _survey.Cost : sample.Cost;
            _sideBody.Add(UiKit.IconText("coins",
                UiKit.Coins(cost) + " монет · " + sample.Plots.Count + " участков по " + sample.PlotSize.ToString("0") + " м", "side-cost"));

            Section("Требования");
            // The requirement checks appear only once the cursor has produced a preview.
            if (_survey != null && _ghost != null)
            {
                Check(_survey.InTown, "На земле города");
                Check(_survey.Clear, _survey.Clear ? "Не задевает другие кварталы и дороги" : _survey.Problem ?? "Место занято");
                Check(_survey.Linked, _survey.Linked
                    ? (_survey.LinkLength < 1f ? "Выходит прямо на дорогу" : "Подключение к дороге: " + _survey.LinkLength.ToString("0") + " м")
                    : "Нет прохода к дорогам");
                Check(_survey.Affordable, "Хватает казны (" + UiKit.Coins(Town.Treasury) + ")");
                _sideBody.Add(UiKit.IconText("market", "До рынка " + _survey.ToMarket.ToString("0") + " м", "side-note"));
            }
            else
            {
                _sideBody.Add(UiKit.Text("Наведите на карту, чтобы примерить квартал.", "muted"));
            }

            Keys("ЛКМ — разметить", "R — повернуть", "Shift — без привязки к дорогам", "Esc — отмена");
        }

        private void SideRoad()
        {
            Header("road", "Дорога", "Кликайте по карте, отмечая повороты. Точка рядом с дорогой примыкает к ней.");
            float cost = Planner.RoadCost(_road);
            // Length is worked back from the cost by the per-metre rate, so the two lines shown
            // always agree.
            float length = cost / Planner.RoadCostPerMetre;
            Section("Дорога");
            _sideBody.Add(UiKit.IconText("road", "Длина " + length.ToString("0") + " м, точек " + _road.Count, "side-cost"));
            _sideBody.Add(UiKit.IconText("coins", UiKit.Coins(cost) + " монет", "side-cost"));
            if (_road.Count >= 2)
            {
                var failed = Planner.RoadProblem(Town, _road);
                Check(failed == null, failed ?? "Можно прокладывать");
            }
            var buttons = UiKit.Box("row");
            buttons.Add(UiKit.Button("Проложить", FinishRoad, "btn-primary"));
            buttons.Add(UiKit.Button("Сбросить", () => { _road.Clear(); RefreshSide(); }));
            _sideBody.Add(buttons);

            Keys("ЛКМ — точка", "Двойной клик, Enter — проложить", "Backspace — убрать точку", "Esc — отмена");
        }

        private void SideBuilding()
        {
            // Each material line is flagged bad when stock falls short, and a note says the
            // shortfall will be bought. The section on where to build then depends on the block
            // kind the building needs.
            Header(IconOf(_def), _def.Name, Describe(_def));

            Section("Материалы");
            if (_def.Cost.Length == 0) _sideBody.Add(UiKit.Text("Не нужны.", "muted"));
            foreach (var part in _def.Cost)
            {
                bool enough = Town.Stock[part.Resource] >= part.Amount;
                var line = UiKit.IconText(UiKit.IconOf(part.Resource), ResourceInfo.DisplayName(part.Resource)
                    + " " + UiKit.Num(part.Amount) + " (на складе " + UiKit.Num(Town.Stock[part.Resource]) + ")", "side-cost");
                line.EnableInClassList("bad", !enough);
                _sideBody.Add(line);
            }
            if (!Town.Stock.Has(_def.Cost))
                _sideBody.Add(UiKit.Text("Чего нет — купят на рынке, у своих или у внешних купцов.", "side-note"));
            _sideBody.Add(UiKit.IconText("worker", "Работы: " + _def.LaborDays + " человеко-дней по "
                + UiKit.Coins(Town.Policy.ConstructionWage) + " в день", "side-cost"));

            var kind = TownPlan.KindFor(_def);
            Section("Где строить");
            if (kind == null)
            {
                _sideBody.Add(UiKit.Text("Участок не нужен.", "muted"));
                // With no block kind the order is queued without a plot.
                _sideBody.Add(UiKit.Button("Заказать", () => Order(null), "btn-primary"));
                return;
            }
            int free = Town.Plan.FreePlots(kind.Value);
            Check(free > 0, free > 0
                ? "Свободных участков: " + free + " (" + Block.NameOf(kind.Value).ToLowerInvariant() + ")"
                : "Нет свободных участков: разметьте " + Block.NameOf(kind.Value).ToLowerInvariant());
            if (free > 0)
            {
                _sideBody.Add(UiKit.Text("Кликните по подсвеченному участку на карте или поручите выбрать ближайший.", "side-text"));
                // The order goes on the plot Planner.Claim returns for this building.
                _sideBody.Add(UiKit.Button("Заказать на ближайшем участке",
                    () => Order(Planner.Claim(Town, _def)), "btn-primary"));
            }
            else
            {
                var placeKind = kind.Value;
                // ShowCategory runs first so the plan cards are listed before PickBlock marks one
                // of them.
                _sideBody.Add(UiKit.Button("Разметить: " + Block.NameOf(placeKind),
                    () => { ShowCategory("plan"); PickBlock(placeKind); }, "btn-primary"));
            }
            Keys("ЛКМ по участку — заказать", "Esc — отмена");
        }

        private void SideSelected()
        {
            var block = _selected;
            Header(KindIcon(block.Kind), Block.NameOf(block.Kind), null);

            // Lists each occupied plot by occupant type: residents for a house, staffing for a
            // workplace, or progress as LaborDone over LaborDays for a construction site.
            int built = block.Plots.Count(p => !p.IsFree);
            _sideBody.Add(UiKit.IconText("house", "Занято участков: " + built + " из " + block.Plots.Count, "side-cost"));
            foreach (var plot in block.Plots.Where(p => !p.IsFree))
            {
                string text;
                switch (plot.Occupant)
                {
                    case House house:
                        text = house.Def.Name + (house.Residents.Count > 0 ? ", семей: " + house.Residents.Count : ", пустует");
                        break;
                    case Workplace wp:
                        text = wp.Def.Name + ", работников " + wp.Workers.Count + " из " + wp.Def.MaxWorkers;
                        break;
                    case ConstructionSite site:
                        text = site.Name + ": " + UiKit.Pct(site.LaborDone / site.Def.LaborDays);
                        break;
                    default:
                        text = "?";
                        break;
                }
                _sideBody.Add(UiKit.Text("• " + text, "side-text"));
            }

            // Removing the markings is offered only while no plot in the block is occupied.
            if (built == 0)
                _sideBody.Add(UiKit.Button("Убрать разметку", () =>
                {
                    // The selection is cleared and the panel redrawn after the removal attempt.
                    if (Planner.Remove(Town, block)) _say("Разметка убрана."); _selected = null; RefreshSide();
                }, "btn-danger"));
            else
                _sideBody.Add(UiKit.Text("Разметку можно убрать, только пока на участках ничего нет.", "side-note"));
        }

        private void SideWorks()
        {
            // Works overview for pointing mode: free plots of each kind, running construction
            // sites and queued orders.
            Header("build", "Стройка", "Разметьте кварталы и дороги, затем заказывайте постройки на участках. "
                + "Строят наёмные работники за плату.");

            Section("Свободные участки");
            foreach (var kind in new[] { BlockKind.Homes, BlockKind.Crafts, BlockKind.Fields })
                _sideBody.Add(UiKit.IconText(KindIcon(kind), Block.NameOf(kind) + ": " + Town.Plan.FreePlots(kind), "side-cost"));

            Section("Идут работы");
            if (Town.Sites.Count == 0) _sideBody.Add(UiKit.Text("Сейчас ничего не строится.", "muted"));
            foreach (var site in Town.Sites)
            {
                var card = UiKit.Box("work-card");
                var head = UiKit.Box("row");
                head.Add(UiKit.Icon(IconOf(site.Def)));
                head.Add(UiKit.Text(site.Name, "work-title"));
                card.Add(head);
                card.Add(UiKit.Bar(out var bar));
                // Progress is LaborDone over the def's LaborDays; 15 of 30 days fills half the
                // bar.
                UiKit.SetBar(bar, site.LaborDone / site.Def.LaborDays, true);
                // A site with an owner is built by that family. The others are the lord's
                // contracts, and only these get a wage stepper, running from 0 to 60 in steps of
                // 0.5.
                string who = site.Owner != null ? site.Owner.HeadName + " строит сам" : "подряд лорда";
                string status = site.Ready ? "работников " + site.Workers.Count + " из " + site.MaxWorkers : "ждут материалы";
                var text = UiKit.Text(who + " · " + status, "work-text");
                // A site that is ready but has no workers is flagged bad.
                text.EnableInClassList("bad", site.Ready && site.Workers.Count == 0);
                card.Add(text);
                if (site.Owner == null)
                    card.Add(new UiKit.Stepper("Плата в день", () => site.Wage, v => site.Wage = v, 0.5f, 0f, 60f,
                        v => v.ToString("0.0", UiKit.Ru)).Root);
                _sideBody.Add(card);
            }

            Section("Ждут начала");
            if (Town.BuildQueue.Count == 0) _sideBody.Add(UiKit.Text("Очередь пуста.", "muted"));
            // Iterates a copy of the queue. Each card's cancel button removes its own order,
            // captured in a local.
            foreach (var order in Town.BuildQueue.ToList())
            {
                var card = UiKit.Box("work-card");
                var head = UiKit.Box("row");
                head.Add(UiKit.Icon(IconOf(order.Def)));
                head.Add(UiKit.Text(order.Def.Name, "work-title"));
                card.Add(head);
                var missing = order.Def.Cost.Where(x => Town.Stock[x.Resource] < x.Amount).ToList();
                // The waiting reason is chosen in order. It is no free plot when Planner finds
                // none for this def and the order's own plot is missing or taken. Otherwise it
                // lists each short material with the amount still missing, so 10 wood needed with
                // 4 in stock shows 6. Otherwise the build starts tomorrow.
                string why = !Planner.HasPlotFor(Town, order.Def) && (order.Plot == null || !order.Plot.IsFree)
                    ? "нет свободного участка"
                    : missing.Count > 0
                        ? "покупают: " + string.Join(", ", missing.Select(x => ResourceInfo.DisplayName(x.Resource).ToLowerInvariant() + " " + UiKit.Num(x.Amount - Town.Stock[x.Resource])))
                        : "начнут завтра";
                card.Add(UiKit.Text(why, "work-text"));
                var cancelOrder = order;
                card.Add(UiKit.Button("Отменить", () => { Town.BuildQueue.Remove(cancelOrder); RefreshSide(); }, "btn-small", "btn-danger"));
                _sideBody.Add(card);
            }
        }

        #endregion
    }
}
