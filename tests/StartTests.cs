/*
 * Checks plugin start-up through the Host fixture. Awake must write every config section while
 * keeping a stored value, and it must log its start line. The dedicated roll keybind must be
 * registered only when the Rebindables integration is loaded.
 */
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace Timpanist.Tests
{
    public sealed class StartTests : Host
    {
        [Fact]
        public void AwakeWritesTheConfigKeepsStoredValuesAndLogsTheStart()
        {
            // A stored Diagnostics = true must survive the rewrite; the other listed entries are
            // defaults written alongside it.
            File.WriteAllText(ConfigFile, "[Development]\nDiagnostics = true\n");
            LoadPlugins();
            var text = File.ReadAllText(ConfigFile);
            foreach (var entry in new[] { "[Audio]", "Native Percussive Layer = false", "Timpani Volume = 0.35", "[Controls]", "Chord Roll Enabled = true",
                "[Development]", "Diagnostics = true", "[Camera]", "Distance = 6.5", "Horizontal Offset = 0.25" })
                Assert.Contains(entry, text);
            Assert.True(Plugin.Diagnostics.Value);
            Assert.Contains("[Info   : The Timpanist] Timpanist 0.3.2 initialized; content provider subscribed.", Log);
        }

        [Fact]
        public void TheDedicatedRollBindingRegistersOnlyWithRebindablesLoaded()
        {
            LoadPlugins();
            Assert.Contains("Rebindables absent: hold primary + secondary for Grand Roll. Dedicated binding is optional.", Log);
            // Without Rebindables only the hint line is logged and no keybind exists.
            Assert.Empty(Rebindables.RebindAPI.keybinds);

            // Reset clears the first load, so the second load, with rebindables, must register
            // exactly one keybind mirroring SecondarySkill.
            StandIn.Reset();
            LoadPlugins(rebindables: true);
            Assert.Contains("Optional Rebindables dedicated-roll integration registered.", Log);
            var keybind = Assert.Single(Rebindables.RebindAPI.keybinds);
            Assert.Equal("TIMPANIST_DEDICATED_ROLL", keybind.nameToken);
            Assert.Equal("SecondarySkill", keybind.mirroredSkill);
        }
    }
}
