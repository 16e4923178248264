using QualityOfRoR2.Expansion;
using RoR2;
using RoR2.Skills;
using System.Linq;

namespace QualityOfRoR2
{
    /// <summary>Optional request API for Ancient Scepter's skill bridge.</summary>
    public static class AncientScepterCompatibility
    {
        public static bool BridgeLoaded { get; private set; }

        /// <summary>Adds the bridge entry to the network mod list once.</summary>
        public static void EnableBridge()
        {
            // Repeated calls return here, so the bridge entry is appended to networkModList at
            // most once.
            if (BridgeLoaded) return;
            BridgeLoaded = true;
            // Concatenates rather than replaces, so entries already in the list stay.
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList
                .Concat(new[] { "belnelin.qualityofror2.scepterbridge;1.4.0" });
        }
        public static ItemDef ScepterItem => AncientContent.Scepter;

        /// <summary>Registers a concrete skill variant.</summary>
        public static bool RegisterSkill(SkillDef upgrade, string bodyName, SkillSlot slot, int variant)
            => RegisteredAncientSkills.Register(upgrade, bodyName, slot, variant, null);

        /// <summary>Registers a selectable alternate as a distinct target for an original skill.</summary>
        public static bool RegisterSkill(SkillDef upgrade, string bodyName, SkillDef original)
            => original && RegisteredAncientSkills.Register(
                upgrade, bodyName, SkillSlot.None, -1, original);
    }
}
