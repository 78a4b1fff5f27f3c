/*
 * Draws a ring chart into the element's content rect with Painter2D on each repaint, from a list
 * that SetData replaces wholesale before requesting that repaint.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>
    /// A ring of coloured arcs (the style guide's badge "donut chart"). Parts are
    /// (value, colour) pairs; the ring is empty when the total is zero.
    /// </summary>
    public sealed class Donut : VisualElement
    {
        readonly List<(float value, Color color)> _parts = new List<(float, Color)>();

        public Donut()
        {
            AddToClassList("donut");
            generateVisualContent += Draw;
        }

        public void SetData(IEnumerable<(float value, Color color)> parts)
        {
            _parts.Clear();
            _parts.AddRange(parts);
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext context)
        {
            Rect r = contentRect;
            float total = 0;
            // Negative values count as zero, both in the total and when drawing.
            foreach ((float value, Color _) in _parts) total += Mathf.Max(0, value);
            // The outer radius leaves a 4-pixel margin; if it is 4 or less, the element is too
            // small and nothing is drawn.
            float outer = Mathf.Min(r.width, r.height) / 2f - 4f;
            if (outer <= 4) return;

            Painter2D p = context.painter2D;
            float thickness = outer * 0.34f;
            p.lineWidth = thickness;
            p.lineCap = LineCap.Butt;
            Vector2 center = r.center;

            if (total <= 0)
            {
                p.strokeColor = new Color(0.25f, 0.22f, 0.18f);
                p.BeginPath();
                // Strokes are centred on outer minus half the thickness, so the ring's outer edge
                // sits at outer.
                p.Arc(center, outer - thickness / 2, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
                return;
            }

            float start = -90f;
            foreach ((float value, Color color) in _parts)
            {
                if (value <= 0) continue;
                float sweep = 360f * value / total;
                p.strokeColor = color;
                p.BeginPath();
                // Starting at -90° (up, as y grows downwards), each arc stops 1.2° short to leave
                // a gap but is at least 0.5° long, while start moves by the full sweep; values 3
                // and 1 give -90°..178.8° and 180°..268.8°.
                p.Arc(center, outer - thickness / 2, Angle.Degrees(start),
                    Angle.Degrees(start + Mathf.Max(0.5f, sweep - 1.2f)));
                p.Stroke();
                start += sweep;
            }
        }
    }
}
