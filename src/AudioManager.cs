/*
 * Keeps one FMOD Studio audio controller alive across scene loads: Awake keeps the first instance
 * and destroys later copies, and Start looks up the master, BGM and SFX VCA buses and applies the
 * stored volumes. One-shot sounds are created, placed in 3D, started and released right away. A
 * single background-music instance is tracked with its event path. Requesting the path already
 * playing is ignored, and a different path stops and releases the old track first. The volume
 * setters store the value even before the VCAs exist, so Start applies it later.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace Obriren
{
	public class AudioManager : MonoBehaviour
	{
		public static AudioManager Instance { get; private set; }

		private VCA _vcaMaster;
		private VCA _vcaBGM;
		private VCA _vcaSFX;

		private float _masterVolume = 1f;
		private float _bgmVolume = 1f;
		private float _sfxVolume = 1f;

		private string _currentBgmPath;
		public string CurrentBgmPath => _currentBgmPath;
		private EventInstance _bgmInstance;

		// 외부에서 읽기만 가능하도록 설정
		public float MasterVolume => _masterVolume;
		public float BGMVolume => _bgmVolume;
		public float SFXVolume => _sfxVolume;

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
				DontDestroyOnLoad(gameObject);
			}
			else
			{
				Destroy(gameObject);
			}
		}

		void Start()
		{
			_vcaMaster = RuntimeManager.GetVCA("vca:/VCA_Master");
			_vcaBGM = RuntimeManager.GetVCA("vca:/VCA_BGM");
			_vcaSFX = RuntimeManager.GetVCA("vca:/VCA_SFX");

			_vcaMaster.setVolume(_masterVolume);
			_vcaBGM.setVolume(_bgmVolume);
			_vcaSFX.setVolume(_sfxVolume);
		}

		/// <param name="eventPath"> Ex> "event:/Click" </param>
		public void PlayOneShot(string eventPath, Vector3 position)
		{
			var attributes = RuntimeUtils.To3DAttributes(position);
			var instance = RuntimeManager.CreateInstance(eventPath);
			instance.set3DAttributes(attributes);
			instance.start();
			// Releasing right after start lets FMOD free the instance once the sound finishes,
			// since this handle is never used again.
			instance.release();
		}

		// target에 Rigidbody까지 있다면 FMOD는 자동으로 속도 기반 도플러 효과 적용
		public void PlayOneShot(string eventPath, GameObject target, Rigidbody rigidbody = null)
		{
			var attributes = RuntimeUtils.To3DAttributes(target.transform.position);
			var instance = RuntimeManager.CreateInstance(eventPath);
			RuntimeManager.AttachInstanceToGameObject(instance, target, rigidbody);
			instance.set3DAttributes(attributes);
			instance.start();
			instance.release();
		}

		// BGM 재생
		public void PlayBGM(string eventPath)
		{
			if (_bgmInstance.isValid() && _currentBgmPath == eventPath)
			{
				Debug.Log("이미 같은 BGM이 재생 중입니다.");
				return;
			}

			if (_bgmInstance.isValid())
			{
				// IMMEDIATE cuts the old track at once, with no fade-out, before the new one
				// starts.
				_bgmInstance.stop(STOP_MODE.IMMEDIATE);
				_bgmInstance.release();
			}

			_bgmInstance = RuntimeManager.CreateInstance(eventPath);
			_bgmInstance.start();
			_currentBgmPath = eventPath;
		}

		// BGM 정지
		public void StopBGM()
		{
			if (_bgmInstance.isValid())
			{
				_bgmInstance.stop(STOP_MODE.IMMEDIATE);
				_bgmInstance.release();
			}
		}

		public void SetMasterVolume(float volume)
		{
			// Clamp01 keeps the stored value in 0–1, so 1.4 becomes 1 and -0.2 becomes 0.
			_masterVolume = Mathf.Clamp01(volume);
			if (_vcaMaster.isValid())
			{
				_vcaMaster.setVolume(_masterVolume);
			}
		}

		public void SetBGMVolume(float volume)
		{
			_bgmVolume = Mathf.Clamp01(volume);
			if (_vcaBGM.isValid())
			{
				_vcaBGM.setVolume(_bgmVolume);
			}
		}

		public void SetSFXVolume(float volume)
		{
			_sfxVolume = Mathf.Clamp01(volume);
			if (_vcaSFX.isValid())
			{
				_vcaSFX.setVolume(_sfxVolume);
			}
		}
	}
}
