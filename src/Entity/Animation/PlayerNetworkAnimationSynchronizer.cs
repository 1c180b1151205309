#nullable enable

using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Animation
{
    /// <summary>
    /// The champions' synchronizer: what NetworkAnimationSynchronizer does, plus animator state
    /// checks, float parameters and restarting a state from its first frame.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerNetworkAnimationSynchronizer : NetworkAnimationSynchronizer
    {
        /// <summary>
        /// Whether the base layer of the local Animator is in the named state.
        /// </summary>
        public bool IsInState(string stateName) => _animator.GetCurrentAnimatorStateInfo(0).IsName(stateName);


        /// <summary>
        /// Set a float parameter on every peer's Animator.
        /// </summary>
        public void SetFloat(string parameterName, float value)
        {
            NotifySetFloatUpdateRpc(parameterName, value);
        }


        /// <summary>
        /// Like StartAnimationAsync, but the state plays again from its start even when it is the
        /// one already playing (Animator.Play alone keeps a running state where it is).
        /// </summary>
        public IEnumerator ReStartAnimationAsync(string stateName, bool interrupt, AwaitableCompletionSource? completionSource)
        {
            if (!IsOwner) yield break;
            if (interrupt)
            {
                if (_previousCoroutine != null)
                {
                    StopCoroutine(_previousCoroutine);
                    _previousCoroutine = null;
                }
            }
            else if (_previousCoroutine != null)
            {
                yield return _previousCoroutine;
            }
            _isIdle = false;
            SynchronizeRestartAnimationHashRpc(Animator.StringToHash(stateName), interrupt);
            yield return new WaitUntil(() => _isIdle);
            if (completionSource != null) completionSource.TrySetResult();
        }


        [Rpc(SendTo.Everyone, DeferLocal = false)]
        void SynchronizeRestartAnimationHashRpc(int stateHash, bool interrupt)
        {
            if (NetworkManager is null or { IsListening: false }) return;
            // As in the base sequence, any running sequence is stopped, interrupting or not.
            if (_previousCoroutine != null) StopCoroutine(_previousCoroutine);
            _previousCoroutine = StartCoroutine(RestartAnimationInternalAsync(stateHash));
        }


        /// <summary>
        /// Plays the state from normalized time 0 for its clip length, then marks the synchronizer
        /// idle as the base sequence does.
        /// </summary>
        IEnumerator RestartAnimationInternalAsync(int stateHash)
        {
            try
            {
                // A hash with no clip is reported and plays nothing, so the sequence still ends idle.
                if (!_clips.TryGetValue(stateHash, out var clip))
                {
                    Debug.LogErrorFormat("No animation clip for state hash {0}", stateHash);
                }
                else
                {
                    _clip = clip;
                    _animator.Play(clip.name, 0, 0f);
                    yield return new WaitForSeconds(clip.length);
                }
            }
            finally
            {
                _clip = null;
            }
            _previousCoroutine = null;
            _isIdle = true;
        }


        [Rpc(SendTo.Everyone, DeferLocal = false)]
        void NotifySetFloatUpdateRpc(string parameterName, float value)
        {
            if (NetworkManager is null or { IsListening: false }) return;
            _animator.SetFloat(parameterName, value);
        }
    }
}
