/*
 * Tests ClipPeer against a peer listening on loopback. One test drives the command line through
 * TestDesk.Run with a saved Config. The others send ClipWire frames over a raw TcpClient, or call
 * Fetch and Send directly. Each SharedSlot holds a (Text, time) pair, which the tests check after
 * each exchange. Every test that listens stops the listener in finally, so a failed assertion
 * still ends it before the next test listens on the same ClipWire.Port.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SwitchDesk.Tests;

/// <summary>The shared clipboard: the commands against a listening peer, and the listener's answers.</summary>
public sealed class ClipboardTests
{
	/// <summary>
	/// A 32-byte key holding the values 1 through 32, shared by the listener and every client meant
	/// to be accepted; the refusal cases use another 32-byte key.
	/// </summary>
	private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

	private static ClipPeer Listening(SharedSlot slot)
	{
		var peer = new ClipPeer(slot);
		peer.Configure("127.0.0.1", Key);
		// Listen returns null once it is listening, so anything else fails the test before a
		// client connects.
		Assert.Null(peer.Listen());
		return peer;
	}

	[Fact]
	public void CommandsSetAndGetThroughTheOtherComputer()
	{
		// TestDesk deletes the config folder, so the Config saved next is the only one Main reads.
		new TestDesk();
		var config = new Config { PeerHost = "127.0.0.1", Key = Convert.ToBase64String(Key) };
		config.Save();
		var remote = new SharedSlot();
		var peer = Listening(remote);
		try
		{
			var set = TestDesk.Run("--clip-set", "hello");
			Assert.Equal(0, set.Code);
			Assert.Contains("Set acknowledged", set.Out);
			Assert.Contains("Read back the same text and time.", set.Out);
			Assert.Equal("hello", remote.Value.Text);
			// "hello" is 5 characters, and the get reads it back from the listener's slot.
			Assert.Contains("Slot on 127.0.0.1: 5 characters", TestDesk.Run("--clip-get").Out);

			// Under a key other than the listener's, the listener drops the frame, so the command
			// gets no "ok" and exits with 1.
			config.Key = Convert.ToBase64String(new byte[32]);
			config.Save();
			var wrongKey = TestDesk.Run("--clip-set", "hello");
			Assert.Equal(1, wrongKey.Code);
			Assert.Contains("No \"ok\" from 127.0.0.1.", wrongKey.Error);

			// Without a key the exit code is 2, the code CommandTests sees for bad arguments, not
			// the 1 of a failed exchange.
			config.Key = null;
			config.Save();
			var noKey = TestDesk.Run("--clip-get");
			Assert.Equal(2, noKey.Code);
			Assert.Contains("Set the other computer and the key in Settings first.", noKey.Error);
		}
		finally { peer.StopListening(); }
	}

	[Fact]
	public async Task ListenerAnswersOnlyGoodFrames()
	{
		var slot = new SharedSlot();
		var peer = Listening(slot);
		try
		{
			// A good clip is offered to the slot and answered "ok"; a request gets the slot back.
			using (var client = new TcpClient("127.0.0.1", ClipWire.Port))
			{
				var stream = client.GetStream();
				// The clip carries its own time, 42, and the get below shows that the slot keeps
				// that time rather than stamping its own.
				await ClipWire.Write(stream, Key, ClipWire.Encode("clip", ("copied", 42)), default);
				Assert.Equal("ok", ClipWire.TypeOf(await ClipWire.Read(stream, Key, default)));
				await ClipWire.Write(stream, Key, ClipWire.Encode("get"), default);
				var answer = await ClipWire.Read(stream, Key, default);
				Assert.True(ClipWire.TryGetSlot(answer!.Value, out var text, out var time));
				Assert.Equal(("copied", 42L), (text, time));
			}
			Assert.Equal("copied", slot.Value.Text);

			// Under another key, the frame is dropped and the connection closed unanswered.
			using (var client = new TcpClient("127.0.0.1", ClipWire.Port))
			{
				var stream = client.GetStream();
				await ClipWire.Write(stream, new byte[32], ClipWire.Encode("clip", ("forged", 99)), default);
				// A read of 0 bytes means the listener closed the connection without writing
				// anything.
				Assert.Equal(0, await stream.ReadAsync(new byte[4], 0, 4));
			}

			// A frame larger than the limit is refused before it is read.
			using (var client = new TcpClient("127.0.0.1", ClipWire.Port))
			{
				var stream = client.GetStream();
				var header = new byte[4];
				// Only the 4-byte big-endian length is sent, with no body, so a close here shows
				// the refusal came from the header alone.
				BinaryPrimitives.WriteUInt32BigEndian(header, ClipWire.MaxFrame + 1);
				await stream.WriteAsync(header, 0, 4);
				Assert.Equal(0, await stream.ReadAsync(new byte[4], 0, 4));
			}
			// Neither the forged frame nor the oversized one changed the slot.
			Assert.Equal(("copied", 42L), slot.Value);
		}
		finally { peer.StopListening(); }
	}

	[Fact]
	public async Task FetchTakesOnlyANewerCopy()
	{
		var remote = new SharedSlot();
		var peer = Listening(remote);
		try
		{
			var local = new SharedSlot();
			var asker = new ClipPeer(local);
			asker.Configure("127.0.0.1", Key);
			// The remote copy is stamped at time 10, earlier than the local copy's own time, so
			// Fetch succeeds but keeps "mine".
			remote.Offer("older", 10);
			local.SetLocal("mine");
			Assert.True(await asker.Fetch(TimeSpan.FromSeconds(2)));
			Assert.Equal("mine", local.Value.Text);
			Assert.True(asker.Reachable);
			Thread.Sleep(5); // a later copy, not one in the same millisecond
			remote.SetLocal("newer");
			Assert.True(await asker.Fetch(TimeSpan.FromSeconds(2)));
			Assert.Equal("newer", local.Value.Text);
		}
		finally { peer.StopListening(); }
	}

	[Fact]
	public void UnreachablePeerIsSaid()
	{
		// Nothing is listening here, so Send completes false, and Reachable records that failure.
		var peer = new ClipPeer(new SharedSlot());
		peer.Configure("127.0.0.1", Key);
		Assert.False(peer.Send().Result);
		Assert.False(peer.Reachable);
	}
}
