/*
 * Builds a debug panel under a given UI root, with a text report and switches for VSync, camera
 * shadows and URP render scale, and keeps its visibility in PlayerPrefs. Update writes every
 * frame's unscaled delta into a ring buffer. While the panel is visible, Update rebuilds the
 * report at most four times a second from that buffer, profiler recorders, frame timings, the game
 * session and the world view. Attach has to run before Show or Toggle do anything, and OnEnable
 * and OnDisable pair up to start and dispose the recorders.
 */
using System;
using System.Text;
using TheGreatGame.Client.View;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>
    /// F3: FPS, time per frame, frame timings, batching and memory. The batching figures —
    /// "Batches" (SetPass calls), draw calls, triangles/vertices and shadow casters — are
    /// what to watch while optimising: the fewer of them, the faster the rendering thread.
    /// </summary>
    public sealed class DebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// The report is rebuilt at most every 0.25 s of unscaled time, but frames are still
        /// sampled every frame.
        /// </summary>
        const float RefreshSeconds = 0.25f;

        VisualElement _box;
        Label _text;
        /// <summary>
        /// Ring buffer of recent frame durations in seconds; _frame counts every sample ever taken,
        /// and its remainder by History picks the slot to overwrite.
        /// </summary>
        readonly float[] _frames = new float[History];
        int _frame;
        float _nextRefresh;
        float _renderScale = 1f;
        float _startScale = 1f;
        bool _shadows = true;

        ProfilerRecorder _batches;
        ProfilerRecorder _setPass;
        ProfilerRecorder _drawCalls;
        ProfilerRecorder _triangles;
        ProfilerRecorder _vertices;
        ProfilerRecorder _shadowCasters;
        ProfilerRecorder _usedMemory;
        ProfilerRecorder _reservedMemory;
        ProfilerRecorder _gcMemory;
        ProfilerRecorder _gfxMemory;
        ProfilerRecorder _gcAlloc;
        readonly FrameTiming[] _timing = new FrameTiming[1];

        // One string is kept and refilled instead of concatenating a new one every refresh.
        readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// At 60 FPS, 240 samples cover about four seconds, so the average and the worst frame
        /// describe that window.
        /// </summary>
        const int History = 240;

        /// <summary>
        /// This is false until Attach has created the box, which also keeps Update from touching
        /// _text before it exists.
        /// </summary>
        public bool Visible => _box != null && _box.style.display == DisplayStyle.Flex;

        public void Attach(VisualElement root)
        {
            _box = UiKit.Box("debug-overlay");
            _box.pickingMode = PickingMode.Position;
            _box.Add(UiKit.Text("Отладка  (F3)", "debug-title"));
            _text = UiKit.Text("", "debug-text");
            _box.Add(_text);

            // Render settings belong here, next to the numbers that show what changing them
            // buys — switched off, cameras skip URP's shadow pass entirely.
            var switches = UiKit.Box("debug-switches");
            // Starts from the current quality setting; on sets vSyncCount to 1 (wait for every
            // vertical blank), off sets it to 0.
            switches.Add(UiKit.Switch("VSync", QualitySettings.vSyncCount > 0,
                on => QualitySettings.vSyncCount = on ? 1 : 0));
            switches.Add(UiKit.Switch("Тени", true, on => { _shadows = on; ApplyShadows(); }));
            var scale = UiKit.Box("row");
            scale.Add(UiKit.Text("Масштаб рендера", "debug-label"));
            // 100 is what the game uses; 50 is the quickest way to find out whether the fill
            // rate is what is limiting the frame rate.
            foreach (float s in new[] { 1f, 0.75f, 0.5f })
            {
                float value = s;
                scale.Add(UiKit.Button($"{s * 100f:0}%", () => SetRenderScale(value), "btn-small"));
            }
            switches.Add(scale);
            _box.Add(switches);

            root.Add(_box);
            // Visibility is read back from the key that Show writes, so the panel stays open or
            // closed across runs.
            Show(PlayerPrefs.GetInt("debug-overlay", 0) == 1);
        }

        public void Toggle() => Show(!Visible);

        public void Show(bool show)
        {
            if (_box == null) return;
            _box.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            PlayerPrefs.SetInt("debug-overlay", show ? 1 : 0);
        }

        void OnEnable()
        {
            // Each recorder samples one named Unity profiler counter; a counter the running build
            // lacks leaves its recorder invalid, which the formatters print as a dash.
            _batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
            _setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
            _drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            _triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            _vertices = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Vertices Count");
            _shadowCasters = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count");
            _usedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Used Memory");
            _reservedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Reserved Memory");
            _gcMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory");
            _gfxMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Gfx Used Memory");
            _gcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");

            // Remember where rendering was started, so leaving the debug mode actually
            // puts it back instead of keeping a lowered resolution for the rest of the session.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                _renderScale = _startScale = urp.renderScale;
        }

        void OnDisable()
        {
            // Recorders hold native buffers and must be disposed here; re-enabling starts fresh
            // ones in OnEnable.
            _batches.Dispose(); _setPass.Dispose(); _drawCalls.Dispose();
            _triangles.Dispose(); _vertices.Dispose(); _shadowCasters.Dispose();
            _usedMemory.Dispose(); _reservedMemory.Dispose();
            _gcMemory.Dispose(); _gfxMemory.Dispose(); _gcAlloc.Dispose();

            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                urp.renderScale = _startScale;
        }

        void SetRenderScale(float scale)
        {
            _renderScale = scale;
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                urp.renderScale = scale;
        }

        void ApplyShadows()
        {
            var cam = Camera.main;
            // Affects only the camera that is main at the time of the call; with no main camera
            // nothing changes.
            if (cam != null) cam.GetUniversalAdditionalCameraData().renderShadows = _shadows;
        }

        void Update()
        {
            // Sampling runs even while hidden, so the window is already full when the panel opens;
            // unscaled time keeps the figures true when Time.timeScale changes.
            _frames[_frame++ % History] = Time.unscaledDeltaTime;
            // Frame timings must be captured each frame for GetLatestTimings in Report to return
            // data.
            FrameTimingManager.CaptureFrameTimings();

            if (!Visible || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            // Re-applying here carries the shadow choice over to whichever camera is main now.
            ApplyShadows();
            _text.text = Report();
        }

        string Report()
        {
            // Only filled slots count: after 100 frames n is 100, after 1000 it stays 240; slot
            // order does not matter for a sum and a maximum.
            int n = Mathf.Min(_frame, History);
            float sum = 0f, worst = 0f;
            for (int i = 0; i < n; i++)
            {
                sum += _frames[i];
                worst = Mathf.Max(worst, _frames[i]);
            }
            // Example: an average of 0.0167 s reports FPS 60 and a 16.7 ms frame; with no samples
            // both show 0.
            float avg = n > 0 ? sum / n : 0f;

            var sb = _sb.Clear();
            sb.AppendLine($"FPS {(avg > 0 ? 1f / avg : 0):0}   кадр {avg * 1000f:0.0} мс, худший {worst * 1000f:0.0} мс");

            // CPU vs GPU tells which side to optimise: the frame takes as long as the
            // slower of the two.
            if (FrameTimingManager.GetLatestTimings(1, _timing) > 0)
                sb.AppendLine($"CPU {_timing[0].cpuMainThreadFrameTime:0.0} мс, рендер-поток {_timing[0].cpuRenderThreadFrameTime:0.0} мс, GPU {Ms(_timing[0].gpuFrameTime)}");
            else
                sb.AppendLine("CPU/GPU: —");

            sb.AppendLine($"Батчи {Count(_batches)}, SetPass {Count(_setPass)}, вызовы {Count(_drawCalls)}");
            sb.AppendLine($"Треугольники {Million(_triangles)}, вершины {Million(_vertices)}, тени {Count(_shadowCasters)}");
            sb.AppendLine($"Память {Mb(_usedMemory)} из {Mb(_reservedMemory)}, GC {Mb(_gcMemory)}, видео {Mb(_gfxMemory)}, GC за кадр {Kb(_gcAlloc)}");

            // Session and view lines are added only when those objects exist; the view is looked
            // up again on each refresh.
            var session = GameSession.Instance;
            var view = FindAnyObjectByType<WorldView>();
            if (session != null)
                sb.AppendLine($"Симуляция: день {session.World.Day}, шаг {session.StepMs:0.0} мс, жителей в регионе {session.World.Population}");
            if (view != null)
                sb.AppendLine($"Нарисовано: людей {view.PeopleDrawn}, зданий {view.BuildingsDrawn}");

            sb.AppendLine($"{Screen.width}×{Screen.height}, рендер {_renderScale * 100f:0}%, VSync {(QualitySettings.vSyncCount > 0 ? "вкл" : "выкл")}");
            sb.Append($"{SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType}) · {SystemInfo.operatingSystem} · v{Application.version}");

            return sb.ToString();
        }

        /// <summary>
        /// An invalid recorder prints a dash; Mb divides bytes by 1024², so 268435456 reads 256 МБ;
        /// Million turns 1234567 into 1.23 млн; Ms treats 0 or less as not reported.
        /// </summary>
        static string Count(ProfilerRecorder r) => r.Valid ? r.LastValue.ToString() : "—";
        static string Million(ProfilerRecorder r) => r.Valid ? $"{r.LastValue / 1_000_000.0:0.00} млн" : "—";
        static string Mb(ProfilerRecorder r) => r.Valid ? $"{r.LastValue / (1024f * 1024f):0} МБ" : "—";
        static string Kb(ProfilerRecorder r) => r.Valid ? $"{r.LastValue / 1024f:0.0} КБ" : "—";
        static string Ms(double ms) => ms > 0 ? $"{ms:0.0} мс" : "—";
    }
}
