// Stand-in for what the game and the plug-in loader do by themselves: load plug-ins, load content,
// start a run, spawn bodies and masters, feed input, step time, change focus and run console
// commands. The example and the tests drive the stand-in through these calls only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using R2API;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public static class StandIn
    {
        public static readonly Type[] R2ApiPlugins = { typeof(PrefabPlugin), typeof(LanguagePlugin), typeof(RecalculateStatsPlugin) };
        public static readonly Type RebindablesPlugin = typeof(Rebindables.RebindablesPlugin);
        internal static System.Random random = new System.Random(1);
        static long steps;

        /// <summary>Ends everything: objects, plug-ins, content, language, the run, time and input focus.</summary>
        public static void Reset()
        {
            Engine.Clear();
            Chainloader.PluginInfos.Clear();
            LanguageAPI.texts.Clear();
            RecalculateStatsAPI.Clear();
            ContentManager.Clear();
            RoR2Application.Clear();
            LegacyResourcesAPI.Clear();
            Rebindables.RebindAPI.keybinds.Clear();
            LocalUserManager.readOnlyLocalUsersList.Clear();
            CharacterBody.instances.Clear();
            Run.instance = null;
            steps = 0; SetTime();
            Application.isFocused = true; Application.isBatchMode = false;
            random = new System.Random(1);
        }
        public static void SetConfigPath(string path) => Paths.ConfigPath = path;
        public static void SetBatchMode(bool batchMode) => Application.isBatchMode = batchMode;

        /// <summary>
        /// Each plug-in after those of its dependencies that are loaded, on its own GameObject. A missing
        /// hard dependency skips the plug-in with a log line; a soft one only orders.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Type[] types)
        {
            var pending = types.Select(t => (type: t, meta: (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin)),
                deps: t.GetCustomAttributes<BepInDependency>().ToArray())).ToList();
            var loaded = new List<BaseUnityPlugin>();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.deps.All(d => Chainloader.PluginInfos.ContainsKey(d.DependencyGUID) || !pending.Any(q => q.meta.GUID == d.DependencyGUID)));
                if (next.type == null) next = pending[0];
                pending.Remove(next);
                var missing = next.deps.Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).ToArray();
                if (missing.Length > 0)
                {
                    Console.WriteLine("[Error  :   BepInEx] Could not load [" + next.meta.Name + " " + next.meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing.Select(d => d.DependencyGUID)));
                    continue;
                }
                var info = new PluginInfo { Metadata = next.meta };
                Chainloader.PluginInfos[next.meta.GUID] = info;
                var host = new GameObject(next.meta.GUID);
                info.Instance = (BaseUnityPlugin)host.AddComponent(next.type);
                loaded.Add(info.Instance);
            }
            return loaded;
        }

        /// <summary>Collects the content pack providers, runs their steps, fills the catalogs, then raises onLoad.</summary>
        public static IEnumerable<ReadOnlyContentPack> LoadContent()
        {
            ContentManager.Load();
            RoR2Application.Load();
            return ContentManager.allLoadedContentPacks;
        }

        public static void StartRun() { if (!Run.instance) Run.instance = new GameObject("Run").AddComponent<Run>(); }

        /// <summary>The player's survivor: a master, a local user whose body it is, on the player team.</summary>
        public static CharacterBody SpawnSurvivor(SurvivorDef survivor, Vector3 foot)
        {
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = survivor.bodyPrefab;
            var body = SpawnBody(survivor.bodyPrefab, foot, TeamIndex.Player, master);
            body.isPlayerControlled = true;
            LocalUserManager.readOnlyLocalUsersList.Clear();
            LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser { cachedBody = body });
            return body;
        }

        /// <summary>A body prefab, or a master prefab and its body, on the monster team unless told otherwise.</summary>
        public static CharacterBody Spawn(GameObject prefab, Vector3 foot, TeamIndex team = TeamIndex.Monster)
        {
            var masterPrefab = prefab.GetComponent<CharacterMaster>();
            if (!masterPrefab) return SpawnBody(prefab, foot, team, null);
            var master = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            return SpawnBody(master.bodyPrefab, foot, team, master);
        }

        static CharacterBody SpawnBody(GameObject prefab, Vector3 foot, TeamIndex team, CharacterMaster master)
        {
            var capsule = prefab.GetComponent<CapsuleCollider>();
            var root = foot + Vector3.up * (capsule ? capsule.height * .5f : 0f);
            var body = UnityEngine.Object.Instantiate(prefab, root, Quaternion.identity).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            body.master = master;
            if (master) master.body = body;
            return body;
        }

        public static void SetUIFocus(bool focused) { foreach (var user in LocalUserManager.readOnlyLocalUsersList) user.isUIFocused = focused; }

        /// <summary>Holds or lets go of one of the body's four skill buttons; the state is pushed at the next step.</summary>
        public static void Hold(CharacterBody body, SkillSlot slot, bool down) => body.inputBank.held[(int)slot] = down;

        /// <summary>A box on the world layer.</summary>
        public static GameObject Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        static void SetTime()
        {
            float t = (float)(steps * (double)Time.fixedDeltaTime);
            Time.time = Time.fixedTime = Time.unscaledTime = t;
            Time.deltaTime = Time.fixedDeltaTime;
        }
        /// <summary>One fixed step: input, FixedUpdate (state machines run here), motors, Update, LateUpdate, end of frame.</summary>
        public static void Tick()
        {
            steps++; SetTime();
            foreach (var input in Live<InputBankTest>()) input.Push();
            Engine.Run("FixedUpdate");
            foreach (var motor in Live<CharacterMotor>()) motor.Simulate(Time.fixedDeltaTime);
            Engine.Run("Update");
            Engine.Run("LateUpdate");
            Engine.EndFrame();
        }
        public static void Step(float seconds) { for (int i = (int)Math.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Tick(); }
        static T[] Live<T>() where T : Behaviour => Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).Where(c => c.enabled).ToArray();

        /// <summary>Live objects in creation order.</summary>
        public static IEnumerable<GameObject> Objects => Engine.objects.Where(g => g);
        public static IEnumerable<KeyValuePair<BuffDef, int>> BuffsOf(CharacterBody body) => body.Buffs;

        public static void SetFocus(bool focused) { Application.isFocused = focused; Engine.Broadcast("OnApplicationFocus", focused); }

        /// <summary>Runs a [ConCommand] static method of a loaded plug-in's assembly by its name; false when none has it.</summary>
        public static bool RunCommand(string name, CharacterBody sender)
        {
            var assemblies = Chainloader.PluginInfos.Values.Where(i => i.Instance).Select(i => i.Instance.GetType().Assembly).Distinct();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var command = method.GetCustomAttribute<ConCommandAttribute>();
                    if (command == null || command.commandName != name) continue;
                    method.Invoke(null, new object[] { new ConCommandArgs { senderBody = sender } });
                    return true;
                }
            return false;
        }
    }
}
