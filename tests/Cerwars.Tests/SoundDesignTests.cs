/*
 * Checks the generated weapon and explosion sounds: length scales with the sample rate, stays in a
 * set range, peaks between 0.05 and 0.8, is the same on every call, and ids are clamped.
 */
using System;
using System.Linq;
using Cerwars;
using Xunit;

namespace Cerwars.Tests;

public class SoundDesignTests
{
    [Fact]
    public void Each_weapon_sound_lasts_in_proportion_to_the_rate_stays_within_08_and_repeats()
    {
        for (var id = 0; id < 24; id++)
        {
            var full = SoundDesign.Shot(id, 22050);
            // At half the rate the sound has half the samples, within 2 either way.
            Assert.InRange(full.Length - 2 * SoundDesign.Shot(id, 11025).Length, -2, 2);
            Assert.InRange(full.Length, 3000, 30000);
            Assert.InRange(full.Max(Math.Abs), .05f, .8f);
            Assert.Equal(full, SoundDesign.Shot(id, 22050));
        }
    }

    [Fact]
    public void A_bigger_explosion_lasts_longer_and_an_id_out_of_range_is_clamped()
    {
        Assert.True(SoundDesign.Explosion(3).Length > SoundDesign.Explosion(1).Length);
        // Ids below 0 give sound 0, and ids above 23 give sound 23.
        Assert.Equal(SoundDesign.Shot(0), SoundDesign.Shot(-4));
        Assert.Equal(SoundDesign.Shot(23), SoundDesign.Shot(40));
    }
}
