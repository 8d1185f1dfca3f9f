/*
 * Drives ReliableChannel pairs by hand: the send callback collects packets in a list, and the test
 * chooses which packets to deliver, when, how often and with what time. The tests cover reliable
 * messages, snapshots, filtering of foreign or malformed packets, timeouts and the queue limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cerwars;
using Xunit;

namespace Cerwars.Tests;

public class ReliableChannelTests
{
    [Fact]
    public void Messages_of_several_packets_arrive_once_whole_and_in_order_through_loss_duplicates_and_reordering()
    {
        var toB = new List<byte[]>();
        var toA = new List<byte[]>();
        // Both ends share session 7, and a's packets only reach b when the loop passes them on.
        var a = new ReliableChannel(7, toB.Add, 0);
        var b = new ReliableChannel(7, toA.Add, 0);
        var got = new List<byte[]>();
        b.OnMessage = got.Add;
        // 3000 bytes forces the message to be split across several packets.
        var first = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        var second = new byte[] { 1, 2, 3 };
        a.Send(first);
        a.Send(second);
        double time = 0;
        // Each round advances time by 0.2 s so Pump can resend. The loop stops early once
        // everything is acknowledged.
        for (var round = 0; round < 40 && a.Pending > 0; round++)
        {
            time += .2;
            a.Pump(time);
            var packets = toB.ToArray();
            toB.Clear();
            // Reversing the batch makes b see packets out of order.
            Array.Reverse(packets);
            for (var i = 0; i < packets.Length; i++)
                if ((i + round) % 3 != 0) { b.Receive(packets[i], time); b.Receive(packets[i], time); }
            foreach (var p in toA) a.Receive(p, time);
            toA.Clear();
        }
        Assert.Equal(0, a.Pending);
        // Proves the dropped packets had to be sent again.
        Assert.True(a.Retransmits > 0);
        // Each message arrives once, whole, and in send order, despite loss, duplicates and
        // reordering.
        Assert.Equal(new[] { first, second }, got);
    }

    [Fact]
    public void Only_a_newer_complete_snapshot_is_delivered()
    {
        var packets = new List<byte[]>();
        var a = new ReliableChannel(7, packets.Add, 0);
        var b = new ReliableChannel(7, _ => { }, 0);
        var got = new List<byte[]>();
        b.OnSnapshot = got.Add;
        // 2500 bytes spans at least three packets; the third is held back so snapshot 5 stays
        // incomplete.
        a.SendSnapshot(new byte[2500], 5);
        var late = packets[2];
        foreach (var p in packets.Take(2)) b.Receive(p, 1);
        Assert.Empty(got);
        packets.Clear();
        a.SendSnapshot(new byte[] { 6 }, 6);
        a.SendSnapshot(new byte[] { 4 }, 4);
        // b gets snapshot 6, then 4, then the last piece of 5. Only 6 is delivered: 4 is older,
        // and 5 is older than 6 when it completes.
        foreach (var p in packets.Append(late)) b.Receive(p, 1);
        Assert.Equal(new[] { new byte[] { 6 } }, got);
        // Seventy snapshots that each get only their first packet leave b with many incomplete
        // ones. The single-packet snapshot 80 must still be delivered.
        for (uint tick = 10; tick < 80; tick++)
        {
            packets.Clear();
            a.SendSnapshot(new byte[2500], tick);
            b.Receive(packets[0], 2);
        }
        packets.Clear();
        a.SendSnapshot(new byte[] { 80 }, 80);
        b.Receive(packets[0], 2);
        Assert.Equal(new byte[] { 80 }, got.Last());
    }

    [Fact]
    public void Another_session_or_a_bad_header_is_ignored()
    {
        var sent = new List<byte[]>();
        var b = new ReliableChannel(7, sent.Add, 0);
        var got = new List<byte[]>();
        b.OnMessage = got.Add;
        // Session 8 differs from b's 7. The second envelope has its first byte flipped, and the
        // third input is 20 zero bytes.
        var other = ReliableChannel.Envelope(8, ReliableChannel.Data, 1, 1, 0, 1, new byte[] { 9 }, 0, 1);
        var badMagic = ReliableChannel.Envelope(7, ReliableChannel.Data, 1, 1, 0, 1, new byte[] { 9 }, 0, 1);
        badMagic[0] ^= 1;
        foreach (var p in new[] { other, badMagic, new byte[20] }) b.Receive(p, 5);
        Assert.Empty(got);
        Assert.Empty(sent);
        // Rejected packets send no acknowledgment and don't count as traffic.
        Assert.Equal(0, b.LastReceive);
    }

    [Fact]
    public void Silence_or_an_unacknowledged_message_times_out()
    {
        var quiet = new ReliableChannel(7, _ => { }, 0);
        // A channel created at time 0 with nothing received isn't timed out at 14 s but is at 15.5
        // s.
        quiet.Pump(14);
        Assert.False(quiet.TimedOut);
        quiet.Pump(15.5);
        Assert.True(quiet.TimedOut);
        var unacked = new ReliableChannel(7, _ => { }, 0);
        unacked.Send(new byte[] { 1 });
        // An ack for an unknown message at 24 s is still traffic, so the timeout at 25.5 s comes
        // from the message left unacknowledged since 0.
        unacked.Receive(ReliableChannel.Envelope(7, ReliableChannel.Ack, 99, 0, 0, 1, Array.Empty<byte>(), 0, 0), 24);
        unacked.Pump(25.5);
        Assert.True(unacked.TimedOut);
    }

    [Fact]
    public void The_queue_limit_throws()
    {
        var c = new ReliableChannel(7, _ => { }, 0);
        Assert.Throws<InvalidDataException>(() => c.Send(new byte[3_000_001]));
        // The limit applies both to one large message and to many small queued ones.
        Assert.Throws<InvalidDataException>(() => { for (var i = 0; i < 5000; i++) c.Send(new byte[1]); });
    }
}
