using System.Security.Cryptography;
using System.Text;
using Buzz.Contracts;
using Buzz.Crypto;

namespace Buzz.Tests.Crypto;

public class RatchetSessionCryptoTests
{
    private readonly RatchetSessionCrypto crypto = new();
    private readonly RatchetIdentity alice;
    private readonly RatchetIdentity bob;
    private readonly Guid aliceDevice = Guid.NewGuid();
    private readonly Guid bobDevice = Guid.NewGuid();

    public RatchetSessionCryptoTests()
    {
        alice = crypto.CreateIdentity();
        bob = crypto.CreateIdentity();
    }

    private RecipientEnvelopeDto Seal(Guid to, RatchetSession session, string text) => crypto.Encrypt(to, session, Encoding.UTF8.GetBytes(text));

    private string Open(RatchetIdentity own, RatchetSession session, RecipientEnvelopeDto envelope) => Encoding.UTF8.GetString(crypto.Decrypt(own, session, envelope));

    [Fact]
    public void Conversation_runs_both_ways_on_one_session_pair()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var first = Seal(bobDevice, aliceSession, "Hallo Bob");
        var bobSession = crypto.CreateResponderSession(bob, first);

        Assert.Equal("Hallo Bob", Open(bob, bobSession, first));
        Assert.Equal("Hallo Alice", Open(alice, aliceSession, Seal(aliceDevice, bobSession, "Hallo Alice")));
        Assert.Equal("Wie geht's?", Open(bob, bobSession, Seal(bobDevice, aliceSession, "Wie geht's?")));
        Assert.Equal("Gut", Open(alice, aliceSession, Seal(aliceDevice, bobSession, "Gut")));
    }

    [Fact]
    public void Late_and_skipped_messages_still_open_once()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var envelopes = Enumerable.Range(0, 4).Select(i => Seal(bobDevice, aliceSession, $"m{i}")).ToList();
        var bobSession = crypto.CreateResponderSession(bob, envelopes[0]);

        // m3 arrives first, m1 next, m2 never arrives, m0 comes last.
        Assert.Equal("m3", Open(bob, bobSession, envelopes[3]));
        Assert.Equal("m1", Open(bob, bobSession, envelopes[1]));
        Assert.Equal("m0", Open(bob, bobSession, envelopes[0]));
        Assert.ThrowsAny<CryptographicException>(() => Open(bob, bobSession, envelopes[1]));
        Assert.Equal("m4", Open(bob, bobSession, Seal(bobDevice, aliceSession, "m4")));
        Assert.Equal("m2", Open(bob, bobSession, envelopes[2]));
    }

    [Fact]
    public void Tampered_or_misaddressed_envelopes_are_rejected_and_leave_the_session_intact()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var envelope = Seal(bobDevice, aliceSession, "geheim");
        var bobSession = crypto.CreateResponderSession(bob, envelope);
        var cipher = Convert.FromBase64String(envelope.CipherText);
        cipher[0] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(bob, bobSession, envelope with { CipherText = Convert.ToBase64String(cipher) }));
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(bob, bobSession, envelope with { RecipientDeviceId = Guid.NewGuid() }));
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(bob, bobSession, envelope with { MessageNumber = 1 }));
        Assert.Equal("geheim", Open(bob, bobSession, envelope));
    }

    [Fact]
    public void An_envelope_sealed_for_another_identity_does_not_open()
    {
        var eve = crypto.CreateIdentity();
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var envelope = Seal(bobDevice, aliceSession, "nur für Bob");

        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(eve, crypto.CreateResponderSession(eve, envelope), envelope));
    }
}
