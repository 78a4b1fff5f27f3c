// A stand-in for the Unity engine (Unity cannot be had here): UI Toolkit as a plain tree. With no layout engine, IPanel.Pick finds nothing and layout/worldBound/contentRect are empty rects.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // ---- Events ----

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool bubbles { get; protected set; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where disposing an event taken with GetPooled
        /// releases it back to its pool.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Always builds a new event here, unlike Unity, which takes one from a per-type pool, so
        /// events in this stub are never reused.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public interface IPointerEvent
    {
        int button { get; }
        int clickCount { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; }
        public int button { get; set; }
        public int clickCount { get; set; } = 1;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { bubbles = true; }
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Delegate original, Action<EventBase> call)> _callbacks = new();

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new()
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            foreach (var c in _callbacks) if (c.type == typeof(T) && c.original.Equals(callback)) return;
            _callbacks.Add((typeof(T), callback, e => callback((T)e)));
        }

        public void UnregisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new()
        {
            _callbacks.RemoveAll(c => c.type == typeof(T) && c.original.Equals(callback));
        }

        internal void InvokeCallbacks(EventBase e)
        {
            foreach (var c in _callbacks.ToArray())
            {
                if (c.type != e.GetType()) continue;
                c.call(e);
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    // ---- Tree ----

    public enum PickingMode { Position, Ignore }

    public struct Hierarchy
    {
        readonly VisualElement _owner;
        internal Hierarchy(VisualElement owner) { _owner = owner; }

        public VisualElement parent => _owner.parent;
        public int childCount => _owner.Kids.Count;
        public VisualElement this[int index] => _owner.Kids[index];
        public VisualElement ElementAt(int index) => _owner.Kids[index];
        public int IndexOf(VisualElement child) => _owner.Kids.IndexOf(child);
        public IEnumerable<VisualElement> Children() => _owner.Kids.ToArray();
        public void Add(VisualElement child) => Insert(_owner.Kids.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var e = _owner; e != null; e = e.parent)
                if (e == child) throw new InvalidOperationException("Cannot add an element to itself or to one of its descendants");
            if (child.parent == _owner && _owner.Kids.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            index = Math.Max(0, Math.Min(index, _owner.Kids.Count));
            _owner.Kids.Insert(index, child);
            child.SetParent(_owner);
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != _owner) throw new ArgumentException("This VisualElement is not my child");
            _owner.Kids.Remove(child);
            child.SetParent(null);
        }

        public void RemoveAt(int index) => Remove(_owner.Kids[index]);

        public void Clear()
        {
            foreach (var c in _owner.Kids) c.SetParent(null);
            _owner.Kids.Clear();
        }
    }

    public class VisualElement : CallbackEventHandler
    {
        internal readonly List<VisualElement> Kids = new();
        readonly List<string> _classes = new();
        VisualElement _parent;
        internal IPanel OwnPanel; // set only on a panel's visualTree

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public IStyle style { get; } = new InlineStyle();
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public Rect layout => new Rect(0f, 0f, 0f, 0f);
        public Rect worldBound => new Rect(0f, 0f, 0f, 0f);
        public Rect contentRect => new Rect(0f, 0f, 0f, 0f);
        /// <summary>
        /// Does nothing here, unlike Unity, which marks the element to be repainted and so runs its
        /// generateVisualContent callback on the next repaint.
        /// </summary>
        public void MarkDirtyRepaint() { }

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        public VisualElement parent => _parent;
        internal void SetParent(VisualElement p) => _parent = p;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e.OwnPanel;
            }
        }

        VisualElement Content => contentContainer ?? this;

        public void Add(VisualElement child) { if (Content == this) hierarchy.Add(child); else Content.Add(child); }
        public void Insert(int index, VisualElement element) { if (Content == this) hierarchy.Insert(index, element); else Content.Insert(index, element); }
        public void Remove(VisualElement element) { if (Content == this) hierarchy.Remove(element); else Content.Remove(element); }
        public void RemoveAt(int index) { if (Content == this) hierarchy.RemoveAt(index); else Content.RemoveAt(index); }
        public void Clear() { if (Content == this) hierarchy.Clear(); else Content.Clear(); }
        public void RemoveFromHierarchy() { if (_parent != null) _parent.hierarchy.Remove(this); }

        public int childCount => Content == this ? Kids.Count : Content.childCount;
        public VisualElement this[int index] => Content == this ? Kids[index] : Content[index];
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => Content == this ? Kids.IndexOf(element) : Content.IndexOf(element);
        public IEnumerable<VisualElement> Children() => Content == this ? Kids.ToArray() : Content.Children();

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent.Kids.Remove(this);
            _parent.Kids.Add(this);
        }

        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // Dispatch as Unity does for a panel: nothing if detached; the target, then its ancestors if the
        // event bubbles; disabled elements get no callbacks.
        public override void SendEvent(EventBase e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (panel == null) return;
            if (e.target == null) e.target = this;
            // Only the target and bubble-up phases run, unlike Unity, which first runs a
            // trickle-down phase from the root to the target for callbacks registered with
            // TrickleDown.TrickleDown; RegisterCallback here takes no such option.
            for (var el = this; el != null; el = e.bubbles ? el._parent : null)
            {
                if (!el.enabledInHierarchy) continue;
                e.currentTarget = el;
                el.BeforeCallbacks(e);
                el.InvokeCallbacks(e);
            }
        }

        internal virtual void BeforeCallbacks(EventBase e) { }

        public override string ToString() =>
            GetType().Name + (string.IsNullOrEmpty(name) ? "" : " #" + name) + (_classes.Count > 0 ? " ." + string.Join(" .", _classes) : "");
    }

    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> _sheets = new();
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet), "Cannot add null StyleSheet");
            if (!_sheets.Contains(styleSheet)) _sheets.Add(styleSheet);
        }
        public bool Remove(StyleSheet styleSheet) => _sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => _sheets.Contains(styleSheet);
        public void Clear() => _sheets.Clear();
        public int count => _sheets.Count;
        public StyleSheet this[int index] => _sheets[index];
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
    }

    // Matches the element itself and all its descendants (through the full hierarchy), depth first.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly string _name, _className;

        public UQueryBuilder(VisualElement root, string name, string className) { _root = root; _name = name; _className = className; }

        IEnumerable<T> Matches()
        {
            var stack = new Stack<VisualElement>();
            if (_root != null) stack.Push(_root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && (_name == null || e.name == _name) && (_className == null || e.ClassListContains(_className))) yield return t;
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
            }
        }

        public List<T> ToList() => new List<T>(Matches());
        public T First() { foreach (var t in Matches()) return t; return null; }
        public T Last() { T last = null; foreach (var t in Matches()) last = t; return last; }
    }

    // ---- Controls ----

    public class TextElement : VisualElement
    {
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text ?? ""; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent) { AddToClassList("unity-button"); if (clickEvent != null) clicked += clickEvent; }

        // Unity's Clickable invokes `clicked` before the ClickEvent reaches callbacks; a click bubbling
        // up from a child (an icon or label inside the button) counts too.
        internal override void BeforeCallbacks(EventBase e) { if (e is ClickEvent c && c.button == 0) clicked?.Invoke(); }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;

        protected BaseField(string label)
        {
            AddToClassList("unity-base-field");
            labelElement = new Label();
            labelElement.AddToClassList("unity-base-field__label");
            this.label = label;
        }

        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value ?? "";
                if (!string.IsNullOrEmpty(value)) { if (labelElement.parent == null) hierarchy.Insert(0, labelElement); }
                else if (labelElement.parent == this) hierarchy.Remove(labelElement);
            }
        }

        // As in Unity: a different value sends a ChangeEvent, which only happens while the field is in a panel.
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel != null) SendEvent(ChangeEvent<TValueType>.GetPooled(previous, value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
        /// <summary>
        /// Only stored, unlike Unity, where setting this text shows it in a label beside the
        /// checkmark; no element is created for it here.
        /// </summary>
        public string text { get; set; }

        // A click on a toggle flips it, as Unity's Clickable on the toggle does.
        internal override void BeforeCallbacks(EventBase e) { if (e is ClickEvent c && c.button == 0) value = !value; }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> _choices = new();

        public DropdownField() : this((string)null) { }
        public DropdownField(string label) : base(label) { AddToClassList("unity-base-popup-field"); AddToClassList("unity-popup-field"); }
        public DropdownField(string label, List<string> choices, int defaultIndex) : this(label)
        {
            this.choices = choices;
            index = defaultIndex;
        }

        public List<string> choices
        {
            get => _choices;
            set => _choices = value ?? throw new ArgumentNullException(nameof(value));
        }

        public int index
        {
            get => value == null ? -1 : _choices.IndexOf(value);
            set => this.value = value >= 0 && value < _choices.Count ? _choices[value] : null;
        }

        public string text => value;
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
        }

        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
    }

    // ---- Styles ----

    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public bool Equals(StyleLength other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.texture == null ? "none" : value.texture.name;
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
    }

    public class StyleSheet : ScriptableObject
    {
        /// <summary>
        /// Unity's StyleSheet has no such field.
        /// </summary>
        public string text; // the .uss source, if whoever loads it keeps it
    }

    public class ThemeStyleSheet : StyleSheet { }

    // ---- Panels and documents ----

    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }

        internal RuntimePanel Panel;

        // Screen pixels per panel unit, as Unity works it out from these settings.
        internal float ResolveScale()
        {
            if (scaleMode == PanelScaleMode.ConstantPixelSize) return scale;
            // ConstantPhysicalSize gives 1 in this stub, unlike Unity, which works that mode's
            // scale out from the screen DPI and the settings' reference DPI.
            if (scaleMode != PanelScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0 || referenceResolution.y <= 0) return 1f;
            float w = (float)Screen.width / referenceResolution.x, h = (float)Screen.height / referenceResolution.y;
            float s = screenMatchMode switch
            {
                PanelScreenMatchMode.Shrink => Math.Min(w, h),
                PanelScreenMatchMode.Expand => Math.Max(w, h),
                _ => (float)Math.Pow(2, Math.Log2(w) + (Math.Log2(h) - Math.Log2(w)) * Math.Clamp(match, 0f, 1f)),
            };
            return s * scale;
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    sealed class RuntimePanel : IPanel
    {
        public RuntimePanel(PanelSettings settings)
        {
            Settings = settings;
            visualTree = new VisualElement { name = "PanelSettings-root", pickingMode = PickingMode.Ignore, OwnPanel = this };
        }

        public PanelSettings Settings { get; }
        public VisualElement visualTree { get; }
        public VisualElement Pick(Vector2 point) => null; // no layout, so nothing is under any point
    }

    public static class RuntimePanelUtils
    {
        // Like Unity: the point is already top-down (the caller flips y); only the panel's scale applies.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float s = panel is RuntimePanel rp && rp.Settings != null ? rp.Settings.ResolveScale() : 1f;
            return s > 0f && s != 1f ? new Vector2(screenPosition.x / s, screenPosition.y / s) : screenPosition;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        PanelSettings _panelSettings;
        VisualElement _root;

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set { _panelSettings = value; if (_root != null) Attach(); }
        }


        // Created on first use; every document with the same PanelSettings shares one panel.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new VisualElement { name = "UIDocument-container" };
                    _root.AddToClassList("unity-ui-document__root");
                    Attach();
                }
                return _root;
            }
        }

        void Attach()
        {
            _root.RemoveFromHierarchy();
            if (_panelSettings == null) return;
            _panelSettings.Panel ??= new RuntimePanel(_panelSettings);
            _panelSettings.Panel.visualTree.Add(_root);
        }
    }

    // ---- Drawing (data holders; nothing is drawn) ----

    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public struct Angle
    {
        public float value;
        public static Angle Degrees(float value) => new Angle { value = value };
    }

    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void Stroke() { }
    }

    public class MeshGenerationContext
    {
        public MeshGenerationContext(VisualElement visualElement) { this.visualElement = visualElement; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
