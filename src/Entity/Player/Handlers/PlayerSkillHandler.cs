/*
 * Casts the skills of the ability set held by PlayerCombatRuntime, from owner input or from server
 * calls. Each cast spawns the slot's prefab at the player's position and rotation and starts that
 * slot's cooldown, which the server counts down in FixedUpdate.
 */
using Obriren.Utility.Messages;
using Obriren.Entity.Player.Data;
using UnityEngine;

namespace Obriren.Entity.Player.Handlers
{
    public sealed class PlayerSkillHandler : ActionHandlerBase
    {
        PlayerCombatRuntime _combat;
        float[] _cd;            // [0]=skill1 [1]=skill2 [2]=ult

        void Awake()
        {
            _combat = GetComponent<PlayerCombatRuntime>();
            _cd = new float[3];
        }

        public override void OnReceiveMessage(string messageName, PlayerInputMessage msg)
        {
            if (!IsMine(msg)) return;
            // Each pressed flag is checked separately, so one message can cast several skills.
            if (msg.Skill1Pressed) TryCast(0, _combat.Skills.skill1);
            if (msg.Skill2Pressed) TryCast(1, _combat.Skills.skill2);
            if (msg.UltPressed) TryCast(2, _combat.Skills.ultimate);
        }

        private void TryCast(int idx, AbilitySet.SkillSlot slot)
        {
            // An empty slot, or one still cooling down, is skipped without any feedback.
            if (slot.prefab == null || _cd[idx] > 0f) return;
            Instantiate(slot.prefab, transform.position, transform.rotation);
            _cd[idx] = slot.cooldown;
        }

        void FixedUpdate()
        {
            if (!IsServer) return;
            for (int i = 0; i < _cd.Length; i++)
                if (_cd[i] > 0f) _cd[i] -= Time.fixedDeltaTime;
        }

        /// <summary>Викликати з серверного коду (абілка/boss).</summary>
        public void TriggerSkill(int idx)
        {
            if (!IsServer) return;
            // Indexes outside 0 to 2 do nothing.
            switch (idx)
            {
                case 0: TryCast(0, _combat.Skills.skill1); break;
                case 1: TryCast(1, _combat.Skills.skill2); break;
                case 2: TryCast(2, _combat.Skills.ultimate); break;
            }
        }
    }
}
