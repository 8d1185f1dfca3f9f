/*
 * Tests Terrain: spawn points of the presets, blast damage by material, the save and load round
 * trip, rejection of malformed files, and loading the format that has no integrity data.
 */
using System;
using System.IO;
using Cerwars;
using Xunit;

namespace Cerwars.Tests;

public class TerrainTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void Each_preset_has_eight_spawns_with_room_for_a_worm(int id)
    {
        var map = Terrain.Preset(id);
        Assert.Equal(8, map.Spawns.Count);
        // FreeSpawn must give a point where a worm's body overlaps no solid ground.
        for (var i = 0; i < 8; i++) Assert.False(map.Body(map.FreeSpawn(i)));
    }

    /// <summary>
    /// Cases: material, blast power, and the material left at the centre. Material 1 survives power
    /// 10 but not power 40. Materials 4, 5 and 2 survive powers 1, 40 and 255.
    /// </summary>
    [Theory]
    [InlineData(1, 10, 1)]
    [InlineData(1, 40, 0)]
    [InlineData(4, 1, 4)]
    [InlineData(5, 40, 5)]
    [InlineData(2, 255, 2)]
    public void A_blast_removes_what_its_power_outlasts_and_bedrock_survives(byte material, float power, byte left)
    {
        var map = new Terrain();
        map.Rect(100, 100, 20, 20, material);
        var revision = map.Revision;
        map.DamageCircle(new V(110, 110), 5, power);
        Assert.Equal(left, map.At(110, 110));
        // The revision rises even when the centre cell survives.
        Assert.True(map.Revision > revision);
        // A surviving cell must have lost integrity, except material 2, whose integrity isn't
        // checked.
        if (left != 0 && left != 2) Assert.True(map.Integrity[110 * Terrain.W + 110] < Terrain.Durability(material));
    }

    static byte[] Saved(Terrain map)
    {
        var ms = new MemoryStream();
        map.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void Save_then_Load_gives_the_same_map()
    {
        var map = Terrain.Preset(3);
        map.Name = "Fort";
        map.Restyle(2);
        map.DamageCircle(new V(300, 300), 20, 10);
        // The map has its name, style and a blast set before saving, so those parts of the file
        // are not just defaults.
        var copy = Terrain.Load(new MemoryStream(Saved(map)));
        Assert.Equal((map.Name, map.Style, map.Border), (copy.Name, copy.Style, copy.Border));
        Assert.Equal(map.Spawns, copy.Spawns);
        Assert.Equal(map.Cells, copy.Cells);
        Assert.Equal(map.Integrity, copy.Integrity);
        Assert.Equal(map.Pixels, copy.Pixels);
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("one spawn")]
    [InlineData("33 spawns")]
    [InlineData("spawn off the map")]
    [InlineData("material 9")]
    [InlineData("integrity above durability")]
    [InlineData("cut")]
    public void Load_refuses_a_bad_map(string fault)
    {
        var map = Terrain.Preset(0);
        if (fault == "one spawn") map.Spawns.RemoveRange(1, 7);
        if (fault == "33 spawns") while (map.Spawns.Count < 33) map.Spawns.Add(new V(100, 100));
        if (fault == "spawn off the map") map.Spawns[3] = new V(955, 100);
        if (fault == "material 9") map.Cells[500] = 9;
        // One more than the material's durability is the smallest invalid integrity.
        if (fault == "integrity above durability") map.Integrity[500] = (byte)(Terrain.Durability(map.Cells[500]) + 1);
        var bytes = Saved(map);
        if (fault == "magic") bytes[0] ^= 1;
        if (fault == "cut") Array.Resize(ref bytes, bytes.Length - 3);
        // Structural faults must raise InvalidDataException. A file cut by 3 bytes may end in
        // EndOfStreamException instead.
        Assert.True(Record.Exception(() => Terrain.Load(new MemoryStream(bytes))) is InvalidDataException or EndOfStreamException);
    }

    [Fact]
    public void An_old_format_map_loads_with_full_integrity()
    {
        var map = Terrain.Preset(1);
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // Writes the older layout by hand: header, size, name, a flag, spawns, cells and
            // pixels, with no integrity section.
            w.Write(0x43575231);
            w.Write(Terrain.W);
            w.Write(Terrain.H);
            w.Write("Old");
            w.Write(true);
            w.Write(map.Spawns.Count);
            foreach (var p in map.Spawns) { w.Write(p.X); w.Write(p.Y); }
            w.Write(map.Cells);
            foreach (var c in map.Pixels) w.Write(c);
        }
        var old = Terrain.Load(new MemoryStream(ms.ToArray()));
        Assert.Equal("Old", old.Name);
        Assert.Equal(map.Cells, old.Cells);
        // Missing integrity is filled with each cell's full durability; every 997th cell is
        // sampled.
        for (var i = 0; i < old.Cells.Length; i += 997) Assert.Equal(Terrain.Durability(old.Cells[i]), old.Integrity[i]);
    }
}
