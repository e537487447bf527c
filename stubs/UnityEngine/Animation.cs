// Stand-in for Unity's animation types: Animator and its controller, avatar and clips, and the
// Playables graph (PlayableGraph, AnimationMixerPlayable, AnimationClipPlayable,
// AnimationPlayableOutput). They only hold their data: no pose is sampled and no bone moves.
// Playables are handles (structs) onto a node, so copies of one playable share its state.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = new AnimationClip[0];
        public AnimationClip[] animationClips
        {
            get => (AnimationClip[])_clips.Clone();
            set => _clips = value != null ? (AnimationClip[])value.Clone() : new AnimationClip[0];
        }
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public bool logWarnings { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
    }
}

namespace UnityEngine.Playables
{
    // One node of a graph: a mixer, a clip player, or an output.
    internal sealed class PlayableNode
    {
        internal GraphData Graph;
        internal string Kind;
        internal PlayableNode[] Inputs = new PlayableNode[0];
        internal float[] Weights = new float[0];
        internal AnimationClip Clip;
        internal double Time, Speed = 1d;
        internal bool ApplyFootIK = true;
        internal bool Valid => Graph != null && Graph.Valid;
    }

    internal sealed class GraphData
    {
        internal string Name;
        internal bool Valid = true, Playing;
        internal readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        internal readonly List<(string name, Animator target, PlayableNode source)> Outputs = new List<(string, Animator, PlayableNode)>();
    }

    public struct PlayableHandle
    {
        internal PlayableNode Node;
        internal PlayableNode Checked()
        {
            if (Node == null || !Node.Valid) throw new InvalidOperationException("The Playable is invalid. It has either been Disposed or was never created.");
            return Node;
        }
        public bool IsValid() => Node != null && Node.Valid;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct PlayableGraph
    {
        internal GraphData Data;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { Data = new GraphData { Name = name } };

        public bool IsValid() => Data != null && Data.Valid;
        public bool IsPlaying() => IsValid() && Data.Playing;
        public string GetEditorName() => Data?.Name;
        public int GetPlayableCount() => IsValid() ? Data.Nodes.Count : 0;

        public void Play() { Checked().Playing = true; }
        public void Stop() { Checked().Playing = false; }
        public void Destroy() { GraphData d = Checked(); d.Valid = false; d.Playing = false; }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode from = source.GetHandle().Checked(), to = destination.GetHandle().Checked();
            if (from.Graph != Data || to.Graph != Data) throw new ArgumentException("Connect: both playables must belong to this graph");
            if (destinationInputPort < 0 || destinationInputPort >= to.Inputs.Length) return false;
            if (to.Inputs[destinationInputPort] != null) return false;
            to.Inputs[destinationInputPort] = from;
            return true;
        }

        internal GraphData Checked()
        {
            if (!IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid (never created, or destroyed).");
            return Data;
        }

        internal PlayableNode NewNode(string kind, int inputs)
        {
            GraphData d = Checked();
            var n = new PlayableNode { Graph = d, Kind = kind, Inputs = new PlayableNode[inputs], Weights = new float[inputs] };
            d.Nodes.Add(n);
            return n;
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableHandle _handle;
        public PlayableHandle GetHandle() => _handle;
        public bool IsValid() => _handle.IsValid();

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            var m = new AnimationMixerPlayable();
            m._handle.Node = graph.NewNode("mixer", inputCount);
            return m;
        }

        public int GetInputCount() => _handle.Checked().Inputs.Length;
        public void SetInputWeight(int inputIndex, float weight)
        {
            PlayableNode n = _handle.Checked();
            if (inputIndex < 0 || inputIndex >= n.Weights.Length) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            n.Weights[inputIndex] = weight;
        }
        public float GetInputWeight(int inputIndex) => _handle.Checked().Weights[inputIndex];
        // The clip connected at an input, or null (a stand-in read-back).
        public AnimationClip GetInputClip(int inputIndex) => _handle.Checked().Inputs[inputIndex]?.Clip;
    }

    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableHandle _handle;
        public PlayableHandle GetHandle() => _handle;
        public bool IsValid() => _handle.IsValid();

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var p = new AnimationClipPlayable();
            p._handle.Node = graph.NewNode("clip", 0);
            p._handle.Node.Clip = clip;
            return p;
        }

        public AnimationClip GetAnimationClip() => _handle.Checked().Clip;
        public void SetApplyFootIK(bool value) => _handle.Checked().ApplyFootIK = value;
        public bool GetApplyFootIK() => _handle.Checked().ApplyFootIK;
        public void SetTime(double value) => _handle.Checked().Time = value;
        public double GetTime() => _handle.Checked().Time;
        public void SetSpeed(double value) => _handle.Checked().Speed = value;
        public double GetSpeed() => _handle.Checked().Speed;
    }

    public struct AnimationPlayableOutput
    {
        private GraphData _graph;
        private int _index;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            GraphData d = graph.Checked();
            d.Outputs.Add((name, target, null));
            return new AnimationPlayableOutput { _graph = d, _index = d.Outputs.Count - 1 };
        }

        public bool IsOutputValid() => _graph != null && _graph.Valid;
        public Animator GetTarget() => _graph.Outputs[_index].target;

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            if (!IsOutputValid()) throw new InvalidOperationException("The PlayableOutput is invalid.");
            var o = _graph.Outputs[_index];
            _graph.Outputs[_index] = (o.name, o.target, value.GetHandle().Checked());
        }
    }
}
