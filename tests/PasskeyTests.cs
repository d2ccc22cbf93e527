/*
 * passkeys.isSupported, register and authenticate through the built program on the platform
 * authenticator stand-in, and the refusals that register and authenticate rest on.
 */
using System.Text;
using System.Text.Json;

namespace ZalreVo.Windows.Tests;

public class PasskeyTests
{
    /// <summary>
    /// Base64url challenge sent on each request. A second test reuses it as a credential id that
    /// was never registered.
    /// </summary>
    private const string Challenge = "AAECAwQFBgcICQoLDA0ODw";
    private static readonly object User = new { id = "dXNlci0x", name = "ada@example.com", displayName = "Ada" };
    private static readonly object[] Algorithms = [new { type = "public-key", alg = -7 }];
    /// <summary>
    /// Turns base64url into standard base64 and pads with '=' to a multiple of four. (Length + 3)
    /// &amp; ~3 rounds up, so a 22-character value is padded to 24.
    /// </summary>
    private static byte[] Decode(string value) => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(value.Length + 3 & ~3, '='));
    /// <summary>
    /// Wraps options in the request shape that register and authenticate take, alongside a
    /// windowHandle of "0".
    /// </summary>
    private static object Get(object options) => new { windowHandle = "0", options };

    [Fact]
    public void RegistersThenAuthenticates()
    {
        // The credential created here must survive into the later calls, so every call in this
        // test goes through the same app instance.
        using var app = new App();
        Assert.True(app.Result("passkeys.isSupported").GetProperty("platform").GetBoolean());
        var created = app.Result("passkeys.register", Get(new { rp = new { id = "zalrevo.app", name = "ZalreVo" }, challenge = Challenge, user = User, pubKeyCredParams = Algorithms }));
        var client = JsonDocument.Parse(Decode(created.GetProperty("response").GetProperty("clientDataJSON").GetString()!)).RootElement;
        // The client data must echo the type, the exact challenge sent, and an https origin built
        // from the rp id.
        Assert.Equal(("webauthn.create", Challenge, "https://zalrevo.app"), (client.GetProperty("type").GetString(), client.GetProperty("challenge").GetString(), client.GetProperty("origin").GetString()));
        // The attestation bytes are searched as ASCII for the text "none" rather than parsed.
        Assert.Contains("none", Encoding.ASCII.GetString(Decode(created.GetProperty("response").GetProperty("attestationObject").GetString()!)));
        var id = created.GetProperty("id").GetString();
        var assertion = app.Result("passkeys.authenticate", Get(new { rpId = "zalrevo.app", challenge = Challenge, allowCredentials = new[] { new { type = "public-key", id } } }));
        Assert.Equal(id, assertion.GetProperty("id").GetString());
        // The user handle returned must equal the user id given at registration.
        Assert.Equal("dXNlci0x", assertion.GetProperty("response").GetProperty("userHandle").GetString());
        // Listing the just-created credential in excludeCredentials makes registration fail.
        Assert.Equal("PASSKEY_FAILED", app.Error("passkeys.register", Get(new { rp = new { id = "zalrevo.app" }, challenge = Challenge, user = User, pubKeyCredParams = Algorithms, excludeCredentials = new[] { new { type = "public-key", id } } })));
    }

    [Fact]
    public void RefusesOtherSitesShortChallengesAndUnknownCredentials()
    {
        using var app = new App();
        // An rp id other than zalrevo.app is refused, as is an empty algorithm list on the next
        // line.
        Assert.Equal("PASSKEY_UNSUPPORTED", app.Error("passkeys.register", Get(new { rp = new { id = "example.com" }, challenge = Challenge, user = User, pubKeyCredParams = Algorithms })));
        Assert.Equal("PASSKEY_UNSUPPORTED", app.Error("passkeys.register", Get(new { rp = new { id = "zalrevo.app" }, challenge = Challenge, user = User, pubKeyCredParams = Array.Empty<object>() })));
        // A challenge of only six characters fails.
        Assert.Equal("PASSKEY_FAILED", app.Error("passkeys.authenticate", Get(new { rpId = "zalrevo.app", challenge = "AAECAw" })));
        // An allowed credential id that was never registered yields a cancellation, not a failure.
        Assert.Equal("PASSKEY_CANCELLED", app.Error("passkeys.authenticate", Get(new { rpId = "zalrevo.app", challenge = Challenge, allowCredentials = new[] { new { type = "public-key", id = Challenge } } })));
    }
}
