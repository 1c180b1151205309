using UnityEngine;

namespace Obriren.Entity
{
    public delegate void Skill1Use();

    public delegate void Skill2Use();

    public delegate void OnUltimateSkillUse();

    /// <summary>
    /// Receives the entity's input velocity.
    /// </summary>
    public delegate void NetworkTransformChange(Vector2 velocity);
}
