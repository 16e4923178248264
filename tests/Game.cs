/*
 * Each test starts from one shared game host, and only the first call to Start builds it. That
 * first call points XDG_DATA_HOME and Application.dataPath at new temp folders and marks the
 * server active. It then starts the plug-in through the loader, loads content, steps the host once
 * and records every config entry's value. Every call then resets the host, local users, chat, the
 * server flag and the plug-in's enabled state, writes the recorded values back and clears recorded
 * exceptions. Hosting, BeginRun and Setting rely on that prepared state, so Start must come first
 * in a test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualityOfRoR2.Tests
{
    /// <summary>
    /// The host's part for the tests: the loader starts the plug-in once, as in a game session, and
    /// the game's content loads after it. Each test then begins on an empty scene, hosting, with
    /// every setting back at its default.
    /// </summary>
    internal static class Game
    {
        private static QualityPlugin plugin;
        /// <summary>
        /// Keyed by the entry object and filled only on the first Start, so values a test changes
        /// never become the defaults restored for the next test.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> defaults = new Dictionary<ConfigEntryBase, object>();

        internal static QualityPlugin Start()
        {
            // Unity's object test makes this true when the plug-in is null or has been destroyed,
            // and only then is the one-time setup run again.
            if (!plugin)
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp.Folder());
                Application.dataPath = Temp.Folder();
                NetworkServer.active = true;
                // Single throws unless the loader returns exactly one plug-in from the test
                // assembly.
                plugin = (QualityPlugin)Chainloader.Start(typeof(QualityPlugin).Assembly).Single();
                ContentManager.Load();
                Host.Step();
                // The snapshot is taken after content has loaded and the host has stepped, so it
                // holds the values present at that point.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in plugin.Config)
                    defaults[pair.Value] = Value(pair.Value);
            }
            Host.Reset();
            LocalUserManager.ClearUsers();
            Chat.Clear();
            NetworkServer.active = true;
            plugin.enabled = true;
            foreach (KeyValuePair<ConfigEntryBase, object> pair in defaults)
                pair.Key.GetType().GetProperty("Value").SetValue(pair.Key, pair.Value);
            // Cleared after every reset step, so nothing recorded earlier or during the reset
            // reaches a test's Assert.Empty check.
            Host.Exceptions.Clear();
            return plugin;
        }

        /// <summary>Hosts a lobby with one local player, who does not carry the owner's id.</summary>
        internal static NetworkUser Hosting(string profile = null)
        {
            NetworkManagerSystem.StartHost();
            // Without a given profile, a fresh GUID file name gives each hosting its own profile.
            LocalUser user = LocalUserManager.AddUser(new UserProfile { fileName = profile ?? Guid.NewGuid().ToString("N"), name = "Host" });
            return NetworkManagerSystem.AddPlayer(user, 76561190000000001UL);
        }

        internal static Run BeginRun(RuleBook rules = null, ulong seed = 7UL, string mode = "ClassicRun")
        {
            NetworkManagerSystem.StartHost();
            // The game mode is looked up by name, with an empty RuleBook by default, and the fixed
            // default seed of 7 makes runs repeatable.
            NetworkSession.instance.BeginRun(GameModeCatalog.GetGameModePrefabComponent(GameModeCatalog.FindGameModeIndex(mode)), rules ?? new RuleBook(), seed);
            Host.Step(3);
            return Run.instance;
        }

        internal static object Value(ConfigEntryBase entry) => entry.GetType().GetProperty("Value").GetValue(entry);

        internal static ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)plugin.Config.First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;
    }

    internal static class Temp
    {
        internal static string Folder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call makes a new folder
            // under qor-tests.
            string folder = Path.Combine(Path.GetTempPath(), "qor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
