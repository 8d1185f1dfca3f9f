/*
 * Runs a fixed-step game simulation in which worms move, rope-swing, fire weapons and take damage
 * on destructible terrain. Step advances one tick in this order: the turn timer, then each worm
 * (respawn, status timers, bot input, walking, jumping, rope, digging, firing), then every live
 * projectile, then every particle, then the match-end checks. Projectiles and particles live in
 * fixed-size arrays with a count of live entries at the front, and are removed by moving the last
 * entry into the freed slot. Emit both records an effect for the tick and spawns its particles or
 * queues a sound. Every random draw in this class comes from one generator seeded in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace Cerwars;

/// <summary>
/// Ten single-bit flags, so any mix of held buttons fits in one ushort.
/// </summary>
[Flags]
public enum Buttons : ushort { Left = 1, Right = 2, Up = 4, Down = 8, Jump = 16, Backflip = 32, Fire = 64, Rope = 128, Dig = 256, Pass = 512 }
/// <summary>
/// Kind picks the particle's buoyancy or gravity and what it does on touching terrain in
/// UpdateParticles: 1 stains the map, 2 carves a tiny hole, 3 and 4 rise, and 4 also grows.
/// </summary>
public struct Particle { public V P, Velocity; public float Life; public uint Color; public byte Kind; public float Size; }
/// <summary>
/// Owner indexes Worms and Weapon indexes Weapon.All; Age runs toward the weapon's fuse, and Still
/// counts the time since Landed was set.
/// </summary>
public struct Projectile { public V P, Velocity; public int Owner, Weapon; public float Age, Still; public bool Landed; public int Bounces; }
/// <summary>
/// Queued by SpawnEffect for effect kinds 8 and 9; Explosion is true only for kind 9.
/// </summary>
public struct SoundEvent { public V P; public int Weapon; public bool Explosion; }

public sealed class World
{
    /// <summary>
    /// One tick is 1/120 s, and every timer, velocity and acceleration in this class is scaled by
    /// it.
    /// </summary>
    public const float Dt = 0.008333334f;
    public Terrain Map;
    public Rules Rules;
    public List<Worm> Worms = new();
    /// <summary>
    /// ShotCount is the number of live projectiles at the front; Fire and Fragments stop adding
    /// once the array is full.
    /// </summary>
    public Projectile[] Projectiles = new Projectile[8192];
    public int ShotCount;
    public Particle[] Particles = new Particle[40000];
    public int ParticleCount;
    /// <summary>
    /// Cleared at the start of every Step, so it only holds effects emitted during the latest tick,
    /// at most 256 of them.
    /// </summary>
    public List<Effect> Effects = new(128);
    /// <summary>
    /// SpawnEffect stops adding at 128 entries; Step does not clear this list.
    /// </summary>
    public readonly List<SoundEvent> Sounds = new(64);
    public System.Random Rng;
    public float Time;
    public float TurnTime;
    /// <summary>
    /// Index into Worms of the worm whose turn it is when Rules.Turns is on.
    /// </summary>
    public int Active;
    public int Tick;
    public bool Finished;
    /// <summary>
    /// -1 means no shot has been fired this turn. Fire sets it to 0 and Step then counts it up.
    /// </summary>
    public float TurnAfterShot = -1;
    /// <summary>
    /// -1 means no winner yet, or a tie.
    /// </summary>
    public int Winner = -1;
    /// <summary>
    /// Raised to radius/10 by each Blast and decays by 0.125 per tick.
    /// </summary>
    public float Shake;
    public string Notice = "";
    public World(Terrain map, Rules rules, int seed = 1931) { Map = map; Rules = rules; Rng = new System.Random(seed); TurnTime = rules.TurnSeconds; }
    /// <summary>
    /// Uniform value from a up to b, e.g. Rand(.92f, 1.08f) scales a shot's speed by up to 8%
    /// either way.
    /// </summary>
    public float Rand(float a, float b) => a + (float)Rng.NextDouble() * (b - a);
    /// <summary>
    /// Id is the worm's index in Worms, and Score, Damage, NextTurn and projectile ownership all
    /// index Worms by it. Names are cut to 20 characters. A loadout is only taken if it has exactly
    /// four entries, each clamped to a valid weapon index (e.g. -3 becomes 0). The new worm spawns
    /// at Map.FreeSpawn(Id) with one second of invulnerability.
    /// </summary>
    public Worm Add(string name, bool bot, int team, int[] loadout = null)
    {
        var w = new Worm { Id = Worms.Count, Name = name.Length > 20 ? name[..20] : name, Bot = bot, Team = team };
        if (loadout != null && loadout.Length == 4)
        {
            // Copied so that later changes to the caller's array do not alter the worm's loadout.
            w.Loadout = (int[])loadout.Clone();
            for (int i = 0; i < 4; i++) w.Loadout[i] = Math.Max(0, Math.Min(Weapon.All.Length - 1, w.Loadout[i]));
        }
        w.P = Map.FreeSpawn(w.Id); w.Invulnerable = 1; Worms.Add(w); return w;
    }
    /// <summary>
    /// Advances the world by one tick of Dt.
    /// </summary>
    public void Step()
    {
        // Once Finished is set, no further ticks run.
        if (Finished) return; Tick++; Time += Dt; Shake = Math.Max(0, Shake - .125f); Effects.Clear();
        // A turn ends when its timer runs out, or when a shot was fired more than 0.75 s ago and
        // either no projectiles remain or more than 7 s have passed.
        if (Rules.Turns) { TurnTime -= Dt; if (TurnAfterShot >= 0) TurnAfterShot += Dt; if (TurnTime <= 0 || (TurnAfterShot > .75f && (ShotCount == 0 || TurnAfterShot > 7))) NextTurn(); }
        for (int index = 0; index < Worms.Count; index++)
        {
            // Disconnected worms are skipped entirely, even their respawn timers.
            var w = Worms[index]; if (!w.Connected) continue;
            if (w.Hp <= 0)
            {
                w.Respawn -= Dt;
                // Adding Deaths*3 to the spawn index asks FreeSpawn for a different index after
                // each death.
                if (w.Respawn <= 0) { w.P = Map.FreeSpawn(w.Id + w.Deaths * 3); w.Velocity = default; w.Hp = 100; w.Invulnerable = 1.5f; w.Poison = 0; w.Freeze = 0; }
                continue;
            }
            // Without turns, every worm acts every tick.
            bool myTurn = !Rules.Turns || Active == index;
            w.Invulnerable = Math.Max(0, w.Invulnerable - Dt);
            w.Cooldown = Math.Max(0, w.Cooldown - Dt);
            w.Freeze = Math.Max(0, w.Freeze - Dt);
            // While poisoned, the worm takes 2 damage every 0.45 s, credited to PoisonOwner, with
            // a small push of -12 on Y.
            if (w.Poison > 0) { w.Poison -= Dt; w.PoisonTick -= Dt; if (w.PoisonTick <= 0) { w.PoisonTick = .45f; Damage(w, 2, w.PoisonOwner, new V(0, -12)); } }
            // Bot writes w.Input, so it must run before the input is read on the next line.
            if (w.Bot && myTurn) Bot(w);
            // A worm acting out of turn keeps its slot and aim but presses no buttons.
            var cmd = myTurn ? w.Input : new Control { Slot = w.Slot, Aim = w.Aim };
            // Only slots 0 to 3 are allowed normally, while training allows any weapon index.
            w.Slot = Math.Max(0, Math.Min(Rules.Training ? Weapon.All.Length - 1 : 3, cmd.Slot));
            // A NaN or infinite aim is ignored and the previous aim is kept.
            w.Aim = float.IsNaN(cmd.Aim) || float.IsInfinity(cmd.Aim) ? w.Aim : cmd.Aim;
            // Runs before the physics so that a worm embedded in terrain is moved out before
            // Support and Move test its position.
            Recover(w);
            w.Grounded = w.Velocity.Y >= 0 && Map.Support(w.P);
            // Coyote time lets a jump count for 0.11 s after leaving the ground, and the jump
            // buffer remembers a press for 0.13 s before landing.
            w.Coyote = w.Grounded ? .11f : Math.Max(0, w.Coyote - Dt);
            w.JumpBuffer = Math.Max(0, w.JumpBuffer - Dt);
            float direction = (cmd.Has(Buttons.Right) ? 1 : 0) - (cmd.Has(Buttons.Left) ? 1 : 0);
            float limit = w.Freeze > 0 ? 22 : 77;
            // Accelerates toward the speed limit without passing it. For example, grounded with
            // Right held from rest, each tick adds min(820*Dt ≈ 6.8, 77 - vx), so the worm reaches
            // 77 in about 12 ticks. Freeze lowers the limit to 22.
            if (direction != 0 && direction * w.Velocity.X < limit) w.Velocity.X += direction * Math.Min((w.Grounded ? 820 : 155) * Dt, limit - direction * w.Velocity.X);
            else if (direction == 0 && w.Grounded) w.Velocity.X *= Math.Max(0, 1 - 11 * Dt);
            // Light air drag, applied only while airborne.
            if (!w.Grounded) w.Velocity.X *= .999f;
            // A jump only starts on a new press, judged against the buttons stored in Previous, so
            // holding the key does not repeat jumps.
            if ((cmd.Has(Buttons.Jump) || cmd.Has(Buttons.Backflip)) && !w.Previous.Has(Buttons.Jump | Buttons.Backflip)) { w.JumpBuffer = .13f; w.BufferedFlip = cmd.Has(Buttons.Backflip); }
            if (w.JumpBuffer > 0 && w.Coyote > 0)
            {
                w.Velocity.Y = w.BufferedFlip ? -195 : -155;
                // A backflip jumps higher and throws the worm against its facing. For example, aim
                // 0 gives cos > 0 and X velocity -80.
                if (w.BufferedFlip) w.Velocity.X = -Math.Sign(Math.Cos(w.Aim)) * 80;
                w.JumpBuffer = 0; w.Coyote = 0; w.Grounded = false;
            }
            // The rope is toggled on the press edge only.
            if (cmd.Has(Buttons.Rope) && !w.Previous.Has(Buttons.Rope)) ToggleRope(w);
            if (w.Roped)
            {
                // The rope drops as soon as the terrain at its anchor is gone.
                if (!Map.Solid(w.Anchor)) w.Roped = false;
                else
                {
                    // Down lengthens and Up shortens the rope at 110 units/s, never below 17 and,
                    // when RopeRange is set, never above it.
                    w.RopeLength = Math.Max(17, w.RopeLength + ((cmd.Has(Buttons.Down) ? 1 : 0) - (cmd.Has(Buttons.Up) ? 1 : 0)) * 110 * Dt);
                    if (Rules.RopeRange > 0) w.RopeLength = Math.Min(Math.Max(17, Rules.RopeRange), w.RopeLength);
                    if (Math.Abs(w.Velocity.X) < 280) w.Velocity.X += direction * 105 * Dt;
                }
            }
            // Gravity of 260 units/s², with fall speed capped at 380.
            w.Velocity.Y = Math.Min(380, w.Velocity.Y + 260 * Dt);
            Move(w, w.Velocity * Dt);
            if (w.Roped)
            {
                // Rope constraint: a worm past the rope length is pulled back with a non-physical
                // Move that leaves its velocity alone, then the outward part of its velocity is
                // removed. If terrain blocked the pull and it is still more than 2 units too far,
                // the rope lengthens to match, so the constraint stops fighting the terrain.
                var rope = w.P - w.Anchor; float length = rope.Length;
                if (length > w.RopeLength)
                {
                    var c = rope.Unit; V delta = c * (w.RopeLength - length); Move(w, delta, false);
                    float alongCord = V.Dot(w.Velocity, c); if (alongCord > 0) w.Velocity -= c * alongCord;
                    float corrected = (w.P - w.Anchor).Length; if (corrected > w.RopeLength + 2) w.RopeLength = corrected;
                }
            }
            ClampBounds(w);
            // Digging carves a circle of radius 8 centred 12 units along the aim, on every tick
            // the key is held.
            if (cmd.Has(Buttons.Dig)) Map.Circle(w.P + V.Angle(w.Aim) * 12, 8, 0, false);
            // With turns on, only one firing window exists per turn, because Fire sets
            // TurnAfterShot to 0.
            if (cmd.Has(Buttons.Fire) && w.Cooldown <= 0 && (!Rules.Turns || TurnAfterShot < 0)) Fire(w);
            if (cmd.Has(Buttons.Pass) && !w.Previous.Has(Buttons.Pass) && Rules.Turns && myTurn) NextTurn();
            // Leaving the world deals 200 damage credited to the worm itself, so Damage counts it
            // as a self-kill. The CanDamage checks still apply, so an invulnerable worm is not
            // killed here.
            if (w.P.Y > 565 || w.P.X < -30 || w.P.X > 990) Damage(w, 200, w.Id, default);
            // Stored for the press-edge checks on the next tick.
            w.Previous = cmd;
        }
        UpdateShots(); UpdateParticles(true);
        if (!Rules.Training)
        {
            if (Rules.Minutes > 0 && Time >= Rules.Minutes * 60) End();
            // Checks every worm's score against the kill limit and returns right after End.
            if (Rules.KillLimit > 0) foreach (var w in Worms) if (Score(w.Team, w.Id) >= Rules.KillLimit) { End(); return; }
        }
    }
    /// <summary>
    /// In team mode a worm's score is the sum of Kills over its whole team.
    /// </summary>
    public int Score(int team, int id) { if (!Rules.Teams) return Worms[id].Kills; int n = 0; foreach (var w in Worms) if (w.Team == team) n += w.Kills; return n; }
    /// <summary>
    /// The highest score wins. A later equal score sets Winner to -1 unless teams are on and it
    /// belongs to the current winner's team. For example, team 0 with 5 and team 1 with 5 ends with
    /// no winner. A later higher score replaces a tie.
    /// </summary>
    void End()
    {
        Finished = true; int best = int.MinValue;
        foreach (var w in Worms) { int s = Score(w.Team, w.Id); if (s > best) { best = s; Winner = w.Id; } else if (s == best && (!Rules.Teams || Winner < 0 || Worms[Winner].Team != w.Team)) Winner = -1; }
    }
    /// <summary>
    /// Advances Active at least once and at most once per worm, stopping on the first connected
    /// living worm. If there is none, it ends where it started. All ropes are released.
    /// </summary>
    void NextTurn()
    {
        int count = Worms.Count;
        for (int i = 0; i < count; i++) { Active = (Active + 1) % count; if (Worms[Active].Connected && Worms[Active].Hp > 0) break; }
        TurnTime = Rules.TurnSeconds; TurnAfterShot = -1; foreach (var w in Worms) w.Roped = false;
    }
    /// <summary>
    /// Moves in substeps of at most 1.5 units, X before Y. For example, a delta of length 4 gives 3
    /// steps of about 1.33 units each. A grounded worm blocked sideways may step up 2 units. With
    /// physical false the worm only moves, and its velocity and Grounded are left alone.
    /// </summary>
    void Move(Worm w, V delta, bool physical = true)
    {
        int steps = Math.Max(1, (int)(delta.Length / 1.5f) + 1); delta /= steps;
        for (int i = 0; i < steps; i++)
        {
            V attempt = w.P + new V(delta.X, 0);
            if (!Map.Body(attempt)) w.P = attempt;
            else if (physical && w.Grounded && delta.X != 0 && !Map.Body(attempt + new V(0, -2))) w.P = attempt + new V(0, -2);
            else if (physical) w.Velocity.X = 0;
            attempt = w.P + new V(0, delta.Y);
            if (!Map.Body(attempt)) w.P = attempt;
            else if (physical) { if (delta.Y > 0) w.Grounded = true; w.Velocity.Y = 0; }
        }
        // Grounded is refreshed only when not moving upward.
        if (physical && w.Velocity.Y >= 0) w.Grounded = Map.Support(w.P);
    }
    /// <summary>
    /// Only applies when the map has a border. It keeps the worm inside 7..953 by 7..533 and zeroes
    /// a velocity component only if it points outward.
    /// </summary>
    void ClampBounds(Worm w)
    {
        if (!Map.Border) return;
        float x = Math.Max(7, Math.Min(953, w.P.X)), y = Math.Max(7, Math.Min(533, w.P.Y));
        if (x != w.P.X && Math.Sign(w.Velocity.X) == Math.Sign(w.P.X - x)) w.Velocity.X = 0;
        if (y != w.P.Y && Math.Sign(w.Velocity.Y) == Math.Sign(w.P.Y - y)) w.Velocity.Y = 0;
        w.P = new V(x, y);
    }
    /// <summary>
    /// Searches rings of radius 1 to 32 around the stuck position, 16 angles per ring in steps of
    /// π/8 starting at -π/2, and takes the first free point that lies inside the border. If none is
    /// found, the worm goes to FreeSpawn. Either way its rope and velocity are reset.
    /// </summary>
    void Recover(Worm w)
    {
        ClampBounds(w); if (!Map.Body(w.P)) return;
        V original = w.P;
        for (int radius = 1; radius <= 32; radius++) for (int step = 0; step < 16; step++)
            { float angle = -MathF.PI / 2 + step * MathF.PI / 8; V candidate = original + V.Angle(angle) * radius;
              if (Map.Border && (candidate.X < 7 || candidate.Y < 7 || candidate.X > 953 || candidate.Y > 533)) continue;
              if (!Map.Body(candidate)) { w.P = candidate; w.Roped = false; w.Velocity = default; return; } }
        w.P = Map.FreeSpawn(w.Id); w.Roped = false; w.Velocity = default;
    }
    /// <summary>
    /// A second press releases the rope. Otherwise a ray is cast along the aim from 9 units out,
    /// reaching 1200 units when RopeRange is 0 or less. A hit anchors a rope at least 17 units
    /// long.
    /// </summary>
    void ToggleRope(Worm w)
    {
        if (w.Roped) { w.Roped = false; return; }
        float max = Rules.RopeRange <= 0 ? 1200 : Math.Max(10, Rules.RopeRange);
        if (Map.Ray(w.P + V.Angle(w.Aim) * 9, w.P + V.Angle(w.Aim) * max, out var hit))
        { w.Roped = true; w.Anchor = hit; w.RopeLength = Math.Max(17, (hit - w.P).Length); }
    }
    /// <summary>
    /// Targets the nearest connected living enemy. Every 0.5 to 1.3 s it picks weapon index 1 for
    /// targets beyond 220 units, else index 0. Outside training it uses the last loadout slot
    /// holding that index, else BotWeapon % 4.
    /// </summary>
    void Bot(Worm w)
    {
        Worm target = null; float best = float.MaxValue;
        foreach (var candidate in Worms) if (candidate.Id != w.Id && candidate.Connected && candidate.Hp > 0 && (!Rules.Teams || candidate.Team != w.Team) && (candidate.P - w.P).Length is { } d && d < best) { target = candidate; best = d; }
        if (target == null) { w.Input = default; return; }
        V delta = target.P - w.P;
        w.BotThink -= Dt;
        if (w.BotThink <= 0) { w.BotThink = Rand(.5f, 1.3f); w.BotWeapon = best > 220 ? 1 : 0; }
        int slot = w.BotWeapon;
        if (!Rules.Training) { for (int j = 0; j < 4; j++) if (w.Loadout[j] == (best > 220 ? 1 : 0)) slot = j; slot %= 4; }
        var a = Weapon.All[Rules.Training ? slot : w.Loadout[slot]];
        float time = best / Math.Max(80, a.Speed);
        // Aims above the target to allow for the drop: t = distance / max(80, speed), raised by
        // gravity*t²*0.42. For example, distance 200, speed 400 and gravity 100 give t = 0.5 and a
        // raise of 10.5.
        delta.Y -= a.Gravity * time * time * .42f;
        float aim = (float)Math.Atan2(delta.Y, delta.X) + Rand(-.015f, .015f);
        // Blocked means the ray meets terrain more than 12 units short of the target.
        bool blocked = Map.Ray(w.P + delta.Unit * 12, target.P, out var blockingPoint) && (blockingPoint - w.P).Length < best - 12;
        Buttons keys = 0;
        if (best > 140 || blocked) keys |= target.P.X > w.P.X ? Buttons.Right : Buttons.Left;
        int direction = target.P.X > w.P.X ? 1 : -1;
        // Jumps at a wall 13 units ahead, when the target is over 30 units higher, or during 3 of
        // every 190 ticks.
        if (w.Grounded && (Map.Solid(w.P + new V(direction * 13, 0)) || target.P.Y < w.P.Y - 30 || Tick % 190 < 3)) keys |= Buttons.Jump;
        // While blocked and farther than 100 units, it tries the rope during 2 of every 240 ticks,
        // aimed 0.45 rad off -1.57 toward the target.
        if (blocked && best > 100 && Tick % 240 < 2) { aim = -1.57f + direction * .45f; keys |= Buttons.Rope; }
        if (w.Roped) keys |= Buttons.Up;
        // A blocked bot fires only when within 90 units or on ticks 161 to 179 of every 180.
        if (!blocked || best < 90 || Tick % 180 > 160) keys |= Buttons.Fire;
        if (blocked && best < 60) keys |= Buttons.Dig;
        w.Input = new Control { Keys = keys, Aim = aim, Slot = slot };
    }
    /// <summary>
    /// Sets the cooldown, queues a sound through effect kind 8, and with turns on starts the
    /// after-shot timer, before the weapon kind decides what happens.
    /// </summary>
    public void Fire(Worm w)
    {
        int id = w.WeaponId(Rules.Training); Weapon weapon = Weapon.All[id];
        w.Cooldown = weapon.Cooldown; w.LastWeapon = id; w.ShotSerial++; Emit(w.P, 8, id, (uint)w.Id);
        if (Rules.Turns) TurnAfterShot = 0;
        // Heal restores 35 HP, capped at 100, and fires no projectile.
        if (weapon.Kind == Shot.Heal) { w.Hp = Math.Min(100, w.Hp + 35); Emit(w.P, 4, 20, weapon.Color); return; }
        if (weapon.Kind == Shot.Teleport)
        {
            // Teleport scans from 230 units along the aim back toward the worm and lands on the
            // first point inside 9..951 by 9..531 that is not inside terrain. If no point
            // qualifies, the worm stays put but the shot is still spent.
            V direction = V.Angle(w.Aim), start = w.P + direction * 230f;
            for (int forward = 0; forward < 230; forward++)
            { V target = start - direction * forward; if (target.X <= 9 || target.Y <= 9 || target.X >= 951 || target.Y >= 531 || Map.Body(target)) continue;
              Emit(w.P, 4, 30, weapon.Color); w.P = target; w.Velocity = default; w.Roped = false; Emit(w.P, 4, 30, weapon.Color); break; }
            return;
        }
        for (int i = 0; i < weapon.Count; i++)
        {
            // Extra pellets are dropped once the projectile array is full.
            if (ShotCount >= Projectiles.Length) break;
            V dir = V.Angle(w.Aim + Rand(-weapon.Spread, weapon.Spread)); V spawn = w.P + dir * 11; V vel = dir * weapon.Speed * Rand(.92f, 1.08f) + w.Velocity * .2f;
            // Airstrike bombs start at y 12, spaced 27 apart around 180 units along the aim's
            // horizontal, and fall at 100. For example, aim 0 and worm x 400 put bomb 0 at x 499.
            if (weapon.Kind == Shot.Airstrike) { spawn = new V(Math.Max(10, Math.Min(950, w.P.X + (float)Math.Cos(w.Aim) * 180 + (i - 3) * 27)), 12); vel = new V(0, 100); }
            Projectiles[ShotCount++] = new Projectile { P = spawn, Velocity = vel, Owner = w.Id, Weapon = id };
        }
        Emit(w.P + V.Angle(w.Aim) * 13, weapon.Kind == Shot.Fire ? 3 : 0, weapon.Kind == Shot.Shotgun ? 12 : weapon.Kind == Shot.Fire ? 8 : 3, weapon.Color);
        // Bullet-type weapons also throw kind-2 particles, two for the shotgun.
        if (weapon.Kind == Shot.Shotgun || weapon.Kind == Shot.Bullet || weapon.Kind == Shot.Minigun || weapon.Kind == Shot.Rail || weapon.Kind == Shot.Flak)
            for (int i = 0; i < (weapon.Kind == Shot.Shotgun ? 2 : 1); i++) AddParticle(new Particle { P = w.P + new V(0, -4), Velocity = new V(Rand(-35, 35), Rand(-80, -40)), Life = 6, Kind = 2, Size = 2, Color = 0xff56b9e8 });
        // Recoil pushes the worm back along the aim, by 24 for the shotgun and 3 otherwise.
        w.Velocity -= V.Angle(w.Aim) * (weapon.Kind == Shot.Shotgun ? 24 : 3);
    }
    /// <summary>
    /// Particles beyond the array's capacity are dropped silently.
    /// </summary>
    public void AddParticle(Particle p) { if (ParticleCount < Particles.Length) Particles[ParticleCount++] = p; }
    /// <summary>
    /// Records the effect for the current tick, up to 256, and also spawns it at once.
    /// </summary>
    public void Emit(V p, int kind, int count, uint color)
    {
        if (Effects.Count < 256) Effects.Add(new Effect(p, kind, count, color));
        SpawnEffect(p, kind, count, color);
    }
    public void SpawnEffect(V p, int kind, int count, uint color)
    {
        // Kinds 8 and 9 only queue a sound. Here count carries a weapon index clamped to 0..23.
        if (kind == 8 || kind == 9) { if (Sounds.Count < 128) Sounds.Add(new SoundEvent { P = p, Weapon = Math.Max(0, Math.Min(23, count)), Explosion = kind == 9 }); return; }
        for (int i = 0; i < count; i++)
        {
            V v = V.Angle(Rand(0, 6.28318f)) * Rand(kind == 1 ? 18 : 12, kind == 1 ? 100 : 85); v.Y -= kind == 1 ? 45 : 0;
            // Kinds 3 and 5 make rising particles. With kind 5, every third one is a larger,
            // longer-lived kind-4 particle, and with kind 3, every fourth adds an extra kind-4
            // particle.
            if (kind == 3 || kind == 5) { bool ember = kind == 5 && i % 3 == 0; v = new V(v.X * .32f, -Rand(12, 47)); AddParticle(new Particle { P = p + new V(Rand(-4, 4), Rand(-2, 3)), Velocity = v, Life = ember ? Rand(.7f, 1.4f) : Rand(.3f, .65f), Kind = (byte)(ember ? 4 : 3), Color = 0xff499bff, Size = ember ? Rand(8, 17) : Rand(4, 8) });
                if (kind == 3 && i % 4 == 0) AddParticle(new Particle { P = p, Velocity = new V(Rand(-5, 5), -18), Life = .85f, Kind = 4, Color = 0xff555b63, Size = 6 });
            }
            else AddParticle(new Particle { P = p, Velocity = v, Life = kind == 1 ? 4 : Rand(.15f, .65f), Kind = (byte)(kind == 1 ? 1 : 0), Color = color, Size = kind == 1 ? 1 : Rand(1, 3) });
        }
    }
    /// <summary>
    /// Dead or invulnerable worms are never hurt. Self-damage and an out-of-range owner such as -1
    /// always pass the team check, and teammates pass only with friendly fire.
    /// </summary>
    bool CanDamage(Worm w, int owner) => w.Hp > 0 && w.Invulnerable <= 0 && (owner < 0 || owner >= Worms.Count || owner == w.Id || !Rules.Teams || Rules.FriendlyFire || Worms[owner].Team != w.Team);
    /// <summary>
    /// Damage is capped at the remaining HP, so hp 30 hit for 200 loses 30, and the effect count is
    /// 30. A kill of oneself or a teammate takes a kill from the owner, and any other kill adds
    /// one. An out-of-range owner gets no credit.
    /// </summary>
    public void Damage(Worm w, int amount, int owner, V force)
    {
        if (!CanDamage(w, owner) || amount <= 0) return;
        int applied = Math.Min(w.Hp, amount); w.Hp -= applied; w.Velocity += force; Emit(w.P, 1, applied, 0xff4825d4);
        if (w.Hp <= 0)
        { w.Deaths++; w.Respawn = Rules.Training ? 1 : 2.5f; w.Roped = false; if (owner >= 0 && owner < Worms.Count) { if (owner == w.Id || Rules.Teams && Worms[owner].Team == w.Team) Worms[owner].Kills--; else Worms[owner].Kills++; } Emit(w.P, 0, 60, 0xff739aff); }
    }
    /// <summary>
    /// Damages terrain, raises shake, emits particles and an explosion sound, then hits worms
    /// within radius + 9. Falloff is linear with a floor of 0.15. For example, radius 30 at
    /// distance 20 gives scale 0.5, damage ceil(Damage*0.5) and knockback 135.
    /// </summary>
    void Blast(V p, Weapon a, int owner)
    {
        float radius = a.Blast; Map.DamageCircle(p, radius, a.Damage); Shake = Math.Max(Shake, radius / 10); Emit(p, 0, Math.Min(220, (int)radius * 3), a.Color);
        Emit(p, 5, Math.Min(55, (int)radius), a.Color); Emit(p, 9, Array.IndexOf(Weapon.All, a), a.Color);
        foreach (var w in Worms)
        {
            var distance = (w.P - p).Length;
            if (distance < radius + 9 && CanDamage(w, owner))
            {
                float scale = Math.Max(.15f, 1 - distance / (radius + 10)); Damage(w, (int)Math.Ceiling(a.Damage * scale), owner, (w.P - p).Unit * (80 + scale * 110));
                if (a.Kind == Shot.Poison) { w.Poison = 5; w.PoisonOwner = owner; }
                if (a.Kind == Shot.Ice) w.Freeze = 3;
            }
        }
    }
    /// <summary>
    /// Iterates backward, so an entry moved in from the end by a removal has already been
    /// processed. Each projectile is a struct copy that is written back at the end.
    /// </summary>
    void UpdateShots()
    {
        for (int index = ShotCount - 1; index >= 0; index--)
        {
            var projectile = Projectiles[index]; var weapon = Weapon.All[projectile.Weapon]; projectile.Age += Dt; bool remove = false;
            if (weapon.Kind == Shot.Fire && Tick % 4 == 0) AddParticle(new Particle { P = projectile.P, Velocity = projectile.Velocity * .12f + new V(Rand(-7, 7), -20), Life = Rand(.28f, .5f), Kind = 3, Color = weapon.Color, Size = Rand(4, 8) });
            if (projectile.Landed)
            {
                projectile.Still += Dt;
                // A landed builder acts after resting 6 s, and a mine is armed after 1 s of age
                // and triggers when a living worm comes within 22 units.
                if (weapon.Kind == Shot.Builder && projectile.Still >= 6) { Map.Circle(projectile.P, weapon.Blast, 4, false); Emit(projectile.P, 4, 35, weapon.Color); remove = true; }
                if (weapon.Kind == Shot.Mine && projectile.Age > 1) foreach (var w in Worms) if (w.Hp > 0 && (w.P - projectile.P).Length < 22) { Blast(projectile.P, weapon, projectile.Owner); remove = true; break; }
            }
            else
            {
                if (weapon.Kind == Shot.Homing)
                {
                    Worm target = null; float best = 10000;
                    foreach (var w in Worms) if (w.Id != projectile.Owner && w.Hp > 0 && (!Rules.Teams || w.Team != Worms[projectile.Owner].Team) && (w.P - projectile.P).Length is { } d && d < best) { target = w; best = d; }
                    // Homing steers toward the nearest enemy within 10000 units at 180 units/s²
                    // and keeps the weapon's speed.
                    if (target != null) projectile.Velocity = (projectile.Velocity + (target.P - projectile.P).Unit * 180 * Dt).Unit * weapon.Speed;
                }
                projectile.Velocity.Y += weapon.Gravity * Dt; V step = projectile.Velocity * Dt; int travel = Math.Max(1, (int)(step.Length / 1.5f) + 1); V direction = step / travel;
                for (int i = 0; i < travel && !remove && !projectile.Landed; i++)
                {
                    V next = projectile.P + direction; Worm direct = null;
                    // A direct hit is any living worm within 7 units, and the owner cannot be hit
                    // during the shot's first 0.18 s.
                    foreach (var w in Worms) if (w.Hp > 0 && (w.Id != projectile.Owner || projectile.Age > .18f) && (w.P - next).Length < 7) { direct = w; break; }
                    bool hitGround = Map.Solid(next);
                    // Builders and mines pass through worms.
                    if (direct != null && weapon.Kind != Shot.Builder && weapon.Kind != Shot.Mine)
                    {
                        if (weapon.Blast > 9) Blast(next, weapon, projectile.Owner);
                        else { int damage = (int)weapon.Damage; bool damageable = CanDamage(direct, projectile.Owner); Damage(direct, damage, projectile.Owner, projectile.Velocity.Unit * 12); if (weapon.Kind == Shot.Vampire && damageable && Worms[projectile.Owner].Hp > 0) Worms[projectile.Owner].Hp = Math.Min(100, Worms[projectile.Owner].Hp + damage / 2); if (weapon.Kind == Shot.Ice && damageable) direct.Freeze = 3; Map.DamageCircle(next, weapon.Blast, weapon.Damage * 3); }
                        // A bouncer reverses off worms while Bounces is below 5. Ground bounces
                        // add to the same counter.
                        if (weapon.Kind == Shot.Bouncer && projectile.Bounces++ < 5) { projectile.Velocity *= -1; projectile.P += direction * -2; break; }
                        remove = true; break;
                    }
                    if (hitGround)
                    {
                        // A drill carves a radius-8 hole and carries on, stopping only if the spot
                        // is still solid.
                        if (weapon.Kind == Shot.Drill) { Map.DamageCircle(next, 8, 200); projectile.P = next; if (Map.Solid(next)) remove = true; }
                        else if (weapon.Kind == Shot.Rail || weapon.Kind == Shot.Laser) { if (Map.At((int)next.X, (int)next.Y) == 2) remove = true; else { Map.DamageCircle(next, weapon.Blast, weapon.Damage * 3); projectile.P = next; if (Map.Solid(next)) remove = true; } }
                        else if (weapon.Kind == Shot.Builder || weapon.Kind == Shot.Mine) { projectile.Landed = true; projectile.Still = 0; }
                        else
                        {
                            if (weapon.Kind == Shot.Grenade || weapon.Kind == Shot.Cluster || weapon.Kind == Shot.Nuke || weapon.Kind == Shot.Bouncer)
                            { if (Map.Solid(projectile.P + new V(direction.X, 0))) projectile.Velocity.X *= -.7f; else projectile.Velocity.Y *= -.65f; projectile.Velocity *= .9f; projectile.Bounces++; break; }
                            if (weapon.Blast > 9) Blast(next, weapon, projectile.Owner); else { Map.DamageCircle(next, weapon.Blast, weapon.Damage * 3); Emit(next, weapon.Kind == Shot.Fire ? 3 : 0, weapon.Kind == Shot.Fire ? 5 : 2, weapon.Color); }
                            // Shrapnel bursts into 20 fragments of weapon 21.
                            if (weapon.Kind == Shot.Shrapnel) Fragments(next, projectile.Owner, 20, 21); remove = true; break;
                        }
                    }
                    else projectile.P = next;
                    if (projectile.P.X < -30 || projectile.P.X > 990 || projectile.P.Y > 570 || projectile.P.Y < -250) { remove = true; break; }
                }
            }
            if (!remove && projectile.Age >= weapon.Fuse)
            {
                // A landed builder ignores its fuse and waits for its rest timer instead.
                if (weapon.Kind != Shot.Builder || !projectile.Landed)
                {
                    // Cluster explodes and scatters 9 fragments of weapon 2. Kinds not listed here
                    // simply vanish at their fuse.
                    if (weapon.Kind == Shot.Cluster) { Blast(projectile.P, weapon, projectile.Owner); Fragments(projectile.P, projectile.Owner, 9, 2); }
                    else if (weapon.Kind == Shot.Grenade || weapon.Kind == Shot.Nuke || weapon.Kind == Shot.Mortar || weapon.Kind == Shot.Homing || weapon.Kind == Shot.Rocket || weapon.Kind == Shot.Mine) Blast(projectile.P, weapon, projectile.Owner);
                    else if (weapon.Kind == Shot.Shrapnel) Fragments(projectile.P, projectile.Owner, 24);
                    remove = true;
                }
            }
            if (remove) Projectiles[index] = Projectiles[--ShotCount]; else Projectiles[index] = projectile;
        }
    }
    /// <summary>
    /// Scatters fragments in random directions at 80 to 230 units/s. Weapon 2 fragments start at
    /// Age 1.7, so they reach their fuse 1.7 s sooner.
    /// </summary>
    void Fragments(V p, int owner, int n, int weapon = 21)
    { for (int i = 0; i < n && ShotCount < Projectiles.Length; i++) Projectiles[ShotCount++] = new Projectile { P = p, Velocity = V.Angle(Rand(0, 6.28f)) * Rand(80, 230), Owner = owner, Weapon = weapon, Age = weapon == 2 ? 1.7f : 0 }; }
    /// <summary>
    /// Terrain set to false keeps stains and small holes off the map. Vertical acceleration is -58
    /// for kind 3, -18 for kind 4, 230 for other non-zero kinds and 50 for kind 0.
    /// </summary>
    public void UpdateParticles(bool terrain)
    {
        for (int i = ParticleCount - 1; i >= 0; i--)
        {
            var p = Particles[i]; p.Life -= Dt; p.Velocity.Y += (p.Kind == 3 ? -58 : p.Kind == 4 ? -18 : p.Kind > 0 ? 230 : 50) * Dt;
            // A particle dies when its life runs out or it passes y 545.
            if (p.Kind == 4) p.Size += .075f; V next = p.P + p.Velocity * Dt; bool hit = Map.Solid(next); bool dead = p.Life <= 0 || next.Y > 545;
            if (hit && p.Kind == 1) { if (terrain) Map.Stain(next, 3); dead = true; }
            else if (hit && p.Kind == 2) { if (terrain) Map.Circle(p.P, 1.4f, 3, false); dead = true; }
            else if (hit) p.Velocity *= -.25f; else p.P = next;
            // Swap-remove with the last particle, as in UpdateShots.
            if (dead) Particles[i] = Particles[--ParticleCount]; else Particles[i] = p;
        }
    }
}
