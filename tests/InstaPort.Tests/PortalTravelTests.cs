/*
 * Runs the plug-in in the built world through PluginWorld and walks the player north towards the
 * entry portal. It then judges travel by the console log, the objects loaded around the exit, and
 * the player's final position, velocity and look. Config entries turn single features off per
 * case. The fallback theory alters the world during setup, before the first frame, so that
 * run-through cannot be used.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    // Portal travel (issue 6): preparation, readiness glow, warm travel, run-through, fallback — the start's world and walk.
    public class PortalTravelTests
    {
        /// <summary>
        /// A velocity of 4 along +z. After a run-through the player is expected to move at (0, 0,
        /// −4).
        /// </summary>
        static readonly Vector3 North = new Vector3(0f, 0f, 4f);

        /// <summary>
        /// The start distance is set through the game's spawn point, placed on the ground at the
        /// given z.
        /// </summary>
        static void Start(Program.World world, float z) => Game.instance.m_spawnPoint = Program.Ground(0f, z);

        /// <summary>
        /// The ?. yields null when the ZDO has no instance in the scene.
        /// </summary>
        static TeleportWorld Portal(ZDO zdo) => ZNetScene.instance.FindInstance(zdo)?.GetComponent<TeleportWorld>();

        [Fact]
        public void DestinationPreload_HostCreatesTheExitAreaBeforeEntry()
        {
            using var w = new PluginWorld(world => Start(world, -30f));
            // 300 frames of walking leave the player below z = −9, so the exit area is checked
            // before entry.
            w.Walk(North, 300);
            Assert.True(w.World.Player.transform.position.z < -9f);
            var exitArea = new List<ZDO>();
            // The exit's zone and its neighbours must hold 16 objects, and every one of them must
            // already be instantiated.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Program.Exit), new SimulationDistance(1, 0, true), exitArea);
            Assert.Equal(16, exitArea.Count);
            Assert.All(exitArea, z => Assert.NotNull(ZNetScene.instance.FindInstance(z)));
            Assert.Contains("phase=selection_begin", w.Log);
            Assert.Contains("phase=ready t=", w.Log);
            Assert.Contains("readiness_path=host_loaded_area", w.Log);
            Assert.Contains("InstaPort: Ready for run-through", Portal(w.World.EntryPortal).GetHoverText());
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void ReadinessGlow_ShownOnlyWhileRunThroughIsReady(string preload)
        {
            // Walking 100 frames and idling 200 more carries the player past z = −4. Both the
            // ready log line and the glow object must follow the preload setting.
            using var w = new PluginWorld(world => Start(world, -10f), ("1. Features", "DestinationPreload", preload));
            w.Walk(North, 100);
            w.Frames(200);
            Assert.True(w.World.Player.transform.position.z > -4f);
            Assert.Equal(preload == "true", w.Log.Contains("instant_ready=True reason=ready"));
            Assert.Equal(preload == "true", Portal(w.World.EntryPortal).m_target_found.activeSelf);
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void FasterWarmTravel_ShortensThePreparedTeleport(string faster)
        {
            // Turning run-through off forces a normal teleport, so that only its duration differs
            // between the two settings.
            using var w = new PluginWorld(world => Start(world, -20f), ("1. Features", "SeamlessRunThrough", "false"), ("1. Features", "FasterWarmTravel", faster));
            w.Walk(North, 1200, 60);
            w.Frames(1);
            Assert.Contains("Portal travel started; destination preloaded=True.", w.Log);
            Match done = Regex.Match(w.Log, @"Portal travel completed in ([0-9.]+)s; accelerated=(\w+)\.");
            Assert.True(done.Success);
            // The duration is parsed with the invariant culture because the pattern captures
            // digits and a dot.
            float seconds = float.Parse(done.Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.Equal(faster == "true" ? "True" : "False", done.Groups[2].Value);
            // Warm travel must take 1.25 to 2 s when accelerated and 7.9 to 9 s otherwise.
            if (faster == "true") Assert.InRange(seconds, 1.25f, 2f); else Assert.InRange(seconds, 7.9f, 9f);
            Assert.True((w.World.Player.transform.position - Program.Exit).magnitude < 3f);
        }

        [Fact]
        public void SeamlessRunThrough_KeepsVelocityAndLookWithoutTeleporting()
        {
            using var w = new PluginWorld(world => Start(world, -20f));
            // The look before entry is stored, so that afterwards the sum of the old and new looks
            // being near zero shows the look was reversed.
            Vector3 look = w.World.Player.GetLookDir();
            w.Walk(North, 600, 60);
            Player player = w.World.Player;
            Assert.False(player.IsTeleporting());
            Assert.True((player.transform.position - Program.Exit).magnitude < 2f);
            // The speed is kept but reversed, within 0.01, and no teleport log appears.
            Assert.True((player.GetComponent<Rigidbody>().linearVelocity - new Vector3(0f, 0f, -4f)).magnitude < 0.01f);
            Assert.True((player.GetLookDir() + look).magnitude < 0.01f);
            w.Frames(30);
            Assert.Contains("phase=seamless_complete", w.Log);
            Assert.DoesNotContain("Portal travel started", w.Log);
        }

        /// <summary>
        /// Standing still while aiming at the frame must keep the portal selected; the timeout line
        /// would show the selection was dropped.
        /// </summary>
        [Fact]
        public void HoverSignal_PlayerStandingAndLookingAtAPreparedPortalKeepsItsSelection()
        {
            using var w = new PluginWorld(world => Start(world, -10f));
            w.Walk(North, 105); // to 3 m before the entry, selecting it on the way
            w.World.Player.SetLookDir(new Vector3(-1.2f, 0f, 3f)); // the crosshair on a post of the frame
            w.Walk(Vector3.zero, 400); // stands still well past 3 s
            Assert.Contains("phase=selection_begin", w.Log);
            Assert.DoesNotContain("unprepared_visibility_timeout", w.Log);
        }

        // Preparation off, or prepared but with no floor at the exit (its floor strip gone, the portal 6 m above the ground)
        // or with a wall across the exit opening for a safe run-through.
        [Theory]
        [InlineData(false, false, "phase=crossing_blocked t=[0-9.]+ reason=player_not_eligible", "preloaded=False")]
        [InlineData(true, false, "phase=fallback t=[0-9.]+ reason=arrival_floor_missing selected=True airborne=False", "preloaded=True")]
        [InlineData(true, true, "phase=fallback t=[0-9.]+ reason=arrival_capsule_blocked selected=True .* exit_blocker=wood_wall", "preloaded=True")]
        public void NotReady_FallsBackToTeleportAndLogsWhy(bool preload, bool wall, string why, string preloaded)
        {
            // Without the wall, the exit portal is raised 6 m, so the player should end near that
            // raised point.
            Vector3 exit = wall ? Program.Exit : Program.Exit + Vector3.up * 6f;
            using var w = new PluginWorld(world =>
            {
                Start(world, -3f);
                if (wall)
                {
                    // A persistent solid wall placed 0.7 m before the exit along −z blocks the
                    // opening. The return keeps the floor and portal in place for that case.
                    ZDO across = ZDOMan.instance.CreateNewZDO(Program.Exit + new Vector3(0f, 0f, -0.7f), "wood_wall".GetStableHashCode());
                    across.Persistent = true;
                    across.Type = ZDO.ObjectType.Solid;
                    return;
                }
                world.ExitPortal.SetPosition(exit);
                var exitArea = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Program.Exit), new SimulationDistance(1, 0, true), exitArea);
                // Only wood_floor objects in the exit's zone and its neighbours are destroyed,
                // which leaves the raised portal with no floor.
                foreach (ZDO z in exitArea) if (z.GetPrefab() == "wood_floor".GetStableHashCode()) ZDOMan.instance.DestroyZDO(z);
            }, ("1. Features", "DestinationPreload", preload ? "true" : "false"));
            w.Walk(North, 900, 300);
            w.Frames(30);
            Assert.Matches(why, w.Log);
            Assert.Contains("Portal travel started; destination " + preloaded + ".", w.Log);
            Assert.DoesNotContain("phase=seamless_complete", w.Log);
            Assert.True((w.World.Player.transform.position - exit).magnitude < 3f);
        }
    }
}
