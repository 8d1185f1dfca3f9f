/*
 * Tests World rules and movement on a flat test map. Flat places worms on a soil floor, Run steps
 * for a span of game time, and Hold sets a worm's keys and the weapon in slot 0. The tests cover
 * weapons and status effects, kills and team rules, deaths and respawn, walking, jumping, the rope
 * and digging, turns and passing, match end and winner, and bot aiming.
 */
using System;
using System.Linq;
using Cerwars;
using Xunit;

namespace Cerwars.Tests;

public class WorldTests
{
    /// <summary>A flat soil floor at y 300 and a worm standing on it at each x, each in its own team unless teams are given.</summary>
    internal static (World World, Worm[] Worms) Flat(Rules rules, float[] xs, int[] teams = null)
    {
        var map = new Terrain();
        map.Rect(0, 300, Terrain.W, Terrain.H - 300, 1);
        var world = new World(map, rules);
        // Worms stand at y 293 just above the floor, and Invulnerable is cleared so damage applies
        // from the first step.
        var worms = xs.Select((x, i) => { var w = world.Add("W" + i, false, teams?[i] ?? i); w.P = new V(x, 293); w.Invulnerable = 0; return w; }).ToArray();
        return (world, worms);
    }

    internal static void Run(World world, float seconds)
    {
        // Runs ceil(seconds / Dt) steps. For example, 0.3 s is exactly 0.3/Dt steps when that
        // ratio is whole, and one step more otherwise.
        for (var i = 0; i < seconds / World.Dt; i++) world.Step();
    }

    static void Hold(Worm w, Buttons keys, float aim = 0, int weapon = -1)
    {
        // A negative weapon keeps the current loadout. Slot 0 is always the one selected.
        if (weapon >= 0) w.Loadout[0] = weapon;
        w.Input = new Control { Keys = keys, Aim = aim, Slot = 0 };
    }

    [Fact]
    public void A_sniper_shot_kills_an_enemy_credits_the_kill_and_the_enemy_respawns()
    {
        // An enemy 100 units away at 50 hp dies in one sniper shot. After a further 2.6 s it is
        // back at 100 hp.
        var (world, w) = Flat(new Rules(), new[] { 100f, 200f });
        w[1].Hp = 50;
        Hold(w[0], Buttons.Fire, 0, 4);
        Run(world, .3f);
        Assert.Equal((0, 1, 1), (w[1].Hp, w[1].Deaths, w[0].Kills));
        Hold(w[0], 0);
        Run(world, 2.6f);
        Assert.Equal(100, w[1].Hp);
    }

    [Theory]
    [InlineData(true, true, -1, 0)]
    [InlineData(true, false, 0, 50)]
    public void A_teammate_kill_takes_a_kill_away_and_friendly_fire_off_spares_it(bool teams, bool friendlyFire, int kills, int hp)
    {
        var (world, w) = Flat(new Rules { Teams = teams, FriendlyFire = friendlyFire }, new[] { 100f, 200f }, new[] { 0, 0 });
        w[1].Hp = 50;
        Hold(w[0], Buttons.Fire, 0, 4);
        Run(world, .3f);
        Assert.Equal((kills, hp), (w[0].Kills, w[1].Hp));
    }

