/*
 * Draws a series of values as a polyline in a UI Toolkit element, over faint grid lines and dashed
 * horizontal guide levels, with labels for the top and bottom of the range. SetData copies the
 * values and guides, computes a padded range held at zero or above, updates the labels and
 * requests a repaint. Draw is hooked to generateVisualContent and maps each index and value into
 * the content rectangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI {
    /// <summary>Простой линейный график с пунктирными уровнями.</summary>
    public sealed class LineChart : VisualElement {
        /// <summary>Цвет основной линии.</summary>
        public static readonly Color Line = new Color(0.87f, 0.72f, 0.38f);
        /// <summary>
        /// Copied on each SetData, so the caller's collection can change afterwards without
        /// affecting the chart.
        /// </summary>
        private readonly List<float> _values = new List<float>();
        private readonly List<(float Value, Color Color)> _guides = new List<(float, Color)>();
        /// <summary>
        /// _min and _max span both the values and the guides, after padding.
        /// </summary>
        private float _min;
        private float _max;
        private readonly Label _top;
        private readonly Label _bottom;

        public LineChart() {
            AddToClassList("chart");
            generateVisualContent += Draw;
            _top = new Label();
            _top.AddToClassList("chart-axis");
            _top.style.top = 0f;
            _bottom = new Label();
            _bottom.AddToClassList("chart-axis");
            _bottom.style.bottom = 0f;
            Add(_top);
            Add(_bottom);
        }

        public void SetData(IEnumerable<float> values, params (float Value, Color Color)[] guides) {
            _values.Clear();
            _values.AddRange(values);
            _guides.Clear();
            _guides.AddRange(guides);
            _min = float.MaxValue;
            _max = float.MinValue;
            foreach (float value in _values) {
                _min = Mathf.Min(_min, value);
                _max = Mathf.Max(_max, value);
            }
            foreach ((float value, _) in _guides) {
                _min = Mathf.Min(_min, value);
                _max = Mathf.Max(_max, value);
            }
            // With no values the range starts at 0 even when guides exist, so after padding it
            // becomes 0 to 0.05.
            if (_values.Count == 0) _min = _max = 0f;
            // Padding is 8% of the span but at least 0.05: values from 2 to 7 give 0.4 and a range
            // of 1.6 to 7.4, while values from 0.1 to 1 give 0.072 and a bottom of 0.028.
            float padding = Mathf.Max(0.05f, (_max - _min) * 0.08f);
            _min = Mathf.Max(0f, _min - padding);
            _max += padding;
            _top.text = _max.ToString("0.00", UiKit.Ru);
            _bottom.text = _min.ToString("0.00", UiKit.Ru);
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx) {
            Rect rect = contentRect;
            // Nothing is drawn with fewer than two points, a box under 10 px, or an empty range,
            // which also keeps the divisions in At away from zero.
            if (_values.Count < 2 || rect.width < 10f || rect.height < 10f || _max <= _min) return;
            Painter2D p = ctx.painter2D;
            // A 50 px margin on the left and 8 px on the other sides.
            float left = 50f, right = rect.width - 8f, top = 8f, bottom = rect.height - 8f;
            // X spreads the indices evenly from left to right. Y is inverted, because screen y
            // grows downward, so _min lands at the bottom.
            Vector2 At(int i, float value) => new Vector2(
                Mathf.Lerp(left, right, i / (float)(_values.Count - 1)),
                Mathf.Lerp(bottom, top, (value - _min) / (_max - _min)));

            p.lineWidth = 1f;
            p.strokeColor = new Color(1f, 1f, 1f, 0.08f);
            // Five faint grid lines at quarter steps of the height.
            for (int i = 0; i <= 4; i++) {
                float y = Mathf.Lerp(top, bottom, i / 4f);
                p.BeginPath();
                p.MoveTo(new Vector2(left, y));
                p.LineTo(new Vector2(right, y));
                p.Stroke();
            }
            foreach ((float value, Color color) in _guides) {
                p.strokeColor = color;
                p.lineWidth = 1.5f;
                float y = At(0, value).y;
                // Each guide is dashed with 7 px on and 7 px off, and the last dash is clipped at
                // the right edge.
                for (float x = left; x < right; x += 14f) {
                    p.BeginPath();
                    p.MoveTo(new Vector2(x, y));
                    p.LineTo(new Vector2(Mathf.Min(x + 7f, right), y));
                    p.Stroke();
                }
            }

            // The series is drawn last, so it lies above the grid and the guides.
            p.strokeColor = Line;
            p.lineWidth = 2.5f;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            p.MoveTo(At(0, _values[0]));
            for (int i = 1; i < _values.Count; i++) p.LineTo(At(i, _values[i]));
            p.Stroke();
        }
    }
}
