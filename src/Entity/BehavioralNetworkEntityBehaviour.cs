/*
 * Base for networked entities that own a serialized list of actions and an attack-data modifier
 * pipeline. Awake fetches the required AttackDataModifierManager and wraps the action list in a
 * private manager that edits that same list in place. Attack runs the data through each modifier
 * in turn and then passes it to ReceiveAttackDataRpc. Separately, a trigger collider tagged
 * AttackRange hands its visualizer's attack data to OnAttackDataReceived, which subclasses
 * override. Spawn and Despawn wrap the NetworkObject calls with spawned-state and authority
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obriren.Entity.Actions;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AttackDataModifierManager))]
    public abstract partial class BehavioralNetworkEntityBehaviour : NetworkBehaviour, IBehavioralNetworkEntity, INetworkEntity
    {
        /// <summary>
        /// Serialized by reference so the inspector can hold concrete IEntityAction
        /// implementations. Awake hands this same list to the action manager, so adds and removes
        /// at runtime change it.
        /// </summary>
        [SerializeReference] private List<IEntityAction> _actions = new();

        private IAttackDataModifierManager _attackDataModifierManager;

        private IEntityActionManager _entityActionManager;

        NetworkObject INetworkEntity.NetworkObject => NetworkObject;

        /// <inheritdoc/>
        public GameObject GameObject
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => gameObject;
        }

        /// <inheritdoc/>
        public IAttackDataModifierManager AttackDataModifierManager
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackDataModifierManager;
        }

        /// <inheritdoc/>
        public IEntityActionManager EntityActionManager
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _entityActionManager;
        }

        /// <inheritdoc/>
        public virtual void Spawn()
        {
            // An object that is already spawned is skipped, so repeated calls do nothing.
            if (!IsSpawned)
            {
                NetworkObject.Spawn();
            }
        }

        /// <summary>
        ///     엔티티가 네트워크에 참여하는 클라이언트에 대해 공격을 수행합니다.
        /// </summary>
        /// <param name="attackData"><see cref="AttackData" /> 인스턴스</param>
        public virtual void Attack(AttackData attackData)
        {
            // Modifiers run in the manager's enumeration order and each gets the data by ref, so
            // later modifiers see earlier changes. The modified copy is what gets sent.
            foreach (IAttackDataModifier modifier in AttackDataModifierManager)
            {
                modifier.Modify(ref attackData);
            }

            ReceiveAttackDataRpc(attackData);
        }

        public virtual void Despawn()
        {
            // Only an authority (the server, or the owner in distributed authority) may despawn;
            // any other caller, an owning client included, just logs a warning and the object
            // stays spawned.
            if (HasAuthority)
            {
                NetworkObject.Despawn();
            }
            else
            {
                Debug.LogWarningFormat("Unknown operation: Cannot despawn network object");
            }
        }

        /// <summary>
        /// By default this only logs the attacker's entity id. Subclasses override it to react to a
        /// hit.
        /// </summary>
        protected virtual void OnAttackDataReceived(AttackData attackData)
        {
            Debug.LogFormat("Attack range entered: {0}", attackData.EntityId);
        }

        protected virtual void Awake()
        {
            // Until Awake runs, AttackDataModifierManager and EntityActionManager both return
            // null.
            _attackDataModifierManager = GetComponent<AttackDataModifierManager>().AssertNotNull();
            _entityActionManager = new InternalEntityActionManager(_actions);
        }

        /// <summary>
        /// Colliders without the AttackRange tag are ignored. A tagged collider that lacks an
        /// AttackRangeVisualizer logs a warning and is dropped.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (!other.CompareTag("AttackRange"))
            {
                return;
            }

            if (!other.TryGetComponent(out AttackRangeVisualizer attackRangeVisualizer))
            {
                Debug.LogWarning("AttackRangeVisualizer is missing");
                return;
            }

            OnAttackDataReceived(attackRangeVisualizer.AttackData);
        }

        private class InternalEntityActionManager : IEntityActionManager
        {
            private readonly List<IEntityAction> _actions;

            public InternalEntityActionManager(List<IEntityAction> actions)
            {
                _actions = actions;
            }

            public IReadOnlyList<IEntityAction> Actions
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => _actions;
            }

            public IEntityAction GetAction(string name)
            {
                // Returns the first action whose Name matches exactly, or null if none does. Any
                // later action with the same name is never found here.
                return _actions.FirstOrDefault(action => action.Name == name);
            }

            public void AddAction(IEntityAction action)
            {
                // List.Contains uses equality, so the same action is not added twice.
                if (_actions.Contains(action))
                {
                    return;
                }

                _actions.Add(action);
            }

            public void RemoveAction(IEntityAction action)
            {
                _actions.Remove(action);
            }

            public void RemoveIf(Predicate<IEntityAction> predicate)
            {
                _actions.RemoveAll(predicate);
            }
        }
    }
}
