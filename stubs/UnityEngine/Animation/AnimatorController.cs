// Stand-in for Unity's animator controller asset, read from a `.controller` file (JSON: default state,
// clips with length, loop, frame rate, events and an exit at the clip's end, trigger -> state transitions), its AnimationClips,
// AnimationEvents, StateMachineBehaviours and the AnimatorStateInfo an Animator reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal string DefaultState;
        internal readonly List<AnimationClip> Clips = new();
        internal readonly List<(string trigger, string from, string to)> Transitions = new();
        /// <summary>StateMachineBehaviour types a state runs (a clip's optional "behaviours": [type names]).</summary>
        internal readonly Dictionary<string, List<Type>> Behaviours = new();
        /// <summary>States that leave at their clip's end even when default, as an exit-time transition to Exit (a clip's "exit": true).</summary>
        internal readonly HashSet<string> Exits = new();

        public AnimationClip[] animationClips => Clips.ToArray();

        internal AnimationClip Find(string state) => Clips.FirstOrDefault(c => c.name == state);
        internal AnimationClip Find(int hash) => Clips.FirstOrDefault(c => Animator.StringToHash(c.name) == hash || Animator.StringToHash(AnimatorStateInfo.LayerPrefix + c.name) == hash);

        /// <summary>
        /// `{ "default", "clips": [ { "name", "length", "loop", "frameRate"?, "events": [ { "time", "function",
        /// "string"|"float"|"int" } ], "behaviours"?: [ "TypeName" ], "exit"?: true } ], "transitions": [ { "trigger", "to", "from"? } ] }`.
        /// </summary>
        public static Object FromStandInFile(string resourcePath, string text)
        {
            var json = JObject.Parse(text);
            var c = new RuntimeAnimatorController { name = resourcePath.Substring(resourcePath.LastIndexOf('/') + 1) };
            foreach (JObject cj in json["clips"] as JArray ?? new JArray())
            {
                var clip = new AnimationClip
                {
                    name = (string)cj["name"] ?? throw new InvalidDataException($"{resourcePath}: a clip without a name"),
                    length = (float?)cj["length"] ?? 0f,
                    isLooping = (bool?)cj["loop"] ?? false,
                    frameRate = (float?)cj["frameRate"] ?? 60f,
                };
                foreach (JObject ej in cj["events"] as JArray ?? new JArray())
                {
                    clip.AddEvent(new AnimationEvent
                    {
                        time = (float?)ej["time"] ?? 0f,
                        functionName = (string)ej["function"] ?? throw new InvalidDataException($"{resourcePath}: an event of '{clip.name}' without a function"),
                        stringParameter = (string)ej["string"],
                        floatParameter = (float?)ej["float"] ?? 0f,
                        intParameter = (int?)ej["int"] ?? 0,
                    });
                }
                foreach (var bj in cj["behaviours"] as JArray ?? new JArray())
                {
                    var type = FindType((string)bj) ?? throw new InvalidDataException($"{resourcePath}: no StateMachineBehaviour '{bj}'");
                    if (!c.Behaviours.TryGetValue(clip.name, out var list)) c.Behaviours[clip.name] = list = new List<Type>();
                    list.Add(type);
                }
                if ((bool?)cj["exit"] ?? false) c.Exits.Add(clip.name);
                c.Clips.Add(clip);
            }
            c.DefaultState = (string)json["default"] ?? c.Clips.FirstOrDefault()?.name;
            if (c.DefaultState != null && c.Find(c.DefaultState) == null) throw new InvalidDataException($"{resourcePath}: the default state '{c.DefaultState}' is not a clip");
            foreach (JObject tj in json["transitions"] as JArray ?? new JArray())
            {
                string to = (string)tj["to"];
                if (c.Find(to ?? "") == null) throw new InvalidDataException($"{resourcePath}: transition to unknown state '{to}'");
                c.Transitions.Add(((string)tj["trigger"], (string)tj["from"], to));
            }
            return c;
        }

        private static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => (t.FullName == name || t.Name == name) && typeof(StateMachineBehaviour).IsAssignableFrom(t));
    }

    public class AnimationClip : Object
    {
        private readonly List<AnimationEvent> _events = new();

        public float length { get; set; }
        public bool isLooping { get; set; }
        public float frameRate { get; set; } = 60f;

        public AnimationEvent[] events
        {
            get => _events.ToArray();
            set { _events.Clear(); if (value != null) _events.AddRange(value); }
        }

        public void AddEvent(AnimationEvent evt) => _events.Add(evt);
    }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
        public string stringParameter { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
        public bool isFiredByAnimator { get; internal set; }
    }

    /// <summary>
    /// Only the enter, update and exit callbacks exist here. Unity also has OnStateMove, OnStateIK
    /// and overloads that take an AnimatorControllerPlayable.
    /// </summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public struct AnimatorStateInfo
    {
        internal const string LayerPrefix = "Base Layer.";
        private readonly string _name;

        internal AnimatorStateInfo(string name, float length, float normalizedTime, bool loop, float speed)
        {
            _name = name;
            this.length = length;
            this.normalizedTime = normalizedTime;
            this.loop = loop;
            this.speed = speed;
        }

        public bool IsName(string name) => _name != null && (name == _name || name == LayerPrefix + _name);
        public int shortNameHash => _name == null ? 0 : Animator.StringToHash(_name);
        public int fullPathHash => _name == null ? 0 : Animator.StringToHash(LayerPrefix + _name);
        public int nameHash => fullPathHash;
        /// <summary>
        /// Always 0 in this stub, since states carry no tags. Unity gives the hash of the state's
        /// tag.
        /// </summary>
        public int tagHash => 0;
        /// <summary>
        /// Always false in this stub, unlike Unity, which compares the argument with the state's
        /// tag.
        /// </summary>
        public bool IsTag(string tag) => false;
        public float length { get; }
        /// <summary>Whole part: the loops done; fraction: how far into the clip.</summary>
        public float normalizedTime { get; }
        public bool loop { get; }
        public float speed { get; }
        /// <summary>
        /// Fixed at 1 in this stub. Unity reports the state's speed-multiplier parameter value.
        /// </summary>
        public float speedMultiplier => 1f;
    }
}
