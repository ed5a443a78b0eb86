using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SwitchDesk;

/// <summary>
/// One clipboard shared by every paired computer.
///
/// Every value carries the time it was copied. A peer's value replaces this
/// one only if it was copied later, so the computers agree on the newest copy.
/// </summary>
internal sealed class SharedSlot
{
    private readonly Lock gate = new();
    private string text = "";
    private long time;

    /// <summary>This computer's clipboard.</summary>
    public (string Text, long Stamp) Value
    {
        get { using (gate.EnterScope()) { return (text, time); } }
    }

    /// <summary>Set by this computer, from its own clipboard changing.</summary>
    public void SetLocal(string newText)
    {
        using (gate.EnterScope())
        {
            // The time always rises by at least 1 ms, even if the clock steps back or two copies
            // land in the same millisecond, so this computer's newer copy is never taken for an
            // older one.
            time = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), time + 1);
            text = newText;
        }

        // Raised outside the lock so handlers may read Value without deadlocking.
        Changed?.Invoke();
    }

    /// <summary>Replaces the clipboard with a peer's, if that was copied later.</summary>
    public void Offer(string newText, long newTime)
    {
        using (gate.EnterScope())
        {
            // Equal times are rejected as well, so a value echoed back by a peer is dropped and
            // does not fire Changed again.
            if (newTime <= time)
            {
                return;
            }

            text = newText;
            time = newTime;
        }

        Changed?.Invoke();
    }

    public event Action? Changed;
}

/// <summary>The clipboard connection's wire format: one frame per message.
///
/// Every frame is the four-byte big-endian byte count, a twelve-byte nonce,
/// the encrypted message, and the sixteen-byte AES-GCM tag. A message is a
/// JSON object whose type field says what it is.</summary>
internal static class ClipWire
{
    public const int Port = 53127;
    public const int MaxFrame = 1 << 21; // 2 MB.
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>The base64 key decoded to its 32 bytes, or null if it is not one.</summary>
    public static byte[]? ParseKey(string? base64)
    {
        try
        {
            byte[] key = Convert.FromBase64String(base64?.Trim() ?? "");
            // Only 32-byte keys are accepted, the AES-256 key size; blank or null input decodes to
            // zero bytes and gives null.
            return key.Length == 32 ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static byte[] Encode(string type, (string Text, long Time)? slot = null)
    {
        using MemoryStream output = new();
        using (Utf8JsonWriter json = new(output, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteString("type", type);
            if (slot is { } s)
            {
                json.WriteString("text", s.Text);
                json.WriteNumber("time", s.Time);
            }

            json.WriteEndObject();
        }

        return output.ToArray();
    }

    /// <summary>True if this text, with its timestamp, fits in one frame.</summary>
    public static bool Fits(string text)
    {
        // long.MaxValue is the widest time, so a text that fits here fits with any real timestamp.
        return Encode("clip", (text, long.MaxValue)).Length + NonceSize + TagSize <= MaxFrame;
    }

    public static string? TypeOf(JsonElement? message)
    {
        return message?.TryGetProperty("type", out JsonElement element) == true
            && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
    }

    /// <summary>The text and time of a clip message.</summary>
    public static bool TryGetSlot(JsonElement message, out string text, out long time)
    {
        text = "";
        time = 0;
        if (!message.TryGetProperty("text", out JsonElement textElement) || textElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        if (!message.TryGetProperty("time", out JsonElement timeElement) || timeElement.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        // A time sent as a fraction or an exponent is read as a double and truncated; NaN and
        // anything beyond about ±9e18 is rejected because it would overflow long.
        if (!timeElement.TryGetInt64(out time))
        {
            double ms = timeElement.GetDouble();
            if (double.IsNaN(ms) || Math.Abs(ms) > 9e18)
            {
                return false;
            }

            time = (long)ms;
        }

        text = textElement.GetString()!;
        return true;
    }

    public static async Task Write(Stream stream, byte[] key, byte[] plaintext, CancellationToken cancel)
    {
        await stream.WriteAsync(Seal(key, plaintext), cancel);
    }

    /// <summary>The next message, or null if it is oversized, not a JSON object,
    /// or sealed under a different key.</summary>
    public static async Task<JsonElement?> Read(Stream stream, byte[] key, CancellationToken cancel)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, cancel);
        uint size = BinaryPrimitives.ReadUInt32BigEndian(header);
        // The size is checked before allocating, so a corrupt header cannot ask for more than 2 MB
        // or for a frame too small to hold a nonce and tag.
        if (size < NonceSize + TagSize || size > MaxFrame)
        {
            return null;
        }

        byte[] frame = new byte[size];
        await stream.ReadExactlyAsync(frame, cancel);
        return Open(key, frame);
    }

    private static byte[] Seal(byte[] key, byte[] plaintext)
    {
        int size = NonceSize + plaintext.Length + TagSize;
        if (size > MaxFrame)
        {
            throw new InvalidDataException("Message too large for one frame.");
        }

        byte[] frame = new byte[4 + size];
        // The length prefix counts nonce, ciphertext and tag but not its own four bytes.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)size);
        Span<byte> nonce = frame.AsSpan(4, NonceSize);
        // A fresh random nonce for every frame, as AES-GCM must never reuse a nonce under the same
        // key.
        RandomNumberGenerator.Fill(nonce);
        using AesGcm gcm = new(key, TagSize);
        gcm.Encrypt(nonce, plaintext,
            frame.AsSpan(4 + NonceSize, plaintext.Length),
            frame.AsSpan(4 + size - TagSize));
        return frame;
    }

    private static JsonElement? Open(byte[] key, byte[] frame)
    {
        byte[] plaintext = new byte[frame.Length - NonceSize - TagSize];
        try
        {
            using AesGcm gcm = new(key, TagSize);
            gcm.Decrypt(frame.AsSpan(0, NonceSize),
                frame.AsSpan(NonceSize, plaintext.Length),
                frame.AsSpan(frame.Length - TagSize),
                plaintext);
            using JsonDocument document = JsonDocument.Parse(plaintext);
            // The root is cloned because the document is disposed on return; anything but a JSON
            // object gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }
}
