/*
 * Unity component that hosts a match when Join is empty, or otherwise joins the address in Join on
 * Port. Start sets up a fixed orthographic camera and creates the Net: the host builds a preset-0
 * World with its own worm first and the Rules' bots after it. Each Update reads keys and the mouse
 * into a Control. The host writes that Control straight into worm 0, steps the World on a
 * fixed-time accumulator and calls the host Net.Update. The joined side sends the Control instead.
 * Both then play and clear the World's sounds, shake the camera and draw.
 */
using UnityEngine;

namespace Cerwars.Unity;

/// <summary>The start: hosts a match (Join empty) or joins the host named in Join, then steps, sends, draws and plays it each frame.</summary>
public sealed class Game : MonoBehaviour
{
    public string Join = "";
    public int Port = 27960;
    public string Name = "Player";
    public Net Net { get; private set; }
    public PixelRenderer Renderer { get; private set; }
    /// <summary>
    /// Each held key sets its button in the Control; several may be held at once.
    /// </summary>
    private static readonly (KeyCode Key, Buttons Button)[] Keys = { (KeyCode.A, Buttons.Left), (KeyCode.D, Buttons.Right), (KeyCode.W, Buttons.Up), (KeyCode.S, Buttons.Down),
        (KeyCode.Space, Buttons.Jump), (KeyCode.LeftShift, Buttons.Backflip), (KeyCode.Mouse0, Buttons.Fire), (KeyCode.Mouse1, Buttons.Rope), (KeyCode.E, Buttons.Dig), (KeyCode.Tab, Buttons.Pass) };
    private Camera view;
    private WeaponAudio audio;
    /// <summary>
    /// Frame time not yet consumed by whole World steps, carried over to the next frame.
    /// </summary>
    private float pending;
    /// <summary>
    /// Kept across frames so a chosen weapon slot stays chosen after its key is let go.
    /// </summary>
    private int slot;

    private bool Hosting => string.IsNullOrEmpty(Join);

    private void Start()
    {
        view = new GameObject("Camera").AddComponent<Camera>();
        view.orthographic = true;
        view.orthographicSize = 270f;
        view.transform.position = new Vector3(480f, -270f, -10f);
        if (Hosting)
        {
            var world = new World(Terrain.Preset(0), new Rules());
            world.Add(Name, false, 0);
            for (var i = 0; i < world.Rules.Bots; i++) world.Add("Bot " + (i + 1), true, 1);
            Net = new Net(world, Port);
        }
        else Net = new Net(Join, Port, Name, Time.unscaledTime);
        Renderer = new PixelRenderer();
        audio = new WeaponAudio(gameObject);
    }

    private void Update()
    {
        var player = Hosting ? 0 : Net.Player;
        // Maps screen pixels to map coordinates and flips Y, since screen Y grows upward. For
        // example, a mouse at 75% of the width and 55% of the height gives (0.75·Terrain.W,
        // 0.45·Terrain.H).
        var pointer = new V(Input.mousePosition.x * Terrain.W / Screen.width, Terrain.H - Input.mousePosition.y * Terrain.H / Screen.height);
        // Keys 1 to 4 pick slots 0 to 3; if several are held, the highest wins.
        for (var i = 0; i < 4; i++) if (Input.GetKey(KeyCode.Alpha1 + i)) slot = i;
        var control = new Control { Slot = slot };
        foreach (var (key, button) in Keys) if (Input.GetKey(key)) control.Keys |= button;
        var world = Net.World;
        // The aim is the angle from the player's worm to the pointer. It stays 0 while a joined
        // side has no World or its index is not in it yet.
        if (world != null && player < world.Worms.Count) { var to = pointer - world.Worms[player].P; control.Aim = Mathf.Atan2(to.Y, to.X); }
        if (Hosting)
        {
            world.Worms[player].Input = control;
            // Steps as many whole World.Dt as the accumulated time allows and keeps the rest for
            // the next frame.
            for (pending += Time.deltaTime; pending >= World.Dt; pending -= World.Dt) world.Step();
            Net.Update(Time.unscaledTime);
        }
        else Net.Update(control, Time.unscaledTime);
        // Read again because a joined side's World can first appear during the Net.Update above.
        world = Net.World;
        if (world == null) return;
        // Sounds are placed relative to this player's worm, and the list is cleared so each is
        // played once.
        foreach (var sound in world.Sounds) audio.Play(sound, world.Worms[player].P, 1f);
        world.Sounds.Clear();
        // Sine and cosine of time at two different rates jitter the camera around its rest
        // position, scaled by world.Shake. The shake is nil when Shake is 0.
        view.transform.position = new Vector3(480f + Mathf.Sin(Time.unscaledTime * 97f) * world.Shake, -270f + Mathf.Cos(Time.unscaledTime * 89f) * world.Shake, -10f);
        Renderer.Draw(world, player, false, pointer, 0, 0);
    }

    private void OnDestroy()
    {
        // Null-conditional because OnDestroy can run without Start having created these.
        Renderer?.Dispose();
        audio?.Dispose();
        Net?.Dispose();
    }
}
