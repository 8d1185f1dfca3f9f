using System.Linq;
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
        // Worm A holds Fire with slot 1 for 600 steps so shots and explosions pile up in
        // world.Sounds.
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

    [Theory]
    [InlineData(2, false, "Grenade", 1f)]
    [InlineData(3, false, "Minigun", .62f)]
    [InlineData(1, true, "Explosion 3", 1f)]
    [InlineData(17, true, "Explosion 2", 1f)]
    [InlineData(2, true, "Explosion 1", 1f)]
    public void A_sound_plays_the_clip_of_its_weapon(int weapon, bool explosion, string clip, float volume)
    {
        using var audio = new WeaponAudio(new GameObject());
        AudioSource.Played.Clear();
        audio.Play(new SoundEvent { P = new V(100, 100), Weapon = weapon, Explosion = explosion }, new V(100, 100), 1);
        Assert.Equal(clip, AudioSource.Played.Single().clip.name);
        Assert.Equal(volume, AudioSource.Played.Single().volume, 3);
    }

    [Fact]
    public void A_sound_is_panned_toward_the_event_quieter_with_distance_and_silent_at_volume_0()
    {
        using var audio = new WeaponAudio(new GameObject());
        AudioSource.Played.Clear();
        var listener = new V(500, 100);
        audio.Play(new SoundEvent { P = new V(400, 100), Weapon = 5 }, listener, 1);
        audio.Play(new SoundEvent { P = new V(950, 100), Weapon = 5 }, listener, 1);
        // A call at volume 0 must record nothing, which leaves only the two sounds above.
        audio.Play(new SoundEvent { P = new V(500, 100), Weapon = 5 }, listener, 0);
        Assert.Equal(2, AudioSource.Played.Count);
        var (near, far) = (AudioSource.Played[0], AudioSource.Played[1]);
        // The event 100 units left pans left, and the one 450 units right pans right and is
        // quieter. Even 100 units away is below full volume.
        Assert.True(near.panStereo < 0 && far.panStereo > 0);
        Assert.True(far.volume < near.volume && near.volume < 1);
    }

    /// <summary>
    /// Two worms with A aimed at -1.5 rad, drawn once into a cleared Graphics.Drawn.
    /// </summary>
    static (World, PixelRenderer) Drawn(bool editor = false)
    {
        var world = new World(Terrain.Preset(0), new Rules());
        world.Add("A", false, 0).Aim = -1.5f;
        world.Add("B", false, 1);
        var renderer = new PixelRenderer();
        Graphics.Drawn.Clear();
        renderer.Draw(world, 0, editor, new V(300, 200), 10, 1);
        return (world, renderer);
    }

    [Fact]
    public void The_terrain_texture_is_uploaded_again_only_when_the_map_revision_changes()
    {
        var (world, renderer) = Drawn();
        Assert.Equal(3, Graphics.Drawn.Count);
        // Three draws per Draw. The third mesh has 6 indices per quad, two triangles each.
        Assert.Equal(renderer.Quads * 6, Graphics.Drawn[2].mesh.GetSubMesh(0).indexCount);
        var texture = (Texture2D)Graphics.Drawn[1].material.mainTexture;
        var i = 400 * Terrain.W + 100;
        Assert.Equal(PixelRenderer.Color(world.Map.Pixels[i]), texture.GetPixels32()[i]);
        var old = world.Map.Pixels[i];
        world.Map.Pixels[i] = 0xff0000ff;
        renderer.Draw(world, 0, false, default, 0, 0);
        // Changing a pixel without a revision bump leaves the uploaded texture stale.
        Assert.Equal(PixelRenderer.Color(old), texture.GetPixels32()[i]);
        world.Map.Revision++;
        renderer.Draw(world, 0, false, default, 0, 0);
        Assert.Equal(PixelRenderer.Color(0xff0000ff), texture.GetPixels32()[i]);
    }

    [Fact]
    public void The_editor_adds_spawn_marks_and_the_line_or_rectangle_preview()
    {
        var (world, renderer) = Drawn();
        var plain = renderer.Quads;
        renderer.Draw(world, 0, true, new V(300, 200), 10, 1);
        // The editor adds 2 quads for each of the 8 spawns plus 50 more.
        Assert.Equal(plain + 8 * 2 + 50, renderer.Quads);
        var editor = renderer.Quads;
        renderer.Preview = true;
        renderer.PreviewStart = new V(200, 100);
        renderer.PreviewTool = 2;
        renderer.Draw(world, 0, true, new V(300, 200), 10, 1);
        // Against the plain editor count, preview tool 2 adds 5 quads and tool 1 adds 2 + 2·11.
        Assert.Equal(editor + 5, renderer.Quads);
        renderer.PreviewTool = 1;
        renderer.Draw(world, 0, true, new V(300, 200), 10, 1);
        Assert.Equal(editor + 2 + 2 * 11, renderer.Quads);
    }

    [Fact]
    public void A_worm_holding_the_sniper_draws_its_laser()
    {
        var (world, renderer) = Drawn();
        var plain = renderer.Quads;
        // Puts weapon 4 in slot 0, which the worm holds by default.
        world.Worms[0].Loadout[0] = 4;
        renderer.Draw(world, 0, false, new V(300, 200), 10, 1);
        Assert.True(renderer.Quads > plain + 60);
    }
}
