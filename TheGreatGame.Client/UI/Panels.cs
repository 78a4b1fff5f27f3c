/*
 * Shared UI Toolkit helpers for the game's panels: one tooltip label, a Panel base class, UiKit
 * factories that build elements tagged with style classes, number formatting in Russian culture, a
 * stepper control and a table that reuses rows by key. Tips.Install must run once with the root
 * before any tooltip can show; Attach only registers pointer callbacks. Panel.Rebuild clears Root
 * and calls the subclass's Build, while Refresh is left for updating values in place. Table.Sync
 * matches row elements to the current items by key, creating, moving, restyling and removing rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Economy;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>
    /// Всплывающие подсказки над элементами.
    /// </summary>
    public static class Tips
    {
        /// <summary>
        /// A single label serves every tooltip; until Install runs it is null and Show does
        /// nothing.
        /// </summary>
        private static Label _label;

        public static void Install(VisualElement root)
        {
            _label = new Label();
            _label.AddToClassList("tooltip");
            _label.pickingMode = PickingMode.Ignore;
            _label.style.display = DisplayStyle.None;
            root.Add(_label);
        }

        public static T Attach<T>(T element, string text) where T : VisualElement
        {
            // The text is captured when attaching, so changing a tooltip needs another Attach.
            element.RegisterCallback<PointerEnterEvent>(_ => Show(element, text));
            element.RegisterCallback<PointerLeaveEvent>(_ => Hide());
            return element;
        }

        private static void Show(VisualElement over, string text)
        {
            if (_label == null) { return; }
            _label.text = text;
            _label.style.display = DisplayStyle.Flex;
            _label.BringToFront();
            var parent = _label.parent;
            var b = over.worldBound;
            // Keeps a label of up to about 380 px inside the parent's right edge, e.g. parent
            // width 1000 and element at x 800 gives left 620; the Max below keeps it at least 4 px
            // from the left.
            float left = Mathf.Min(b.xMin, parent.layout.width - 380f);
            float top = b.yMax + 6f;
            // When the tooltip would start within 80 px of the parent's bottom, it is placed above
            // the element instead.
            if (top > parent.layout.height - 80f) { top = b.yMin - 70f; }
            _label.style.left = Mathf.Max(4f, left);
            _label.style.top = top;
        }

        public static void Hide()
        {
            if (_label != null) { _label.style.display = DisplayStyle.None; }
        }
    }

    public abstract class Panel
    {
        /// <summary>
        /// Each panel instance gets its own root, which Rebuild empties and refills.
        /// </summary>
        public readonly VisualElement Root = UiKit.Box("panel");

        public abstract string Title { get; }

        protected static GameSession Game => GameSession.Instance;
        protected static World World => Game.World;
        protected static Settlement Town => Game.Player;

        /// <summary>
        /// All children are discarded, so any element references a subclass kept from an earlier
        /// Build point at detached elements afterwards.
        /// </summary>
        public void Rebuild()
        {
            Root.Clear();
            Build();
        }

        protected abstract void Build();
        public abstract void Refresh();
    }

    public static class UiKit
    {
        /// <summary>
        /// Used for every number format here: thousands group separator and decimal comma.
        /// </summary>
        public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Cache by icon name; a failed load is stored as null too, so a missing icon is not looked
        /// up again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Icons = new();

        public static VisualElement Box(params string[] classes)
        {
            var e = new VisualElement();
            foreach (var c in classes) { e.AddToClassList(c); }
            return e;
        }

        public static Label Text(string text, params string[] classes)
        {
            var e = new Label(text);
            foreach (var c in classes) { e.AddToClassList(c); }
            return e;
        }

        public static Button Button(string text, Action onClick, params string[] classes)
        {
            var e = new Button(onClick) { text = text };
            e.AddToClassList("btn");
            foreach (var c in classes) { e.AddToClassList(c); }
            return e;
        }

        public static VisualElement Row(params VisualElement[] children)
        {
            var e = Box("row");
            foreach (var c in children) { e.Add(c); }
            return e;
        }

        public static VisualElement Card(string title, out VisualElement body, params string[] classes)
        {
            var card = Box("card");
            foreach (var c in classes) { card.AddToClassList(c); }
            if (!string.IsNullOrEmpty(title)) { card.Add(Text(title, "card-title")); }
            body = Box("card-body");
            card.Add(body);
            return card;
        }

        public static VisualElement Stat(string caption, out Label value, string icon = null)
        {
            var e = Box("stat");
            if (icon != null) { e.Add(Icon(icon, "stat-icon")); }
            var text = Box("stat-text");
            value = Text("—", "stat-value");
            text.Add(value);
            text.Add(Text(caption, "stat-caption"));
            e.Add(text);
            return e;
        }

        public static VisualElement Bar(out VisualElement fill)
        {
            var bar = Box("bar");
            fill = Box("bar-fill");
            bar.Add(fill);
            return bar;
        }

        public static void SetBar(VisualElement fill, float value, bool goodIsHigh = true)
        {
            // The value is clamped to 0..1 before use; with goodIsHigh false, a fill of 0.8 rates
            // as 0.2 and gets the "bad" class.
            value = Math.Max(0f, Math.Min(1f, value));
            fill.style.width = Length.Percent(value * 100f);
            float good = goodIsHigh ? value : 1f - value;
            fill.EnableInClassList("good", good >= 0.75f);
            fill.EnableInClassList("warn", good >= 0.45f && good < 0.75f);
            fill.EnableInClassList("bad", good < 0.45f);
        }

        public static Toggle Switch(string label, bool value, Action<bool> onChange)
        {
            var t = new Toggle(label) { value = value };
            t.AddToClassList("switch");
            // Fires whenever the toggle's value changes through its value property, not only on
            // clicks.
            t.RegisterValueChangedCallback(e => onChange(e.newValue));
            return t;
        }

        public static Texture2D IconTexture(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            if (!Icons.TryGetValue(name, out var tex))
            {
                // Icons load from the Resources folder under UI/Icons.
                Icons[name] = tex = Resources.Load<Texture2D>("UI/Icons/" + name);
            }
            return tex;
        }

        public static VisualElement Icon(string name, params string[] classes)
        {
            var e = Box("icon");
            foreach (var c in classes) { e.AddToClassList(c); }
            SetIcon(e, name);
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        public static void SetIcon(VisualElement e, string name)
        {
            // Falls back to the "build" icon; if that is missing as well, the background image is
            // cleared.
            var tex = IconTexture(name) ?? IconTexture("build");
            e.style.backgroundImage = tex != null
                ? new StyleBackground(tex)
                : new StyleBackground(StyleKeyword.None);
        }

        public static VisualElement IconText(string icon, string text, params string[] classes)
        {
            var e = Box("icon-text");
            foreach (var c in classes) { e.AddToClassList(c); }
            e.Add(Icon(icon));
            e.Add(Text(text));
            return e;
        }

        /// <summary>
        /// Several resources share one icon, e.g. grain and flour; anything unlisted gets "build".
        /// </summary>
        public static string IconOf(Resource r)
        {
            switch (r)
            {
                case Resource.Grain:
                case Resource.Flour:
                    return "wheat";
                case Resource.Fish: return "fish";
                case Resource.Meat: return "meat";
                case Resource.Bread: return "bread";
                case Resource.Fruit:
                    return "food";
                case Resource.Ale: return "ale";
                case Resource.Wine:
                    return "wine";
                case Resource.Wood: return "wood";
                case Resource.Planks: return "planks";
                case Resource.Stone:
                    return "stone";
                case Resource.Clay:
                case Resource.Bricks:
                    return "clay";
                case Resource.Sand: return "sand";
                case Resource.Lime:
                case Resource.Mortar:
                    return "lime";
                case Resource.Glass: return "glass";
                case Resource.IronOre:
                case Resource.Iron:
                    return "iron";
                case Resource.Silver: return "coins";
                case Resource.Charcoal: return "fire";
                case Resource.Wool:
                case Resource.Cloth:
                    return "cloth";
                case Resource.Pottery: return "pottery";
                case Resource.Tools: return "tools";
                case Resource.Weapons: return "weapons";
                case Resource.Armor: return "armor";
                case Resource.Furniture: return "furniture";
                case Resource.Jewelry: return "jewelry";
                case Resource.Spices: return "salt-or-spice";
                default: return "build";
            }
        }

        public static string Coins(float v) => v.ToString("#,0", Ru);

        /// <summary>
        /// One decimal only for magnitudes under 10 that are more than 0.05 from a whole number:
        /// 3.14 gives "3,1", 3.02 gives "3", and large values are grouped by thousands.
        /// </summary>
        public static string Num(float v)
            => v.ToString(Math.Abs(v) < 10f && Math.Abs(v - Math.Round(v)) > 0.05f ? "0.0" : "#,0", Ru);

        /// <summary>
        /// A fraction becomes a whole percentage, e.g. 0.456 gives "46%".
        /// </summary>
        public static string Pct(float v) => (v * 100f).ToString("0", Ru) + "%";

        /// <summary>
        /// Uses the typographic minus sign and formats the magnitude as coins, e.g. −1234 gives "−1
        /// 234".
        /// </summary>
        public static string Signed(float v) => (v >= 0f ? "+" : "−") + Coins(Math.Abs(v));

        /// <summary>
        /// «[−] 10 [+]» — значение, меняемое кнопками с шагом и в пределах.
        /// </summary>
        public sealed class Stepper
        {
            public readonly VisualElement Root;
            private readonly Label _value;
            private readonly Func<float> _get;
            private readonly Func<float, string> _format;

            public Stepper(string caption, Func<float> get, Action<float> set,
                float step, float min, float max, Func<float, string> format, string hint = null)
            {
                _get = get;
                _format = format;
                Root = Box("stepper");
                if (!string.IsNullOrEmpty(caption)) { Root.Add(Text(caption, "stepper-caption")); }
                // Each click reads the current value through get, steps, clamps, writes through
                // set and redraws; changes made elsewhere show only after Refresh is called.
                Root.Add(Button("−", () => { set(Clamp(get() - step, min, max)); Refresh(); }, "btn-small"));
                _value = Text("", "stepper-value");
                Root.Add(_value);
                Root.Add(Button("+", () => { set(Clamp(get() + step, min, max)); Refresh(); }, "btn-small"));
                if (hint != null) { Root.Add(Text(hint, "hint")); }
                Refresh();
            }

            public void Refresh() => _value.text = _format(_get());

            private static float Clamp(float v, float min, float max)
                => Math.Max(min, Math.Min(max, (float)Math.Round(v, 4)));
        }

        /// <summary>
        /// Таблица: ряд создаётся один раз на ключ и затем только
        /// обновляется; ряды пропавших ключей убираются.
        /// </summary>
        public sealed class Table<T>
        {
            public readonly VisualElement Root;
            /// <summary>
            /// One row element per key; items with equal keys in the same Sync share one row.
            /// </summary>
            private readonly Dictionary<object, VisualElement> _byKey = new();
            private readonly VisualElement _rows;
            private readonly float[] _widths;
            private readonly Func<T, object> _key;
            private readonly Action<Cells, T> _create;
            private readonly Action<Cells, T> _update;
            private readonly Label _empty;
            private readonly string[] _columns;

            public sealed class Cells
            {
                public readonly VisualElement Row;
                public readonly Label[] Labels;
                public readonly VisualElement[] Slots;

                public Cells(VisualElement row, Label[] labels, VisualElement[] slots)
                {
                    Row = row;
                    Labels = labels;
                    Slots = slots;
                }
            }

            /// <param name="columns">Столбец, начинающийся с «#», — ячейка-слот без текста.</param>
            public Table(string[] columns, float[] widths, Func<T, object> key,
                Action<Cells, T> create, Action<Cells, T> update,
                string emptyText = "Пусто", params string[] headerTips)
            {
                // widths must have an entry for each column; headerTips pairs with columns by
                // index and may be shorter or have empty entries.
                _widths = widths;
                _key = key;
                _create = create;
                _update = update;
                Root = Box("table");
                var header = Box("table-row", "table-header");
                for (int i = 0; i < columns.Length; i++)
                {
                    // «#» в заголовке не показывается.
                    var h = Text(columns[i].TrimStart('#'), "cell");
                    h.style.width = widths[i];
                    if (headerTips != null && i < headerTips.Length && !string.IsNullOrEmpty(headerTips[i])) { Tips.Attach(h, headerTips[i]); }
                    header.Add(h);
                }
                Root.Add(header);
                _rows = new ScrollView(ScrollViewMode.Vertical);
                _rows.AddToClassList("table-rows");
                Root.Add(_rows);
                _empty = Text(emptyText, "muted", "table-empty");
                Root.Add(_empty);
                _columns = columns;
            }

            public void Sync(IEnumerable<T> items)
            {
                var alive = new HashSet<object>();
                int index = 0;
                foreach (var item in items)
                {
                    var key = _key(item);
                    alive.Add(key);
                    if (!_byKey.TryGetValue(key, out var row))
                    {
                        row = MakeRow(item);
                        _byKey[key] = row;
                    }
                    // A row is reinserted only when it is not already at its position, so an
                    // unchanged order causes no hierarchy changes; the index is capped at the
                    // child count.
                    if (row.parent != _rows.contentContainer || _rows.contentContainer.IndexOf(row) != index)
                    {
                        _rows.contentContainer.Insert(Math.Min(index, _rows.contentContainer.childCount), row);
                    }
                    // The stripe class is set on every Sync because a row's position can change.
                    row.EnableInClassList("odd", index % 2 == 1);
                    // The Cells object is the one MakeRow stored in userData.
                    _update((Cells)row.userData, item);
                    index++;
                }
                // Keys are collected first because the dictionary cannot be modified while it is
                // enumerated.
                var gone = new List<object>();
                foreach (var pair in _byKey)
                {
                    if (!alive.Contains(pair.Key)) { gone.Add(pair.Key); }
                }
                foreach (var key in gone)
                {
                    _byKey[key].RemoveFromHierarchy();
                    _byKey.Remove(key);
                }
                // The empty-text label shows only when Sync received no items.
                _empty.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }

            private VisualElement MakeRow(T item)
            {
                var row = Box("table-row");
                var labels = new Label[_columns.Length];
                var slots = new VisualElement[_columns.Length];
                for (int c = 0; c < _columns.Length; c++)
                {
                    // A slot column gets an element in Slots and null in Labels; a text column the
                    // other way round.
                    if (_columns[c].StartsWith("#"))
                    {
                        slots[c] = Box("cell", "cell-slot");
                        slots[c].style.width = _widths[c];
                        row.Add(slots[c]);
                    }
                    else
                    {
                        labels[c] = Text("", "cell");
                        labels[c].style.width = _widths[c];
                        row.Add(labels[c]);
                    }
                }
                var cells = new Cells(row, labels, slots);
                row.userData = cells;
                // create runs once per key, right before Sync's first update call for that row.
                _create(cells, item);
                return row;
            }
        }
    }
}
