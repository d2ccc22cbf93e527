/*
 * Reaches NFC tags through the Windows PC/SC API and surfaces every failure as an NfcException
 * carrying a string code. PcscTransport lists readers and opens cards. ReaderAdapters turns reader
 * names into descriptors and picks one. StorageAdapter builds command APDUs, sends them through a
 * card, and decodes the replies with Apdu. OverwriteConsent issues and checks a signed token that
 * binds a reader, a tag's identity and fingerprint, and a message hash, and it expires after five
 * minutes. A card holds an optional transaction, and disposing the card ends that transaction
 * before it disconnects.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalreVo.Windows;

/// <summary>
/// Describe sets Type2 and Classic together: both are true for the two recognised adapters and both
/// are false for the probe fallback.
/// </summary>
internal sealed record ReaderDescriptor(string Id, string Name, string AdapterId, bool Type2, bool Classic);
internal static class Apdu
{
	/// <summary>
	/// The last two bytes are a big-endian status word; a reply ending 0x90 0x00 gives 0x9000 and
	/// returns everything before it. A reply shorter than two bytes is always a protocol error,
	/// whatever the failure code is. Statuses without a mapping raise the caller's failure code.
	/// </summary>
	internal static byte[] Data(byte[] response, string failure = "NFC_PROTOCOL_ERROR")
	{
		if (response.Length < 2) throw new NfcException("NFC_PROTOCOL_ERROR");
		var status = response[^2] * 256 + response[^1];
		if (status == 0x9000) return response[..^2];
		var code = status switch { 0x6982 => "TAG_AUTH_REQUIRED", 0x6A81 or 0x6D00 or 0x6E00 => "NFC_READER_UNSUPPORTED", _ => failure };
		throw new NfcException(code);
	}
	/// <summary>
	/// Write and Authenticate pass a count of 0, so only a bare status word with no data is
	/// accepted.
	/// </summary>
	internal static byte[] Exact(byte[] response, int count, string failure = "NFC_PROTOCOL_ERROR")
	{
		var data = Data(response, failure);
		if (data.Length != count) throw new NfcException("NFC_PROTOCOL_ERROR");
		return data;
	}
}

internal static class OverwriteConsent
{
	/// <summary>
	/// Issued is in Unix seconds, Identity is the tag UID in hex, and Payload is the hex SHA-256 of
	/// the message.
	/// </summary>
	private sealed record Consent(int Version, long Issued, string Reader, string Identity, string Fingerprint, string Payload);
	static string Payload(byte[] message) => Convert.ToHexString(SHA256.HashData(message));
	/// <summary>
	/// The secret must be base64 that decodes to exactly 32 bytes. A bad secret raises
	/// NFC_SESSION_START_FAILED, and Verify does not convert this into TAG_CHANGED.
	/// </summary>
	static byte[] Key(string secret)
	{
		try
		{
			var bytes = Convert.FromBase64String(secret);
			if (bytes.Length == 32) return bytes;
		}
		catch (FormatException) { }
		throw new NfcException("NFC_SESSION_START_FAILED");
	}
	/// <summary>
	/// The token is base64 of the JSON bytes, a dot, and base64 of their HMAC-SHA256 under the key.
	/// A tag with an empty identity is refused.
	/// </summary>
	internal static string Create(string secret, string reader, TagSnapshot tag, byte[] message, DateTimeOffset now)
	{
		if (tag.Identity.Length == 0) throw new NfcException("TAG_NOT_EMPTY");
		var consent = new Consent(1, now.ToUnixTimeSeconds(), reader, Convert.ToHexString(tag.Identity), tag.Fingerprint, Payload(message));
		var payload = JsonSerializer.SerializeToUtf8Bytes(consent);
		return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(HMACSHA256.HashData(Key(secret), payload));
	}
	/// <summary>
	/// Any malformed, forged, expired or mismatched token raises TAG_CHANGED. The MAC is checked
	/// before the body is deserialized, so unsigned JSON is never parsed. A token issued at 1000
	/// passes for now values from 1000 through 1300; at 999 the age is -1 and the token is
	/// rejected.
	/// </summary>
	internal static void Verify(string secret, string token, string reader, TagSnapshot tag, byte[] message, DateTimeOffset now)
	{
		try
		{
			if (token.Length > 8192 || tag.Identity.Length == 0) throw new FormatException();
			var parts = token.Split('.');
			if (parts.Length != 2) throw new FormatException();
			var body = Convert.FromBase64String(parts[0]);
			if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), HMACSHA256.HashData(Key(secret), body))) throw new FormatException();
			var consent = JsonSerializer.Deserialize<Consent>(body) ?? throw new FormatException();
			var age = now.ToUnixTimeSeconds() - consent.Issued;
			if (consent.Version != 1 || age < 0 || age > 300 || consent.Reader != reader || consent.Identity != Convert.ToHexString(tag.Identity) || consent.Fingerprint != tag.Fingerprint || consent.Payload != Payload(message)) throw new FormatException();
		}
		catch (Exception e) when (e is FormatException or JsonException) { throw new NfcException("TAG_CHANGED"); }
	}
}

internal sealed class PcscTransport : IPcscTransport
{
	/// <summary>
	/// This is the request header for SCardTransmit: the active protocol plus the header's own size
	/// in bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] internal struct Io { internal uint Protocol, Length; }
	/// <summary>
	/// Each member forwards to its winscard import. Because the members are virtual, a derived Api
	/// passed to the constructor can replace them.
	/// </summary>
	internal class Api
	{
		internal virtual int EstablishContext(uint scope, nint reserved1, nint reserved2, out nint context) => SCardEstablishContext(scope, reserved1, reserved2, out context);
		internal virtual int ReleaseContext(nint context) => SCardReleaseContext(context);
		internal virtual int ListReaders(nint context, string? groups, char[]? readers, ref uint length) => SCardListReaders(context, groups, readers, ref length);
		internal virtual int Connect(nint context, string reader, uint share, uint protocols, out nint card, out uint protocol) => SCardConnect(context, reader, share, protocols, out card, out protocol);
		internal virtual int Status(nint card, char[]? readers, ref uint length, out uint state, out uint protocol, byte[]? atr, ref uint atrLength) => SCardStatus(card, readers, ref length, out state, out protocol, atr, ref atrLength);
		internal virtual int Disconnect(nint card, uint disposition) => SCardDisconnect(card, disposition);
		internal virtual int BeginTransaction(nint card) => SCardBeginTransaction(card);
		internal virtual int EndTransaction(nint card, uint disposition) => SCardEndTransaction(card, disposition);
		internal virtual int Transmit(nint card, ref Io request, byte[] input, uint length, nint responsePci, byte[] output, ref uint responseLength) => SCardTransmit(card, ref request, input, length, responsePci, output, ref responseLength);
	}
	nint context;
	readonly Api api;
	[DllImport("winscard.dll")] private static extern int SCardEstablishContext(uint scope, nint reserved1, nint reserved2, out nint context);
	[DllImport("winscard.dll")] private static extern int SCardReleaseContext(nint context);
	[DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardListReaders(nint context, string? groups, [Out] char[]? readers, ref uint length);
	[DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardConnect(nint context, string reader, uint share, uint protocols, out nint card, out uint protocol);
	[DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardStatus(nint card, [Out] char[]? readers, ref uint length, out uint state, out uint protocol, [Out] byte[]? atr, ref uint atrLength);
	[DllImport("winscard.dll")] private static extern int SCardDisconnect(nint card, uint disposition);
	[DllImport("winscard.dll")] private static extern int SCardBeginTransaction(nint card);
	[DllImport("winscard.dll")] private static extern int SCardEndTransaction(nint card, uint disposition);
	[DllImport("winscard.dll")] private static extern int SCardTransmit(nint card, ref Io request, byte[] input, uint length, nint responsePci, [Out] byte[]? output, ref uint responseLength);

	/// <summary>
	/// A non-zero result from establishing the context becomes NFC_DISABLED. The context stays open
	/// until Dispose releases it.
	/// </summary>
	internal PcscTransport(Api? api = null) { this.api = api ?? new(); if (this.api.EstablishContext(2, 0, 0, out context) != 0) throw new NfcException("NFC_DISABLED"); }
	/// <summary>
	/// Uses the two-call pattern: the first call reports the length in chars, the second fills a
	/// buffer of that size. The result code compared here yields an empty list instead of an error.
	/// The returned multi-string is separated by NUL characters, and RemoveEmptyEntries drops the
	/// trailing empty pieces.
	/// </summary>
	public IReadOnlyList<ReaderDescriptor> ListReaders()
	{
		uint length = 0;
		var code = api.ListReaders(context, null, null, ref length);
		if (code == unchecked((int)0x8010002E)) return [];
		Check(code, "NFC_DISABLED");
		if (length > 32768 * 2) throw new NfcException("NFC_PROTOCOL_ERROR");
		var buffer = new char[length]; Check(api.ListReaders(context, null, buffer, ref length), "NFC_DISABLED");
		return [.. new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries).Select(ReaderAdapters.Describe)];
	}
	/// <summary>
	/// The two codes checked here return null instead of throwing. If Card's constructor fails
	/// while reading status, the handle is disconnected before the exception is rethrown.
	/// </summary>
	public IPcscCard? Connect(string readerId)
	{
		var code = api.Connect(context, readerId, 2, 3, out var card, out var protocol);
		if (code == unchecked((int)0x8010000C) || code == unchecked((int)0x80100069)) return null;
		Check(code, "NFC_SESSION_START_FAILED");
		try { return new Card(api, card, protocol, readerId); } catch { api.Disconnect(card, 0); throw; }
	}
	/// <summary>
	/// Owns the card handle. The transacted flag records whether an EndTransaction is still owed.
	/// </summary>
	private sealed class Card : IPcscCard
	{
		nint handle; readonly uint protocol; readonly Api api; bool transacted;
		public string ReaderId { get; } public byte[] Atr { get; private set; } = [];
		internal Card(Api api, nint handle, uint protocol, string readerId)
		{
			this.api = api; this.handle = handle; this.protocol = protocol; ReaderId = readerId; ReadStatus();
		}
		/// <summary>
		/// The reader name is ignored. The ATR must fit in 36 bytes, and the active protocol must
		/// still equal the one negotiated at connect, otherwise the tag counts as lost.
		/// </summary>
		private void ReadStatus()
		{
			var reader = new char[1024]; uint readerLength = 1024, state = 0, atrLength = 36; var atr = new byte[36];
			Check(api.Status(handle, reader, ref readerLength, out state, out var active, atr, ref atrLength), "TAG_LOST");
			if (atrLength > 36 || active != protocol) throw new NfcException("TAG_LOST");
			Atr = atr[..(int)atrLength];
		}
		/// <summary>
		/// Status is read again once the transaction is held, so Atr reflects the card under the
		/// lock. If that read fails, the transaction is ended before the exception propagates.
		/// </summary>
		public IDisposable BeginTransaction()
		{
			Check(api.BeginTransaction(handle), "NFC_SESSION_START_FAILED");
			transacted = true;
			try { ReadStatus(); return new Transaction(this); } catch { End(); throw; }
		}
		private sealed class Transaction(Card card) : IDisposable { public void Dispose() => card.End(); }
		/// <summary>
		/// The flag makes End idempotent, so disposing the Transaction and then the Card ends the
		/// transaction only once.
		/// </summary>
		private void End() { if (transacted) { api.EndTransaction(handle, 0); transacted = false; } }
		/// <summary>
		/// The buffer holds up to 65536 data bytes plus the two status bytes that Apdu.Data strips.
		/// The reported length is checked against the buffer before slicing.
		/// </summary>
		public byte[] Transmit(byte[] command)
		{
			var request = new Io { Protocol = protocol, Length = (uint)Marshal.SizeOf<Io>() };
			var response = new byte[65538]; var length = (uint)response.Length;
			Check(api.Transmit(handle, ref request, command, (uint)command.Length, 0, response, ref length), "NFC_PROTOCOL_ERROR");
			if (length > response.Length) throw new NfcException("NFC_PROTOCOL_ERROR");
			return response[..(int)length];
		}
		/// <summary>
		/// Ends any transaction before disconnecting. Zeroing the handle makes a second Dispose a
		/// no-op.
		/// </summary>
		public void Dispose() { End(); if (handle != 0) { api.Disconnect(handle, 0); handle = 0; } }
	}
	public void Dispose() { if (context != 0) { api.ReleaseContext(context); context = 0; } }
	/// <summary>
	/// Zero means success. Codes listed in the switch map to shared error codes, and any other code
	/// raises the caller's fallback.
	/// </summary>
	private static void Check(int code, string fallback)
	{
		if (code == 0) return;
		var mapped = code switch { unchecked((int)0x8010000C) or unchecked((int)0x80100068) or unchecked((int)0x80100069) => "TAG_LOST", unchecked((int)0x8010001D) or unchecked((int)0x8010001E) => "NFC_DISABLED", unchecked((int)0x80100009) or unchecked((int)0x80100017) => "NFC_READER_UNAVAILABLE", _ => fallback };
		throw new NfcException(mapped);
	}
}

internal static class ReaderAdapters
{
	/// <summary>
	/// The reader name serves as both Id and Name. A name matching neither pattern gets
	/// "iso7816-probe", which StorageAdapter refuses.
	/// </summary>
	internal static ReaderDescriptor Describe(string name)
	{
		var type = System.Text.RegularExpressions.Regex.IsMatch(name, @"^ACS ACR122(?:U PICC Interface)? \d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
			? "acs-acr122u"
			: System.Text.RegularExpressions.Regex.IsMatch(name, @"^ACS ACR1252(?:U)?(?: \dS)? CL Reader PICC \d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
			? "acs-acr1252u"
			: "iso7816-probe";
		return new(name, name, type, type != "iso7816-probe", type != "iso7816-probe");
	}
	/// <summary>
	/// An explicit id must match exactly. Without one, zero readers raise NFC_DISABLED, one reader
	/// is returned, and several readers raise NFC_READER_SELECTION_REQUIRED.
	/// </summary>
	internal static ReaderDescriptor Select(IReadOnlyList<ReaderDescriptor> readers, string? id)
	{
		if (id != null) return readers.FirstOrDefault(r => r.Id == id) ?? throw new NfcException("NFC_READER_UNAVAILABLE");
		if (readers.Count == 0) throw new NfcException("NFC_DISABLED");
		return readers.Count == 1 ? readers[0] : throw new NfcException("NFC_READER_SELECTION_REQUIRED");
	}
}

internal sealed class StorageAdapter
{
	readonly IPcscCard card; readonly ReaderDescriptor reader;
	internal StorageAdapter(IPcscCard card, ReaderDescriptor reader)
	{
		if (reader is { Type2: false, Classic: false }) throw new NfcException("NFC_READER_UNSUPPORTED");
		this.card = card; this.reader = reader;
	}
	/// <summary>
	/// Block and size must fit in a byte; for example, block 256 makes the checked cast throw
	/// OverflowException. The reply must carry exactly size bytes.
	/// </summary>
	internal byte[] Read(int block, int size) => Apdu.Exact(card.Transmit([0xFF, 0xB0, 0, checked((byte)block), checked((byte)size)]), size);
	internal void Write(int block, byte[] data) => Apdu.Exact(card.Transmit([0xFF, 0xD6, 0, checked((byte)block), checked((byte)data.Length), ..data]), 0, "WRITE_FAILED");
	internal byte[] Uid() => Apdu.Data(card.Transmit([0xFF, 0xCA, 0, 0, 0]));
	/// <summary>
	/// Two commands run in order: the first hands the key to the reader, the second names the
	/// block. Their different failure codes tell a refused key apart from a refused authentication.
	/// </summary>
	internal void Authenticate(int block, byte[] key)
	{
		Apdu.Exact(card.Transmit([0xFF, 0x82, 0x00, 0, 0x06, ..key]), 0, "NFC_READER_UNSUPPORTED");
		Apdu.Exact(card.Transmit([0xFF, 0x86, 0, 0, 5, 1, 0, checked((byte)block), 0x60, 0]), 0, "TAG_AUTH_REQUIRED");
	}
	/// <summary>
	/// One adapter sends a single wrapped command and expects 11 bytes whose first three match a
	/// fixed header; the remaining 8 are returned. The other adapter sends an opening command and
	/// then the version exchange, and the finally block always sends a closing command. A closing
	/// failure is swallowed only if the body already failed, so the body's error wins.
	/// </summary>
	internal byte[] GetVersion()
	{
		if (reader.AdapterId == "acs-acr122u")
		{
			var response = Apdu.Data(card.Transmit([0xFF, 0x00, 0, 0, 3, 0xD4, 0x42, 0x60]));
			if (response.Length != 11 || response[0] != 0xD5 || response[1] != 0x43 || response[2] != 0) throw new NfcException("TAG_UNSUPPORTED");
			return response[3..];
		}
		if (reader.AdapterId != "acs-acr1252u") throw new NfcException("NFC_READER_UNSUPPORTED");
		Exception? failure = null;
		try
		{
			CheckTransparent(Apdu.Data(card.Transmit([0xFF, 0xC2, 0, 0, 2, 0x81, 0])), false);
			return CheckTransparent(Apdu.Data(card.Transmit([0xFF, 0xC2, 0, 1, 7, 0x90, 2, 0, 0, 0x95, 1, 0x60])), true);
		}
		catch (Exception e) { failure = e; throw; }
		finally { try { CheckTransparent(Apdu.Data(card.Transmit([0xFF, 0xC2, 0, 0, 2, 0x82, 0])), false); } catch when (failure != null) { } }
	}
	/// <summary>
	/// Parses records made of one tag byte, one length byte and the value. Every reply must include
	/// a 0xC0 record with the expected bytes, and unknown tags or a repeated 0x97 are rejected. For
	/// example, C0 03 00 90 00 followed by 97 08 and eight bytes passes with requireVersion and
	/// returns those eight bytes.
	/// </summary>
	private static byte[] CheckTransparent(byte[] data, bool requireVersion)
	{
		byte[]? version = null; var eventSeen = false;
		for (var offset = 0; offset < data.Length;)
		{
			if (offset + 2 > data.Length) throw new NfcException("NFC_PROTOCOL_ERROR");
			var tag = data[offset++]; var length = data[offset++];
			if (offset + length > data.Length) throw new NfcException("NFC_PROTOCOL_ERROR");
			var value = data.AsSpan(offset, length); offset += length;
			if (tag == 0xC0) { if (length != 3 || value[0] != 0 || value[1] != 0x90 || value[2] != 0) throw new NfcException("TAG_UNSUPPORTED"); eventSeen = true; }
			else if (tag == 0x97) { if (version != null) throw new NfcException("NFC_PROTOCOL_ERROR"); version = value.ToArray(); }
			else if (tag == 0x96) { if (length != 2 || value.IndexOfAnyExcept(default(byte)) >= 0) throw new NfcException("TAG_UNSUPPORTED"); }
			else if (tag == 0x92) { if (length != 1 || value[0] != 0) throw new NfcException("TAG_UNSUPPORTED"); }
			else throw new NfcException("NFC_PROTOCOL_ERROR");
		}
		if (!eventSeen || (requireVersion && version is not { Length: 8 })) throw new NfcException("TAG_UNSUPPORTED");
		return version ?? [];
	}
	/// <summary>
	/// The ATR must be 20 bytes, start with the fixed prefix, and have zero bytes at indexes 15
	/// through 18. The XOR of all bytes after the first must be zero. Bytes 13 and 14 are then read
	/// big-endian, so 0x00 0x02 gives 2; any failed check returns 0.
	/// </summary>
	internal static int StorageType(byte[] atr)
	{
		byte[] prefix = [0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03];
		if (atr.Length != 20 || !atr.AsSpan(0, 13).SequenceEqual(prefix) || atr[15..19].Any(b => b != 0)) return 0;
		byte sum = 0; foreach (var b in atr[1..]) sum ^= b;
		return sum == 0 ? atr[13] * 256 + atr[14] : 0;
	}
}
