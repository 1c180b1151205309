// Stand-in for UnityEngine.Video: a VideoClip placeholder (art and media are not loaded) and a
// VideoPlayer that keeps its clip and play state; nothing is decoded or drawn.
using System;

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object { }

    public sealed class VideoPlayer : Behaviour
    {
        [SerializeField] private VideoClip m_Clip;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private bool m_Looping;

        /// <summary>A new clip plays at once when the player plays on awake, as an enabled Unity player does.</summary>
        public VideoClip clip
        {
            get => m_Clip;
            set
            {
                m_Clip = value;
                if (value == null) isPlaying = false;
                else if (m_PlayOnAwake && isActiveAndEnabled) isPlaying = true;
            }
        }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool isLooping { get => m_Looping; set => m_Looping = value; }
        [field: NonSerialized] public bool isPlaying { get; private set; }

        public void Play() => isPlaying = m_Clip != null;
        public void Stop() => isPlaying = false;
    }
}