    [Fact]
    public void Falling_off_the_map_is_a_death_that_takes_a_kill_away()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f });
        // Without a border, x = -40 is outside the map, and a single step counts it as a death
        // that scores -1.
        world.Map.Border = false;
        w[0].P = new V(-40, 100);
        world.Step();
        Assert.Equal((0, 1, -1), (w[0].Hp, w[0].Deaths, w[0].Kills));
    }

    [Fact]
    public void Walking_jumping_the_rope_and_digging_move_the_worm_or_change_the_map()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f });
        var worm = w[0];
        Hold(worm, Buttons.Right);
        Run(world, .5f);
        // Walking right for 0.5 s should cover 20 to 50 units.
        Assert.InRange(worm.P.X, 120, 150);
        Hold(worm, Buttons.Jump);
        world.Step();
        Assert.True(worm.Velocity.Y < -100);
        Hold(worm, 0);
        Run(world, 2);
        Hold(worm, Buttons.Backflip);
        world.Step();
        // Negative Y is upward. A backflip after walking right sends the worm up and to the left.
        Assert.True(worm.Velocity.Y < -150 && worm.Velocity.X < -50);
        Hold(worm, 0);
        Run(world, 2);
        // A 20-unit-thick slab from y 150 gives the rope, fired straight up, something to catch;
        // its anchor must land within the slab.
        world.Map.Rect((int)worm.P.X - 30, 150, 60, 20, 1);
        Hold(worm, Buttons.Rope, -MathF.PI / 2);
        world.Step();
        Assert.True(worm.Roped);
        Assert.InRange(worm.Anchor.Y, 160, 171);
        var length = worm.RopeLength;
        Hold(worm, Buttons.Rope | Buttons.Up, -MathF.PI / 2);
        Run(world, .5f);
        Assert.True(worm.Roped && worm.RopeLength < length - 40);
        Hold(worm, 0);
        world.Step();
        Hold(worm, Buttons.Rope, -MathF.PI / 2);
        world.Step();
        // Letting go of Rope and pressing it again releases the rope.
        Assert.False(worm.Roped);
        Run(world, 2);
        Hold(worm, Buttons.Dig, MathF.PI / 2);
        world.Step();
        // Digging aimed straight down clears the cell 12 units below the worm.
        Assert.Equal(0, world.Map.At((int)worm.P.X, (int)worm.P.Y + 12));
    }

    [Fact]
    public void Medkit_heals_up_to_100_and_teleport_moves_the_worm()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f });
        w[0].Hp = 80;
        Hold(w[0], Buttons.Fire, 0, 18);
        world.Step();
        Assert.Equal(100, w[0].Hp);
        // The medkit's cooldown is cleared so the teleport can fire on the next step.
        w[0].Cooldown = 0;
        Hold(w[0], Buttons.Fire, 0, 19);
        world.Step();
        Assert.InRange(w[0].P.X, 320, 335);
    }

    [Fact]
    public void A_vampire_needle_heals_its_owner_only_while_the_owner_lives()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f, 200f, 300f });
        w[0].Hp = 50;
        Hold(w[0], Buttons.Fire, 0, 20);
        world.Step();
        Hold(w[0], 0);
        Run(world, .3f);
        // The needle takes the target from 100 to 83 and heals its owner from 50 to 58.
        Assert.Equal((58, 83), (w[0].Hp, w[1].Hp));
        Hold(w[2], Buttons.Fire, MathF.PI, 20);
        world.Step();
        Hold(w[2], 0);
        world.Damage(w[2], 200, w[2].Id, default);
        Run(world, .3f);
        // w[2] shoots w[1] and is then killed. The hit still takes 17 from w[1], but the dead
        // owner is not healed.
        Assert.Equal((0, 66), (w[2].Hp, w[1].Hp));
    }

    [Theory]
    [InlineData(13)]
    [InlineData(14)]
    public void Poison_and_ice_set_their_status(int weapon)
    {
        var (world, w) = Flat(new Rules(), new[] { 100f, 130f });
        Hold(w[0], Buttons.Fire, 0, weapon);
        world.Step();
        Hold(w[0], 0);
        Run(world, .5f);
        // Weapon 13 must set Poison and 14 must set Freeze; both must also do damage.
        Assert.True(weapon == 13 ? w[1].Poison > 0 : w[1].Freeze > 0);
        Assert.True(w[1].Hp < 100);
    }

    [Fact]
    public void The_builder_makes_foam_after_6_s()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f });
        Hold(w[0], Buttons.Fire, MathF.PI / 2, 10);
        world.Step();
        Hold(w[0], 0);
        Run(world, 5.8f);
        Assert.Equal(1, world.ShotCount);
        // At 5.8 s the builder shot is still alive and the cell below is untouched soil. By 6.1 s
        // the shot is gone and the cell is material 4.
        Assert.Equal(1, world.Map.At(100, 310));
        Run(world, .3f);
        Assert.Equal(0, world.ShotCount);
        Assert.Equal(4, world.Map.At(100, 310));
    }

    [Fact]
    public void A_mine_goes_off_when_a_worm_comes_near()
    {
        var (world, w) = Flat(new Rules(), new[] { 100f, 600f });
        Hold(w[0], Buttons.Fire, MathF.PI / 2, 9);
        world.Step();
        Hold(w[0], 0);
        // The owner moves away so only the other worm, moved within 10 units, can trigger the
        // mine.
        w[0].P = new V(400, 293);
        Run(world, 2);
        Assert.Equal(1, world.ShotCount);
        w[1].P = new V(110, 293);
        world.Step();
        Assert.Equal(0, world.ShotCount);
        Assert.True(w[1].Hp < 100);
    }

    [Fact]
    public void Pass_gives_the_turn_to_the_next_living_connected_worm_and_the_timer_ends_a_turn()
    {
        // Worm 1 is disconnected and worm 2 is dead with a long respawn, so Pass from worm 0 skips
        // both and reaches 3. The 1 s timer then wraps the turn back to 0.
        var (world, w) = Flat(new Rules { Turns = true, TurnSeconds = 1 }, new[] { 100f, 300f, 500f, 700f });
        w[1].Connected = false;
        w[2].Hp = 0;
        w[2].Respawn = 100;
        Hold(w[0], Buttons.Pass);
        world.Step();
        Hold(w[0], 0);
        Assert.Equal(3, world.Active);
        Run(world, 1.01f);
        Assert.Equal(0, world.Active);
    }

    [Fact]
    public void A_turn_allows_one_shot_and_ends_after_it()
    {
        var (world, w) = Flat(new Rules { Turns = true }, new[] { 100f, 300f });
        Hold(w[0], Buttons.Fire, -1, 3);
        Run(world, 1);
        // Holding Fire for a whole second gives exactly one shot in the turn. The turn then passes
        // to worm 1.
        Assert.Single(world.Sounds, s => !s.Explosion);
        Run(world, 1);
        Assert.Equal(1, world.Active);
    }

    [Theory]
    [InlineData(false, 0, 3, new[] { 3, 0, 1 }, new[] { 0, 1, 2 }, 0)]
    [InlineData(false, 1, 0, new[] { 2, 2, 1 }, new[] { 0, 1, 2 }, -1)]
    [InlineData(true, 1, 0, new[] { 2, 2, 3 }, new[] { 0, 0, 1 }, 0)]
    [InlineData(true, 0, 4, new[] { 2, 2, 3 }, new[] { 0, 0, 1 }, 0)]
    public void The_kill_limit_or_time_ends_the_match_with_its_winner(bool teams, int minutes, int killLimit, int[] kills, int[] teamOf, int winner)
    {
        var (world, w) = Flat(new Rules { Teams = teams, Minutes = minutes, KillLimit = killLimit }, new[] { 100f, 300f, 500f }, teamOf);
        for (var i = 0; i < w.Length; i++) w[i].Kills = kills[i];
        world.Step();
        // When a time limit is set, the first step must not end the match.
        Assert.False(world.Finished && minutes > 0);
        // Setting Time to the full limit makes the next step check the time limit.
        world.Time = minutes * 60;
        world.Step();
        Assert.True(world.Finished);
        Assert.Equal(winner, world.Winner);
    }

    [Fact]
    public void A_bot_aims_and_fires_at_the_nearest_enemy()
    {
        var (world, w) = Flat(new Rules(), new[] { 300f, 200f, 600f });
        w[0].Bot = true;
        Run(world, 2);
        // The nearest enemy is at x 200, left of the bot, so the cosine of its aim is near -1. The
        // worm at 600 must not be hit.
        Assert.True(Math.Cos(w[0].Aim) < -.9);
        Assert.Contains(world.Sounds, s => !s.Explosion && s.Weapon == 0);
        Assert.True(w[1].Hp < 100 || w[1].Deaths > 0);
        Assert.Equal(100, w[2].Hp);
    }
}
