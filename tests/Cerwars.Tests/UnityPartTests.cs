using Cerwars;
using Cerwars.Unity;
using UnityEngine;
using Xunit;

// The stand-in records draws and plays in static lists, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cerwars.Tests;

public class UnityPartTests
{
    [Fact]
    public void A_stepped_world_is_drawn_and_heard_on_the_stand_in()
    {
        var world = new World(Terrain.Preset(0), new Rules());
        var shooter = world.Add("A", false, 0);
        world.Add("B", true, 1);
        world.Add("C", true, 1);
        shooter.Input = new Control { Keys = Buttons.Fire, Aim = 0, Slot = 1 };
        for (var i = 0; i < 600; i++) world.Step();
        Graphics.Drawn.Clear();
        AudioSource.Played.Clear();
        using var renderer = new PixelRenderer();
        using var audio = new WeaponAudio(new GameObject());
        renderer.Draw(world, shooter.Id, false, new V(480, 270), 0, 0);
        foreach (var s in world.Sounds) audio.Play(s, shooter.P, 1);
        Assert.True(Graphics.Drawn.Count >= 3 && renderer.Quads > 0);
        Assert.Contains(AudioSource.Played, p => p.clip.name == "Bazooka");
        Assert.Contains(AudioSource.Played, p => p.clip.name.StartsWith("Explosion"));
    }
}
