using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SwitchDesk;

/// <summary>
/// The shared clipboard's link to the other computer: a listener that answers it, and the
/// requests this computer sends. Every frame is ClipWire's; one that does not open under the key
/// ends the connection unanswered.
/// </summary>
internal sealed class ClipPeer
{
	private const string Request = "get";
	private readonly SharedSlot slot;
	private string? host;
	private byte[]? key;
	private TcpListener? listener;
	private CancellationTokenSource? listening;
	private bool? reachable;

	public ClipPeer(SharedSlot slot) => this.slot = slot;

	public event Action? StatusChanged;

	public bool Configured => !string.IsNullOrWhiteSpace(host) && key != null;

	/// <summary>Whether the other computer answered the last request; null until one is tried.</summary>
	public bool? Reachable
	{
		get => reachable;
		private set
		{
			if (reachable == value) return;
			reachable = value;
			StatusChanged?.Invoke();
		}
	}

	public void Configure(string? peerHost, byte[]? peerKey)
	{
		if (peerHost?.Trim() != host || key == null || peerKey == null || !key.SequenceEqual(peerKey)) reachable = null;
		host = peerHost?.Trim();
		key = peerKey;
	}

	/// <summary>Listens on ClipWire.Port once a key is set; the error text when the port cannot be had.</summary>
	public string? Listen()
	{
		if (key == null)
		{
			StopListening();
			return null;
		}
		if (listener != null) return null; // already listening; a new key takes effect on the next frame
		try
		{
			listener = new TcpListener(IPAddress.Any, ClipWire.Port);
			listener.Start();
		}
		catch (SocketException e)
		{
			listener = null;
			return e.Message;
		}
		listening = new CancellationTokenSource();
		_ = AcceptLoop(listener, listening.Token);
		return null;
	}

	public void StopListening()
	{
		listening?.Cancel();
		listener?.Stop();
		listener = null;
	}

	/// <summary>Sends this slot to the other computer; true when it answered "ok".</summary>
	public async Task<bool> Send()
	{
		var answer = await Exchange(ClipWire.Encode("clip", slot.Value), TimeSpan.FromSeconds(3));
		return ClipWire.TypeOf(answer) == "ok";
	}

	/// <summary>Asks the other computer for its slot and offers it to this one; true on a valid answer.</summary>
	public async Task<bool> Fetch(TimeSpan timeout)
	{
		var answer = await Exchange(ClipWire.Encode(Request), timeout);
		if (answer is not { } message || ClipWire.TypeOf(message) != "clip"
			|| !ClipWire.TryGetSlot(message, out var text, out var time)) return false;
		slot.Offer(text, time);
		return true;
	}

	private async Task<JsonElement?> Exchange(byte[] message, TimeSpan timeout)
	{
		if (!Configured) return null;
		var peerKey = key!;
		using var cancel = new CancellationTokenSource(timeout);
		using var client = new TcpClient();
		// Socket calls on .NET Framework ignore the token, so the timeout closes the socket instead.
		using var closer = cancel.Token.Register(client.Close);
		try
		{
			await client.ConnectAsync(host!, ClipWire.Port);
			var stream = client.GetStream();
			await ClipWire.Write(stream, peerKey, message, cancel.Token);
			var answer = await ClipWire.Read(stream, peerKey, cancel.Token);
			Reachable = answer != null;
			return answer;
		}
		catch (Exception e) when (e is SocketException or IOException or ObjectDisposedException
			or InvalidOperationException or OperationCanceledException or EndOfStreamException)
		{
			Reachable = false;
			return null;
		}
	}

	private async Task AcceptLoop(TcpListener server, CancellationToken stop)
	{
		while (!stop.IsCancellationRequested)
		{
			TcpClient client;
			try { client = await server.AcceptTcpClientAsync(); }
			catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
			_ = Answer(client, stop);
		}
	}

	/// <summary>Answers one connection's requests until it closes or sends a frame that does not open.</summary>
	private async Task Answer(TcpClient client, CancellationToken stop)
	{
		using (client)
		using (stop.Register(client.Close))
		{
			try
			{
				var stream = client.GetStream();
				while (key is { } current && await ClipWire.Read(stream, current, stop) is { } message)
				{
					byte[] reply;
					switch (ClipWire.TypeOf(message))
					{
						case "clip" when ClipWire.TryGetSlot(message, out var text, out var time):
							slot.Offer(text, time);
							reply = ClipWire.Encode("ok");
							break;
						case Request:
							reply = ClipWire.Encode("clip", slot.Value);
							break;
						default:
							return;
					}
					await ClipWire.Write(stream, current, reply, stop);
				}
			}
			catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
				or OperationCanceledException or EndOfStreamException or InvalidDataException) { }
		}
	}
}
