/*
 * Builds the whole game interface in code, drives it every frame, and holds the screenshot
 * routines the tools use. Boot creates the session object when a scene has none, then OnEnable
 * assembles the visual tree. Start sets up the camera rig and world view, and OnReset rebuilds the
 * panels and places the Lord. After that, Update reads the keys, runs the build and work tools,
 * handles clicks on the map and expires toasts, and it redraws the panels at most once per
 * RefreshInterval after something marks the UI dirty. LateUpdate moves the town labels and problem
 * marks to follow the camera. The Capture coroutines drive the same selection and camera calls to
 * write PNG files.
 */
using System.Collections.Generic;
using System.Linq;
using TheGreatGame.Client.UI.Panels;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>The whole interface for the Lord, built in code at runtime: the top bar, the tool tabs and
    /// their windows, the chronicle, notices, goals and marks on the map. Nothing blocks the game.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Every member reads the session through this property, so a new GameSession.Instance is
        /// picked up without any rewiring here.
        /// </summary>
        private static GameSession Game => GameSession.Instance;

        /// <summary>
        /// Seconds of unscaled time between full redraws, so the throttle holds at any game speed,
        /// including pause.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        /// <summary>
        /// Only this many of the newest chronicle events are turned into elements on each rebuild.
        /// </summary>
        private const int ChronicleShown = 80;
        private const float ToastSeconds = 7f;
        /// <summary>
        /// Indexed by the session's speed index, 0 being pause. SpeedTips must keep the same length
        /// and order.
        /// </summary>
        private static readonly string[] SpeedLabels = { "❚❚", "▶", "▶▶", "▶▶▶", "▶▶▶▶" };
        /// <summary>
        /// Runs parallel to the _panels array built in OnEnable: entry i is the icon for panel i in
        /// both the tab bar and the window header. Both arrays have eight entries.
        /// </summary>
        private static readonly string[] PanelIcons = { "keep", "laws", "market", "economy", "build", "people", "army", "region" };
        private static readonly string[] SpeedTips =
        {
            "Пауза", "Обычная скорость: сутки за 3 минуты", "Вдвое быстрее", "В 4 раза быстрее", "В 8 раз быстрее"
        };

        /// <summary>
        /// Tab buttons, in the same order as _panels, so Select can highlight tab i for panel i.
        /// </summary>
        private readonly List<Button> _tabs = new();
        private readonly List<Button> _speeds = new();
        /// <summary>
        /// Index into _panels of the open tool, or -1 when none is open and the map is free.
        /// </summary>
        private int _current = -1;
        private Panel[] _panels;
        /// <summary>
        /// Each live map mark paired with its problem. RefreshMarks rebuilds the list and
        /// PlaceMarks reads the problem to decide where the mark goes.
        /// </summary>
        private readonly List<(Problem, VisualElement)> _problemMarks = new();
        private bool _chronicleOpen = true;
        /// <summary>
        /// One floating name label per settlement, made on first sight in LateUpdate and dropped on
        /// reset.
        /// </summary>
        private readonly Dictionary<Settlement, Label> _townLabels = new();

        private GameMenu _menu;
        private DebugOverlay _debug;
        private VisualElement _advice;

        // Layout: top bar · tabs · [panel above, chronicle below] in the left column.
        // Map tools take the spare middle.
        private VisualElement _root, _main, _windowArea, _window, _windowIcon, _chronicleBox;
        private VisualElement _labels, _toasts;
        private Label _windowTitle;
        private ScrollView _content, _chronicle;

        private DropdownField _townPicker;
        private Label _epoch, _date, _treasury, _treasuryDelta, _people, _fed, _mood, _wood, _stone;
        private Button _viewButton, _chronicleButton;

        private BuildMode _build;
        private Inspector _inspector;
        private LordWorkUI _lordWork;
        private VisualElement _lordHints;
        private VisualElement _marks, _goals;
        private bool _goalsFolded;
        private Toggle _pauseOnRaid;
        /// <summary>
        /// Starts true so the first Update after the throttle performs a full refresh.
        /// </summary>
        private bool _dirty = true;
        private float _lastRefresh;
        /// <summary>
        /// -1 never equals a real event count, so the next RefreshChronicle always rebuilds.
        /// </summary>
        private int _chronicleCount = -1;
        private GameEvent _chronicleLast, _eventSeen;   // the newest event shown, and seen: the count stops at World.ChronicleLength
        /// <summary>
        /// Each live toast with the unscaled time at which Update removes it.
        /// </summary>
        private readonly List<(VisualElement, float)> _activeToasts = new();

        private CameraRig _rig;
        private WorldView _world;
        public CameraRig Rig => _rig;

        // ---- boot ----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A scene that already holds a session is left alone; only an empty scene gets the
            // generated setup.
            if (Object.FindAnyObjectByType<GameSession>() != null) return;
            var game = new GameObject("Game");
            game.AddComponent<GameSession>();
            game.AddComponent<WorldView>();
            // The UIDocument gets its panel settings before GameUI is added, so GameUI's OnEnable,
            // which runs inside AddComponent, finds a configured document.
            var doc = game.AddComponent<UIDocument>();
            doc.panelSettings = CreatePanelSettings();
            var ui = game.AddComponent<GameUI>();

            // -autoshot <png>: wait for the view to settle, then capture one frame and quit.
            var shot = Argument("-autoshot");
            if (shot != null) ui.StartCoroutine(AutoShot(shot));
        }

        /// <summary>
        /// Returns the value that follows a named flag on the command line. The loop stops one
        /// short of the end, so a flag given as the last argument yields null rather than running
        /// past the array.
        /// </summary>
        static string Argument(string name)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        static System.Collections.IEnumerator AutoShot(string path)
        {
            // One frame lets the freshly added components finish their Start before the world is
            // stepped.
            yield return null;                                           // let Start/OnEnable build the world
            if (int.TryParse(Argument("-days"), out int days))          // let the Lord run for a while first
            {
                // The steward rules are switched on only around the accelerated days and switched
                // off again before the capture.
                GameSession.Instance.StewardRules(true);
                for (int i = 0; i < days; i++) GameSession.Instance.Step();
                GameSession.Instance.StewardRules(false);
            }
            if (int.TryParse(Argument("-epoch"), out int epoch))        // a later epoch, for inspection
                foreach (var s in GameSession.Instance.World.Settlements) s.Epoch = epoch;
            // The -debug flag counts when it appears anywhere on the command line, even as the
            // last argument with nothing after it.
            if (Argument("-debug") != null || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-debug") >= 0)
                Object.FindAnyObjectByType<GameUI>()?._debug.Show(true);
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-menu") >= 0)
                Object.FindAnyObjectByType<GameUI>()?._menu.Open();
            yield return new WaitForSecondsRealtime(8f);                 // world built and overview laid out

            // Measure with no screenshot in flight: the capture itself forces a synchronous frame
            // flush and would charge that wait to the player's frame time.
            float started = Time.realtimeSinceStartup;
            int frames = 0;
            // Counts frames over three seconds of real time. For example, 3.0 s and 180 frames log
            // 3000 / 180 = 16.7 ms per frame.
            while (Time.realtimeSinceStartup - started < 3f) { frames++; yield return null; }
            Debug.Log($"[Perf] player: {(Time.realtimeSinceStartup - started) * 1000f / frames:0.0} ms/frame at {Screen.width}x{Screen.height}");
            // Written only after the timing loop, so the cost of the capture is not counted in the
            // frame time.
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        /// <summary>
        /// Panels scale against a 1920×1080 reference, and a match of 0.5 weighs width and height
        /// equally. At 3840×2160 both ratios are 2, so the UI draws at twice its reference size.
        /// </summary>
        public static PanelSettings CreatePanelSettings()
        {
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/RuntimeTheme");
            settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            settings.referenceResolution = new Vector2Int(1920, 1080);
            settings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            settings.match = 0.5f;
            return settings;
        }

        private void OnEnable()
        {
            // Elements added later to the root draw over earlier ones, so the order of the Add
            // calls below sets the stacking: world labels and marks at the bottom, the hints last.
            _root = GetComponent<UIDocument>().rootVisualElement;
            _root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Game"));
            _root.AddToClassList("game");
            // With Ignore, clicks on empty parts of the root fall through to the map. Several
            // containers below use the same setting so that only their real children catch the
            // pointer.
            _root.pickingMode = PickingMode.Ignore;

            // The order here fixes every panel index used elsewhere: Navigate selects panels by
            // number, and PanelIcons and the tabs follow this order.
            _panels = new Panel[]
            {
                new OverviewPanel(), new LawsPanel(), new MarketPanel(), new EconomyPanel(),
                new BuildPanel(), new PeoplePanel(), new ArmyPanel(), new RegionPanel()
            };

            _labels = UiKit.Box("world-labels");
            _labels.pickingMode = PickingMode.Ignore;
            _root.Add(_labels);
            _marks = UiKit.Box("world-labels");            // what needs the Lord, above the map, clickable
            _marks.pickingMode = PickingMode.Ignore;
            _root.Add(_marks);
            _root.Add(BuildTopBar());

            _main = UiKit.Box("main");
            _main.pickingMode = PickingMode.Ignore;

            // The window · header + tool content, flanked by the chronicle below.
            _windowArea = UiKit.Box("window-area");
            _windowArea.pickingMode = PickingMode.Ignore;
            _window = UiKit.Box("window");
            var windowHeader = UiKit.Box("window-header");
            _windowIcon = UiKit.Icon("keep", "window-icon");
            windowHeader.Add(_windowIcon);
            _windowTitle = UiKit.Text("", "window-title");
            windowHeader.Add(_windowTitle);
            windowHeader.Add(UiKit.Box("spacer"));
            // The close button selects -1, the same path Escape uses to close a window.
            windowHeader.Add(Tips.Attach(UiKit.Button("✕", () => Select(-1), "btn-close"), "Закрыть и вернуться к карте (Esc)"));
            _window.Add(windowHeader);
            _content = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _content.AddToClassList("content");
            _window.Add(_content);
            _windowArea.Add(_window);
            _main.Add(_windowArea);
            _main.Add(BuildChronicle());
            _root.Add(_main);

            _advice = UiKit.Box("card", "advisor");        // the steward's counsel, over the bottom-left
            _root.Add(_advice);

            // The world and rig are passed as lambdas because they are set only in Start, after
            // this OnEnable has run.
            _build = new BuildMode(_root, () => _world, () => _rig, IsPointerOverUi, Say);
            _inspector = new Inspector(_root, Select, Say);
            _lordWork = new LordWorkUI(_root, Say);
            _goals = UiKit.Box("card", "goals");           // goals · over the top right of the tools
            _root.Add(_goals);
            _root.Add(BuildTabBar());
            _toasts = UiKit.Box("toasts");
            _toasts.pickingMode = PickingMode.Ignore;
            _root.Add(_toasts);

            _lordHints = UiKit.Box("lord-hints");
            _lordHints.pickingMode = PickingMode.Ignore;
            // Each pair is a key or control name and the action it performs, shown as one row of
            // the Lord-view hint card.
            foreach (var (key, action) in new[]
            {
                ("W A S D", "идти"), ("Shift", "бежать"), ("E", "работать: у стройки, леса, воды"),
                ("ПКМ", "осмотреться"), ("Колесо", "ближе / дальше"), ("Tab", "к карте")
            })
            {
                var row = UiKit.Box("key-row");
                row.Add(UiKit.Text(key, "key"));
                row.Add(UiKit.Text(action));
                _lordHints.Add(row);
            }
            _root.Add(_lordHints);
            // At this point _rig is still null, so the button shows its map-view state until the
            // rig reports its first mode change.
            RefreshViewButton();

            _debug = GetComponent<DebugOverlay>();
            if (_debug == null) _debug = gameObject.AddComponent<DebugOverlay>();
            _debug.Attach(_root);
            // The menu reads and sets speed through delegates, so it always sees the session's
            // current speed index.
            _menu = new GameMenu(_root, () => _debug.Toggle(), () => Game.SpeedIndex, SetSpeed);
            Tips.Install(_root);
            // Game events only mark the UI dirty; the actual redraw waits for Update's throttle.
            Game.DayPassed += MarkDirty;
            Game.Reset += OnReset;
        }

        private void Start()
        {
            // The view must exist before OnReset, because PlaceLord needs the rig and the world
            // view.
            SetUpView();
            OnReset();
        }

        private void OnDisable()
        {
            // The session may already be gone when this component is disabled, and then there is
            // nothing to unsubscribe from.
            if (Game == null) return;
            Game.DayPassed -= MarkDirty;
            Game.Reset -= OnReset;
        }

        // ---- the view: a camera rig and the world, built once ----

        private void SetUpView()
        {
            _world = GetComponent<WorldView>();
            var camera = Camera.main;
            if (camera == null)
            {
                // The tag lets later Camera.main lookups find the camera made here.
                var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
                camera = cameraObject.AddComponent<Camera>();
                cameraObject.AddComponent<AudioListener>();
            }
            camera.farClipPlane = 9000f;
            camera.nearClipPlane = 0.5f;
            camera.clearFlags = CameraClearFlags.Skybox;
            if (GetComponent<Atmosphere>() == null) gameObject.AddComponent<Atmosphere>();
            Atmosphere.Prepare(camera);
            _rig = camera.GetComponent<CameraRig>();
            if (_rig == null) _rig = camera.gameObject.AddComponent<CameraRig>();
            // The rig asks this UI whether the pointer is over a panel, so drags and clicks on
            // windows do not move the camera.
            _rig.PointerOverUi = IsPointerOverUi;
            // The tool cards are a map interface - close any open one when the Lord steps away from the map.
            _rig.ModeChanged += mode => { if (mode == ViewMode.Lord) Select(-1); RefreshViewButton(); };
        }

        private void PlaceLord()
        {
            if (_rig == null || _world == null || _world.Land == null) return;
            // The Lord's layout is fetched again on every reset, because the player's settlement
            // can change through the town picker.
            var layout = _world.Town(Game.Player);
            // Just outside the palisade gate, by the road - an open place to work from.
            Vector3 gate = _world.Land.OnGround(layout.Market + new Vector3(-10f, 0f, 14f));
            // On the first placement the avatar is created. Later resets reuse it and only
            // teleport it.
            if (_rig.Lord == null)
            {
                _rig.Lord = LordAvatar.Create(gate);
            }
            else
            {
                var body = _rig.Lord.GetComponent<CharacterController>();
                // A CharacterController that is enabled overrides direct changes to the
                // transform's position, so it is switched off around the move.
                body.enabled = false;
                _rig.Lord.transform.position = gate + Vector3.up;
                body.enabled = true;
            }
            // The camera jumps to the town centre, whichever view mode the rig is in.
            _rig.Jump(layout.Center);
        }

        /// <summary>True if the point is over the interface, not over the playable map.</summary>
        public bool IsPointerOverUi(Vector2 screen)
        {
            var panel = _root?.panel;
            if (panel == null) return false;
            // Input positions start at the bottom left, while panel positions start at the top
            // left, so y is flipped before ScreenToPanel applies the panel's scaling.
            var local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            var hit = panel.Pick(local);
            // Elements set to PickingMode.Ignore are never returned by Pick, so a point over them
            // counts as map.
            return hit != null && hit != _root;
        }

        /// <summary>
        /// Runs after every Update in the frame, so labels and marks are placed from this frame's
        /// camera pose.
        /// </summary>
        private void LateUpdate()
        {
            var camera = _rig != null ? _rig.Camera : null;
            // Nothing is placed before the camera, the panel and the land all exist.
            if (camera == null || _root.panel == null || _world == null || _world.Land == null) return;
            PlaceMarks(camera);
            foreach (var town in Game.World.Settlements)
            {
                if (!_townLabels.TryGetValue(town, out var label))
                {
                    label = UiKit.Text(town.Name, "town-label");
                    label.pickingMode = PickingMode.Ignore;
                    _townLabels[town] = label;
                    _labels.Add(label);
                }
                // The class is toggled every frame, so after a takeover the highlight moves to the
                // new player town.
                label.EnableInClassList("mine", town == Game.Player);
                var screen = camera.WorldToScreenPoint(_world.Town(town).Keep + Vector3.up * 28f);
                // A point with z ≤ 0 lies behind the camera, where WorldToScreenPoint would give
                // mirrored coordinates. Labels show only in the strategy view.
                bool onScreen = screen.z > 0 && _rig.Mode == ViewMode.Strategy;
                label.style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;
                if (!onScreen) continue;
                // When the camera renders into a texture, as the Capture routines use, the flip
                // uses the texture height, not the window height.
                float targetH = camera.targetTexture != null ? camera.targetTexture.height : Screen.height;
                var local = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screen.x, targetH - screen.y));
                label.text = $"{town.Name}\n{Epochs.Name(town.Epoch)} · {town.Population} жит.";
                // The label's top-left corner is set 110 panel units left of and 40 above the
                // projected point.
                label.style.left = local.x - 110f;
                label.style.top = local.y - 40f;
            }
        }

        private void MarkDirty() => _dirty = true;

        /// <summary>
        /// Called on start and on every session reset. It rebuilds the panels for the new world and
        /// forgets everything tied to the old one.
        /// </summary>
        private void OnReset()
        {
            foreach (var panel in _panels) panel.Rebuild();
            if (_townPicker != null)
            {
                _townPicker.choices = Game.World.Settlements.Select(s => s.Name).ToList();
                // SetValueWithoutNotify keeps this reset from firing OnPickTown and calling
                // TakeOver again.
                _townPicker.SetValueWithoutNotify(Game.Player.Name);
            }
            _chronicleCount = -1;
            _townLabels.Clear();
            // Both the dictionary and the container are cleared, so LateUpdate builds fresh labels
            // for the new settlements instead of keeping stale ones.
            _labels.Clear();
            // Events that already exist count as seen, so a reset does not toast the whole
            // existing history.
            _eventSeen = Game.World.Events.LastOrDefault();
            PlaceLord();
            // The open tool, if any, is selected again, which re-adds its rebuilt root to the
            // window.
            Select(_current);
        }

        // ---- per-frame ----

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Escape peels off one layer at a time: it closes the menu first; then, in build
                // mode, it lets the tool consume the key; then it closes the open window; then the
                // inspector; and only on a bare map does it open the menu.
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    // The short-circuit calls _build.Escape only while build mode is active. A
                    // true result means the tool used the key, and nothing further happens.
                    if (_menu.IsOpen) _menu.Close();
                    else if (!_build.Active || !_build.Escape())
                        if (_current >= 0) Select(-1);
                        else if (_inspector.Open) { _inspector.Close(); ShowChronicle(); }
                        else _menu.Open();
                }
                // B toggles the build tool. If no build panel existed, BuildIndex would be -1 and
                // the same call would just close any window.
                if (keyboard.bKey.wasPressedThisFrame && !_menu.IsOpen) Select(_build.Active ? -1 : BuildIndex);
                if (keyboard.f3Key.wasPressedThisFrame) _debug.Toggle();
                // Space toggles between pause and normal speed; from any faster speed it pauses.
                if (keyboard.spaceKey.wasPressedThisFrame && !_menu.IsOpen) SetSpeed(Game.SpeedIndex == 0 ? 1 : 0);
            }

            // Select calls RefreshAll directly, so tab clicks show at once. Only dirty marks
            // coming from the simulation wait for the throttle.
            if (_dirty && Time.unscaledTime - _lastRefresh >= RefreshInterval) RefreshAll();
            _build.Update();
            _lordWork.Update(_world, _rig);
            PickOnMap();
            DrawSelection();

            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = _activeToasts.Count - 1; i >= 0; i--)
                if (Time.unscaledTime > _activeToasts[i].Item2) { _activeToasts[i].Item1.RemoveFromHierarchy(); _activeToasts.RemoveAt(i); }
        }

        private void RefreshAll()
        {
            // The flag is cleared first, so a handler that marks dirty during this refresh
            // schedules another one.
            _dirty = false;
            _lastRefresh = Time.unscaledTime;
            RefreshTopBar();
            if (_current >= 0) _panels[_current].Refresh();
            _build.Refresh();
            // The inspector is refreshed only when it is visible on the map, not while a window
            // hides it.
            if (_inspector.Open && _current < 0) _inspector.Refresh();
            RefreshMarks();
            RefreshGoals();
            RefreshChronicle();
            RefreshAdvice();
            // Runs last, after the chronicle has rebuilt, and may itself set the speed to pause,
            // which marks the UI dirty again for the next pass.
            RaiseAlerts();
        }

        // ---- steward's advice: concrete things to do next, a click away from where they happen ----

        private void RefreshAdvice()
        {
            _advice.Clear();
            // No advice is asked for past Advisor.LastAdvisedEpoch. The card also stays hidden
            // when the list is empty, a window is open, or the Lord view is active.
            var advice = Game.Player.Epoch <= Advisor.LastAdvisedEpoch ? Advisor.For(Game.Player) : null;
            if (advice == null || advice.Count == 0 || _current >= 0 || (_rig != null && _rig.Mode == ViewMode.Lord))
            { _advice.style.display = DisplayStyle.None; return; }
            _advice.style.display = DisplayStyle.Flex;
            _advice.Add(UiKit.Text("Наместник советует", "card-title"));
            // At most three pieces of advice are shown, taken in the order the advisor returns
            // them.
            for (int i = 0; i < advice.Count && i < 3; i++)
            {
                // The panel index is resolved per item and stored in a local, so each button's
                // lambda opens its own panel.
                int panel = PanelFor(advice[i].Topic);
                _advice.Add(Tips.Attach(UiKit.Button("• " + advice[i].Text, () => Select(panel), "advice"), "Открыть раздел, где это решается."));
            }
        }

        /// <summary>The tab a piece of advice points at - laws, the economy, building, people or the town.</summary>
        private int PanelFor(AdviceTopic topic)
        {
            System.Type type = topic switch
            {
                AdviceTopic.Laws => typeof(LawsPanel),
                AdviceTopic.Economy => typeof(EconomyPanel),
                AdviceTopic.Build => typeof(BuildPanel),
                AdviceTopic.People => typeof(PeoplePanel),
                _ => typeof(OverviewPanel),
            };
            // The index is found by panel type, so it survives a reordering of _panels. It falls
            // back to 0, the first panel, when nothing matches.
            for (int i = 0; i < _panels.Length; i++) if (_panels[i].GetType() == type) return i;
            return 0;
        }

        // ---- selection & windows ----

        public void Select(int index)
        {
            _current = index;
            // The previous panel's root is detached before another may be added, so a panel root
            // belongs to at most one parent.
            _content.Clear();
            Tips.Hide();
            bool build = index >= 0 && _panels[index] is BuildPanel;
            bool window = index >= 0 && !build;
            _window.style.display = window ? DisplayStyle.Flex : DisplayStyle.None;
            if (window)
            {
                _content.Add(_panels[index].Root);
                _windowTitle.text = _panels[index].Title;
                UiKit.SetIcon(_windowIcon, PanelIcons[index]);
            }
            // Show is called only on a change, so reselecting another window does not restart
            // build mode.
            if (build != _build.Active) _build.Show(build);
            // Any open tool hides the inspector, and -1 lets it show again.
            _inspector.Hide(index >= 0);
            ShowChronicle();
            for (int i = 0; i < _tabs.Count; i++) _tabs[i].EnableInClassList("selected", i == index);
            // Refreshes at once, bypassing the throttle, so the newly shown panel appears with
            // current data.
            RefreshAll();
        }

        /// <summary>A short notice from the tools, shown among the toasts.</summary>
        private void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var notice = UiKit.Box("toast", "notice");
            notice.Add(UiKit.Text(text, "toast-text"));
            _toasts.Insert(0, notice);
            // Tool notices live for a fixed 4 seconds, shorter than event toasts.
            _activeToasts.Add((notice, Time.unscaledTime + 4f));
            // At most four toasts stay alive. The list is in arrival order, so index 0 is the
            // oldest one and goes first, while Insert(0) keeps the newest on top on screen.
            while (_activeToasts.Count > 4) { _activeToasts[0].Item1.RemoveFromHierarchy(); _activeToasts.RemoveAt(0); }
        }

        public int TabCount => _panels.Length;
        /// <summary>
        /// Searches by type rather than relying on a fixed index. It returns -1 if no build panel
        /// exists.
        /// </summary>
        private int BuildIndex { get { for (int i = 0; i < _panels.Length; i++) if (_panels[i] is BuildPanel) return i; return -1; } }

        // ---- top bar: who, where, and how time runs ----

        private VisualElement BuildTopBar()
        {
            var bar = UiKit.Box("topbar");

            var crest = UiKit.Box("crest");
            crest.Add(UiKit.Icon("banner", "crest-icon"));
            bar.Add(crest);

            var title = UiKit.Box("town-title");
            _townPicker = new DropdownField();
            // Picking a name in the dropdown hands control of that settlement to the player
            // through OnPickTown.
            _townPicker.RegisterValueChangedCallback(e => OnPickTown(e.newValue));
            _townPicker.AddToClassList("town-picker");
            title.Add(Tips.Attach(_townPicker, "Город, которым вы правите. Остальными правят лорды-боты."));
            _epoch = UiKit.Text("", "topbar-epoch");
            title.Add(_epoch);
            bar.Add(title);

            bar.Add(UiKit.Box("spacer"));

            var stats = UiKit.Box("topstats");
            // Only the treasury uses its second line, for the daily change. The other stats
            // discard their delta label.
            _treasury = TopStat(stats, "coins", "Казна: монеты лорда. Ниже — как она менялась за день в среднем за месяц.", out _treasuryDelta);
            _people = TopStat(stats, "people", "Жители: все люди города, с детьми.", out _);
            _fed = TopStat(stats, "food", "Сытость: сколько еды от нужного люди смогли купить вчера.", out _);
            _mood = TopStat(stats, "mood", "Настроение: в среднем по семьям. Ниже 40% люди начинают уходить.", out _);
            _wood = TopStat(stats, "wood", "Дерево на складе лорда: на стройку и дрова.", out _);
            _stone = TopStat(stats, "stone", "Камень на складе лорда.", out _);
            bar.Add(stats);

            bar.Add(UiKit.Box("spacer"));

            var clock = UiKit.Box("clock");
            clock.Add(UiKit.Icon("calendar", "clock-icon"));
            _date = UiKit.Text("", "topbar-date");
            clock.Add(_date);
            var speeds = UiKit.Box("speeds");
            for (int i = 0; i < SpeedLabels.Length; i++)
            {
                // A C# for loop shares one variable across iterations, so each lambda captures its
                // own copy of the index instead of the final value of i.
                int speed = i;
                var button = Tips.Attach(UiKit.Button(SpeedLabels[i], () => SetSpeed(speed), "btn-speed"),
                                         SpeedTips[i] + (i == 0 ? " (пробел)" : ""));
                _speeds.Add(button);
                speeds.Add(button);
            }
            clock.Add(speeds);
            bar.Add(clock);

            // The switch's own callback does nothing. RaiseAlerts reads its value when a war event
            // arrives, and it starts switched on.
            _pauseOnRaid = UiKit.Switch("", true, _ => { });
            _pauseOnRaid.AddToClassList("compact");
            var raidSwitch = UiKit.Box("raid-switch");
            raidSwitch.Add(UiKit.Icon("shield", "small-icon"));
            raidSwitch.Add(_pauseOnRaid);
            bar.Add(Tips.Attach(raidSwitch, "Пауза при нападении: останавливать время, когда на ваш город нападают."));

            var menuButton = UiKit.Button("", () => _menu.Toggle(), "btn-icon");
            menuButton.Add(UiKit.Icon("menu"));
            bar.Add(Tips.Attach(menuButton, "Меню: отладка, выход из игры (Esc)."));

            return bar;
        }

        /// <summary>
        /// Builds one stat cell with an icon and two stacked lines. It returns the value line and
        /// hands out the delta line through the out parameter.
        /// </summary>
        private static Label TopStat(VisualElement bar, string icon, string tip, out Label delta)
        {
            var stat = UiKit.Box("topstat");
            stat.Add(UiKit.Icon(icon, "topstat-icon"));
            var column = UiKit.Box("topstat-column");
            var value = UiKit.Text("", "topstat-value");
            column.Add(value);
            delta = UiKit.Text("", "topstat-delta");
            column.Add(delta);
            stat.Add(column);
            bar.Add(Tips.Attach(stat, tip));
            return value;
        }

        private void OnPickTown(string name)
        {
            // A name that matches no settlement, or the one already ruled, is ignored.
            var target = Game.World.Settlements.FirstOrDefault(s => s.Name == name);
            if (target != null && target != Game.Player) Game.TakeOver(target);
        }

        private void SetSpeed(int index) { Game.SpeedIndex = index; MarkDirty(); }

        private void ToggleView()
        {
            if (_rig == null) return;
            // Any mode other than Strategy switches to Strategy. Only Strategy switches to the
            // Lord view.
            _rig.SetMode(_rig.Mode != ViewMode.Strategy ? ViewMode.Strategy : ViewMode.Lord);
        }

        /// <summary>
        /// Runs on every rig mode change. It syncs the button, shows the key hints only in the Lord
        /// view, re-evaluates the chronicle, and marks the UI dirty so the advice and marks follow
        /// the mode.
        /// </summary>
        private void RefreshViewButton()
        {
            if (_viewButton == null) return;
            bool lord = _rig != null && _rig.Mode == ViewMode.Lord;
            _viewButton.EnableInClassList("selected", lord);
            if (_lordHints != null) _lordHints.style.display = lord ? DisplayStyle.Flex : DisplayStyle.None;
            if (_chronicleBox != null && _inspector != null) ShowChronicle();
            // Q finds the button's first label, the tab label added in BuildTabBar, and the
            // tab-icon class finds its icon.
            _viewButton.Q<Label>().text = lord ? "К карте" : "Лорд";
            UiKit.SetIcon(_viewButton.Q(className: "tab-icon"), lord ? "region" : "lord");
            _dirty = true;
        }

        private void ToggleChronicle()
        {
            _chronicleOpen = !_chronicleOpen;
            // The chronicle never shows while the inspector is open, so opening it closes the
            // inspector; otherwise the toggle would have no visible effect.
            if (_chronicleOpen) _inspector.Close();
            ShowChronicle();
            _chronicleButton.EnableInClassList("selected", _chronicleOpen);
        }

        /// <summary>The chronicle shows on the map only, with no window or inspector open.</summary>
        private void ShowChronicle()
        {
            // With no rig yet, the chronicle counts as being in the map view.
            bool shown = _chronicleOpen && _current < 0 && !_inspector.Open && (_rig == null || _rig.Mode == ViewMode.Strategy);
            _chronicleBox.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void RefreshTopBar()
        {
            var town = Game.Player;
            _epoch.text = "Эпоха: " + Epochs.Name(town.Epoch);
            int day = Game.World.Day;
            var seasons = new[] { "Весна", "Лето", "Осень", "Зима" };
            // A year is four 90-day seasons. For example, day 200 gives 200 / 90 = 2 for the third
            // season, day 200 % 90 + 1 = 21, and year 200 / 360 + 1 = 1.
            _date.text = $"{seasons[day / 90 % 4]}, день {day % 90 + 1}, год {day / 360 + 1}";
            _treasury.text = UiKit.Coins(town.Treasury);
            // The average daily change over the recorded history. With a treasury of 1300, 1000 a
            // month ago and a history of 30 days, it shows +10 a day. With no history yet, the
            // line stays empty.
            float perDay = Game.HistoryLength > 0 ? (town.Treasury - Game.TreasuryMonthAgo) / Game.HistoryLength : 0f;
            _treasuryDelta.text = Game.HistoryLength > 0 ? UiKit.Signed(perDay) + " в день" : "";
            _treasuryDelta.EnableInClassList("bad", perDay < 0f);
            _treasuryDelta.EnableInClassList("good", perDay > 0f);
            _wood.text = UiKit.Coins(town.Stock[Resource.Wood]);
            _stone.text = UiKit.Coins(town.Stock[Resource.Stone]);
            _people.text = town.Population.ToString();
            _fed.text = UiKit.Pct(town.FoodSecurity);
            // Food security below 0.75 and satisfaction below 0.5 are styled as bad.
            _fed.EnableInClassList("bad", town.FoodSecurity < 0.75f);
            _mood.text = UiKit.Pct(town.AverageSatisfaction);
            _mood.EnableInClassList("bad", town.AverageSatisfaction < 0.5f);
            for (int i = 0; i < _speeds.Count; i++) _speeds[i].EnableInClassList("selected", i == Game.SpeedIndex);
        }

        // ---- the bottom tab bar: the town tools, then the Lord's own folio on the right ----
        // The chronicle and the Lord sit together - steering the view and reading what happened are
        // one reflex, and the only things that stay reachable over a town nobody opens windows on.

        private VisualElement BuildTabBar()
        {
            var bar = UiKit.Box("tabbar");
            for (int i = 0; i < _panels.Length; i++)
            {
                int index = i;
                // Clicking the open tab closes it; clicking any other tab opens that one.
                var tab = UiKit.Button("", () => Select(_current == index ? -1 : index), "tab");
                tab.Add(UiKit.Icon(PanelIcons[i], "tab-icon"));
                tab.Add(UiKit.Text(_panels[i].Title, "tab-label"));
                _tabs.Add(tab);
                bar.Add(_panels[i] is BuildPanel ? Tips.Attach(tab, "Разметка кварталов и дорог, заказ построек (B).") : tab);
            }
            bar.Add(UiKit.Box("tab-gap"));
            // The chronicle toggle starts with the selected class, matching _chronicleOpen being
            // true at start.
            _chronicleButton = UiKit.Button("", ToggleChronicle, "tab", "tab-toggle", "selected");
            _chronicleButton.Add(UiKit.Icon("chronicle", "tab-icon"));
            _chronicleButton.Add(UiKit.Text("Летопись", "tab-label"));
            bar.Add(Tips.Attach(_chronicleButton, "Показать или скрыть летопись."));
            _viewButton = UiKit.Button("", ToggleView, "tab", "tab-toggle");
            _viewButton.Add(UiKit.Icon("lord", "tab-icon"));
            _viewButton.Add(UiKit.Text("Лорд", "tab-label"));
            bar.Add(Tips.Attach(_viewButton, "Стратегическая карта или вид от лица лорда (Tab)."));
            return bar;
        }

        private VisualElement BuildChronicle()
        {
            _chronicleBox = UiKit.Box("chronicle");
            _chronicleBox.Add(UiKit.Text("Летопись", "card-title"));
            _chronicle = new ScrollView(ScrollViewMode.Vertical);
            _chronicle.AddToClassList("chronicle-list");
            _chronicleBox.Add(_chronicle);
            return _chronicleBox;
        }

        private void RefreshChronicle()
        {
            var events = Game.World.Events;
            // The count alone can stay the same while new events push old ones out, so the newest
            // event is compared as well.
            if (events.Count == _chronicleCount && events.LastOrDefault() == _chronicleLast) return;
            _chronicleCount = events.Count;
            _chronicleLast = events.LastOrDefault();
            _chronicle.Clear();
            // Walks from the newest event backwards, so the list reads newest first and stops
            // after ChronicleShown entries.
            for (int i = events.Count - 1, shown = 0; i >= 0 && shown < ChronicleShown; i--, shown++)
            {
                var e = events[i];
                // Each entry gets a class named after its event kind in lower case, for example
                // kind-war, for per-kind styling.
                var entry = UiKit.Box("chronicle-entry", "kind-" + e.Kind.ToString().ToLowerInvariant());
                entry.EnableInClassList("mine", e.Settlement == Game.Player);
                entry.Add(UiKit.Text($"День {e.Day} · {e.Settlement.Name}", "chronicle-meta"));
                entry.Add(UiKit.Text(e.Text, "chronicle-text"));
                entry.RegisterCallback<ClickEvent>(_ => Navigate(e));
                _chronicle.Add(entry);
            }
        }

        /// <summary>Click a chronicle line or a toast: look at the town it is about and open the matching tab.</summary>
        private void Navigate(GameEvent e)
        {
            if (_world != null && _rig != null && _world.Land != null)
            {
                _rig.SetMode(ViewMode.Strategy);
                _rig.LookAt(_world.Town(e.Settlement).Center, 300f);
            }
            // The numbers index the _panels order set in OnEnable. Any event about another town
            // opens 7, the region panel. For the player's town, war opens the army panel (6),
            // building the build panel (4), economy the economy panel (3), people the people panel
            // (5), and anything else the overview (0).
            if (e.Settlement != Game.Player) { Select(7); return; }
            switch (e.Kind)
            {
                case EventKind.War: Select(6); break;
                case EventKind.Building: Select(4); break;
                case EventKind.Economy: Select(3); break;
                case EventKind.People: Select(5); break;
                default: Select(0); break;
            }
        }

        private void RaiseAlerts()
        {
            var events = Game.World.Events;
            // Starts just after the last event already seen. If that event is not in the list,
            // LastIndexOf gives -1 and the scan starts at 0.
            for (int i = events.LastIndexOf(_eventSeen) + 1; i < events.Count; i++)     // from 0 in a new game
            {
                var e = events[i];
                // Only events about the player's own town make toasts, and building and economy
                // events never do.
                if (e.Settlement != Game.Player || e.Kind == EventKind.Building || e.Kind == EventKind.Economy) continue;
                Toast(e);
                // A war toast pauses the game only while the raid switch is on.
                if (e.Kind == EventKind.War && _pauseOnRaid.value) SetSpeed(0);
            }
            // Updated even when nothing was toasted, so every event is considered once.
            _eventSeen = events.LastOrDefault();
        }

        private void Toast(GameEvent e)
        {
            var toast = UiKit.Box("toast", "kind-" + e.Kind.ToString().ToLowerInvariant());
            // War and epoch events get their own titles, and every other kind that reaches here
            // shares the third title.
            toast.Add(UiKit.Text(e.Kind == EventKind.War ? "Война" :
                                 e.Kind == EventKind.Epoch ? "Новая эпоха" : "Беда", "toast-title"));
            toast.Add(UiKit.Text(e.Text, "toast-text"));
            toast.RegisterCallback<ClickEvent>(_ => Navigate(e));
            _toasts.Insert(0, toast);
            _activeToasts.Add((toast, Time.unscaledTime + ToastSeconds));
            // Shares the four-toast cap with tool notices, evicting the oldest of either kind.
            while (_activeToasts.Count > 4) { _activeToasts[0].Item1.RemoveFromHierarchy(); _activeToasts.RemoveAt(0); }
        }

        public void ShowAlert(GameEvent e) => Toast(e);

        // ---- picking on the map ----

        /// <summary>What the pointer clicked on the map: a person, or whatever stands at that spot of a town.</summary>
        private void PickOnMap()
        {
            var mouse = Mouse.current;
            // Clicks count only on a free map: no window open, no menu, and a world already built.
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame || _current >= 0 || _menu.IsOpen || _rig == null || _world?.Land == null) return;
            var position = mouse.position.ReadValue();
            if (IsPointerOverUi(position)) return;
            var ray = _rig.Camera.ScreenPointToRay(position);

            // People are tested before the ground, so someone standing in front of a building wins
            // the click.
            if (_world.PersonAt(ray) is var body && body.HasValue)
            { Inspect(body.Value.Item2, body.Value.Item1); return; }

            if (!_world.Land.Raycast(ray, out var hit)) return;
            var town = _world.TownAt(hit);
            // A click on open land outside every town closes the inspector.
            if (town == null) { Inspect(null, null); return; }
            // The hit is turned into town-plan coordinates. A plot's occupant comes first; on free
            // ground the keep circle, the market box and the camp circle are tried in that order.
            var spot = town.SpotOf(hit);
            var subject = town.Plan.PlotAt(spot)?.Occupant;
            if (subject == null && spot.Length < TownPlan.SeatRadius) subject = Landmark.Seat;
            else if (subject == null && Mathf.Abs(spot.X - TownPlan.Market.X) < TownPlan.MarketHalfLength && Mathf.Abs(spot.Z) < TownPlan.MarketHalfWidth) subject = Landmark.Market;
            else if (subject == null && spot.DistanceTo(TownPlan.Camp) < TownPlan.CampRadius) subject = town.Settlement;
            Inspect(town.Settlement, subject);
        }

        private void Inspect(Settlement town, object subject)
        {
            // A null subject closes the inspector; anything else shows it for that town. The
            // chronicle visibility is re-evaluated either way.
            if (subject == null) _inspector.Close(); else _inspector.Show(town, subject);
            ShowChronicle();
        }

        private void DrawSelection()
        {
            var overlay = _world?.Overlay;
            // In build mode the overlay is left untouched here.
            if (overlay == null || _build.Active) return;
            // Cleared every frame, so the highlight follows the selection and vanishes when the
            // inspector closes or a window opens.
            overlay.Clear();
            if (!_inspector.Open || _current >= 0) return;
            var layout = _world.Town(_inspector.Town);
            var gold = new Color(1f, 0.85f, 0.4f, 0.35f);
            switch (_inspector.Subject)
            {
                case Person person:
                    // A person with no known position gets no highlight.
                    if (_world.WhereIs(person) is { } at)
                        overlay.Rect(at, Vector3.right, 0.9f, 0.9f, new Color(1f, 0.85f, 0.4f, 0.7f), 0.2f);
                    break;
                case Landmark.Seat:
                    overlay.Rect(layout.Keep, Vector3.right, TownPlan.SeatRadius, TownPlan.SeatRadius, gold);
                    break;
                case Landmark.Market:
                    overlay.Rect(layout.Market, Vector3.right, TownPlan.MarketHalfLength, TownPlan.MarketHalfWidth, gold);
                    break;
                case Settlement:
                    overlay.Rect(layout.Camp, Vector3.right, TownPlan.CampRadius, TownPlan.CampRadius, gold);
                    break;
                default:
                    var site = _inspector.Subject as ConstructionSite;
                    // A site that replaces a building is drawn on the plot of the building it
                    // replaces, since the site may hold no plot of its own.
                    object thing = (site?.Replaces != null) ? site.Replaces : _inspector.Subject;
                    if (layout.Plan.PlotOf(thing) is { } plot)
                        overlay.Rect(layout.At(plot.At), new Vector3(plot.Block.Along.X, 0f, plot.Block.Along.Z),
                                     plot.Size / 2f, plot.Size / 2f, gold);
                    break;
            }
        }

        /// <summary>A mark over each thing of the Lord's town that has a problem, one per thing, the serious
        /// ones first; a click inspects it.</summary>
        private void RefreshMarks()
        {
            // All marks are rebuilt from scratch on each refresh.
            foreach (var (_, element) in _problemMarks) element.RemoveFromHierarchy();
            _problemMarks.Clear();
            var marked = new HashSet<object>();
            var problems = Problems.Of(Game.Player);
            // Comparing b to a sorts true before false, so serious problems come first. Combined
            // with the set below, the mark for a subject with several problems shows the first
            // serious one.
            problems.Sort((a, b) => b.Serious.CompareTo(a.Serious));
            foreach (var problem in problems)
            {
                // Idle and NoInputs problems never get a mark, and a subject already marked is
                // skipped.
                if (problem.Kind == ProblemKind.Idle || problem.Kind == ProblemKind.NoInputs || !marked.Add(problem.Subject)) continue;
                var element = UiKit.Box("problem-mark", problem.Serious ? "serious" : "minor");
                element.Add(UiKit.Icon(Inspector.ProblemIcon(problem.Kind), "mark-icon"));
                var captured = problem;
                // A click inspects the problem's subject in the player's town.
                element.RegisterCallback<ClickEvent>(_ => Inspect(Game.Player, captured.Subject));
                Tips.Attach(element, problem.Text);
                _marks.Add(element);
                _problemMarks.Add((problem, element));
            }
        }

        /// <summary>Push the marks onto the map above what they point at, and hide them outside the
        /// strategy view or while a tool is open.</summary>
        private void PlaceMarks(Camera camera)
        {
            var town = _world.Town(Game.Player);
            // Marks appear only in the strategy view with no window open.
            bool shown = _rig.Mode == ViewMode.Strategy && _current < 0;
            float targetH = camera.targetTexture != null ? camera.targetTexture.height : Screen.height;
            foreach (var (problem, element) in _problemMarks)
            {
                Vector3 subject;
                // The height above ground differs by subject kind: 6 for the camp and extraction
                // sites, 13 for other workplaces, and 10 otherwise.
                float lift = 10f;
                switch (problem.Subject)
                {
                    case Settlement: subject = town.Camp; lift = 6f; break;
                    // A site that replaces a building puts its mark over the replaced building's
                    // plot.
                    case ConstructionSite site when site.Replaces != null: subject = town.PlotOf(site.Replaces, site.Replaces.Def); break;
                    case ConstructionSite site: subject = town.PlotOf(site, site.Def); break;
                    case Workplace place: subject = town.PlotOf(place, place.Def); lift = place.Def.IsExtraction ? 6f : 13f; break;
                    case House house: subject = town.PlotOf(house, house.Def); break;
                    default: continue;
                }
                var high = _world.Land.OnGround(subject) + Vector3.up * lift;
                var screen = camera.WorldToScreenPoint(high);
                // Marks further than 900 units from the camera are hidden, as well as those behind
                // it.
                bool onScreen = shown && screen.z > 0 && screen.z < 900f;
                element.style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;
                if (!onScreen) continue;
                var local = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screen.x, targetH - screen.y));
                // The mark's corner is moved 15 panel units left and up from the projected point.
                element.style.left = local.x - 15f;
                element.style.top = local.y - 15f;
            }
        }

        /// <summary>The goals, pinned under the top bar: a row for each of the first five open goals,
        /// folded to the head line by a click on it.</summary>
        private void RefreshGoals()
        {
            _goals.Clear();
            // The goals card hides whenever a window is open.
            bool hide = _current >= 0;
            _goals.style.display = hide ? DisplayStyle.None : DisplayStyle.Flex;
            if (hide) return;
            var list = Goals.For(Game.Player);
            int done = list.Count(g => g.Done);
            var head = UiKit.Box("goals-title");
            head.Add(UiKit.Icon("steward", "small-icon"));
            head.Add(UiKit.Text($"Цели · {done} из {list.Count}", "goals-head"));
            head.Add(UiKit.Text(_goalsFolded ? "▸" : "▾", "goals-fold"));
            // Folding rebuilds the card at once instead of waiting for the next refresh.
            head.RegisterCallback<ClickEvent>(_ => { _goalsFolded = !_goalsFolded; RefreshGoals(); });
            _goals.Add(head);
            if (_goalsFolded) return;
            int shown = 0;
            foreach (var goal in list)
            {
                // Finished goals are skipped, and after five shown rows the remaining goals are
                // passed over too.
                if (goal.Done || shown >= 5) continue;
                shown++;
                var row = UiKit.Box("goal");
                row.Add(UiKit.Icon(goal.Done ? "check" : "info", "goal-icon"));
                var text = UiKit.Box("goal-text");
                // Goals with a positive Need also show have / need and a progress bar; others show
                // only their text.
                text.Add(UiKit.Text(goal.Text + (goal.Need > 0 ? $": {UiKit.Coins(goal.Have)} / {UiKit.Coins(goal.Need)}" : "")));
                if (goal.Need > 0)
                {
                    text.Add(UiKit.Bar(out var fill));
                    UiKit.SetBar(fill, goal.Progress, true);
                }
                row.Add(text);
                _goals.Add(row);
            }
        }

        // ---- screenshots ----

        /// <summary>Dress the town for taking pictures and drive the whole interface: select every tool,
        /// write its RenderTexture to a PNG. Waits between steps so UI Toolkit has laid each one out.</summary>
        public System.Collections.IEnumerator Capture(RenderTexture scene, RenderTexture ui, string directory, int frames = 6)
        {
            // Creating a directory that already exists is allowed, so repeated runs can write into
            // the same place.
            System.IO.Directory.CreateDirectory(directory);
            Select(-1);
            _rig.SetMode(ViewMode.Strategy);
            _rig.Jump(_world.Town(Game.Player).Center);
            // Each pause gives the view and layout several frames to settle before the pixels are
            // read.
            for (int i = 0; i < frames; i++) yield return null;
            Save(scene, ui, System.IO.Path.Combine(directory, "00-map.png"));
            // The country itself, its lands and its neighbours, as a bird would see it.
            var land = _world.Land;
            // Aims at the midpoint of the land's bounds, pulls back to 1500, and waits four times
            // longer for the wider view.
            _rig.Jump((land.Min + land.Max) / 2f);
            _rig.LookAt((land.Min + land.Max) / 2f, 1500f);
            for (int i = 0; i < frames * 4; i++) yield return null;
            Save(scene, ui, System.IO.Path.Combine(directory, "00-region.png"));
            _rig.LookAt(_world.Town(Game.Player).Center, 260f);
            _rig.Jump(_world.Town(Game.Player).Center);
            _rig.SetMode(ViewMode.Lord);
            for (int i = 0; i < frames; i++) yield return null;
            Save(scene, ui, System.IO.Path.Combine(directory, "00-lord.png"));
            _rig.SetMode(ViewMode.Strategy);
            for (int i = 0; i < _panels.Length; i++)
            {
                Select(i);
                for (int f = 0; f < frames; f++) yield return null;
                // Files are numbered from 01 in panel order, for example 01-OverviewPanel.png for
                // the first panel.
                Save(scene, ui, System.IO.Path.Combine(directory, $"{i + 1:00}-{_panels[i].GetType().Name}.png"));
            }
        }

        /// <summary>The building mode with a spot under the cursor, so the cards every build kind can offer show.</summary>
        public System.Collections.IEnumerator CaptureBuild(RenderTexture scene, RenderTexture ui, string directory, int frames = 8)
        {
            var town = _world.Town(Game.Player);
            Select(BuildIndex);
            // Chooses a homes block and probes positions until the ghost fits, so the shot shows a
            // valid placement.
            _build.Choose(BlockKind.Homes);
            Vector3? spot = null;
            foreach (var road in Game.Player.Plan.Roads)
            {
                // Only street roads are tried, and once a spot is found the remaining roads are
                // skipped.
                if (road.Kind != RoadKind.Street || spot != null) continue;
                var start = road.Points[0];
                var end = road.Points[road.Points.Count - 1];
                // A unit vector along the road from its first point to its last. The outward
                // vector is that direction turned a quarter turn, so ±22 puts the probe on either
                // side of the road.
                var direction = (end - start) * (1f / (end - start).Length);
                var outward = new Spot(-direction.Z, direction.X);
                // Probes start 60 units along the road and move in steps of 8 while below 250, so
                // 24 distances times two sides make 48 tries per street.
                for (float along = 60f; along < 250f && spot == null; along += 8f)
                {
                    foreach (float side in new[] { 22f, -22f })
                    {
                        // The fake pointer makes the build tool evaluate this spot on the Update
                        // call as if the cursor were there.
                        _build.FakePointer = town.At(start + direction * along + outward * side);
                        _build.Update();
                        if (_build.GhostFits) { spot = _build.FakePointer; break; }
                    }
                }
            }
            // Without a fitting spot the shot is still taken, framed on the town centre.
            if (spot == null) Debug.Log("[Shots] no room for a homes block by a highway");
            _rig.Frame(spot ?? town.Center, 210f, 52f, 190f);
            for (int f = 0; f < frames; f++) yield return null;
            Save(scene, ui, System.IO.Path.Combine(directory, "05a-build-block.png"));
            // A free plot as well, for the most comfortable house the town has unlocked.
            var best = Catalog.Houses.Where(Game.Player.IsUnlocked).OrderBy(h => h.Comfort).LastOrDefault();
            if (best != null)
            {
                _build.Choose(best);
                var free = Game.Player.Plan.FreePlot(BlockKind.Homes);
                // With no free homes plot the pointer is cleared and the camera frames the town
                // centre instead.
                _build.FakePointer = free == null ? null : town.At(free.At);
                _rig.Frame(free == null ? town.Center : town.At(free.At), 210f, 55f, 220f);
                for (int f = 0; f < frames; f++) yield return null;
                Save(scene, ui, System.IO.Path.Combine(directory, "05b-build-house.png"));
            }
            // The fake pointer is cleared before leaving, so build mode follows the real cursor
            // again.
            _build.FakePointer = null;
            Select(-1);
        }

        /// <summary>Put the Lord where there is something to work, start the work through LordWorkUI and
        /// catch its progress card.</summary>
        public System.Collections.IEnumerator CaptureLordWork(RenderTexture scene, RenderTexture ui, string directory, int frames = 30)
        {
            Select(-1);
            var town = _world.Town(Game.Player);
            Vector3? spot = null;
            // The first choice is the gate of a ready construction site that replaces nothing and
            // has a plot.
            foreach (var site in Game.Player.Sites)
                if (site.Ready && site.Replaces == null && Game.Player.Plan.PlotOf(site) is { } plot)
                { spot = town.At(plot.Gate); break; }
            // Otherwise rings from 300 to 675 units out are searched in steps of 25, each at 16
            // bearings 22.5° apart, for a tree within 20 units of the probe point.
            if (spot == null)
                for (float radius = 300f; radius < 700f && spot == null; radius += 25f)
                    for (int i = 0; i < 16 && spot == null; i++)
                    {
                        var point = town.Center + Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward * radius;
                        // The Lord stands 3 units from the tree on the side facing the probe
                        // point, measured flat on the ground.
                        if (_world.NearestTree(point, 20f) is { } tree) spot = tree + ((point - tree).Flat().normalized * 3f);
                    }
            if (spot == null || _rig.Lord == null) { Debug.Log("[Shots] nowhere for the lord to work"); yield break; }
            var body = _rig.Lord.GetComponent<CharacterController>();
            // The CharacterController is switched off around the teleport, as in PlaceLord.
            body.enabled = false;
            _rig.Lord.transform.position = _world.Land.OnGround(spot.Value) + Vector3.up * 0.5f;
            body.enabled = true;
            _rig.SetMode(ViewMode.Lord);
            for (int i = 0; i < 4; i++) yield return null;
            // The speed is saved and restored around the shot, so taking it leaves the game at its
            // earlier speed.
            int speed = Game.SpeedIndex;
            Game.SpeedIndex = 1;                              // let the card see it move
            if (!_lordWork.StartHere(_world, _rig)) Debug.Log("[Shots] the lord found no work at hand");
            for (int i = 0; i < frames; i++) yield return null;
            Save(scene, ui, System.IO.Path.Combine(directory, "00-lord-work.png"));
            Game.SpeedIndex = speed;
            // Afterwards the work is stopped and the Lord is sent back to the gate, as after a
            // reset.
            _rig.Lord.StopWork();
            _rig.SetMode(ViewMode.Strategy);
            PlaceLord();
        }

        /// <summary>The inspector on the thing behind the most serious problem, then on a person by the market.</summary>
        public System.Collections.IEnumerator CaptureInspect(RenderTexture scene, RenderTexture ui, string directory, int frames = 8)
        {
            Select(-1);
            var town = _world.Town(Game.Player);
            var problems = Problems.Of(Game.Player);
            // Prefers a serious problem whose subject is not the settlement itself, and falls back
            // to the first problem of any kind.
            var problem = problems.FirstOrDefault(p => p.Serious && p.Subject is not Settlement) ?? problems.FirstOrDefault();
            if (problem != null)
            {
                Inspect(Game.Player, problem.Subject);
                var site = problem.Subject as ConstructionSite;
                object thing = (site?.Replaces != null) ? site.Replaces : problem.Subject;
                // Frames the subject's plot, or the camp when the subject has no plot.
                var at = Game.Player.Plan.PlotOf(thing) is { } plot ? town.At(plot.At) : town.Camp;
                _rig.Frame(at, 200f, 40f, 110f);
                for (int f = 0; f < frames; f++) yield return null;
                Save(scene, ui, System.IO.Path.Combine(directory, "09-inspect-building.png"));
            }
            _rig.Frame(town.Market, 200f, 30f, 70f);
            for (int f = 0; f < frames; f++) yield return null;
            // The person shot is taken only when someone is near the market after the camera has
            // settled.
            if (_world.AnyoneNear(Game.Player, town.Market) is { } person)
            {
                Inspect(Game.Player, person);
                for (int f = 0; f < frames; f++) yield return null;
                Save(scene, ui, System.IO.Path.Combine(directory, "09b-inspect-person.png"));
            }
            // Clears the inspector so later shots start on a bare map.
            Inspect(null, null);
        }

        /// <summary>A bird's-eye view of the whole land, to check it reads well at a glance.</summary>
        public System.Collections.IEnumerator CaptureVista(RenderTexture scene, string path, int frames = 6)
        {
            var land = _world.Land;
            // Aims 400 units from the land's centre at a 15° bearing, set on the ground, and views
            // it from 900 units away.
            var view = land.OnGround((land.Min + land.Max) / 2f + Quaternion.Euler(0, 15f, 0) * Vector3.forward * 400f);
            _rig.Frame(view, yaw: 15f, pitch: 14f, distance: 900f);
            yield return Shoot(scene, path, frames);
        }

        public System.Collections.IEnumerator CaptureTown(RenderTexture scene, string path, int frames = 6)
        {
            var layout = _world.Town(Game.Player);
            // A fixed framing of the player's town centre, shifted 10 units along x.
            _rig.Frame(layout.Center + new Vector3(10f, 0, 0), yaw: 200f, pitch: 24f, distance: 150f);
            yield return Shoot(scene, path, frames);
        }

        public System.Collections.IEnumerator CaptureStreet(RenderTexture scene, string path, int frames = 6)
        {
            var layout = _world.Town(Game.Player);
            // A close framing beside the market at street level.
            _rig.Frame(layout.Market + new Vector3(-24, 2, 10), yaw: 250f, pitch: 16f, distance: 60f);
            yield return Shoot(scene, path, frames);
        }

        public System.Collections.IEnumerator CaptureMeadow(RenderTexture scene, string path, int frames = 6)
        {
            var layout = _world.Town(Game.Player);
            // Down at work: near one far field at standing height, not a bird's eye a mile up.
            var farm = _world.Land.OnGround(layout.Center + new Vector3(-360f, 0f, 150f));
            // The point is lifted 2 units above the ground so the view sits at standing height.
            _rig.Frame(farm + Vector3.up * 2f, yaw: 70f, pitch: 9f, distance: 38f);
            yield return Shoot(scene, path, frames);
        }

        /// <summary>Frame the furthest-built building site from a low angle.</summary>
        public System.Collections.IEnumerator CaptureSite(RenderTexture scene, string path, int frames = 6)
        {
            ConstructionSite pick = null;
            Settlement town = null;
            // Searches every settlement, not only the player's, and skips clearings and extraction
            // workplaces.
            foreach (var s in GameSession.Instance.World.Settlements)
                foreach (var site in s.Sites)
                    if (site.Def is not ClearingDef && site.Def is not WorkplaceDef { IsExtraction: true }
                        && (pick == null || site.LaborDone / site.Def.LaborDays > pick.LaborDone / pick.Def.LaborDays))
                    { pick = site; town = s; }
            if (pick == null) { Debug.Log("[Shots] no building site to show"); yield break; }
            var layout = _world.Town(town);
            // As with the marks, a replacing site is framed on the plot of the building it
            // replaces.
            var plot = pick.Replaces != null ? layout.PlotOf(pick.Replaces, pick.Replaces.Def) : layout.PlotOf(pick, pick.Def);
            _rig.Frame(_world.Land.OnGround(plot) + Vector3.up * 3f, yaw: 220f, pitch: 24f, distance: 32f);
            Debug.Log($"[Shots] site {pick.Name} at {town.Name}, {pick.LaborDone / pick.Def.LaborDays:P0} done, ready {pick.Ready}");
            yield return Shoot(scene, path, frames);
        }

        public System.Collections.IEnumerator CapturePeople(RenderTexture scene, string path, int frames = 6)
        {
            var layout = _world.Town(Game.Player);
            // The tightest framing of the set, 22 units from a point by the market.
            _rig.Frame(layout.Market + new Vector3(-6, 1, -4), yaw: 300f, pitch: 22f, distance: 22f);
            yield return Shoot(scene, path, frames);
        }

        private static System.Collections.IEnumerator Shoot(RenderTexture scene, string path, int frames)
        {
            // Shoot adds 30 frames on top of the caller's count before reading the scene. Only the
            // scene texture is saved, with no UI.
            for (int i = 0; i < frames; i++) yield return null;
            // Thirty more frames before the picture.
            for (int i = 0; i < 30; i++) yield return null;
            var shot = Read(scene);
            System.IO.File.WriteAllBytes(path, shot.EncodeToPNG());
            // The Texture2D from Read is owned here and destroyed once its PNG is written.
            Object.Destroy(shot);
        }

        /// <summary>
        /// Composites the UI texture over the scene pixel by pixel and writes one PNG. Both
        /// textures must have the same size, because their pixel arrays are indexed together.
        /// </summary>
        private static void Save(RenderTexture scene, RenderTexture ui, string path)
        {
            var under = Read(scene);
            var over = Read(ui);
            var a = under.GetPixels();
            var b = over.GetPixels();
            for (int i = 0; i < a.Length; i++)
            {
                var o = b[i];
                // The UI colour is added unscaled and the scene is scaled by one minus the UI
                // alpha, the over operation for premultiplied colour. For example, a UI pixel of
                // (0.5, 0, 0) with alpha 0.5 over pure green gives (0.5, 0.5, 0). The result is
                // fully opaque.
                a[i] = new Color(o.r + a[i].r * (1 - o.a), o.g + a[i].g * (1 - o.a), o.b + a[i].b * (1 - o.a), 1f);
            }
            under.SetPixels(a);
            under.Apply();
            System.IO.File.WriteAllBytes(path, under.EncodeToPNG());
            Object.Destroy(under);
            Object.Destroy(over);
        }

        private static Texture2D Read(RenderTexture rt)
        {
            // ReadPixels copies from the active render texture, so the previous active one is
            // saved and restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            // The caller owns the returned texture and must destroy it, as Save and Shoot do.
            var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            shot.Apply();
            RenderTexture.active = previous;
            return shot;
        }
    }
}
