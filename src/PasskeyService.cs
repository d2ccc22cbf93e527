/*
 * Runs WebAuthn registration and assertion through the Windows webauthn.dll API and returns
 * results shaped like browser PublicKeyCredential JSON with base64url fields. Perform validates
 * the JSON options, builds the client data, and copies every native argument into a Memory arena
 * that is freed when the call ends. Check turns native error codes into short error strings. A
 * background stdin reader and a 50 ms timer let a parent process cancel a running operation by
 * writing the line cancel. Supported probes the DLL and reports no support, without throwing, when
 * the DLL or an entry point is missing.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZalreVo.Windows;

internal static class PasskeyService
{
    private const string RpId = "zalrevo.app";
    [DllImport("webauthn.dll")] private static extern uint WebAuthNGetApiVersionNumber();
    [DllImport("webauthn.dll")] private static extern int WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out int available);
    [DllImport("webauthn.dll")] private static extern int WebAuthNGetCancellationId(out Guid id);
    [DllImport("webauthn.dll")] private static extern int WebAuthNCancelCurrentOperation(ref Guid id);
    [DllImport("webauthn.dll")] private static extern nint WebAuthNGetErrorName(int error);
    [DllImport("webauthn.dll")] private static extern void WebAuthNFreeCredentialAttestation(nint value);
    [DllImport("webauthn.dll")] private static extern void WebAuthNFreeAssertion(nint value);
    [DllImport("webauthn.dll")] private static extern int WebAuthNAuthenticatorMakeCredential(nint window, ref Rp rp, ref User user, ref Items algorithms, ref Client data, ref MakeOptions options, out nint result);
    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)] private static extern int WebAuthNAuthenticatorGetAssertion(nint window, string rp, ref Client data, ref GetOptions options, out nint result);

    internal static object Supported()
    {
        try
        {
            // platform is true only when this call returns 0 and sets a nonzero flag. present only
            // needs a nonzero API version.
            var available = WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out var flag);
            return new { present = WebAuthNGetApiVersionNumber() != 0, platform = available == 0 && flag != 0 };
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return new { present = false, platform = false };
        }
    }
    private static byte[] Decode(string value)
    {
        // Accepts only unpadded base64url of at most 8192 characters built from letters, digits, -
        // and _. Anything else, including = padding, fails with PASSKEY_FAILED.
        if (value.Length > 8192 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new InvalidOperationException("PASSKEY_FAILED");
        // Maps back to the standard alphabet and pads the length to a multiple of four. Because +
        // binds tighter than &, a 22-character value gives (22+3)&~3 = 24, which adds two = signs.
        // Empty input decodes to an empty array.
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(value.Length + 3 & ~3, '='));
    }
    /// <summary>
    /// Reverses Decode: standard base64 becomes unpadded base64url.
    /// </summary>
    private static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Copies a native buffer into managed memory. It rejects lengths above 1 MiB and nonzero
    /// lengths with a null pointer. A length of zero gives an empty string.
    /// </summary>
    private static string Encode(nint pointer, uint length) { if (length > 1024 * 1024 || length > 0 && pointer == 0) throw new InvalidOperationException("PASSKEY_FAILED"); var bytes = new byte[length]; if (length > 0) Marshal.Copy(pointer, bytes, 0, bytes.Length); return Encode(bytes); }
    /// <summary>
    /// Returns the fallback when the property is absent or is JSON null.
    /// </summary>
    private static string Read(JsonElement value, string name, string fallback = "") => value.TryGetProperty(name, out var item) ? item.GetString() ?? fallback : fallback;

    /// <summary>
    /// Builds the native credential list from excludeCredentials or allowCredentials. An absent
    /// property or an empty array gives a zero count and a null pointer. More than 256 entries, or
    /// any entry whose type is not public-key, fails.
    /// </summary>
    private static Items Credentials(Memory memory, JsonElement options, string name)
    {
        if (!options.TryGetProperty(name, out var list)) return default;
        if (list.GetArrayLength() > 256) throw new InvalidOperationException("PASSKEY_FAILED");
        var values = list.EnumerateArray().Select(item =>
        {
            if (Read(item, "type") != "public-key") throw new InvalidOperationException("PASSKEY_FAILED");
            var id = Decode(Read(item, "id"));
            return new Credential { Version = 1, Length = (uint)id.Length, Id = memory.Bytes(id), Type = memory.Text("public-key") };
        }).ToArray();
        return memory.Array(values);
    }

    private static void Check(int code)
    {
        // Zero means success. The three named codes become PASSKEY_CANCELLED directly. Other codes
        // go through the DLL's error name, where NotAllowedError and AbortError also count as
        // cancellation and unknown names become PASSKEY_FAILED.
        if (code == 0) return;
        const int cancelled = unchecked((int)0x800704C7);
        const int timedOut = unchecked((int)0x800705B4);
        const int userCancelled = unchecked((int)0x80090036);
        if (code is cancelled or timedOut or userCancelled) throw new InvalidOperationException("PASSKEY_CANCELLED");
        var name = Marshal.PtrToStringUni(WebAuthNGetErrorName(code));
        throw new InvalidOperationException(name switch { "NotAllowedError" or "AbortError" => "PASSKEY_CANCELLED", "NotSupportedError" => "PASSKEY_UNSUPPORTED", _ => "PASSKEY_FAILED" });
    }

    internal static object Perform(JsonElement input, bool register)
    {
        var publicKey = input.GetProperty("options");
        // Registration reads rp.id and assertion reads rpId. Either one must equal RpId, or the
        // request is reported as unsupported.
        if ((register ? Read(publicKey.GetProperty("rp"), "id") : Read(publicKey, "rpId")) != RpId) throw new InvalidOperationException("PASSKEY_UNSUPPORTED");
        // The challenge must decode to at least 16 bytes, so an empty or short challenge fails.
        var challenge = Read(publicKey, "challenge"); if (Decode(challenge).Length < 16) throw new InvalidOperationException("PASSKEY_FAILED");
        // windowHandle is parsed as an integer. If it is missing, Read gives an empty string and
        // long.Parse throws.
        var window = new nint(long.Parse(Read(input, "windowHandle")));
        // Disposed at the end of the method, after the finally block has freed the native result,
        // so every pointer handed to the API stays valid for the whole call.
        using var memory = new Memory();
        // The client data carries the original base64url challenge and a fixed origin. These exact
        // bytes go to the API and come back out as clientDataJSON, so both sides work from
        // identical data.
        var json = JsonSerializer.SerializeToUtf8Bytes(new { type = register ? "webauthn.create" : "webauthn.get", challenge, origin = "https://zalrevo.app", crossOrigin = false });
        var client = new Client { Version = 1, Length = (uint)json.Length, Json = memory.Bytes(json), Hash = memory.Text("SHA-256") };
        // The cancellation id is copied into unmanaged memory for the options struct. The timer
        // passes the local copy to the cancel call.
        Check(WebAuthNGetCancellationId(out var cancellation));
        var cancel = memory.Structure(cancellation);
        var cancelled = 0;
        // A background thread reads one line from stdin. Only the exact line cancel sets the flag,
        // and any other line ends the thread without cancelling.
        new Thread(() => { if (Console.In.ReadLine() == "cancel") Interlocked.Exchange(ref cancelled, 1); }) { IsBackground = true }.Start();
        // Checks the flag every 50 ms, starting immediately. Once the flag is set, each tick
        // requests cancellation of the operation with that id.
        using var timer = new Timer(_ => { if (Volatile.Read(ref cancelled) != 0) WebAuthNCancelCurrentOperation(ref cancellation); }, null, 0, 50);
        var result = nint.Zero;
        try
        {
            if (register)
            {
                var user = publicKey.GetProperty("user"); var id = Decode(Read(user, "id"));
                // The user handle must decode to between 1 and 64 bytes.
                if (id.Length is < 1 or > 64) throw new InvalidOperationException("PASSKEY_FAILED");
                var userEntity = new User { Version = 1, Length = (uint)id.Length, Id = memory.Bytes(id), Name = memory.Text(Read(user, "name")), DisplayName = memory.Text(Read(user, "displayName")) };
                var rp = new Rp { Version = 1, Id = memory.Text(RpId), Name = memory.Text("ZalreVo") };
                var parameters = publicKey.GetProperty("pubKeyCredParams"); if (parameters.GetArrayLength() > 128) throw new InvalidOperationException("PASSKEY_FAILED");
                // Parameters whose type is not public-key are dropped. Each remaining alg must be
                // present and an integer.
                var algorithms = memory.Array(parameters.EnumerateArray().Where(item => Read(item, "type") == "public-key").Select(item => new Algorithm { Version = 1, Type = memory.Text("public-key"), Value = item.GetProperty("alg").GetInt32() }).ToArray());
                // The timeout is 120000 ms, which is two minutes. Extensions, attachment and flags
                // stay zero.
                var makeOptions = new MakeOptions { Version = 2, Timeout = 120000, Credentials = Credentials(memory, publicKey, "excludeCredentials"), Resident = 1, Verification = 1, Attestation = 1, Cancellation = cancel };
                // The out parameter assigns result before Check runs, so the finally block still
                // frees a nonzero result when the call reports an error.
                Check(WebAuthNAuthenticatorMakeCredential(window, ref rp, ref userEntity, ref algorithms, ref client, ref makeOptions, out result));
                var attestation = Marshal.PtrToStructure<Attestation>(result);
                var credentialId = Encode(attestation.Id, attestation.IdLength);
                // The credential id is returned as both id and rawId. The response pairs the
                // client data that was sent with the attestation object.
                return new { id = credentialId, rawId = credentialId, type = "public-key", response = new { clientDataJSON = Encode(json), attestationObject = Encode(attestation.Object, attestation.ObjectLength) }, clientExtensionResults = new { } };
            }
            // Reuses the same client data and cancellation id as registration. The relying party
            // is passed as the RpId string itself.
            var getOptions = new GetOptions { Version = 3, Timeout = 120000, Credentials = Credentials(memory, publicKey, "allowCredentials"), Verification = 1, Cancellation = cancel };
            Check(WebAuthNAuthenticatorGetAssertion(window, RpId, ref client, ref getOptions, out result));
            var assertion = Marshal.PtrToStructure<Assertion>(result);
            var assertionId = Encode(assertion.Credential.Id, assertion.Credential.Length);
            // userHandle is null when the authenticator returns no user bytes.
            return new { id = assertionId, rawId = assertionId, type = "public-key", response = new { clientDataJSON = Encode(json), authenticatorData = Encode(assertion.Auth, assertion.AuthLength), signature = Encode(assertion.Signature, assertion.SignatureLength), userHandle = assertion.UserLength == 0 ? null : Encode(assertion.User, assertion.UserLength) }, clientExtensionResults = new { } };
        }
        finally { if (result != 0) { if (register) WebAuthNFreeCredentialAttestation(result); else WebAuthNFreeAssertion(result); } }
    }

    /// <summary>
    /// Owns the unmanaged allocations made for one Perform call, and Dispose frees them all. No
    /// pointer it hands out may be used after the instance is disposed.
    /// </summary>
    private sealed class Memory : IDisposable
    {
        private readonly List<nint> allocations = [];
        internal nint Allocate(int length) { var value = Marshal.AllocHGlobal(length); allocations.Add(value); return value; }
        internal nint Bytes(byte[] bytes) { var value = Allocate(bytes.Length); Marshal.Copy(bytes, 0, value, bytes.Length); return value; }
        /// <summary>
        /// Strings are written as UTF-16 with a terminating NUL character.
        /// </summary>
        internal nint Text(string value) => Bytes(Encoding.Unicode.GetBytes(value + "\0"));
        internal nint Structure<T>(T value) where T : struct { var pointer = Allocate(Marshal.SizeOf<T>()); Marshal.StructureToPtr(value, pointer, false); return pointer; }
        /// <summary>
        /// Lays the structs out contiguously, one struct size apart. An empty array returns a zero
        /// count and a null pointer without allocating.
        /// </summary>
        internal Items Array<T>(T[] values) where T : struct { if (values.Length == 0) return default; var size = Marshal.SizeOf<T>(); var pointer = Allocate(size*values.Length); for (var index = 0; index < values.Length; index++) Marshal.StructureToPtr(values[index], pointer + size*index, false); return new Items { Count = (uint)values.Length, Values = pointer }; }
        public void Dispose() { foreach (var value in allocations) Marshal.FreeHGlobal(value); }
    }
    /// <summary>
    /// Field order and types form the marshalled layout that the native calls read, so reordering,
    /// removing or adding fields changes what the API sees. Fields never set here, such as Icon,
    /// Extensions and AppId, are passed as zero.
    /// </summary>
    private struct Client { internal uint Version, Length; internal nint Json, Hash; }
    private struct Rp { internal uint Version; internal nint Id, Name, Icon; }
    private struct User { internal uint Version, Length; internal nint Id, Name, Icon, DisplayName; }
    private struct Credential { internal uint Version, Length; internal nint Id, Type; }
    private struct Items { internal uint Count; internal nint Values; }
    private struct Algorithm { internal uint Version; internal nint Type; internal int Value; }
    private struct MakeOptions { internal uint Version, Timeout; internal Items Credentials, Extensions; internal uint Attachment; internal int Resident; internal uint Verification, Attestation, Flags; internal nint Cancellation; }
    private struct GetOptions { internal uint Version, Timeout; internal Items Credentials, Extensions; internal uint Attachment, Verification, Flags; internal nint AppId, UsedAppId, Cancellation; }
    private struct Attestation { internal uint Version; internal nint Format; internal uint AuthLength; internal nint Auth; internal uint DataLength; internal nint Data; internal uint DecodeType; internal nint Decoded; internal uint ObjectLength; internal nint Object; internal uint IdLength; internal nint Id; }
    /// <summary>
    /// Credential is embedded by value, so its layout is part of Assertion's layout.
    /// </summary>
    private struct Assertion { internal uint Version, AuthLength; internal nint Auth; internal uint SignatureLength; internal nint Signature; internal Credential Credential; internal uint UserLength; internal nint User; }
}
