/*
 * Plain data shared by the simulation and Wire: one tick's input, match rules with defaults, one
 * worm's full mutable state, and a positioned effect record.
 */
using System;

namespace Cerwars;

public struct Control
{
    public Buttons Keys;
    public float Aim;
    public int Slot;
    /// <summary>
    /// Returns true if any bit of k is pressed, so a combined mask only needs one of its buttons.
    /// </summary>
    public bool Has(Buttons k)
    {
        return (Keys & k) != 0;
    }
}

public sealed class Rules
{
    public bool Turns;
    public bool Training;
    public bool Teams;
    public bool FriendlyFire = true;
    /// <summary>
    /// Bots and TurnSeconds are local-only defaults, because Welcome never transmits them.
    /// </summary>
    public int Minutes = 5;
    public int KillLimit = 10;
    public int RopeRange;
    public int Bots = 3;
    public int TurnSeconds = 25;
}

public sealed class Worm
{
    public int Id;
    public string Name = "Worm";
    public int Team;
    public bool Connected = true;
    public int Kills;
    public int Deaths;
    public int Hp = 100;
    public V P;
    public V Velocity;
    public float Aim;
    public float Cooldown;
    public float Respawn;
    public float Freeze;
    public float Poison;
    public float PoisonTick;
    public float Invulnerable;
    public int PoisonOwner;
    public Control Input;
    public Control Previous;
    public int Slot;
    public bool Grounded;
    public bool Roped;
    public V Anchor;
    public float RopeLength;
    /// <summary>
    /// Four slots holding weapon ids; Wire sends each one as a byte.
    /// </summary>
    public int[] Loadout = { 0, 1, 2, 3 };
    public bool Bot;
    public float BotThink;
    public int BotWeapon;
    public bool WasFire;
    public float Coyote;
    public float JumpBuffer;
    public bool BufferedFlip;
    public int LastWeapon;
    public int ShotSerial;

    /// <summary>
    /// In training, Slot indexes the full weapon list, clamped to its bounds. Otherwise it is
    /// clamped to 0–3 and mapped through Loadout, so Slot 7 yields Loadout[3] and Slot -2 yields
    /// Loadout[0].
    /// </summary>
    public int WeaponId(bool training)
    {
        return training ? Math.Max(0, Math.Min(Weapon.All.Length - 1, Slot)) : Loadout[Math.Max(0, Math.Min(3, Slot))];
    }
}

public struct Effect
{
    public V P;
    public int Kind;
    public int Count;
    public uint Color;
    public Effect(V p, int kind, int count, uint color)
    {
        P = p;
        Kind = kind;
        Count = count;
        Color = color;
    }
}
