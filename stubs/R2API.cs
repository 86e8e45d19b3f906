// Stand-in for the mod's API library (namespaces R2API, R2API.Utils): prefab cloning, language
// tokens, the stat hook, the network compatibility attribute, and its three modules as plug-ins.
// Written from the mod's callers.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")]
    public sealed class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")]
    public sealed class LanguagePlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")]
    public sealed class RecalculateStatsPlugin : BaseUnityPlugin { }

    public static class PrefabAPI
    {
        static GameObject holder;
        /// <summary>A renamed copy kept as a prefab under an inactive holder, so it never wakes or updates.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork)
        {
            if (!holder) { holder = new GameObject("PrefabAPIHolder"); holder.SetActive(false); }
            // registerNetwork is ignored here; R2API registers the clone as a network prefab when
            // it is true.
            var clone = (GameObject)Engine.Instantiate(original, null, null, holder.transform);
            clone.name = name;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        public static void Add(string token, string text) => texts[token] = text;
    }

    public static class RecalculateStatsAPI
    {
        public sealed class StatHookEventArgs
        {
            public float armorAdd;
            public float moveSpeedReductionMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);
        internal static void Clear() => GetStatCoefficients = null;
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibilityLevel, VersionStrictness versionStrictness) { CompatibilityLevel = compatibilityLevel; VersionStrictness = versionStrictness; }
    }
}
