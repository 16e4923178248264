// Stand-in for the game's content loading: providers, content packs and the synchronous host load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace HG
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] items) => this.items = items ?? Array.Empty<T>();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// Progress is discarded here, whereas the game forwards it to its loading progress
        /// display.
        /// </summary>
        public void ReportProgress(float value) { }
    }
    public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }
    public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs
    {
        public ContentPack output;
        public HG.ReadOnlyArray<ContentPackLoadInfo> peerLoadInfos;
        public int retriesRemaining;
    }

    public struct ContentPackLoadInfo
    {
        public IContentPackProvider contentPackProvider;
        public ReadOnlyContentPack previousContentPack;
    }

    internal interface IAssetCollection { IEnumerable<object> items { get; } void Set(IAssetCollection other); }
    public class NamedAssetCollection<T> : IEnumerable<T>, IAssetCollection
    {
        readonly List<T> items = new List<T>();
        IEnumerable<object> IAssetCollection.items => items.Cast<object>();
        void IAssetCollection.Set(IAssetCollection other) { items.Clear(); items.AddRange(((NamedAssetCollection<T>)other).items); }
        public int Count => items.Count;
        public void Add(T[] assets) { foreach (var a in assets) if (a != null && !items.Contains(a)) items.Add(a); }
        public void Clear() => items.Clear();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public readonly struct ReadOnlyNamedAssetCollection<T> : IEnumerable<T>
    {
        readonly NamedAssetCollection<T> src;
        public ReadOnlyNamedAssetCollection(NamedAssetCollection<T> src) => this.src = src;
        public int Count => src?.Count ?? 0;
        public IEnumerator<T> GetEnumerator() => (src ?? (IEnumerable<T>)Array.Empty<T>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only these ten asset kinds exist here. The game's content pack also holds equipment,
    /// masters, projectiles and many more.
    /// </summary>
    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> gameModePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<ItemTierDef> itemTierDefs = new NamedAssetCollection<ItemTierDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<GameEndingDef> gameEndingDefs = new NamedAssetCollection<GameEndingDef>();
        IEnumerable<IAssetCollection> collections => typeof(ContentPack).GetFields().Select(f => (IAssetCollection)f.GetValue(this));
        internal IEnumerable<object> all => collections.SelectMany(c => c.items);
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            foreach (var (from, to) in src.collections.Zip(dest.collections, (a, b) => (a, b))) to.Set(from);
        }
    }

    public readonly struct ReadOnlyContentPack
    {
        readonly ContentPack src;
        public ReadOnlyContentPack(ContentPack src) => this.src = src;
        public bool isValid => src != null;
        public string identifier => src?.identifier;
        public ReadOnlyNamedAssetCollection<GameObject> bodyPrefabs => new(src?.bodyPrefabs);
        public ReadOnlyNamedAssetCollection<GameObject> gameModePrefabs => new(src?.gameModePrefabs);
        public ReadOnlyNamedAssetCollection<ItemTierDef> itemTierDefs => new(src?.itemTierDefs);
        public ReadOnlyNamedAssetCollection<ItemDef> itemDefs => new(src?.itemDefs);
        public ReadOnlyNamedAssetCollection<BuffDef> buffDefs => new(src?.buffDefs);
        public ReadOnlyNamedAssetCollection<EffectDef> effectDefs => new(src?.effectDefs);
        public ReadOnlyNamedAssetCollection<SurvivorDef> survivorDefs => new(src?.survivorDefs);
        public ReadOnlyNamedAssetCollection<SkillDef> skillDefs => new(src?.skillDefs);
        public ReadOnlyNamedAssetCollection<SceneDef> sceneDefs => new(src?.sceneDefs);
        public ReadOnlyNamedAssetCollection<GameEndingDef> gameEndingDefs => new(src?.gameEndingDefs);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static ReadOnlyContentPack[] allLoadedContentPacks { get; private set; } = Array.Empty<ReadOnlyContentPack>();
        const int Rounds = 8;

        public static void Load()
        {
            var providers = new List<IContentPackProvider> { new VanillaContent() };
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var previous = new ContentPack[providers.Count];
            for (int round = 0; round < Rounds; round++)
            {
                var infos = providers.Select((p, i) => new ContentPackLoadInfo { contentPackProvider = p, previousContentPack = new ReadOnlyContentPack(previous[i]) }).ToArray();
                var next = new ContentPack[providers.Count];
                for (int i = 0; i < providers.Count; i++)
                {
                    next[i] = new ContentPack { identifier = providers[i].identifier };
                    Drain(providers[i].GenerateContentPackAsync(new GetContentPackAsyncArgs { output = next[i], peerLoadInfos = new HG.ReadOnlyArray<ContentPackLoadInfo>(infos), retriesRemaining = Rounds - 1 - round }));
                }
                bool same = previous.Zip(next, (a, b) => a != null && a.all.SequenceEqual(b.all)).All(x => x);
                previous = next;
                if (same) break;
            }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            allLoadedContentPacks = previous.Select(p => new ReadOnlyContentPack(p)).ToArray();
            Catalogs.Build(allLoadedContentPacks);
            RoR2Application.onLoad?.Invoke();
        }

        static void Drain(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>(); stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }
    }
}
