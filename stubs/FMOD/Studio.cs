// Stand-in for the FMOD API (FMOD, FMOD.Studio): results, 3D attributes, and event instance / VCA
// handles whose start, stop, release and volume changes go to the SoundDevice stand-in.
using System;
using FMODUnity;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE, ERR_EVENT_NOTFOUND, ERR_INVALID_PARAM }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, velocity, forward, up;
    }

    [Serializable]
    public struct GUID
    {
        public int Data1, Data2, Data3, Data4;
        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }

    /// <summary>A handle to one playing (or ready) event; invalid once released and stopped.</summary>
    public struct EventInstance
    {
        internal int handle;

        public bool isValid() => SoundDevice.Find(handle) != null;
        public RESULT start() => Do(i => SoundDevice.Start(i));
        public RESULT stop(STOP_MODE mode) => Do(i => SoundDevice.Stop(i, mode));
        public RESULT release() => Do(i => SoundDevice.Release(i));
        public RESULT setVolume(float volume) => Do(i => SoundDevice.SetVolume(i, volume));
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) => Do(i => SoundDevice.SetParameter(i, name, value));
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Do(i => i.Position = attributes.position);

        public RESULT getVolume(out float volume)
        {
            var i = SoundDevice.Find(handle);
            volume = i?.Volume ?? 0f;
            return i != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            var i = SoundDevice.Find(handle);
            state = i != null && i.Playing ? PLAYBACK_STATE.PLAYING : PLAYBACK_STATE.STOPPED;
            return i != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        private RESULT Do(Action<SoundDevice.Instance> action)
        {
            var i = SoundDevice.Find(handle);
            if (i == null) return RESULT.ERR_INVALID_HANDLE;
            action(i);
            return RESULT.OK;
        }
    }

    /// <summary>A handle to a VCA (a volume control for a group of events), by its path.</summary>
    public struct VCA
    {
        internal string path;

        public bool isValid() => path != null;

        public RESULT setVolume(float volume)
        {
            if (path == null) return RESULT.ERR_INVALID_HANDLE;
            SoundDevice.SetVcaVolume(path, volume);
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = path == null ? 0f : SoundDevice.VcaVolume(path);
            return path == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }
}
