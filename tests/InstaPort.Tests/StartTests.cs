/*
 * Checks start-up through PluginWorld: the load line appears in the log, no disabled notice is
 * logged, both Harmony patches are owned by Plugin.Id, and the config file holds its written
 * defaults. A second world started with overridden settings must read PreparationDistance as 30.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace InstaPort.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsAsBepInExDoes_PatchesTheGameAndKeepsItsSettings()
        {
            string path;
            using (var world = new PluginWorld())
            {
                Assert.Contains("InstaPort 0.3.42 loaded.", world.Log);
                Assert.DoesNotContain("InstaPort disabled", world.Log);
                Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdateTeleport")).Owners);
                Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted")).Owners);
                // The path is captured inside the first world so the second world's check can read
                // the same file.
                path = world.Plugin.Config.ConfigFilePath;
                Assert.Contains("SettingsRevision = 10", File.ReadAllText(path));
                Assert.Contains("PreparationDistance = 48", File.ReadAllText(path));
            }
            // Opening a second world with a changed distance and the same revision shows the
            // override is applied and SettingsRevision stays at 10.
            using (var world = new PluginWorld(("2. Performance", "PreparationDistance", "30"), ("5. Internal", "SettingsRevision", "10")))
            {
                Assert.Equal(30f, Plugin.PrepareRange.Value);
                Assert.Contains("SettingsRevision = 10", File.ReadAllText(path));
            }
        }
    }
}
