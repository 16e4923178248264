// Stand-in for the game: entity states (EntityState and its lifecycle, SerializableEntityStateType)
// and the states the plug-in names: Idle, chest and barrel states, Drifter salvage and tinker, Croco's disease shot.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    [Serializable] public struct SerializableEntityStateType
    {
        Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType; }
        public Type stateType { get => type; set => type = value; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        internal static EntityState Create(Type stateType) => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }

    public class Idle : EntityState { }
}

namespace EntityStates.Barrel
{
    // A chest or barrel opens over one second, then stays opened until it is closed again by a reset.
    public class Opening : EntityState
    {
        public static float duration = 1f;
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= duration) outer.SetNextState(new Opened()); }
    }
    public class Opened : EntityState { }
    public class Closing : EntityState { }
}

namespace EntityStates.Croco
{
    public class FireDiseaseProjectile : EntityState { public static float procCoefficient = 1f; }
}

namespace EntityStates.Drifter
{
    // Salvage spills itemsToDrop temporary common items into the body's inventory when it ends.
    public class Salvage : EntityState
    {
        public static float duration = 1f;
        int itemsToDrop = 2;
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= duration) outer.SetNextState(new Idle()); }
        public override void OnExit()
        {
            var inventory = characterBody ? characterBody.inventory : null;
            var pool = Run.instance ? Run.instance.availableTier1DropList : null;
            if (!inventory || pool == null || pool.Count == 0) return;
            for (int i = 0; i < itemsToDrop; i++)
            {
                var pickup = PickupCatalog.GetPickupDef(pool[Run.instance.treasureRng.RangeInt(0, pool.Count)]);
                if (pickup != null && pickup.itemIndex != ItemIndex.None) inventory.GiveItemTemp(pickup.itemIndex, 1f);
            }
        }
    }
    public class CastTinker : EntityState { }
}

namespace EntityStates.Toolbot
{
    public class AimStunDrone : EntityState { }
}
