// A stand-in for the Unity engine (Unity cannot be had here): the render pipeline's settings, volumes,
// playables and profiler as data holders. No recorder or frame timing is valid: there is no renderer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps render settings, volumes, playables and profiler values as plain data; nothing here
    /// renders, animates or measures.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }

    public struct SubMeshDescriptor
    {
        public Bounds bounds;
        public int indexStart, indexCount;
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The project renders with the Universal pipeline.</summary>
        public static RenderPipelineAsset currentRenderPipeline = new UniversalRenderPipelineAsset();
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default) => this.value = value;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored here, unlike Unity, where true marks every parameter
        /// overridden; a duplicate type is also added where Unity throws.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal;
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f;
    }

    public enum TonemappingMode { None, Neutral, ACES }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public sealed class Tonemapping : VolumeComponent
    {
        public readonly VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }

    public sealed class Bloom : VolumeComponent
    {
        public readonly VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f), intensity = new VolumeParameter<float>(), scatter = new VolumeParameter<float>(0.7f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public readonly VolumeParameter<float> postExposure = new VolumeParameter<float>(), contrast = new VolumeParameter<float>(), saturation = new VolumeParameter<float>();
    }

    public sealed class Vignette : VolumeComponent
    {
        public readonly VolumeParameter<float> intensity = new VolumeParameter<float>(), smoothness = new VolumeParameter<float>(0.2f);
    }

    public sealed class UniversalAdditionalCameraData : Component
    {
        public bool renderPostProcessing, requiresDepthTexture, renderShadows = true;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public interface IPlayable { }

    public struct PlayableGraph
    {
        bool _valid;
        public static PlayableGraph Create(string name) => new PlayableGraph { _valid = true };
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }
        /// <summary>
        /// Connect, Play and Evaluate do nothing here, unlike Unity, so no clip ever poses an
        /// animator.
        /// </summary>
        public void Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable { }
        public void Play() { }
        public void Evaluate() { }
        public bool IsValid() => _valid;
        public void Destroy() => _valid = false;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
        public void SetSourcePlayable<U>(U playable) where U : struct, IPlayable { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        float[] _weights;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { _weights = new float[inputCount] };
        public void SetInputWeight(int input, float weight) => _weights[input] = weight;
    }

    public struct AnimationClipPlayable : IPlayable
    {
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable();
        public void SetApplyFootIK(bool value) { }
        public void SetTime(double time) { }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render, Memory }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName) => new ProfilerRecorder();
        /// <summary>
        /// Valid is always false and LastValue always 0 here, unlike Unity, where a recorder tracks
        /// the named stat.
        /// </summary>
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        /// <summary>
        /// Returns 0 and fills nothing, unlike Unity, which returns how many captured timings it
        /// copied.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
