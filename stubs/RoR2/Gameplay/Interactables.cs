// Stand-in for the game: interactables (Interactor, PurchaseInteraction, shrine of healing, chests, option and roulette
// chests, barrels), pickups and ModelLocator. Buying a chest opens it through its state machine; buying a shrine adds a stack.
using System;
using EntityStates.Barrel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Interactor hands a use to every IInteractable on the object. A purchase charges the
    /// activator's master, turns itself off, and starts the opening state on a chest or roulette
    /// chest. A healing shrine stays available until its purchase count reaches maxPurchaseCount,
    /// two by default.
    /// </summary>
    public interface IInteractable { void OnInteractionBegin(Interactor activator); }

    public class Interactor : MonoBehaviour
    {
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (interactableObject) foreach (var interactable in interactableObject.GetComponents<IInteractable>()) interactable.OnInteractionBegin(this);
        }
    }

    // A purchase takes the cost from the activator's master money and makes the object unavailable.
    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public int cost;
        public bool available = true;
        public void SetAvailable(bool newAvailable) => available = newAvailable;
        public void OnInteractionBegin(Interactor activator)
        {
            if (!available || !activator) return;
            var body = activator.GetComponent<CharacterBody>(); var master = body ? body.master : null;
            if (cost > 0) { if (!master || master.money < cost) return; master.money -= (uint)cost; }
            available = false;
            var machine = GetComponent<EntityStateMachine>();
            if (machine && GetComponent<RouletteChestController>()) machine.SetNextState(new RouletteChestController.Opened());
            else if (machine && (GetComponent<ChestBehavior>() || GetComponent<OptionChestBehavior>())) machine.SetNextState(new Opening());
            var shrine = GetComponent<ShrineHealingBehavior>(); if (shrine) shrine.AddShrineStack(activator);
        }
    }

    public class ShrineHealingBehavior : MonoBehaviour
    {
        public static event Action<ShrineHealingBehavior, Interactor> onActivated;
        public int maxPurchaseCount = 2;
        public int purchaseCount { get; private set; }
        public void AddShrineStack(Interactor activator)
        {
            purchaseCount++;
            var purchase = GetComponent<PurchaseInteraction>(); if (purchase) purchase.SetAvailable(purchaseCount < maxPurchaseCount);
            onActivated?.Invoke(this, activator);
        }
    }

    public class ChestBehavior : MonoBehaviour { }
    public class OptionChestBehavior : MonoBehaviour { }
    public class RouletteChestController : MonoBehaviour { public class Opened : EntityStates.EntityState { } }

    // A barrel opens once when used.
    public class BarrelInteraction : MonoBehaviour, IInteractable
    {
        bool opened;
        public void OnInteractionBegin(Interactor activator)
        {
            var machine = GetComponent<EntityStateMachine>();
            if (!opened && machine) { opened = true; machine.SetNextState(new Opening()); }
        }
    }

    public class GenericPickupController : MonoBehaviour { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }
}
