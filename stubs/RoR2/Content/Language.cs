// Stand-in for the game's language tokens, application load event, legacy resource paths and network mod list.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoR2
{
    public class Language
    {
        readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);
        public static Language currentLanguage { get; } = new Language();
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static bool IsTokenInvalid(string token) => string.IsNullOrEmpty(token) || GetString(token) == token;
        public string GetLocalizedStringByToken(string token) => global::On.RoR2.Language.GetLocalizedStringByTokenChain((self, t) => self.GetLocalizedStringByTokenPlain(t))(this, token);
        string GetLocalizedStringByTokenPlain(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
        internal static void Register(string path, UnityEngine.Object asset) => assets[path] = asset;
        /// <summary>
        /// Only assets passed to Register can be loaded in this stub; the game's LegacyResourcesAPI
        /// loads its assets from the game's own content.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => path != null && assets.TryGetValue(path, out var a) && a is T t && t ? t : null;
    }

    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList { get; set; } = Enumerable.Empty<string>();
    }
}
