using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Entity
{
    /// <summary>
    /// Something a champion can interact with; of those in reach, the highest priority shows its UI
    /// and takes the interaction.
    /// </summary>
    public interface IInteraction
    {
        int InteractionPriority { get; }

        bool CanInteract { get; }

        void SetInteractionUiVisible(bool isVisible);

        bool TryInteraction(InputAction.CallbackContext ctx, GameObject interactor);
    }
}
