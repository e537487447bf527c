// Stand-in for Unity's animation types: Animator and its controller, avatar and clips, and the
// Playables graph (PlayableGraph, AnimationMixerPlayable, AnimationClipPlayable,
// AnimationPlayableOutput). They only hold their data: no pose is sampled and no bone moves.
// Playables are handles (structs) onto a node, so copies of one playable share its state.
using System;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1 }

    public class AnimationClip : Object
    {
        /// <summary>
        /// AnimationClip.length is read-only in Unity; the setter exists only in this stub.
        /// </summary>
        public float length { get; set; }
    }

    public class Avatar : Object
    {
        /// <summary>
        /// Avatar.isHuman is read-only in Unity; the setter exists only in this stub.
        /// </summary>
        public bool isHuman { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = new AnimationClip[0];
        /// <summary>
        /// Unity's animationClips has no setter; the setter exists only in this stub.
        /// </summary>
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
        internal PlayableNode[] Inputs = new PlayableNode[0];
        internal float[] Weights = new float[0];
        internal bool Valid => Graph != null && Graph.Valid;
    }

    internal sealed class GraphData
    {
        internal bool Valid = true;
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

        public static PlayableGraph Create(string name) => new PlayableGraph { Data = new GraphData() };

        public bool IsValid() => Data != null && Data.Valid;

        /// <summary>
        /// Play only checks that the graph is valid here, whereas in Unity it starts the graph
        /// evaluating.
        /// </summary>
        public void Play() { Checked(); }
        public void Destroy() { GraphData d = Checked(); d.Valid = false; }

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

        internal PlayableNode NewNode(int inputs)
        {
            GraphData d = Checked();
            return new PlayableNode { Graph = d, Inputs = new PlayableNode[inputs], Weights = new float[inputs] };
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
            m._handle.Node = graph.NewNode(inputCount);
            return m;
        }

        public void SetInputWeight(int inputIndex, float weight)
        {
            PlayableNode n = _handle.Checked();
            if (inputIndex < 0 || inputIndex >= n.Weights.Length) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            n.Weights[inputIndex] = weight;
        }
    }

    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableHandle _handle;
        public PlayableHandle GetHandle() => _handle;

        /// <summary>
        /// The clip argument is ignored in this stub; in Unity the playable plays the given clip.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var p = new AnimationClipPlayable();
            p._handle.Node = graph.NewNode(0);
            return p;
        }

        /// <summary>
        /// These three only check the handle and drop the value, unlike Unity, where the playable
        /// keeps it.
        /// </summary>
        public void SetApplyFootIK(bool value) => _handle.Checked();
        public void SetTime(double value) => _handle.Checked();
        public void SetSpeed(double value) => _handle.Checked();
    }

    public struct AnimationPlayableOutput
    {
        private GraphData _graph;

        /// <summary>
        /// The name and target are ignored here; in Unity the output drives the given Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { _graph = graph.Checked() };

        public bool IsOutputValid() => _graph != null && _graph.Valid;

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            if (!IsOutputValid()) throw new InvalidOperationException("The PlayableOutput is invalid.");
            value.GetHandle().Checked();
        }
    }
}
