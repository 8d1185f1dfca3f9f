/*
 * Builds mono 22050 Hz clips from generated samples, one per weapon and one per explosion variant,
 * then plays sound events through twelve non-spatial audio sources taken in turn; Dispose destroys
 * the clips and sources.
 */
using UnityEngine;

namespace Cerwars.Unity;

public sealed class WeaponAudio : System.IDisposable
{
    int voice;
    readonly AudioClip[] shots = new AudioClip[24];
    readonly AudioClip[] blasts = new AudioClip[4];
    readonly AudioSource[] voices = new AudioSource[12];

    public WeaponAudio(GameObject owner)
    {
        for (int i = 0; i < shots.Length; i++) shots[i] = Clip(Weapon.All[i].En, SoundDesign.Shot(i, 22050));
        for (int i = 0; i < blasts.Length; i++) blasts[i] = Clip("Explosion " + i, SoundDesign.Explosion(i, 22050));
        for (int i = 0; i < voices.Length; i++)
        {
            voices[i] = owner.AddComponent<AudioSource>();
            voices[i].playOnAwake = false;
            voices[i].spatialBlend = 0;
        }
    }

    static AudioClip Clip(string name, float[] data)
    {
        var c = AudioClip.Create(name, data.Length, 1, 22050, false);
        c.SetData(data, 0);
        return c;
    }

    public void Play(SoundEvent e, V listener, float volume)
    {
        if (volume <= 0) return;
        // Round-robin pick, so a thirteenth sound cuts off the oldest voice if it is still
        // playing.
        var s = voices[voice++ % voices.Length];
        float d = (e.P - listener).Length;
        s.panStereo = Mathf.Clamp((e.P.X - listener.X) / 520f, -0.8f, 0.8f);
        // Distance attenuation: at 1000 units the volume is divided by 4.
        s.volume = volume / (1 + d * 0.003f);
        // Pitch varies by up to 3.5% with the voice counter.
        s.pitch = 1 + Mathf.Sin(voice * 2.37f) * 0.035f;
        // Out-of-range weapon ids fall back to the nearest end of the table.
        int w = Mathf.Clamp(e.Weapon, 0, shots.Length - 1);
        // Rockets take explosion clip 3, blasts above 40 take clip 2, and all others take clip 1.
        s.clip = e.Explosion ? blasts[Weapon.All[w].Kind == Shot.Rocket ? 3 : Weapon.All[w].Blast > 40 ? 2 : 1] : shots[w];
        if (!e.Explosion && (Weapon.All[w].Kind == Shot.Minigun || Weapon.All[w].Kind == Shot.Rail)) s.volume *= .62f;
        s.Play();
    }

    public void Dispose()
    {
        foreach (var c in shots) Object.Destroy(c);
        foreach (var c in blasts) Object.Destroy(c);
        foreach (var s in voices) Object.Destroy(s);
    }
}
