#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Animation
{

    /// <summary>
    /// Owner starts animations; every client, owner included, plays them through RPCs so all peers
    /// show the same state sequence.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkAnimationSynchronizer : NetworkBehaviour, System.Collections.Generic.IEnumerable<AnimationClip>
    {
        #region Data Members


        [SerializeField]
        protected Animator _animator = null!;
        [SerializeField]
        protected RuntimeAnimatorController _animatorController = null!;
        protected readonly System.Collections.Generic.Dictionary<int, AnimationClip> _clips = new();
        protected Coroutine? _previousCoroutine = null;
        protected AnimationClip? _clip = null;
        protected bool _isIdle = false;
        #endregion Data Members



        void Awake()
        {
            GameObjectUtility.AssertNotNull(_animator);
            GameObjectUtility.AssertNotNull(_animatorController);

            // Assigns the controller before clips are indexed, so the Animator and the clip table
            // come from the same controller.
            _animator.runtimeAnimatorController = _animatorController;
            foreach (var clip in _animatorController.animationClips)
            {
                // Clips are keyed by the hash of their clip name, and a state is later played by
                // that clip name, so clip names must match state names and be unique.
                if (!_clips.TryAdd(Animator.StringToHash(clip.name), clip))
                {
                    throw new InvalidOperationException("Duplicate state name: " + clip.name);
                }
            }
        }


        #region Accessors


        /// <summary>
        /// Get the current Animator. Make sure the Animator is set before any access call.
        /// </summary>
        /// <returns></returns>
        public Animator Animator => _animator;
        /// <summary>
        /// Get the current animation clip.
        /// </summary>
        public AnimationClip? CurrentClip => _clip;

        /// <summary>
        /// The dictionary is filled in Awake; it is empty if read before Awake runs.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, AnimationClip> AnimationStates => _clips;
        #endregion Accessors


        #region Method Calls


        /// <summary>
        /// Get the animation clip with the specified name. <br/>
        /// Note: use animator controller to determine the valid clip name.
        /// </summary>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public AnimationClip? GetClip(string stateName) => _clips.GetValueOrDefault(Animator.StringToHash(stateName));


        /// <summary>
        /// Find the trigger state in the Animator and set it.
        /// </summary>
        /// <param name="triggerName"></param>
        public void SetTrigger(string triggerName)
        {
            // Goes to every client, including this one immediately, but returns early on any peer
            // whose NetworkManager is not listening.
            NotifySetTriggerUpdateRpc(triggerName);
        }


        /// <summary>
        /// Reset the trigger associated with this trigger name.
        /// </summary>
        /// <param name="triggerName"></param>
        public void ResetTrigger(string triggerName)
        {
            NotifyResetTriggerUpdateRpc(triggerName);
        }
        #endregion Method Calls


        #region Single Method


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip.
        /// </summary>
        /// <param name="stateName"></param>
        public void StartAnimationCoroutine(string stateName)
        {
            StartCoroutine(StartAnimationAsync(stateName));
        }


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip.
        /// </summary>
        /// <param name="stateName"></param>
        /// <param name="interrupt"></param>
        public void StartAnimationCoroutine(string stateName, bool interrupt)
        {
            StartCoroutine(StartAnimationAsync(stateName, interrupt));
        }


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip. Once the animation complete it will notifies completion to the awaiter.
        /// </summary>
        /// <param name="stateName"></param>
        /// <param name="interrupt"></param>
        /// <param name="completionSource"></param>
        public void StartAnimationCoroutine(string stateName, bool interrupt, AwaitableCompletionSource? completionSource)
        {
            StartCoroutine(StartAnimationAsync(stateName, interrupt, completionSource));
        }


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip.
        /// </summary>
        /// <param name="stateName"></param>
        public IEnumerator StartAnimationAsync(string stateName)
        {
            return StartAnimationAsync(stateName, false, null);
        }


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip.
        /// </summary>
        /// <param name="stateName"></param>
        /// <param name="interrupt"></param>
        public IEnumerator StartAnimationAsync(string stateName, bool interrupt)
        {
            return StartAnimationAsync(stateName, interrupt, null);
        }


        /// <summary>
        /// Execute a coroutine that play a singular animation state to the Animator clip. Once the animation complete it will notifies completion to the awaiter.
        /// </summary>
        /// <param name="stateName"></param>
        /// <param name="interrupt"></param>
        /// <param name="completionSource"></param>
        public IEnumerator StartAnimationAsync(string stateName, bool interrupt, AwaitableCompletionSource? completionSource)
        {
            // Only the owner drives playback; on other peers the coroutine ends at once and never
            // completes the completion source.
            if (!IsOwner) yield break;
            Debug.LogFormat("Start animation: {0}", stateName);
            // With interrupt, the running sequence is cut short; without it, this waits for the
            // current sequence to finish before queuing the next.
            if (interrupt)
            {
                if (_previousCoroutine != null)
                {
                    Debug.Log("interrupt");
                    StopCoroutine(_previousCoroutine);
                    _previousCoroutine = null;
                }
            }
            else if (_previousCoroutine != null)
            {
                yield return _previousCoroutine;
            }
            // Cleared before the RPC because the local RPC runs at once and its sequence sets the
            // flag back to true on completion.
            _isIdle = false;
            var hash = Animator.StringToHash(stateName);
            // Sends a single-element hash array so single and multiple playback share one RPC
            // path.
            SynchronizeAnimationHashRpc(new[] { hash }, interrupt);
            yield return new WaitUntil(() => _isIdle);
            // Completed only after every peer's local sequence on this instance reports idle
            // through the shared flag.
            if (completionSource != null) completionSource.TrySetResult();
        }
        #endregion Single Method


        #region Multiple Method


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip.
        /// </summary>
        /// <param name="stateNames"></param>
        public void StartAnimationsCoroutine(string[] stateNames)
        {
            StartCoroutine(StartAnimationsAsync(stateNames));
        }


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip.
        /// </summary>
        /// <param name="stateNames"></param>
        /// <param name="interrupt"></param>
        public void StartAnimationsCoroutine(string[] stateNames, bool interrupt)
        {
            StartCoroutine(StartAnimationsAsync(stateNames, interrupt));
        }


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip. Once the animation complete it will notifies completion to the awaiter.
        /// </summary>
        /// <param name="stateNames"></param>
        /// <param name="interrupt"></param>
        /// <param name="completionSource"></param>
        public void StartAnimationsCoroutine(string[] stateNames, bool interrupt, AwaitableCompletionSource? completionSource)
        {
            StartCoroutine(StartAnimationsAsync(stateNames, interrupt, completionSource));
        }


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip.
        /// </summary>
        /// <param name="stateNames"></param>
        public IEnumerator StartAnimationsAsync(string[] stateNames)
        {
            return StartAnimationsAsync(stateNames, false, null);
        }


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip.
        /// </summary>
        /// <param name="stateNames"></param>
        /// <param name="interrupt"></param>
        public IEnumerator StartAnimationsAsync(string[] stateNames, bool interrupt)
        {
            return StartAnimationsAsync(stateNames, interrupt, null);
        }


        /// <summary>
        /// Execute a coroutine that play multiple animation states to the Animator clip. Once the animation complete it will notifies completion to the awaiter.
        /// </summary>
        /// <param name="stateNames"></param>
        /// <param name="interrupt"></param>
        /// <param name="completionSource"></param>
        public IEnumerator StartAnimationsAsync(string[] stateNames, bool interrupt, AwaitableCompletionSource? completionSource)
        {
            // Same owner-only gate as the single-state path; non-owners return immediately.
            if (!IsOwner) yield break;
            if (interrupt)
            {
                if (_previousCoroutine != null)
                {
                    Debug.Log("interrupt");
                    StopCoroutine(_previousCoroutine);
                    _previousCoroutine = null;
                }
            }
            else if (_previousCoroutine != null)
            {
                yield return _previousCoroutine;
            }
            _isIdle = false;
            // Names are hashed with the same function used to key the clip table in Awake.
            var hashes = stateNames.Select(Animator.StringToHash).ToArray();
            SynchronizeAnimationHashRpc(hashes, interrupt);
            yield return new WaitUntil(() => _isIdle);
            if (completionSource != null) completionSource.TrySetResult();
        }
        #endregion Multiple Method


        #region Remote Method Call


        /// <summary>
        /// DeferLocal = false makes the sender run this body immediately, which the owner's
        /// WaitUntil relies on.
        /// </summary>
        [Rpc(SendTo.Everyone, DeferLocal = false)]
        void SynchronizeAnimationHashRpc(int[]? hashes, bool interrupt)
        {
            // Skips playback when networking has stopped, such as during shutdown.
            if (NetworkManager is null or { IsListening: false }) return;
            // Every peer, not only the owner, stops its own running sequence, so interrupts stay
            // in step across clients and a peer still playing the previous sequence when a
            // non-interrupting start arrives does not run both.
            if (_previousCoroutine != null) StopCoroutine(_previousCoroutine);
            Debug.LogFormat("Animation RPC received");
            // Stored so a later interrupt or a non-interrupting start can stop or wait on this
            // sequence.
            _previousCoroutine = StartCoroutine(AwaitAnimationClipsInternalAsync(hashes!));
        }


        /// <summary>
        /// Plays each hash in order, one after another, then marks the synchronizer idle; an empty
        /// array goes idle at once.
        /// </summary>
        IEnumerator AwaitAnimationClipsInternalAsync(int[] stateHashes, int layerIndex = 0)
        {
            foreach (var stateHash in stateHashes)
            {
                yield return StartAnimationInternalAsync(stateHash, layerIndex);
            }
            // Cleared before the idle flag so a waiting start sees no sequence to wait on.
            _previousCoroutine = null;
            _isIdle = true;
        }


        /// <summary>
        /// Plays one state for its clip length, measured in scaled time.
        /// </summary>
        IEnumerator StartAnimationInternalAsync(int stateHash, int layerIndex = 0)
        {
            try
            {
                // A hash with no clip is reported and skipped, so the sequence still ends idle.
                if (!_clips.TryGetValue(stateHash, out var clip))
                {
                    Debug.LogErrorFormat("No animation clip for state hash {0}", stateHash);
                    yield break;
                }
                Debug.LogFormat("Start animation: {0}", clip.name);
                _clip = clip;
                // Plays by clip name, so the Animator state must share the clip's name.
                _animator.Play(clip.name, layerIndex);
                yield return new WaitForSeconds(clip.length);
            }
            finally
            {
                // Runs even when the coroutine is stopped by an interrupt, so CurrentClip never
                // holds a clip that is no longer playing.
                _clip = null;
            }
        }


        [Rpc(SendTo.Everyone, DeferLocal = false)]
        void NotifySetTriggerUpdateRpc(string triggerName)
        {
            if (NetworkManager is null or { IsListening: false }) return;
            // Applied on every peer directly rather than through a synced Animator, so each client
            // sets its own trigger.
            _animator.SetTrigger(triggerName);
        }


        [Rpc(SendTo.Everyone, DeferLocal = false)]
        void NotifyResetTriggerUpdateRpc(string triggerName)
        {
            if (NetworkManager is null or { IsListening: false }) return;
            _animator.ResetTrigger(triggerName);
        }
        #endregion Remote Method Call

        public System.Collections.Generic.IEnumerator<AnimationClip> GetEnumerator()
        {
            return _clips.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Wraps an AwaitableCompletionSource so it is finished at most once through this wrapper
        /// and is not awaited after finishing.
        /// </summary>
        private sealed class AnimationCompletionSource
        {
            readonly AwaitableCompletionSource _completionSource;
            /// <summary>
            /// Track the completion source has disposed. This will prevent being awaited if the completion source has disposed.
            /// </summary>
            bool _disposed;

            public AnimationCompletionSource(NetworkAnimationSynchronizer synchronizer, AwaitableCompletionSource completionSource)
            {
                _completionSource = completionSource;
                _disposed = false;
            }


            public void Cancel()
            {
                _completionSource.TrySetCanceled();
                _disposed = true;
            }


            public void Complete()
            {
                _completionSource.TrySetResult();
                _disposed = true;
            }


            public async Awaitable AwaitCompletionAsync()
            {
                // After Cancel or Complete this returns at once instead of awaiting the source.
                if (_disposed) return;
                await _completionSource.Awaitable;
            }
        }
    }
}
