/*
 * Splits outgoing messages into enveloped packets, resends them until they are acknowledged, and
 * rebuilds incoming messages so they are delivered in order. Send only queues packets in pending,
 * and nothing goes out until Pump runs. Receive removes acked packets, acks Data packets, drops
 * duplicates, and delivers each Data group in order through OnMessage. Snapshots bypass all of
 * this: they are sent once, never acked, and only the newest complete tick reaches OnSnapshot.
 * Receive and Pump both update the shared clock in now, which stamps newly queued packets.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Cerwars {public sealed class ReliableChannel {
 /// <summary>
 /// The envelope header is 25 bytes, so a full piece is 1125 bytes, which stays under the 1200-byte
 /// limit that Header accepts.
 /// </summary>
 public const int Magic=844257091,Payload=1100;
 public const byte Data=1,Ack=2,Snapshot=3,Hello=4,Query=5,Answer=6;
 public readonly ulong Session;
 readonly Action<byte[]> send;
 public Action<byte[]> OnMessage,OnSnapshot;
 public bool TimedOut;
 public double LastReceive;
 public int Retransmits;
 public int Pending=>pending.Count;
 uint packet=1,group=1,nextGroup=1,lastSnapshot;
 double now;
 readonly SortedDictionary<uint,Out> pending=new SortedDictionary<uint,Out>();
 readonly Dictionary<uint,Assembly> inbound=new Dictionary<uint,Assembly>(),snapshots=new Dictionary<uint,Assembly>();
 readonly HashSet<uint> seen=new HashSet<uint>();
 readonly Queue<uint> seenOrder=new Queue<uint>();
 sealed class Out {public byte[] Bytes;public double Created,Sent=-100;public int Retries;}
 sealed class Assembly {public byte[][] Parts;public int Count;public double Created;}
 public ReliableChannel(ulong session,Action<byte[]> send,double time) {Session=session;this.send=send;LastReceive=time;now=time;}
 /// <summary>
 /// Fields are written little-endian in this order: magic, session, kind, packet, group, index,
 /// total, then the payload. Receive reads them back at offsets 0, 4, 12, 13, 17, 21 and 23.
 /// </summary>
 public static byte[] Envelope(ulong session,byte kind,uint packet,uint group,ushort index,ushort total,byte[] bytes,int offset,int length) {
  using(var ms=new MemoryStream(length+25)) using(var w=new BinaryWriter(ms)) {w.Write(Magic);w.Write(session);w.Write(kind);w.Write(packet);w.Write(group);w.Write(index);w.Write(total);w.Write(bytes,offset,length);return ms.ToArray();}
 }
public static bool Header(byte[] d,out ulong session,out byte kind) {session=0;kind=0;if(d.Length<25||d.Length>1200||BitConverter.ToInt32(d,0)!=Magic) return false;session=BitConverter.ToUInt64(d,4);kind=d[12];return true;}
 public void Send(byte[] bytes) {
  if(bytes.Length>3_000_000||pending.Count>4096) throw new InvalidDataException("Reliable queue limit");
  // A 2500-byte message needs (2500+1099)/1100 = 3 pieces of 1100, 1100 and 300 bytes. An empty
  // message still becomes one piece with no payload.
  uint g=group++;int pieces=Math.Max(1,(bytes.Length+Payload-1)/Payload);
  for(int i=0;i<pieces;i++) {uint p=packet++;pending.Add(p,new Out{Bytes=Envelope(Session,Data,p,g,(ushort)i,(ushort)pieces,bytes,i*Payload,Math.Min(Payload,bytes.Length-i*Payload)),Created=now});}
 }
public void SendSnapshot(byte[] bytes,uint tick) {
  int pieces=Math.Max(1,(bytes.Length+Payload-1)/Payload);if(pieces>256) return;
  for(int i=0;i<pieces;i++) send(Envelope(Session,Snapshot,0,tick,(ushort)i,(ushort)pieces,bytes,i*Payload,Math.Min(Payload,bytes.Length-i*Payload)));
 }
public void Receive(byte[] bytes,double time) {
  // Only packets from this session advance the clock and LastReceive, which Pump uses to detect
  // silence.
  if(!Header(bytes,out var s,out var k)||s!=Session) return;now=time;LastReceive=time;uint p=BitConverter.ToUInt32(bytes,13),g=BitConverter.ToUInt32(bytes,17);int i=BitConverter.ToUInt16(bytes,21),total=BitConverter.ToUInt16(bytes,23);
  if(k==Ack) {pending.Remove(p);return;}
  if(k!=Data&&k!=Snapshot||total<1||total>2800||i>=total) return;
  if(k==Data) {
   // A group more than 64 ahead of nextGroup is not acked, so the sender retries it later. The ack
   // is sent before the duplicate check so that a resent packet is acked again if the first ack
   // was lost.
   if(g>nextGroup+64) return;send(Envelope(Session,Ack,p,0,0,1,Array.Empty<byte>(),0,0));
   // seenOrder holds at most 16000 packet ids, and the oldest id is forgotten first.
   if(!seen.Add(p)) return;seenOrder.Enqueue(p);if(seenOrder.Count>16000) seen.Remove(seenOrder.Dequeue());
   // This group has already been delivered, so the packet was only acked.
   if(g<nextGroup) return;
  } else if(g<=lastSnapshot||total>256) return;
  // Once more than 64 groups are partly built, new Data groups are dropped until later ones
  // finish. Snapshots instead discard every partial tick.
  var table=k==Data?inbound:snapshots;if(!table.TryGetValue(g,out var a)) {if(table.Count>64) {if(k==Data) return;snapshots.Clear();}a=new Assembly{Parts=new byte[total][],Created=time};table.Add(g,a);} 
  if(a.Parts.Length!=total) return;if(a.Parts[i]==null) {a.Parts[i]=new byte[bytes.Length-25];Buffer.BlockCopy(bytes,25,a.Parts[i],0,bytes.Length-25);a.Count++;}
  if(k==Snapshot&&a.Count==total) {byte[] data=Combine(a);lastSnapshot=g;snapshots.Clear();OnSnapshot?.Invoke(data);}
  else if(k==Data) while(inbound.TryGetValue(nextGroup,out a)&&a.Count==a.Parts.Length){var data=Combine(a);inbound.Remove(nextGroup++);OnMessage?.Invoke(data);}
 }
 static byte[] Combine(Assembly a){int n=0;foreach(var p in a.Parts) n+=p.Length;var data=new byte[n];int o=0;foreach(var p in a.Parts){Buffer.BlockCopy(p,0,data,o,p.Length);o+=p.Length;}return data;}
 public void Pump(double time) {
  now=time;int n=0;
  foreach(var item in pending) {if(n++>=48) break;var o=item.Value;if(time-o.Created>25) {TimedOut=true;return;}
   // The retry delay grows 0.12, 0.15, 0.18 seconds and so on, up to 0.8 seconds. Retransmits
   // counts only sends after the first.
   if(time-o.Sent>=Math.Min(.8,.12*(1+o.Retries*.25))) {if(o.Retries++>0) Retransmits++;o.Sent=time;send(o.Bytes);}}
  if(time-LastReceive>15) TimedOut=true;
 }
}}
