// Stand-in for the game: teams (TeamIndex, TeamMask, TeamComponent membership lists, TeamFilter).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The game's TeamIndex also has Lunar and Void before Count; here Count is 3, so masks,
    /// GetEnemyTeams and the member lists cover only Neutral, Player and Monster.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count }

    public struct TeamMask
    {
        public byte a;
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a |= (byte)(1 << (int)team); }
        // Every team but the given one and Neutral.
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            for (var t = TeamIndex.Player; t < TeamIndex.Count; t++) if (t != team) mask.AddTeam(t);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = new List<TeamComponent>[(int)TeamIndex.Count];
        static readonly ReadOnlyCollection<TeamComponent> none = new List<TeamComponent>().AsReadOnly();
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        bool listed;
        public CharacterBody body { get; private set; }
        public TeamIndex teamIndex { get => _teamIndex; set { List(false); _teamIndex = value; List(isActiveAndEnabled); } }
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => team >= 0 && team < TeamIndex.Count && members[(int)team] != null ? members[(int)team].AsReadOnly() : none;
        void List(bool on)
        {
            if (on == listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            var list = members[(int)_teamIndex] ??= new List<TeamComponent>();
            if (on) list.Add(this); else list.Remove(this);
            listed = on;
        }
        void Awake() => body = GetComponent<CharacterBody>();
        void OnEnable() => List(true);
        void OnDisable() => List(false);
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
