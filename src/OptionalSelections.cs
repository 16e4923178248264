/*
 * Persists per-game-mode run choices, covering difficulty and artifact rules, as JSON in a
 * per-profile folder. SelectionStore loads the primary file, falls back to its .bak copy and then
 * to an empty document; loading drops null, duplicate and irrelevant entries and upgrades version
 * 1 to version 2. Remember edits the in-memory document and marks it Dirty, and Flush later writes
 * it through a temporary file that replaces the primary. A file with an unsupported version sets a
 * flag that blocks every later edit and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace QualityOfRoR2
{
    [Serializable]
    internal sealed class SavedChoice
    {
        // Difficulty or an "Artifacts." rule only.
        public string rule;
        /// <summary>
        /// In version-1 files an artifact choice ending in ".Off" is replaced by NeutralChoice when
        /// loaded.
        /// </summary>
        public string choice;
    }

    [Serializable]
    internal sealed class SavedMode
    {
        public string mode;
        public List<SavedChoice> choices=new List<SavedChoice>();
    }

    [Serializable]
    internal sealed class SelectionDocument
    {
        /// <summary>
        /// Read accepts only versions 1 and 2; 2 is what gets written.
        /// </summary>
        public int version=2;
        public List<SavedMode> modes=new List<SavedMode>();
    }

    internal sealed class SelectionStore
    {
        internal readonly string Path;
        private bool protectedFile;
        private bool damagedPrimary;

        /// <summary>
        /// The value written in place of version-1 artifact choices that end in ".Off".
        /// </summary>
        internal const string NeutralChoice = "@neutral";
        internal SelectionDocument Document {get;private set;}
        internal bool Dirty {get;private set;}

        /// <summary>
        /// A null rule yields false; the prefix check is ordinal, so case must match exactly.
        /// </summary>
        internal static bool Relevant(string rule)
        {
            return rule=="Difficulty" || (rule!=null && rule.StartsWith("Artifacts.",StringComparison.Ordinal));
        }

        /// <summary>
        /// The folder name is the first 24 hex characters of the SHA-256 of the UTF-8 profile name,
        /// lowercased, under local application data.
        /// </summary>
        internal static string ProfileDirectory(string profile)
        {
            string hash;
            using(SHA256 sha=SHA256.Create())
                hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile))).Replace("-","").Substring(0,24).ToLowerInvariant();
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belnelin", "QualityOfRoR2", hash);
        }

        internal SelectionStore(string directory)
        {
            Path=System.IO.Path.Combine(directory, "RunPreferences.json");
            // Primary first, then the .bak left by File.Replace, then a fresh empty document.
            Document=Read(Path) ?? Read(Path+".bak") ?? new SelectionDocument();
        }

        private SelectionDocument Read(string file)
        {
            // A missing file returns null without marking the primary damaged, so a first run is
            // not treated as damage.
            if(!File.Exists(file)) return null;
            try
            {
                string json=File.ReadAllText(file);
                SelectionDocument document=JsonUtility.FromJson<SelectionDocument>(json);
                if(document!=null && document.version!=1 && document.version!=2)
                {
                    // The flag is set before throwing, so Remember and Flush stay inert and the
                    // unsupported file is never overwritten, even if the .bak loads.
                    protectedFile=true;
                    throw new InvalidDataException("Unsupported preferences version; original file preserved.");
                }
                // The raw text must contain a "modes" key, since a parsed document can hold an
                // empty list even when the key is absent.
                if(document?.modes==null || !json.Contains("\"modes\"")) throw new InvalidDataException("Incomplete preferences document.");
                // Only the first entry per mode name survives; e.g. two "Classic" entries keep the
                // earlier one, and choices are likewise kept first per rule.
                document.modes=document.modes.Where(m=>m!=null && !string.IsNullOrEmpty(m.mode)).GroupBy(m=>m.mode).Select(g=>g.First()).ToList();
                foreach(SavedMode mode in document.modes)
                    mode.choices=(mode.choices ?? new List<SavedChoice>()).Where(c=>c!=null && Relevant(c.rule) && !string.IsNullOrEmpty(c.choice))
                        .GroupBy(c=>c.rule).Select(g=>g.First()).ToList();
                if(document.version==1)
                {
                    foreach(SavedMode mode in document.modes)
                        foreach(SavedChoice choice in mode.choices)
                            if(choice.rule.StartsWith("Artifacts.",StringComparison.Ordinal) && choice.choice.EndsWith(".Off",StringComparison.Ordinal))
                                choice.choice=NeutralChoice;
                    // The upgraded document is marked Dirty so the next Flush rewrites it as
                    // version 2.
                    document.version=2; Dirty=true;
                }
                return document;
            }
            catch(Exception exception)
            {
                // Only a failure of the primary file marks it damaged, which makes Flush copy it
                // aside before replacing it.
                if(file==Path) damagedPrimary=true;
                Debug.LogWarning("[QualityOfRoR2] Preferences: "+exception.Message);
                return null;
            }
        }

        internal SavedChoice[] ForMode(string mode)
        {
            // Returns a new array, so callers cannot change the stored list; an unknown mode gives
            // an empty array.
            return Document.modes.FirstOrDefault(m=>m.mode==mode)?.choices.ToArray() ?? Array.Empty<SavedChoice>();
        }

        internal void Remember(string modeName, string rule, string choice)
        {
            // Ignored while the file is protected, or for an empty mode name, an irrelevant rule
            // or an empty choice.
            if(protectedFile || string.IsNullOrEmpty(modeName) || !Relevant(rule) || string.IsNullOrEmpty(choice)) return;
            SavedMode mode=Document.modes.FirstOrDefault(m=>m.mode==modeName);
            if(mode==null) { mode=new SavedMode{mode=modeName}; Document.modes.Add(mode); }
            SavedChoice saved=mode.choices.FirstOrDefault(c=>c.rule==rule);
            if(saved==null) { saved=new SavedChoice{rule=rule}; mode.choices.Add(saved); }
            // An unchanged choice leaves Dirty untouched, so it causes no write.
            if(saved.choice==choice) return;
            saved.choice=choice; Dirty=true;
        }

        internal void Flush()
        {
            if(!Dirty || protectedFile) return;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                string temporary=Path+".tmp";
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(temporary, JsonUtility.ToJson(Document,true), new UTF8Encoding(false));
                if(damagedPrimary && File.Exists(Path))
                    File.Copy(Path, Path+".invalid-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"), false);
                // File.Replace moves the previous primary into .bak, which is the fallback the
                // constructor reads.
                if(File.Exists(Path)) File.Replace(temporary, Path, Path+".bak");
                else File.Move(temporary, Path);
                // Flags are cleared only after success; on an exception Dirty stays set, so a
                // later Flush tries again.
                Dirty=damagedPrimary=false;
            }
            catch(Exception exception) { Debug.LogWarning("[QualityOfRoR2] Could not save preferences: "+exception.Message); }
        }
    }
}
