/*
 * Asset that holds the indexed hit-area sprites and the prefabs for range visualizers, hit effects
 * and damage text, and spawns them for an attack.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Obriren.Entity
{
    [CreateAssetMenu(fileName = "AttackRangeVisualizerSet", menuName = "Obriren/Attack/AttackRangeVisualizerSet")]
    public class AttackRangeVisualizerSet : ScriptableObject, IEnumerable<Sprite>
    {
        [SerializeField]
        private List<Sprite> _spriteIndices;
        [SerializeField]
        private AttackRangeVisualizer _attackRangeVisualizer;
        [SerializeField]
        private HitVfxEffectAnimator _hitVfxEffectAnimator;
        [SerializeField]
        private DamageTextVfxEffectVisualizer _damageTextVfxEffectVisualizer;
        
        /// <summary>
        /// Uses a plain list index, so an index outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Sprite this[int index] => _spriteIndices[index];

        public HitVfxEffectAnimator HitVfxEffectAnimator => _hitVfxEffectAnimator;

        public DamageTextVfxEffectVisualizer DamageTextVfxEffectVisualizer => _damageTextVfxEffectVisualizer;

        public AttackRangeVisualizer Spawn(AttackData attackData)
        {
            // The attack's rotation is negated about Y, so a Rotation of 90 gives a Y angle of
            // -90.
            AttackRangeVisualizer visualizer =
                Instantiate(_attackRangeVisualizer, attackData.Position, Quaternion.Euler(0, -attackData.Rotation, 0));
            visualizer.BindAttackData(attackData);
            // AttackTypeHash is used as the list position of the sprite.
            visualizer.BindSprite(this[attackData.AttackTypeHash]);
            return visualizer;
        }
        
        public void SpawnVfxEffects(AttackData attackData)
        {
            // Uses the attack's own position as the spawn point.
            SpawnVfxEffects(attackData, attackData.Position);
        }
        
        public void SpawnVfxEffects(AttackData attackData, Vector3 position)
        {
            // One hit animator is created per animation name, so an empty array leaves only the
            // damage text.
            foreach (string animationName in attackData.HitVfxEffectAnimations)
            {
                HitVfxEffectAnimator animator = Instantiate(
                    _hitVfxEffectAnimator,
                    position,
                    Quaternion.identity);
                animator.Bind(animationName, attackData.Position);
            }
            
            // Exactly one damage text is spawned per call, showing the attack's Damage.
            DamageTextVfxEffectVisualizer damageTextVisualizer = Instantiate(
                _damageTextVfxEffectVisualizer,
                position,
                Quaternion.identity);
            damageTextVisualizer.Bind(attackData.Damage);
        }
        
        public IEnumerator<Sprite> GetEnumerator()
        {
            return _spriteIndices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
