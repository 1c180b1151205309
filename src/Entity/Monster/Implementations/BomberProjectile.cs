/*
 * Animates a falling bomb and deals its damage on landing. Start lowers the child sprite from
 * speed times duration above its starting point down to that point. At the same time, a parallel
 * coroutine on the server issues a delayed area attack timed to the landing. Once the fall and
 * that coroutine have both finished, the explosion animation plays and the object despawns.
 */
using System.Collections;
using Obriren.Entity.Animation;
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    public class BomberProjectile : BehavioralNetworkEntityBehaviour
    {
        [SerializeField] [Min(0.01f)] private float _fallingSpeed;

        [SerializeField] [Min(0.01f)] private float _fallingDuration;

        private SpriteRenderer _spriteRenderer;

        private NetworkAnimationSynchronizer _animationSynchronizer;

        /// <summary>
        /// Set by Bind before the network spawn, and read only on the server when the landing
        /// attack is built.
        /// </summary>
        private Bomber _bomber;

        public void Bind(Bomber bomber)
        {
            _bomber = bomber;
        }

        protected override void Awake()
        {
            base.Awake();

            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            _animationSynchronizer = GetComponent<NetworkAnimationSynchronizer>();
        }

        private IEnumerator Start()
        {
            var spriteTransform = _spriteRenderer.transform;
            var position = spriteTransform.position;

            var spritePosition = position;
            
            // Started before the fall so that its wait overlaps the fall instead of following it.
            var attackCoroutine = StartCoroutine(AttackOnLanding());

            // Start height is speed times duration above the impact point, e.g. speed 4 and
            // duration 1.5 give 6 above it; the fall ends at the impact point.
            spritePosition.y += _fallingSpeed * _fallingDuration;
            
            var time = 0.0f;

            while (time < _fallingDuration)
            {
                // The interpolation factor runs from 0 toward 1 over the duration. For example,
                // with duration 1.5 the sprite is halfway down at time 0.75.
                var nextSpritePosition = Vector3.Lerp(spritePosition, position, time / _fallingDuration);
                
                spriteTransform.position = nextSpritePosition;
                
                time += Time.deltaTime;
                
                yield return new WaitForFixedUpdate();
            }

            // Waiting on the Coroutine handle holds the explosion until the attack has been
            // issued. On clients this ends at once, since they skip the attack.
            yield return attackCoroutine;

            yield return _animationSynchronizer.StartAnimationAsync("explosion", true);
            
            Despawn();
            
            yield break;

            IEnumerator AttackOnLanding()
            {
                if (IsServer)
                {
                    // Waits the duration minus the attack's 0.5 delay so damage lands with the
                    // sprite. For example, duration 1.5 waits 1.0 and the attack resolves at 1.5;
                    // a duration of 0.5 or less gives no real wait.
                    yield return new WaitForSeconds(_fallingDuration - 0.5f);
                    
                    _bomber.Attack(_bomber.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xxs,
                        Position = position,
                        Scale = new Vector2(2.0f, 2.0f),
                        Damage = _bomber.AttackPoint,
                        Delay = 0.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.2f,
                        IsLocal = false,
                        ShowsDelay = true
                    }, false));
                }
            }
        }
    }
}
