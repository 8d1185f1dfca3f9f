using System.Linq;
using Cerwars;
using Cerwars.Unity;
using UnityEngine;
using Xunit;

namespace Cerwars.Tests;

public class StartTests
{
    [Fact]
    public void A_joined_net_gets_the_match_sends_its_input_and_gets_terrain_until_it_falls_silent()
    {
        var world = new World(Terrain.Preset(0), new Rules());
        world.Add("Host", false, 0);
        world.Add("Bot", true, 1);
        using var host = new Net(world, 0);
        using var join = new Net("127.0.0.1", host.Port, "Guest", 0);
        double time = 0;
        // Each frame steps the World twice, runs the host, then runs the joined side, advancing
        // the shared clock by 1/60 s.
        void Frames(int n, Control control, bool step = true)
        {
            for (var i = 0; i < n; i++)
            {
                time += 1 / 60.0;
                if (step) { world.Step(); world.Step(); }
                host.Update(time);
                join.Update(control, time);
            }
        }
        // Thirty frames are enough for Hello, Welcome and a first snapshot. The guest is added
        // after Host and Bot, so its index is 2.
        Frames(30, default);
        Assert.Equal(new[] { "Host", "Bot", "Guest" }, join.World.Worms.Select(w => w.Name));
        Assert.Equal(2, join.Player);
        var guest = world.Worms[2];
        var start = guest.P;
        Frames(60, new Control { Keys = Buttons.Left, Aim = 3.14f });
        Assert.True(guest.P.X < start.X - 5);
        // The joined copy matches the host exactly because it applies the host's snapshots.
        Assert.Equal(guest.P.X, join.World.Worms[2].P.X);
        world.Map.Circle(new V(480, 300), 30, 0);
        // Without stepping, only the Tiles messages can bring the carved circle to the joined map.
        Frames(10, default, step: false);
        Assert.Equal(world.Map.Cells, join.World.Map.Cells);
        Assert.Equal(world.Map.Pixels, join.World.Map.Pixels);
        host.Update(time);
        // Sixteen seconds with no packets from the joined side times its peer out. The host's own
        // worm is not a peer and stays connected.
        host.Update(time + 16);
        Assert.False(guest.Connected);
        Assert.True(world.Worms[0].Connected);
    }

    [Fact]
    public void A_hosting_game_steps_draws_and_plays_on_the_stand_in()
    {
        var owner = new GameObject("Game");
        var game = owner.AddComponent<Game>();
        // Port 0 lets the system pick a free port.
        game.Port = 0;
        Input.Held.Clear();
        // Mouse0 maps to Fire, so the host's worm shoots.
        Input.Held.Add(KeyCode.Mouse0);
        owner.SendMessage("Start");
        Graphics.Drawn.Clear();
        AudioSource.Played.Clear();
        for (var frame = 1; frame <= 60; frame++)
        {
            Time.deltaTime = 1 / 60f;
            Time.unscaledTime = frame / 60f;
            owner.SendMessage("Update");
        }
        owner.SendMessage("OnDestroy");
        Input.Held.Clear();
        var world = game.Net.World;
        // 60 frames at 1/60 s should give about two World steps per frame.
        Assert.InRange(world.Tick, 118, 120);
        Assert.Equal(4, world.Worms.Count);
        Assert.Empty(world.Sounds);
        // At least three draws per frame are expected over the 60 frames.
        Assert.True(Graphics.Drawn.Count >= 180 && game.Renderer.Quads > 0);
        Assert.Contains(AudioSource.Played, p => p.clip.name == Weapon.All[0].En);
    }
}
