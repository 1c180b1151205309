/*
 * Destroys the animated GameObject as soon as its Animator leaves the state carrying this
 * behaviour.
 */
using UnityEngine;

namespace Obriren.Entity {
    public class DestroyEffect : StateMachineBehaviour {
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
            Destroy(animator.gameObject);
        }
    }
}
