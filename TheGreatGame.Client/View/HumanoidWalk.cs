using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TheGreatGame.Client.View;

/// <summary>
/// Drives a humanoid avatar through idle / walk / run / work clips as one weighted mixer graph.
/// The graph is evaluated by hand, with the clip times set by the caller, so step cadence can
/// track the ground speed. Each avatar gets its own graph, torn down on <see cref="Dispose"/>.
/// </summary>
public sealed class HumanoidWalk : IDisposable
{
    readonly PlayableGraph _graph;
    readonly AnimationMixerPlayable _mixer;
    readonly AnimationClipPlayable _idle, _walk, _run, _work;
    readonly float _walkLength, _runLength, _workLength;

    /// <summary>World units the walk cycle carries the body, for glide matching.</summary>
    public float ClipStride { get; }
    /// <summary>Length of the run cycle's stride relative to the walk's.</summary>
    public float RunStrideRatio { get; } = 1f;

    public HumanoidWalk(Animator animator, AnimationClip idle, AnimationClip walk, AnimationClip run = null,
                        AnimationClip work = null)
    {
        // The caller places the body. Clips only pose it.
        animator.applyRootMotion = false;
        // Sample off-screen too: the crowds and processions this drives walk in front of overview
        // cameras, which would otherwise cull the animator and leave the avatars frozen.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.enabled = true;
        _walkLength = walk.length;
        // Average speed times length: 1.4 units/s over a 1 s clip is 1.4 units per cycle.
        ClipStride = walk.averageSpeed.magnitude * walk.length;

        _graph = PlayableGraph.Create("HumanoidWalk");
        // Time only moves when Pose calls Evaluate.
        _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var output = AnimationPlayableOutput.Create(_graph, "pose", animator);
        // Inputs: 0 idle, 1 walk, 2 run, 3 work. Pose weights by these indices.
        _mixer = AnimationMixerPlayable.Create(_graph, 4);

        _idle = AnimationClipPlayable.Create(_graph, idle);
        _walk = AnimationClipPlayable.Create(_graph, walk);
        // Without a run clip, walk stands in and RunStrideRatio stays 1.
        _run = AnimationClipPlayable.Create(_graph, run != null ? run : walk);
        _runLength = run != null ? run.length : walk.length;
        // A near-zero walk stride would blow up the ratio, so it stays 1.
        if (run != null && ClipStride > 0.01f)
            RunStrideRatio = run.averageSpeed.magnitude * run.length / ClipStride;

        // Foot IK keeps the feet on the ground.
        _idle.SetApplyFootIK(true);
        _walk.SetApplyFootIK(true);
        _run.SetApplyFootIK(true);

        _graph.Connect(_idle, 0, _mixer, 0);
        _graph.Connect(_walk, 0, _mixer, 1);
        _graph.Connect(_run, 0, _mixer, 2);

        // Without a work clip, idle stands in.
        _work = AnimationClipPlayable.Create(_graph, work != null ? work : idle);
        _workLength = work != null ? work.length : idle.length;
        _work.SetApplyFootIK(true);
        _graph.Connect(_work, 0, _mixer, 3);

        output.SetSourcePlayable(_mixer);
        _graph.Play();
    }

    /// <summary>Pose from the distance carried, with <paramref name="walk"/> and <paramref name="run"/>
    /// each a weight in [0, 1] - walk gives way to run as the runner goes faster. <paramref name="phase"/>
    /// places the walk and run cycles, wrapped to [0, 1), <paramref name="idleTime"/> times the standing
    /// clip, and <paramref name="work"/> blends in the work clip at <paramref name="workTime"/>.</summary>
    public void Pose(float phase, float walk, float run, float idleTime, float work = 0, float workTime = 0)
    {
        walk = Mathf.Clamp01(walk); run = Mathf.Clamp01(run); work = Mathf.Clamp01(work);
        // Weights always sum to 1. Walk 0.5, run 0.5, work 0 gives 0.5, 0.25, 0.25, 0.
        _mixer.SetInputWeight(0, (1f - walk) * (1f - work));
        _mixer.SetInputWeight(1, walk * (1f - run) * (1f - work));
        _mixer.SetInputWeight(2, walk * run * (1f - work));
        _mixer.SetInputWeight(3, work);
        // The 0.1 floor guards against a zero-length work clip.
        _work.SetTime(Mathf.Repeat(workTime, Mathf.Max(0.1f, _workLength)));

        // Walk and run share one phase, so feet stay in step while they blend.
        phase = Mathf.Repeat(phase, 1f);
        _walk.SetTime(phase * _walkLength);
        _run.SetTime(phase * _runLength);
        _idle.SetTime(idleTime);
        _graph.Evaluate();
    }

    public void Dispose()
    {
        // Safe to call twice: a destroyed graph is no longer valid.
        if (_graph.IsValid()) _graph.Destroy();
    }
}
