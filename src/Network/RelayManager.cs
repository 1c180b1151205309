using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Obriren.Network
{
    /// <summary>
    /// Marked obsolete with error=true, so any remaining reference fails to compile; the class is
    /// kept only as reference.
    /// </summary>
    [Obsolete("더 이상 사용되지 않음", true)]
    public class RelayManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later duplicates destroy themselves, so Instance
        /// always points at the survivor.
        /// </summary>
        public static RelayManager Instance { get; private set; }
        
        /// <summary>
        /// Passed to AllocationUtils.ToRelayServerData for both host and client, so both sides use
        /// the same connection type.
        /// </summary>
        [SerializeField] private string _connectionType = "dtls";
        
        private Allocation _hostAllocation;
        private JoinAllocation _clientAllocation;
        private string _joinCode;
        
        // 서버(호스트) 생성 성공 시 발생할 이벤트
        public event Action<string> OnRelayHostCreated; // 조인 코드 전달
        
        // 클라이언트 연결 성공 시 발생할 이벤트
        public event Action OnRelayJoined;
        
        // 연결 실패 시 발생할 이벤트
        public event Action<Exception> OnRelayError;
        
        // 현재 릴레이 상태
        public bool IsHosting { get; private set; }
        /// <summary>
        /// A client counts as connected once JoinAllocationAsync returned, even before
        /// NetworkManager finishes connecting.
        /// </summary>
        public bool IsConnected => IsHosting || _clientAllocation != null;
        public string CurrentJoinCode => _joinCode;

        private void Awake()
        {
            // 싱글톤 패턴 구현
            if (Instance == null)
            {
                Instance = this;
                // Keeps the singleton and its allocation state alive across scene loads.
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// 릴레이 서버(호스트)를 시작합니다.
        /// </summary>
        /// <param name="maxPlayer">최대 플레이어 수 + 호스트 = max + 1</param>
        /// <returns>조인 코드 또는 실패 시 null</returns>
        public async Task<string> StartHostWithRelayAsync(int maxPlayer)
        {
            // Failures surface as a null return plus OnRelayError, never as a thrown exception.
            try
            {
                // Unity Services 인증 확인
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    Debug.LogError("인증이 필요합니다. Unity Services에 로그인해주세요.");
                    return null;
                }

                // 릴레이 할당 생성 (호스트용)
                _hostAllocation = await RelayService.Instance.CreateAllocationAsync(maxPlayer);
                
                // 클라이언트가 사용할 조인 코드 가져오기
                _joinCode = await RelayService.Instance.GetJoinCodeAsync(_hostAllocation.AllocationId);
                
                // NetworkManager에 릴레이 데이터 설정
                SetupHostTransport();
                
                // 기존 서버 시작 로직과 동일하게 호스트로 시작
                bool hostStarted = NetworkManager.Singleton.StartHost();
                // If StartHost fails, the allocation and join code stay stored while IsHosting
                // remains false.
                if (!hostStarted)
                {
                    throw new Exception("NetworkManager 호스트 시작 실패");
                }
                
                // Set only after StartHost succeeds, so listeners of OnRelayHostCreated see
                // IsHosting already true.
                IsHosting = true;
                OnRelayHostCreated?.Invoke(_joinCode);
                
                Debug.Log($"릴레이 호스트 시작 성공. 조인 코드: {_joinCode}");
                return _joinCode;
            }
            catch (RelayServiceException e)
            {
                Debug.LogError($"릴레이 서비스 오류: {e.Message}");
                OnRelayError?.Invoke(e);
                return null;
            }
            catch (Exception e)
            {
                Debug.LogError($"릴레이 호스트 생성 실패: {e.Message}");
                OnRelayError?.Invoke(e);
                return null;
            }
        }

        /// <summary>
        /// 조인 코드로 릴레이 클라이언트 연결을 시작합니다.
        /// </summary>
        /// <param name="joinCode">호스트가 제공한 조인 코드</param>
        /// <returns>연결 성공 여부</returns>
        public async Task<bool> StartClientWithRelayAsync(string joinCode)
        {
            try
            {
                // Unity Services 인증 확인
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    Debug.LogError("인증이 필요합니다. Unity Services에 로그인해주세요.");
                    return false;
                }

                if (string.IsNullOrEmpty(joinCode))
                {
                    Debug.LogError("조인 코드가 필요합니다.");
                    return false;
                }

                // 릴레이 할당 참가
                _clientAllocation = await RelayService.Instance.JoinAllocationAsync(joinCode);
                
                // NetworkManager에 릴레이 데이터 설정
                SetupClientTransport();
                
                // 기존 클라이언트 시작 로직과 동일
                bool clientStarted = NetworkManager.Singleton.StartClient();
                // A start failure clears _clientAllocation, so IsConnected does not report true.
                if (!clientStarted)
                {
                    _clientAllocation = null;
                    throw new Exception("NetworkManager 클라이언트 시작 실패");
                }
                
                OnRelayJoined?.Invoke();
                Debug.Log($"릴레이 클라이언트 연결 성공. 조인 코드: {joinCode}");
                return true;
            }
            catch (RelayServiceException e)
            {
                Debug.LogError($"릴레이 서비스 오류: {e.Message}");
                OnRelayError?.Invoke(e);
                return false;
            }
            catch (Exception e)
            {
                Debug.LogError($"릴레이 클라이언트 연결 실패: {e.Message}");
                OnRelayError?.Invoke(e);
                return false;
            }
        }

        /// <summary>
        /// 호스트용 릴레이 전송 설정
        /// </summary>
        private void SetupHostTransport()
        {
            var transport = NetworkManager.Singleton.GetComponent<UnityTransport>();
            var relayServerData = AllocationUtils.ToRelayServerData(_hostAllocation, _connectionType);
            transport.SetRelayServerData(relayServerData);
            
            Debug.Log("호스트 릴레이 전송 설정 완료");
        }

        /// <summary>
        /// 클라이언트용 릴레이 전송 설정
        /// </summary>
        private void SetupClientTransport()
        {
            var transport = NetworkManager.Singleton.GetComponent<UnityTransport>();
            var relayServerData = AllocationUtils.ToRelayServerData(_clientAllocation, _connectionType);
            transport.SetRelayServerData(relayServerData);
            
            Debug.Log("클라이언트 릴레이 전송 설정 완료");
        }

        /// <summary>
        /// 릴레이 연결을 종료합니다.
        /// </summary>
        public void DisconnectRelay()
        {
            try
            {
                // Shutdown is skipped when nothing is listening, but the stored state is cleared
                // either way.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
                {
                    NetworkManager.Singleton.Shutdown();
                }
                
                _hostAllocation = null;
                _clientAllocation = null;
                _joinCode = null;
                IsHosting = false;
                
                Debug.Log("릴레이 연결 해제 완료");
            }
            catch (Exception e)
            {
                Debug.LogError($"릴레이 연결 해제 실패: {e.Message}");
            }
        }

        /// <summary>
        /// Runs on scene unload, duplicate destruction or quit; only the singleton tears down the
        /// networking session.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) DisconnectRelay();
        }
    }
}
