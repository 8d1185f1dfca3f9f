/*
 * Round-trips each Wire message and checks that decoding refuses bad values. Input is a kind byte,
 * a sequence number and the control. Welcome and Tiles are compressed. State applies to any World
 * but ignores older ticks. Tiles carry only the tiles whose hashes changed.
 */
using System.IO;
using System.Linq;
using Cerwars;
using Xunit;

namespace Cerwars.Tests;

public class WireTests
{
    [Fact]
    public void Input_round_trips_and_a_NaN_aim_is_refused()
    {
        var sent = new Control { Keys = Buttons.Fire | Buttons.Left, Aim = 1.25f, Slot = 3 };
        Control got = default;
        uint seq = 0;
        // The Input layout is a kind byte, then a uint sequence, then the control.
        Wire.Read(Wire.Input(sent, 77), b => { Assert.Equal(MessageKind.Input, (MessageKind)b.ReadByte()); seq = b.ReadUInt32(); got = Wire.ReadInput(b); });
        Assert.Equal((77u, sent.Keys, sent.Aim, sent.Slot), (seq, got.Keys, got.Aim, got.Slot));
        // Skips 5 bytes, the kind byte and the sequence, so decoding starts at the control with
        // its NaN aim.
        Assert.Throws<InvalidDataException>(() => Wire.Read(Wire.Input(new Control { Aim = float.NaN }, 1), b => { b.ReadBytes(5); Wire.ReadInput(b); }));
    }

    [Fact]
    public void Welcome_gives_the_rules_the_map_and_the_id()
    {
        var rules = new Rules { Turns = true, Teams = true, FriendlyFire = false, Minutes = 7, KillLimit = 4, RopeRange = 90 };
        var host = new World(Terrain.Preset(2), rules);
        host.Map.Circle(new V(300, 300), 25, 0);
        World world = null;
        var id = -1;
        Wire.Read(Wire.Welcome(host, 5), b => { Assert.Equal(MessageKind.Welcome, (MessageKind)b.ReadByte()); world = Wire.ReadWelcome(b, out id); }, compressed: true);
        Assert.Equal(5, id);
        // Training is checked too and must keep its default of false.
        Assert.Equal((true, false, true, false, 7, 4, 90), (world.Rules.Turns, world.Rules.Training, world.Rules.Teams, world.Rules.FriendlyFire, world.Rules.Minutes, world.Rules.KillLimit, world.Rules.RopeRange));
        Assert.Equal(host.Map.Cells, world.Map.Cells);
        Assert.Equal(host.Map.Pixels, world.Map.Pixels);
    }

    /// <summary>
    /// Three worms with turns on. Worm 0 fires slot 1 for 0.3 s, so the state has a projectile and
    /// turn data to carry.
    /// </summary>
    static World Played()
    {
        var (world, w) = WorldTests.Flat(new Rules { Turns = true }, new[] { 100f, 300f, 500f });
        w[0].Input = new Control { Keys = Buttons.Fire, Aim = -.5f, Slot = 1 };
        WorldTests.Run(world, .3f);
        return world;
    }

    [Fact]
    public void State_fills_a_fresh_world_and_an_older_tick_is_ignored()
    {
        var host = Played();
        // The client shares the host's map but not its rules; the state must still bring tick,
        // turn state, worms and projectiles.
        var client = new World(host.Map, new Rules());
        Wire.ApplyState(client, Wire.State(host));
        Assert.Equal((host.Tick, host.Active, host.TurnAfterShot, host.ShotCount), (client.Tick, client.Active, client.TurnAfterShot, client.ShotCount));
        Assert.Equal(host.Worms.Select(w => (w.Name, w.Team, w.Hp, w.P, w.Aim, w.Roped, w.Anchor, w.Cooldown)), client.Worms.Select(w => (w.Name, w.Team, w.Hp, w.P, w.Aim, w.Roped, w.Anchor, w.Cooldown)));
        Assert.Equal(host.Projectiles[0].P, client.Projectiles[0].P);
        var old = Wire.State(host);
        WorldTests.Run(host, .1f);
        Wire.ApplyState(client, Wire.State(host));
        // The older snapshot arrives last and must change nothing.
        Wire.ApplyState(client, old);
        Assert.Equal(host.Tick, client.Tick);
        Assert.Equal(host.Worms[0].P, client.Worms[0].P);
    }

    [Fact]
    public void State_with_more_than_8_players_or_an_unknown_weapon_is_refused()
    {
        var host = Played();
        // Three worms plus six more is nine, above the limit of 8.
        for (var i = 0; i < 6; i++) host.Add("More", false, 0);
        Assert.Throws<InvalidDataException>(() => Wire.ApplyState(new World(host.Map, new Rules()), Wire.State(host)));
        host = Played();
        host.Projectiles[0].Weapon = 24;
        Assert.Throws<InvalidDataException>(() => Wire.ApplyState(new World(host.Map, new Rules()), Wire.State(host)));
    }

    /// <summary>
    /// Tiles layout: a kind byte, then entries of a short tile index and a body of 32·30·6 bytes,
    /// ending with index -1.
    /// </summary>
    static int TileCount(byte[] tiles)
    {
        var count = 0;
        Wire.Read(tiles, b =>
        {
            b.ReadByte();
            for (; b.ReadInt16() != -1; count++) b.ReadBytes(32 * 30 * 6);
        }, compressed: true);
        return count;
    }

    [Fact]
    public void Tiles_carry_only_the_changed_tiles_and_apply_them()
    {
        var map = Terrain.Preset(0);
        var client = new World(Terrain.Preset(0), new Rules());
        var hashes = Wire.TileHashes(map);
        var unchanged = Wire.Tiles(map, hashes, out hashes);
        map.Circle(new V(100, 400), 10, 0);
        var changed = Wire.Tiles(map, hashes, out hashes);
        // Hashes taken from an unchanged map give an empty message.
        Assert.Equal(0, TileCount(unchanged));
        // A radius-10 circle is 21 pixels across, which is smaller than a 32×30 tile, so it
        // touches at most 2×2 tiles.
        Assert.InRange(TileCount(changed), 1, 4);
        var revision = client.Map.Revision;
        Wire.Read(changed, b => { b.ReadByte(); Wire.ApplyTiles(client, b); }, compressed: true);
        Assert.Equal(map.Cells, client.Map.Cells);
        Assert.Equal(map.Pixels, client.Map.Pixels);
        Assert.True(client.Map.Revision > revision);
        // Holds a lone tile index 540 with no tile body, which ApplyTiles must refuse.
        var bad = Wire.Pack(b => b.Write((short)540), compress: true);
        Assert.Throws<InvalidDataException>(() => Wire.Read(bad, b => Wire.ApplyTiles(client, b), compressed: true));
    }
}
