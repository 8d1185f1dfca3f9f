/*
 * Builds weapon-fire and explosion sounds as mono float samples from seeded noise, filtered noise
 * and sine tones. The seed depends only on the id or size, so the same input always gives the same
 * samples. Each weapon's kind picks a mixing formula, and every sample is soft-clipped with tanh.
 */
using System;
namespace Cerwars {public static class SoundDesign {
 static readonly float[] Duration={.55f,.65f,.35f,.16f,.85f,.32f,.48f,.32f,.7f,.36f,.5f,.32f,.72f,.48f,.44f,.7f,.6f,1.2f,.72f,.85f,.42f,.27f,.58f,1.1f};
 static readonly float[] Pitch={62,39,280,110,43,930,195,65,135,370,165,580,70,205,1270,37,79,26,650,190,460,145,86,48};
 public static float[] Shot(int id,int rate=22050) {
  // An id outside 0..23 is clamped to the nearest end of the tables. For example, id 0 at 22050 Hz
  // gives (int)(0.55*22050) = 12127 samples.
  id=Math.Max(0,Math.Min(23,id));int len=(int)(Duration[id]*rate);var data=new float[len];var r=new Random(430+id*73);float low=0,prev=0,toneState=0;Shot kind=Weapon.All[id].Kind;
  for(int i=0;i<len;i++) {
   // low is a one-pole low-pass of the noise (a muffled rumble), and hp is the difference from the
   // previous noise value (a bright hiss).
   float t=i/(float)rate,u=i/(float)len;float noise=(float)r.NextDouble()*2-1;low=low*.88f+noise*.12f;float hp=noise-prev;prev=noise;
   // The attack reaches full level after 1/1300 s. Fire decays much more slowly than other kinds,
   // using rate 1.8 instead of 7.
   float attack=Math.Min(1,t*1300),decay=(float)Math.Exp(-u*(kind==Cerwars.Shot.Fire?1.8:7));
   float tone=(float)Math.Sin((float)(Math.PI*2)*Pitch[id]*t*(1-.3f*u));
   float value;
   switch(kind) {
    case Cerwars.Shot.Shotgun:value=(hp*.25f+noise*.7f+tone*.55f)*decay;value+=(float)Math.Sin(t*930)*.12f*(float)Math.Exp(-Math.Abs(t-.22f)*65);break;
    case Cerwars.Shot.Rail:value=(hp*.6f+tone*.7f)*decay+low*.2f*(float)Math.Exp(-Math.Abs(t-.16f)*22);break;
    case Cerwars.Shot.Bullet:case Cerwars.Shot.Minigun:case Cerwars.Shot.Flak:value=(hp*.45f+noise*.43f+tone*.42f)*decay;break;
    case Cerwars.Shot.Rocket:case Cerwars.Shot.Homing:case Cerwars.Shot.Mortar:case Cerwars.Shot.Airstrike:value=(low*2.8f+tone*.4f)*(1-u)*(float)Math.Exp(-u*2.5f);value+=hp*.55f*(float)Math.Exp(-u*45);break;
    case Cerwars.Shot.Fire:value=(low*3+noise*.12f)*(1-u)*(.7f+.25f*(float)Math.Sin(t*61));break;
    case Cerwars.Shot.Laser:case Cerwars.Shot.Ice:case Cerwars.Shot.Vampire:
     // The phase accumulates sample by sample, so the pitch glides down to 20% of Pitch[id]
     // without jumps in the waveform.
     toneState+=(float)(Math.PI*2)*Pitch[id]*(1-u*.8f)/rate;
     value=((float)Math.Sin(toneState)*.55f+(float)Math.Sin(toneState*2.01f)*.18f+noise*.06f)*decay;break;
    // The sweep rises from 130 to 2030 Hz, and sin(πu) fades the sound in and then out.
    case Cerwars.Shot.Teleport:toneState+=(float)(Math.PI*2)*(130+u*u*1900)/rate;value=((float)Math.Sin(toneState)*.5f+low*.4f)*(float)Math.Sin(Math.PI*u);break;
    case Cerwars.Shot.Heal:value=((float)Math.Sin(4140.619f*t)+(float)Math.Sin(5215.044f*t)*.5f+(float)Math.Sin(6207.787f*t)*.4f)*.28f*(float)Math.Sin(Math.PI*Math.Min(1,u*3))*(1-u);break;
    case Cerwars.Shot.Builder:case Cerwars.Shot.Poison:value=(low*2.5f+(float)Math.Sin((float)(Math.PI*2)*(Pitch[id]+250*(1-u))*t)*.4f)*(1-u)*(float)Math.Exp(-u*2);break;
    case Cerwars.Shot.Drill:value=(float)Math.Sin((float)(Math.PI*2)*Pitch[id]*t)*(.6f+.4f*(float)Math.Sin(t*89))*.4f+noise*.25f;value*=1-u;break;
    case Cerwars.Shot.Bouncer:value=(float)Math.Sin((float)(Math.PI*2)*Pitch[id]*t*(1-u*.6f))*.7f*decay;break;
    default:value=(hp*.4f+(float)Math.Sin((float)(Math.PI*2)*Pitch[id]*t)*.3f)*(float)Math.Exp(-u*15)+hp*.3f*(float)Math.Exp(-Math.Abs(t-.13f)*160);break;
   }
   // The 0.85 drive into tanh and the 0.8 output gain keep samples inside ±0.8.
   data[i]=(float)Math.Tanh(value*attack*.85f)*.8f;
  }
  return data;
 }
 public static float[] Explosion(int size,int rate=22050) {
  // Size 2 lasts 0.65+0.4 = 1.05 s, which is 23152 samples, with a rumble starting near 43-10 = 33
  // Hz. The attack ramp is 5 ms.
  int len=(int)((.65f+size*.2f)*rate);var data=new float[len];var r=new Random(971+size);float low=0;
  for(int i=0;i<len;i++) {float t=i/(float)rate,u=i/(float)len,noise=(float)r.NextDouble()*2-1;low=low*.94f+noise*.06f;
   float rumble=(float)Math.Sin(t*(float)(Math.PI*2)*(43-size*5)*(1-u*.6f));
   data[i]=(float)Math.Tanh((low*4+noise*.13f+rumble*.5f)*(float)Math.Exp(-u*5))*Math.Min(1,t*200)*.85f;
  }
  return data;
 }
}}
