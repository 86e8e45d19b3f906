using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timpanist.Tests
{
    /// <summary>The host's part for a test: a fresh stand-in, a config folder of its own, and the captured log.</summary>
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's config file apart.
        /// </summary>
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "timpanist-tests-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The console writer in place at construction, put back in Dispose.
        /// </summary>
        readonly TextWriter console = Console.Out;
        protected Host()
        {
            StandIn.Reset();
            Directory.CreateDirectory(ConfigFolder);
            StandIn.SetConfigPath(ConfigFolder);
            Console.SetOut(log);
        }
        protected string Log => log.ToString();
        protected string ConfigFile => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");
        /// <summary>
        /// The R2API plugins load first, then this plugin, then the rebindables plugin if asked.
        /// </summary>
        protected static void LoadPlugins(bool rebindables = false) =>
            StandIn.LoadPlugins(StandIn.R2ApiPlugins.Append(typeof(Plugin)).Concat(rebindables ? new[] { StandIn.RebindablesPlugin } : new Type[0]).ToArray());
        /// <summary>The plug-ins and the content loaded, and a run started.</summary>
        protected static void Load()
        {
            LoadPlugins();
            StandIn.LoadContent();
            StandIn.StartRun();
        }
        /// <summary>
        /// Single throws unless exactly one survivor def is loaded across all packs.
        /// </summary>
        protected static SurvivorDef Survivor => RoR2.ContentManagement.ContentManager.allLoadedContentPacks.SelectMany(p => p.survivorDefs).Single();
        protected static CharacterBody SpawnSurvivor(float x = 0f, float z = 0f) => StandIn.SpawnSurvivor(Survivor, new Vector3(x, 0f, z));
        protected static CharacterBody SpawnTarget(float x, float z) => StandIn.Spawn(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), new Vector3(x, 0f, z));
        public void Dispose()
        {
            Console.SetOut(console);
            StandIn.Reset();
            // Only an IOException from the delete is ignored; any other exception still fails the
            // test.
            try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
        }
    }
}
