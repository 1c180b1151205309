/*
 * Keeps a single Unity Authentication helper alive across scene loads and wraps Unity Services
 * startup, anonymous sign-in, nickname update and sign-out. Start begins service initialization on
 * its own, and sign-in, nickname and sign-out calls go through AuthenticationService.Instance, so
 * they depend on that initialization having finished. IsAuthenticated is set only by
 * SignInAnonymously and SignOut, and it sits beside the service's own IsSignedIn flag.
 * Initialization and sign-in failures are logged, not thrown, so callers see a failed sign-in only
 * as IsAuthenticated staying false.
 */
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace Obriren.Network
{
    public class AuthenticationManager : MonoBehaviour
    {
        #region Singleton
        /// <summary>
        /// Set by the first instance to reach Awake; any later copy destroys its own GameObject, so
        /// Instance keeps pointing at the survivor.
        /// </summary>
        public static AuthenticationManager Instance { get; private set; }
        #endregion

        #region Public
        /// <summary>
        /// Only this class sets this flag: true after a sign-in completes, false after SignOut.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        #endregion

        #region Private unity

        private void Awake()
        {
            // First-come rule: when a scene reloads with another copy of this object, the new copy
            // is destroyed and the persistent one stays.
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

        /// <summary>
        /// async void lets Start return before initialization ends, so code that signs in from
        /// another Start can run before UnityServices is ready.
        /// </summary>
        private async void Start()
        {
            await InitializeUnityServices();
        }
        #endregion

        #region Public

        public async Task InitializeUnityServices()
        {
            try
            {
                await UnityServices.InitializeAsync();
            }
            catch (Exception e)
            {
                // The exception is swallowed after logging, so awaiting callers continue as if
                // initialization had succeeded.
                Debug.LogError($"Unity Services 초기화 실패: {e.Message}");
            }
        }

        public async Task SignInAnonymously()
        {
            // Checks both the local flag and the service's flag, so an already active session is
            // not signed in twice.
            if (IsAuthenticated || AuthenticationService.Instance.IsSignedIn)
            {
                Debug.Log("이미 인증된 상태입니다.");
                return;
            }

            try
            {
                if (AuthenticationService.Instance.SessionTokenExists)
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }
                else
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }

                // Reached only when the awaited sign-in did not throw, so the flag never turns
                // true on a failed attempt.
                IsAuthenticated = true;
                Debug.Log($"익명 로그인 성공! Player ID: {AuthenticationService.Instance.PlayerId}");
            }
            catch (AuthenticationException e)
            {
                // Both catch blocks only log, leaving IsAuthenticated false; exception types other
                // than these two still reach the caller.
                Debug.LogError($"인증 실패: {e.Message}");
            }
            catch (RequestFailedException e)
            {
                Debug.LogError($"요청 실패: {e.Message}");
            }
        }

        public async Task SetNickname(string nickname)
        {
            // No try/catch here, so a failed update throws to the awaiting caller; the read that
            // follows passes true to fetch the stored name again after the update.
            await AuthenticationService.Instance.UpdatePlayerNameAsync(nickname);
            await AuthenticationService.Instance.GetPlayerNameAsync(true);
        }

        public void SignOut()
        {
            AuthenticationService.Instance.SignOut();
            // Cleared right after the service sign-out, so a later SignInAnonymously passes the
            // already-signed-in check and tries again.
            IsAuthenticated = false;

            Debug.Log("로그아웃 완료");
        }
        #endregion
    }

}
