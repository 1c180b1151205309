using System;
using System.Collections.Generic;
using Obriren.Entity.Player.Networks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Obriren.Entity
{
    /// <summary>
    ///     게임 내에 존재하는 엔티티(캐릭터, NPC 등)를 위한 베이스 캐릭터 클래스
    ///     해당 클래스는 이동, 공격 등의 행동과 애니메이션을 관리
    /// </summary>
    [RequireComponent(typeof(NetworkTransformSynchronizer))]
    public abstract class BaseNetworkEntity : NetworkBehaviour
    {
        /// <summary>
        ///     캐릭터의 위치 정보를 동기화하기 위한 컴포넌트
        ///     <see cref="NetworkTransformSynchronizer" /> 참조
        /// </summary>
        protected NetworkTransformSynchronizer _transform;

        /// <summary>
        ///     캐릭터의 공격 행위를 오너 및 다른 클라이언트에게 동기화
        /// </summary>
        [NonSerialized]
        protected BaseNetworkAttackSynchronizer _attackSynchronizer;

        /// <summary>
        ///     캐릭터의 애니메이션을 오너 및 다른 클라이언트에게 동기화
        /// </summary>
        [NonSerialized]
        protected BaseNetworkAnimationSynchronizer _animationSynchronizer;

        /// <summary>
        ///     캐릭터의 트랜스폼 정보를 제공
        ///     내부적으로 <see cref="NetworkTransformSynchronizer" /> 인스턴스를 반환
        /// </summary>
        public NetworkTransformSynchronizer Transform => _transform;

        /// <summary>
        /// Null until Awake runs; the instance comes from CreateNetworkAttackSynchronizer, so a
        /// subclass that returns null leaves this null.
        /// </summary>
        public BaseNetworkAttackSynchronizer AttackSynchronizer => _attackSynchronizer;

        public BaseNetworkAnimationSynchronizer AnimationSynchronizer => _animationSynchronizer;

        /// <summary>
        ///     <see cref="BaseNetworkEntity" /> 인스턴스가 생성될 때 호출
        /// </summary>
        protected virtual void Awake()
        {
            // 필요한 컴포넌트를 가져오는 작업
            _transform = GetComponent<NetworkTransformSynchronizer>();
            // The two factory calls run inside Awake, before any subclass constructor logic in
            // Awake overrides that follow base.Awake(), so implementations must not rely on fields
            // a subclass sets after calling base.
            _attackSynchronizer = CreateNetworkAttackSynchronizer();
            _animationSynchronizer = CreateNetworkAnimationSynchronizer();
        }

        /// <summary>
        ///     네트워크 오브젝트가 스폰될 때 호출
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // Base spawn handling runs first so that IsSpawned, IsOwner and related flags are set
            // before AfterEntitySpawned reads them.
            base.OnNetworkSpawn();
            AfterEntitySpawned();
        }

        /// <summary>
        ///     네트워크 오브젝트가 디스폰될 때 호출
        /// </summary>
        public override void OnNetworkDespawn()
        {
            // Base despawn handling runs before AfterEntityDespawned, so subclasses see the object
            // already leaving the network.
            base.OnNetworkDespawn();
            AfterEntityDespawned();
        }

        /// <summary>
        ///     엔티티가 스폰되었을 때 호출되는 추상 메서드
        ///     하위 클래스는 엔티티의 스폰에 대해 추가 처리가 필요할 경우 오버라이드
        /// </summary>
        protected abstract void AfterEntitySpawned();

        /// <summary>
        ///     엔티티가 디스폰되었을 때 호출되는 추상 메서드
        ///     하위 클래스는 엔티티의 디스폰에 대해 추가 처리가 필요할 경우 오버라이드
        /// </summary>
        protected abstract void AfterEntityDespawned();

        /// <summary>
        ///     캐릭터의 공격 행동을 오너 및 다른 클라이언트와 동기화하기 위한 객체를 생성하는 추상 메서드
        ///     <see cref="BaseNetworkEntity" /> 를 상속받은 하위 클래스는 공격 행동이
        ///     네트워크 상에서 동기화되도록 반드시 이 메서드를 구현.
        /// </summary>
        protected abstract BaseNetworkAttackSynchronizer CreateNetworkAttackSynchronizer();

        /// <summary>
        ///     캐릭터의 애니메이션이 재생되는 여부를 오너 및 다른 클라이언트와 동기화하기 위한 객체를 생성하는 추상 메서드
        ///     <see cref="BaseNetworkEntity" /> 를 상속받은 하위 클래스는 애니메이션이
        ///     네트워크 상에서 동기화되도록 반드시 이 메서드를 구현.
        /// </summary>
        protected abstract BaseNetworkAnimationSynchronizer CreateNetworkAnimationSynchronizer();

        /// <summary>
        /// Only Move commands are acted on here; every other CommandType is skipped. Several Move
        /// commands in one batch overwrite each other, so the last one wins.
        /// </summary>
        public virtual void HandleCommands(IEnumerable<CommandData> commands)
        {
            foreach (CommandData command in commands)
            {
                if (command.Type == CommandType.Move)
                {
                    // InputVelocity drops the value on non-owners, so commands routed to a
                    // non-owner have no effect.
                    _transform.InputVelocity(command.MoveDir);
                }
            }
        }
    }
}
