// A stand-in for Unity's player (Unity cannot be had here): the host's part and no more. It calls the game's
// [RuntimeInitializeOnLoadMethod]s, runs frames at a fixed step, sets the keyboard and mouse each frame from the
// typed commands, clicks UI controls by what they show (there is no layout engine) and prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TheGreatGame.Client.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace TheGreatGame.Player
{
    public sealed class Host
    {
        static readonly string[] Meaningful = { "selected", "active", "bad", "good", "warn", "disabled", "mine", "serious", "open", "check-ok", "check-bad" };
        readonly TextWriter _out;
        readonly Dictionary<ButtonControl, int> _held = new Dictionary<ButtonControl, int>();
        float _step = 1f / 60f;
        Vector2 _pointer = new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f), _last, _scroll, _drift;
        int _driftFrames;

        public Host(TextWriter output)
        {
            _out = output;
            _last = _pointer;
        }

        /// <summary>Loads the game as the player does: the load-time methods, before and after the scene.</summary>
        public void Boot()
        {
            // Unity's ScreenCapture writes an image of the rendered frame; here a capture file
            // gets the text that Screen builds.
            ScreenCapture.writer = path => File.WriteAllText(path, Screen());
            var game = typeof(GameUI).Assembly;
            PlayerLoop.Initialize(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            PlayerLoop.Initialize(game, RuntimeInitializeLoadType.AfterSceneLoad);
            Frame();     // the first frame follows the scene load at once: Start builds the game's panels
        }

        /// <summary>One typed line.</summary>
        public void Run(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "frames":
                    if (args.Length > 1) _step = F(1);
                    for (int i = 0, n = (int)F(0); i < n && !Application.quitting; i++) Frame();
                    break;
                case "key": Hold(Key(rest), 1); break;
                case "hold":
                    var keys = args[0].Split('+');
                    foreach (var k in keys.Skip(1)) _held[Key(k)] = (int)F(1);
                    Hold(Key(keys[0]), (int)F(1));
                    break;
                case "mouse": _pointer = new Vector2(F(0), F(1)); Frame(); break;
                case "click": _pointer = new Vector2(F(0), F(1)); Hold(Mouse.current.leftButton, 1); break;
                case "rclick": _pointer = new Vector2(F(0), F(1)); Hold(Mouse.current.rightButton, 1); break;
                case "drag":
                    _drift = new Vector2(F(1), F(2)) / 10f;
                    _driftFrames = 10;
                    Hold(Button(args[0]), 11);
                    break;
                case "scroll": _scroll = new Vector2(0f, F(0)); Frame(); break;
                case "press": Press(rest); break;
                case "choose": Choose(rest); break;
                // Only a PointerEnterEvent is sent, and only to the found element, whereas Unity
                // raises enter events from where the pointer lies over the laid-out elements.
                case "hover": Send(Find(rest), new PointerEnterEvent()); Frame(); break;
                case "screen": _out.Write(Screen()); break;
                default: _out.WriteLine($"? {words[0]}: frames N [step], key K, hold K[+K…] N, mouse X Y, click X Y, rclick X Y, drag left|right|middle DX DY, scroll DY, press TEXT [@ NEAR], choose TEXT, hover TEXT, screen"); break;
            }
            _out.Flush();
        }

        /// <summary>One frame: the input as the hands hold it, then the engine's loop.</summary>
        public void Frame()
        {
            if (_driftFrames > 0) { _pointer += _drift; _driftFrames--; }
            var mouse = Mouse.current;
            foreach (var b in Keyboard.current.allKeys.Cast<ButtonControl>().Concat(new[] { Keyboard.current.shiftKey, mouse.leftButton, mouse.rightButton, mouse.middleButton }))
                b.SetFrame(_held.TryGetValue(b, out int n) && n > 0);
            foreach (var b in _held.Keys.ToList()) _held[b]--;
            mouse.position.Value = _pointer;
            mouse.delta.Value = _pointer - _last;
            mouse.scroll.Value = _scroll;
            _last = _pointer;
            _scroll = Vector2.zero;
            PlayerLoop.RunFrame(_step);
        }

        // Held for n frames, then let go in the frame after.
        void Hold(ButtonControl b, int frames)
        {
            _held[b] = frames;
            for (int i = 0; i <= frames && !Application.quitting; i++) Frame();
        }

        static ButtonControl Key(string name)
        {
            var p = typeof(Keyboard).GetProperties().FirstOrDefault(x => typeof(ButtonControl).IsAssignableFrom(x.PropertyType)
                && (x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(name + "Key", StringComparison.OrdinalIgnoreCase)));
            return p != null ? (ButtonControl)p.GetValue(Keyboard.current) : throw new ArgumentException("no key " + name);
        }

        static ButtonControl Button(string name) => name switch
        {
            "right" => Mouse.current.rightButton,
            "middle" => Mouse.current.middleButton,
            _ => Mouse.current.leftButton,
        };

        // ---- the UI, by what it shows ----

        static IEnumerable<VisualElement> Roots() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Select(d => d.rootVisualElement);

        static bool Shown(VisualElement e) => e.style.display != DisplayStyle.None;

        static IEnumerable<VisualElement> Displayed(VisualElement e)
        {
            if (!Shown(e)) yield break;
            yield return e;
            foreach (var c in e.hierarchy.Children())
                foreach (var d in Displayed(c)) yield return d;
        }

        static string TextOf(VisualElement e) => e switch
        {
            TextElement t => t.text,
            Toggle t => string.IsNullOrEmpty(t.label) ? t.text : t.label,
            _ => null,
        };

        /// <summary>The first shown control that reads TEXT (or, for ".name", has that class); with "TEXT @ NEAR", the one nearest to what reads NEAR.</summary>
        static VisualElement Find(string what)
        {
            var parts = what.Split(" @ ", 2);
            IEnumerable<VisualElement> Matches(VisualElement root, string text) =>
                Displayed(root).Where(e => text.StartsWith('.') ? e.ClassListContains(text.Substring(1)) : TextOf(e) == text)
                    .OrderBy(e => InButton(e) ? 0 : 1);     // a control before a caption that reads the same
            if (parts.Length == 1)
                return Roots().SelectMany(r => Matches(r, what)).FirstOrDefault() ?? throw new ArgumentException("nothing shows " + what);
            var near = Find(parts[1]);
            for (var scope = near; scope != null; scope = scope.hierarchy.parent)
                if (Matches(scope, parts[0]).FirstOrDefault() is { } found) return found;
            throw new ArgumentException($"nothing shows {parts[0]} near {parts[1]}");
        }

        static bool InButton(VisualElement e) => e != null && (e is Button || InButton(e.hierarchy.parent));

        static void Send(VisualElement e, EventBase evt) => e.SendEvent(evt);

        void Press(string what)
        {
            var e = Find(what);
            // Unity's event system hit-tests the pointer position and sends down, up and click;
            // here down and click go straight to the found element, with no PointerUpEvent and the
            // pointer left where it was.
            Send(e, new PointerDownEvent());
            Send(e, new ClickEvent());
            Frame();
        }

        void Choose(string what)
        {
            var field = Roots().SelectMany(Displayed).OfType<DropdownField>().FirstOrDefault(d => d.choices.Contains(what))
                        ?? throw new ArgumentException("no dropdown offers " + what);
            // Unity's dropdown changes when its menu is opened and an entry is picked; here the
            // value is written directly and no menu opens.
            field.value = what;
            Frame();
        }

        // ---- the eyes ----

        /// <summary>What the screen shows: the UI as a tree, what the view drew in the last frame, the scene's objects.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var root in Roots()) Print(sb, root, 0);
            sb.AppendLine("— нарисовано —");
            foreach (var g in Graphics.frameDraws.GroupBy(d => (d.mesh.name, d.material?.name)).OrderBy(g => g.Key.Item1))
                sb.AppendLine($"  {g.Key.Item1} / {g.Key.Item2}: {g.Count()} draws, {g.Sum(d => d.instances)} instances");
            sb.AppendLine("— сцена —");
            var objects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            foreach (var g in objects.Where(o => o.transform.parent == null).GroupBy(o => o.name).OrderBy(g => g.Key))
                sb.AppendLine($"  {g.Key}{(g.Count() > 1 ? " ×" + g.Count() : "")}");
            return sb.ToString();
        }

        static void Print(StringBuilder sb, VisualElement e, int depth)
        {
            if (!Shown(e)) return;
            if (e is Button) { sb.Append(' ', depth * 2).AppendLine(Describe(e) + Marks(e)); return; }
            var kids = e.hierarchy.Children().Where(Shown).ToList();
            string own = Describe(e);
            string marks = Marks(e);
            // A row of plain texts reads as one line.
            if (own == null && kids.Count > 0 && kids.All(k => Describe(k) != null && !k.hierarchy.Children().Any(Shown)))
            {
                sb.Append(' ', depth * 2).AppendLine(string.Join(" · ", kids.Select(k => Describe(k) + Marks(k))) + marks);
                return;
            }
            if (own != null || marks.Length > 0)
            {
                sb.Append(' ', depth * 2).AppendLine((own ?? "." + e.GetClasses().FirstOrDefault()) + marks);
                depth++;
            }
            foreach (var k in kids) Print(sb, k, depth);
        }

        static string Describe(VisualElement e)
        {
            switch (e)
            {
                case Button b: return $"[{(string.IsNullOrEmpty(b.text) ? string.Join(" ", Displayed(b).Skip(1).Select(TextOf).Where(t => !string.IsNullOrEmpty(t))) : b.text)}]";
                case Toggle t: return $"[{(t.value ? "x" : " ")}] {TextOf(t)}";
                case DropdownField d: return $"{d.label} ▾{d.value} ({string.Join(", ", d.choices)})";
                case TextElement t when !string.IsNullOrEmpty(t.text) && (t.hierarchy.parent is not BaseField<bool> && t.hierarchy.parent is not DropdownField):
                    return t.text;
                default: return null;
            }
        }

        static string Marks(VisualElement e)
        {
            var marks = e.GetClasses().Where(c => Meaningful.Contains(c)).ToList();
            if (!e.enabledSelf) marks.Add("disabled");
            return marks.Count > 0 ? " {" + string.Join(" ", marks.Distinct()) + "}" : "";
        }
    }
}
