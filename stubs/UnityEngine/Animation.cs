// Stand-in for Unity's animation system. A controller holds named states (a looping default state
// and one state per trigger), each playing a clip; an override controller plays its override clips
// in place of the originals. Engine.RunFrame advances each animator and sends every AnimationEvent
// it passes to the components on the animator's GameObject that have a method of that name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = string.Empty;
        public float time { get; set; }
        public int intParameter { get; set; }
        public float floatParameter { get; set; }
        public string stringParameter { get; set; } = string.Empty;

        internal AnimationEvent Copy() => (AnimationEvent)MemberwiseClone();
    }

    public sealed class AnimationClip : Object
    {
        internal AnimationEvent[] m_events = Array.Empty<AnimationEvent>();

        public float length { get; set; }

        /// <summary>Reading returns a copy; assigning replaces the clip's events.</summary>
        public AnimationEvent[] events
        {
            get => m_events.Select(e => e.Copy()).ToArray();
            set => m_events = (value ?? Array.Empty<AnimationEvent>()).Select(e => e.Copy()).ToArray();
        }
    }

    public class RuntimeAnimatorController : Object
    {
        private readonly List<KeyValuePair<string, AnimationClip>> _states = new List<KeyValuePair<string, AnimationClip>>();

        /// <summary>For the host: adds a state played by SetTrigger(trigger); a null trigger is the looping default state.</summary>
        public void AddState(string trigger, AnimationClip clip) => _states.Add(new KeyValuePair<string, AnimationClip>(trigger, clip));

        public AnimationClip[] animationClips => States.Select(s => s.Value).Distinct().ToArray();

        internal virtual List<KeyValuePair<string, AnimationClip>> States => _states;

        internal virtual AnimationClip Play(AnimationClip clip) => clip;

        internal bool HasState(string trigger) => States.Any(s => s.Key == trigger);

        internal AnimationClip ClipFor(string trigger) => States.FirstOrDefault(s => s.Key == trigger).Value;
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        internal override List<KeyValuePair<string, AnimationClip>> States => runtimeAnimatorController.States;

        internal override AnimationClip Play(AnimationClip clip)
        {
            AnimationClip original = runtimeAnimatorController.Play(clip);
            return _overrides.TryGetValue(original, out AnimationClip replacement) && replacement != null ? replacement : original;
        }

        public int overridesCount => runtimeAnimatorController.animationClips.Length;

        /// <summary>Fills the list with each original clip and its override (null where the original plays).</summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, _overrides.TryGetValue(clip, out var value) ? value : null));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var pair in overrides)
                if (pair.Key != null) _overrides[pair.Key] = pair.Value;
        }
    }

    public struct AnimatorClipInfo
    {
        public AnimatorClipInfo(AnimationClip clip, float weight) { this.clip = clip; this.weight = weight; }
        public AnimationClip clip { get; }
        public float weight { get; }
    }

    public struct AnimatorStateInfo
    {
        private readonly string _name;

        public AnimatorStateInfo(string name, float normalizedTime, bool loop)
        {
            _name = name;
            this.normalizedTime = normalizedTime;
            this.loop = loop;
        }

        public float normalizedTime { get; }
        public bool loop { get; }
        public bool IsName(string name) => _name == name;
    }

    public sealed class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        private string _state;
        private AnimationClip _original;
        private float _time;
        private int _playId;

        public float speed { get; set; } = 1f;
        public int layerCount => _controller == null ? 0 : 1;

        /// <summary>Assigning another controller starts its default state, as a rebind does.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                if (ReferenceEquals(_controller, value)) return;
                _controller = value;
                Play(null);
            }
        }

        public void SetTrigger(string name)
        {
            if (name != null && _controller != null && _controller.HasState(name)) Play(name);
        }

        private void Play(string state)
        {
            _playId++;
            _state = state;
            _original = _controller?.ClipFor(state);
            _time = 0f;
        }

        /// <summary>The state's clip, or its override: a changed override plays at once.</summary>
        private AnimationClip Clip => _original == null ? null : _controller.Play(_original);

        /// <summary>
        /// Always false, because states switch at once here; Unity reports true while a transition
        /// blends two states.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (Clip != null) clips.Add(new AnimatorClipInfo(Clip, 1f));
        }

        /// <summary>
        /// No next clip is ever reported, since there is never a transition in progress.
        /// </summary>
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimationClip clip = Clip;
            return new AnimatorStateInfo(_state, clip != null && clip.length > 0f ? _time / clip.length : 0f, _state == null);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        /// <summary>
        /// Moves the current state on by delta seconds of clip time and sends the events passed. A
        /// trigger state that reaches its end goes back to the default state.
        /// </summary>
        internal void Advance(float delta)
        {
            AnimationClip clip = Clip;
            if (clip == null || delta <= 0f) return;
            int playId = _playId;
            float length = Mathf.Max(clip.length, 0.001f);
            float from = _time, to = _time + delta;
            _time = to;
            AnimationEvent[] events = clip.m_events.OrderBy(e => e.time).ToArray();
            for (float cycle = _state == null ? Mathf.Floor(from / length) * length : 0f; cycle <= to; cycle += length)
            {
                foreach (AnimationEvent animationEvent in events)
                {
                    float at = cycle + animationEvent.time;
                    if ((at > from || (at == 0f && from == 0f)) && at <= to)
                    {
                        Send(animationEvent);
                        if (playId != _playId) return;
                    }
                }
                if (_state != null) break;
            }
            if (_state != null && to >= length) Play(null);
        }

        private void Send(AnimationEvent animationEvent)
        {
            foreach (Component component in gameObject.m_components.ToArray())
            {
                for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    // Only methods with no parameter or with an AnimationEvent parameter receive
                    // events here; Unity also calls receivers that take an int, float, string or
                    // object argument.
                    MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == animationEvent.functionName && (m.GetParameters().Length == 0 ||
                            (m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(AnimationEvent))));
                    // A component without the method is passed over, and an event that reaches no
                    // component is dropped silently, whereas Unity logs an error for an event with
                    // no receiver.
                    if (method == null) continue;
                    try { method.Invoke(component, method.GetParameters().Length == 0 ? null : new object[] { animationEvent.Copy() }); }
                    catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException ?? ex); }
                    break;
                }
            }
        }
    }
}
