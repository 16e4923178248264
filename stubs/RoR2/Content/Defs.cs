// Stand-in for the game's content definitions: items, tiers, buffs, effects, survivors, skills, scenes, difficulties, rules, endings, pickups.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    public enum ItemTag { Utility = 3, OnKillEffect = 4 }
    public enum BuffIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum GameEndingIndex { Invalid = -1 }
    public enum SceneType { Invalid = -1, Stage = 1, Cutscene = 2 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public class ItemDef : ScriptableObject
    {
        [SerializeField] private ItemTierDef _itemTierDef = null;
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public bool hidden, canRemove = true;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : ItemTier.NoTier;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public bool canStack;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectDef(GameObject prefab) { this.prefab = prefab; prefabName = prefab ? prefab.name : null; }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken;
        public GameObject bodyPrefab;
        public float desiredSortPosition;
        public bool hidden;
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
        public bool isOfflineScene;
    }

    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public bool isWin;
    }

    public class DifficultyDef
    {
        public float scalingValue;
        public string descriptionToken, nameToken;
        public Color color;
        Sprite icon;
        /// <summary>
        /// The icon here is a blank 32 by 32 texture made on the first call and then cached, unlike
        /// the game's DifficultyDef, which loads its icon from an asset path.
        /// </summary>
        public Sprite GetIconSprite() => icon ? icon : icon = Sprite.Create(new Texture2D(32, 32) { name = nameToken }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        public DifficultyDef(float scalingValue, string nameToken, string descriptionToken, Color color)
        { this.scalingValue = scalingValue; this.nameToken = nameToken; this.descriptionToken = descriptionToken; this.color = color; }
    }

    public class RuleCategoryDef
    {
        public Color color = Color.white;
        public List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleDef
    {
        public string globalName;
        public int globalIndex, defaultChoiceIndex;
        public List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public RuleDef(string globalName) => this.globalName = globalName;
        public RuleChoiceDef AddChoice(string choiceName, string tooltipNameToken, string tooltipBodyToken)
        {
            var c = new RuleChoiceDef { ruleDef = this, globalName = globalName + "." + choiceName, localIndex = choices.Count, tooltipNameToken = tooltipNameToken, tooltipBodyToken = tooltipBodyToken };
            choices.Add(c); return c;
        }
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string globalName, tooltipNameToken, tooltipBodyToken;
        public int globalIndex, localIndex;
        public bool excludeByDefault;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
    }

    public readonly struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) => this.value = value < 0 ? -1 : value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public Sprite iconSprite;
    }
}

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }

    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool cancelSprintingOnActivation = true, forceSprintDuringState;
        public bool IsAlreadyInState(GenericSkill skill) => skill && skill.stateMachine && skill.stateMachine.state != null && skill.stateMachine.state.GetType() == activationState.stateType;
    }
}
