/*
 * Encodes and decodes the game's network messages with BinaryWriter and BinaryReader over a memory
 * buffer, optionally through Deflate. Each builder has a reader whose field order must match it
 * exactly. Input is sent raw, while Welcome, State and Tiles are deflated. Terrain goes separately
 * as 32×30-pixel tiles, hashed and compared with the hashes from the previous send, so only
 * changed tiles are written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Cerwars;

/// <summary>
/// Input, Welcome and Tiles begin with this byte; State writes none and starts directly with the
/// tick.
/// </summary>
public enum MessageKind : byte { Input, Welcome, Tiles }

public static class Wire
{
    /// <summary>
    /// Runs the callback against a fresh buffer and returns the bytes written; compress selects
    /// Fastest Deflate.
    /// </summary>
    public static byte[] Pack(Action<BinaryWriter> write, bool compress = false)
    {
        using var ms = new MemoryStream();
        if (compress)
        {
            // Both streams are disposed when this block ends, which flushes the deflated tail into
            // ms; leaveOpen keeps ms usable for ToArray below.
            using var d = new DeflateStream(ms, CompressionLevel.Fastest, true);
            using var b = new BinaryWriter(d);
            write(b);
        }
        else
        {
            using var b = new BinaryWriter(ms, Encoding.UTF8, true);
            write(b);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The compressed flag must equal the one used by Pack for these bytes, or the reader sees
    /// garbage.
    /// </summary>
    public static void Read(byte[] bytes, Action<BinaryReader> read, bool compressed = false)
    {
        using var ms = new MemoryStream(bytes);
        if (compressed)
        {
            using var d = new DeflateStream(ms, CompressionMode.Decompress);
            using var b = new BinaryReader(d);
            read(b);
        }
        else
        {
            using var b = new BinaryReader(ms);
            read(b);
        }
    }

    public static void Vector(BinaryWriter b, V v)
    {
        b.Write(v.X);
        b.Write(v.Y);
    }

    public static V Vector(BinaryReader b)
    {
        return new V(b.ReadSingle(), b.ReadSingle());
    }

    /// <summary>
    /// Layout is kind byte, uint seq, ushort keys, float aim and byte slot, 12 bytes in all. Only
    /// the low 16 key bits and the low 8 slot bits survive.
    /// </summary>
    public static byte[] Input(Control c, uint seq)
    {
        return Pack(b =>
        {
            b.Write((byte)MessageKind.Input);
            b.Write(seq);
            b.Write((ushort)c.Keys);
            b.Write(c.Aim);
            b.Write((byte)c.Slot);
        });
    }

    /// <summary>
    /// Starts at the keys field, so the caller has already read the kind byte and seq. A NaN or
    /// infinite aim is rejected; Slot is left unchecked here and is clamped later by WeaponId.
    /// </summary>
    public static Control ReadInput(BinaryReader b)
    {
        var c = new Control { Keys = (Buttons)b.ReadUInt16(), Aim = b.ReadSingle(), Slot = b.ReadByte() };
        if (float.IsNaN(c.Aim) || float.IsInfinity(c.Aim)) throw new InvalidDataException("Aim");
        return c;
    }

    /// <summary>
    /// Sends the player id, the seven rule fields and the whole terrain as one deflated message.
    /// </summary>
    public static byte[] Welcome(World w, int id)
    {
        return Pack(b =>
        {
            b.Write((byte)MessageKind.Welcome);
            b.Write(id);
            b.Write(w.Rules.Turns);
            b.Write(w.Rules.Training);
            b.Write(w.Rules.Teams);
            b.Write(w.Rules.FriendlyFire);
            b.Write(w.Rules.Minutes);
            b.Write(w.Rules.KillLimit);
            b.Write(w.Rules.RopeRange);
            w.Map.Save(b.BaseStream);
        }, compress: true);
    }

    /// <summary>
    /// Reads in Welcome's order after the kind byte; the terrain follows the rules directly in the
    /// same stream.
    /// </summary>
    public static World ReadWelcome(BinaryReader b, out int id)
    {
        id = b.ReadInt32();
        var rules = new Rules
        {
            Turns = b.ReadBoolean(),
            Training = b.ReadBoolean(),
            Teams = b.ReadBoolean(),
            FriendlyFire = b.ReadBoolean(),
            Minutes = b.ReadInt32(),
            KillLimit = b.ReadInt32(),
            RopeRange = b.ReadInt32()
        };
        // Bots and TurnSeconds are not on the wire, so the client's Rules keep their defaults of 3
        // and 25.
        return new World(Terrain.Load(b.BaseStream), rules, 1931);
    }

    /// <summary>
    /// Snapshot of match timers, every worm and the live projectiles; poison, inputs and bot fields
    /// are not sent.
    /// </summary>
    public static byte[] State(World w)
    {
        return Pack(b =>
        {
            b.Write(w.Tick);
            b.Write(w.Time);
            b.Write((byte)w.Active);
            b.Write(w.TurnTime);
            b.Write(w.TurnAfterShot);
            b.Write(w.Finished);
            b.Write(w.Winner);
            b.Write((byte)w.Worms.Count);
            foreach (var o in w.Worms)
            {
                b.Write(o.Name);
                b.Write((byte)o.Team);
                b.Write(o.Connected);
                b.Write((short)o.Hp);
                b.Write((short)o.Kills);
                b.Write((short)o.Deaths);
                Vector(b, o.P);
                Vector(b, o.Velocity);
                b.Write(o.Aim);
                b.Write(o.Cooldown);
                b.Write(o.Respawn);
                b.Write(o.Freeze);
                b.Write(o.Invulnerable);
                b.Write((byte)o.Slot);
                b.Write(o.Roped);
                Vector(b, o.Anchor);
                b.Write(o.RopeLength);
                for (var i = 0; i < 4; i++) b.Write((byte)o.Loadout[i]);
            }
            // The count is capped at 4096 so it fits the ushort prefix, and extra projectiles are
            // dropped from the snapshot.
            var count = Math.Min(w.ShotCount, 4096);
            b.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                var s = w.Projectiles[i];
                Vector(b, s.P);
                Vector(b, s.Velocity);
                b.Write((byte)s.Weapon);
                b.Write(s.Landed);
                b.Write(s.Still);
            }
        }, compress: true);
    }

    /// <summary>
    /// Overwrites the local world from a State snapshot; field order and widths must mirror State
    /// exactly.
    /// </summary>
    public static void ApplyState(World w, byte[] bytes)
    {
        Read(bytes, b =>
        {
            var tick = b.ReadInt32();
            // An older tick is ignored without reading further, so out-of-order packets cannot
            // roll the world back; an equal tick is reapplied.
            if (tick < w.Tick) return;
            w.Tick = tick;
            w.Time = b.ReadSingle();
            w.Active = b.ReadByte();
            w.TurnTime = b.ReadSingle();
            w.TurnAfterShot = b.ReadSingle();
            w.Finished = b.ReadBoolean();
            w.Winner = b.ReadInt32();
            var players = b.ReadByte();
            if (players > 8) throw new InvalidDataException("Players");
            while (w.Worms.Count < players) w.Add("", false, 0);
            for (var i = 0; i < players; i++)
            {
                var o = w.Worms[i];
                o.Name = b.ReadString();
                o.Team = b.ReadByte();
                o.Connected = b.ReadBoolean();
                o.Hp = b.ReadInt16();
                o.Kills = b.ReadInt16();
                o.Deaths = b.ReadInt16();
                o.P = Vector(b);
                o.Velocity = Vector(b);
                o.Aim = b.ReadSingle();
                o.Cooldown = b.ReadSingle();
                o.Respawn = b.ReadSingle();
                o.Freeze = b.ReadSingle();
                o.Invulnerable = b.ReadSingle();
                o.Slot = b.ReadByte();
                o.Roped = b.ReadBoolean();
                o.Anchor = Vector(b);
                o.RopeLength = b.ReadSingle();
                for (var j = 0; j < 4; j++) o.Loadout[j] = b.ReadByte();
            }
            w.ShotCount = b.ReadUInt16();
            // The count is checked against the local projectile array before any projectile is
            // indexed.
            if (w.ShotCount > w.Projectiles.Length) throw new InvalidDataException("Projectiles");
            for (var i = 0; i < w.ShotCount; i++)
            {
                w.Projectiles[i] = new Projectile
                {
                    P = Vector(b),
                    Velocity = Vector(b),
                    Weapon = b.ReadByte(),
                    Landed = b.ReadBoolean(),
                    Still = b.ReadSingle()
                };
                // Weapon ids of 24 or more are rejected.
                if (w.Projectiles[i].Weapon >= 24) throw new InvalidDataException("Weapon");
            }
        }, compressed: true);
    }

    /// <summary>
    /// Splits the top 960×540 pixels into 30 columns by 18 rows of 32×30 tiles and hashes each
    /// tile's pixel, cell and integrity values.
    /// </summary>
    public static uint[] TileHashes(Terrain t)
    {
        var units = 30 * 18;
        var result = new uint[units];
        for (var ty = 0; ty < 18; ty++)
        for (var tx = 0; tx < 30; tx++)
        {
            // FNV-1a offset basis and prime, applied to whole values rather than single bytes.
            var h = 2166136261u;
            for (int y = ty * 30; y < (ty + 1) * 30; y++)
            for (int x = tx * 32; x < (tx + 1) * 32; x++)
            {
                int i = y * Terrain.W + x;
                h = (h ^ t.Pixels[i]) * 16777619u;
                h = (h ^ t.Cells[i]) * 16777619u;
                h = (h ^ t.Integrity[i]) * 16777619u;
            }
            result[ty * 30 + tx] = h;
        }
        return result;
    }

    /// <summary>
    /// Writes only the tiles whose hash differs from previous, and returns the new hashes for the
    /// next call. previous needs at least 540 entries.
    /// </summary>
    public static byte[] Tiles(Terrain t, uint[] previous, out uint[] hashes)
    {
        var now = TileHashes(t);
        hashes = now;
        return Pack(b =>
        {
            b.Write((byte)MessageKind.Tiles);
            for (var u = 0; u < now.Length; u++)
            {
                if (now[u] == previous[u]) continue;
                // For example, u = 45 gives tx = 15 and ty = 1, so the tile covers x 480–511 and y
                // 30–59.
                b.Write((short)u);
                var tx = u % 30;
                var ty = u / 30;
                for (int y = ty * 30; y < (ty + 1) * 30; y++)
                for (int x = tx * 32; x < (tx + 1) * 32; x++)
                {
                    int i = y * Terrain.W + x;
                    // Per pixel this writes cell, integrity, then pixel, the order ApplyTiles
                    // reads; that differs from the hashing order.
                    b.Write(t.Cells[i]);
                    b.Write(t.Integrity[i]);
                    b.Write(t.Pixels[i]);
                }
            }
            // -1 marks the end of the tile list.
            b.Write((short)-1);
        }, compress: true);
    }

    public static void ApplyTiles(World w, BinaryReader b)
    {
        short u;
        while ((u = b.ReadInt16()) != -1)
        {
            // Valid tile indices are 0 to 539, which is 30 × 18.
            if (u < 0 || u >= 540) throw new InvalidDataException("Tile");
            var tx = u % 30;
            var ty = u / 30;
            for (int y = ty * 30; y < (ty + 1) * 30; y++)
            for (int x = tx * 32; x < (tx + 1) * 32; x++)
            {
                int i = y * Terrain.W + x;
                w.Map.Cells[i] = b.ReadByte();
                w.Map.Integrity[i] = b.ReadByte();
                w.Map.Pixels[i] = b.ReadUInt32();
            }
        }
        // Bumped once per message, even when no tile changed.
        w.Map.Revision++;
    }
}
