/*
 * BepInEx entry point. It binds the config entries, registers the dedicated roll's display string,
 * tries the optional binding, and subscribes three hooks: the content pack provider, stat
 * coefficients, and the on-load audit export. OnDestroy removes the same three hooks. Stats turns
 * buff tiers into armor and movement-speed-reduction bonuses. The network attribute requires every
 * player to run the same mod version.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using R2API;
using R2API.Utils;
using UnityEngine;

namespace Timpanist
{
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(Guid, "The Timpanist", "0.3.2")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("pseudopulse.Rebindables", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the content pack identifier in TimpanistContent.
        /// </summary>
        public const string Guid = "com.valnetix.timpanistsurvivor";
        internal static Plugin Instance;
        internal static ConfigEntry<bool> Chord, Diagnostics, NativeSound;
        internal static ConfigEntry<float> CameraDistance, CameraOffset, AudioVolume;

        private void Awake()
        {
            // Set first because Log dereferences Instance. Calling Log before this point would
            // throw.
            Instance = this;
            NativeSound = Config.Bind("Audio", "Native Percussive Layer", false, "Legacy setting retained; 0.3.2 uses custom PCM drum strikes and continuous rolls.");
            Chord = Config.Bind("Controls", "Chord Roll Enabled", true, "Legacy setting retained for config compatibility; 0.3.2 uses Primary strikes and Secondary rolls.");
            Diagnostics = Config.Bind("Development", "Diagnostics", false, "Write cast/item catalogs for private tests; never grants items or modifies a run.");
            AudioVolume = Config.Bind("Audio", "Timpani Volume", 0.35f, "Custom drum output volume, independent of the game SFX slider. Set to zero to mute. Native playback requires a Windows game test.");
            CameraDistance = Config.Bind("Camera", "Distance", 6.5f);
            CameraOffset = Config.Bind("Camera", "Horizontal Offset", 0.25f);
            // The token must match the first constructor argument passed in OptionalBinding.
            LanguageAPI.Add("TIMPANIST_DEDICATED_ROLL", "Dedicated Roll");
            // Runs after the token is added, so the binding's display name already exists.
            RegisterBinding();
            RoR2.ContentManagement.ContentManager.collectContentPackProviders += Collect;
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            RoR2Application.onLoad += RuntimeAudit.ExportIfEnabled;
            Log("Timpanist 0.3.2 initialized; content provider subscribed.");
        }

        private static void RegisterBinding()
        {
            OptionalBinding.Register();
        }

        private void Collect(RoR2.ContentManagement.ContentManager.AddContentPackProviderDelegate add)
        {
            add(new TimpanistContent());
        }

        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Each buff is null-checked, so nothing applies before content is built. Poise stacks
            // with one low tier. Example: Poise plus LowFull gives 90 armor.
            if (Content.Poise && body.HasBuff(Content.Poise)) args.armorAdd += 50f;
            // The else-if chain applies only the first tier found, checking Full, then Resonant,
            // then Half.
            if (Content.LowFull && body.HasBuff(Content.LowFull)) args.armorAdd += 40f;
            else if (Content.LowResonant && body.HasBuff(Content.LowResonant)) args.armorAdd += 24f;
            else if (Content.LowHalf && body.HasBuff(Content.LowHalf)) args.armorAdd += 20f;
            // Mid tiers also apply only the first match, with Full checked first.
            if (Content.MidFull && body.HasBuff(Content.MidFull)) args.moveSpeedReductionMultAdd += 0.42857146f;
            else if (Content.MidResonant && body.HasBuff(Content.MidResonant)) args.moveSpeedReductionMultAdd += 0.21951221f;
            else if (Content.MidHalf && body.HasBuff(Content.MidHalf)) args.moveSpeedReductionMultAdd += 0.1764706f;
        }

        private void OnDestroy()
        {
            RoR2.ContentManagement.ContentManager.collectContentPackProviders -= Collect;
            RecalculateStatsAPI.GetStatCoefficients -= Stats;
            RoR2Application.onLoad -= RuntimeAudit.ExportIfEnabled;
        }
        /// <summary>
        /// Throws if called before Awake has set Instance.
        /// </summary>
        internal static void Log(string text) { Instance.Logger.LogInfo(text); }
    }
}
