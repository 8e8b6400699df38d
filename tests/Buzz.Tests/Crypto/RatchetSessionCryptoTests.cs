/*
 * Exercises the ratchet session crypto end to end with two identities. Each test opens an
 * initiator session from the peer's public key and seals envelopes. It then builds the responder
 * session from the first envelope before opening anything. Text goes in and out as UTF-8 through
 * the Seal and Open helpers, so the assertions compare strings. The tests pin down two-way
 * exchange, out-of-order and skipped delivery within and across ratchet steps, and that each
 * message opens once. They also check that rejected envelopes leave the session usable.
 */
using System.Security.Cryptography;
using System.Text;
using Buzz.Contracts;
using Buzz.Crypto;

namespace Buzz.Tests.Crypto;

public class RatchetSessionCryptoTests
{
    /// <summary>
    /// A single instance serves both parties; in each call, only the identity and session passed in
    /// tell the two sides apart.
    /// </summary>
    private readonly RatchetSessionCrypto crypto = new();
    private readonly RatchetIdentity alice;
    private readonly RatchetIdentity bob;
    /// <summary>
    /// Device ids address the envelopes; the tampering test shows that changing the recipient id
    /// makes decryption fail, so the id is bound into the envelope.
    /// </summary>
    private readonly Guid aliceDevice = Guid.NewGuid();
    private readonly Guid bobDevice = Guid.NewGuid();

    public RatchetSessionCryptoTests()
    {
        alice = crypto.CreateIdentity();
        bob = crypto.CreateIdentity();
    }

    /// <summary>
    /// Encodes the text as UTF-8 and encrypts it on the sender's session for the given recipient
    /// device; successive calls on one session produce successive envelopes.
    /// </summary>
    private RecipientEnvelopeDto Seal(Guid to, RatchetSession session, string text) => crypto.Encrypt(to, session, Encoding.UTF8.GetBytes(text));

    private string Open(RatchetIdentity own, RatchetSession session, RecipientEnvelopeDto envelope) => Encoding.UTF8.GetString(crypto.Decrypt(own, session, envelope));

    [Fact]
    public void Conversation_runs_both_ways_on_one_session_pair()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var first = Seal(bobDevice, aliceSession, "Hallo Bob");
        // The responder session is derived from an envelope of the initiator, so Bob cannot hold a
        // session, or reply, before a first envelope exists.
        var bobSession = crypto.CreateResponderSession(bob, first);

        Assert.Equal("Hallo Bob", Open(bob, bobSession, first));
        // The reply travels the reverse direction on the same session pair, and Alice opens it
        // with her own identity.
        Assert.Equal("Hallo Alice", Open(alice, aliceSession, Seal(aliceDevice, bobSession, "Hallo Alice")));
        Assert.Equal("Wie geht's?", Open(bob, bobSession, Seal(bobDevice, aliceSession, "Wie geht's?")));
        Assert.Equal("Gut", Open(alice, aliceSession, Seal(aliceDevice, bobSession, "Gut")));
    }

    [Fact]
    public void Late_and_skipped_messages_still_open_once()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        // Four envelopes, m0 to m3, are sealed in a row before Bob has any session; m0 also seeds
        // Bob's session.
        var envelopes = Enumerable.Range(0, 4).Select(i => Seal(bobDevice, aliceSession, $"m{i}")).ToList();
        var bobSession = crypto.CreateResponderSession(bob, envelopes[0]);

        // m3 arrives first, m1 next, m2 never arrives, m0 comes last.
        Assert.Equal("m3", Open(bob, bobSession, envelopes[3]));
        Assert.Equal("m1", Open(bob, bobSession, envelopes[1]));
        Assert.Equal("m0", Open(bob, bobSession, envelopes[0]));
        // A message opens only once, so a second delivery of m1 throws instead of decrypting
        // again.
        Assert.ThrowsAny<CryptographicException>(() => Open(bob, bobSession, envelopes[1]));
        // m4 is sealed after the gap and opens while m2 is still outstanding; m2 then opens after
        // it, so skipped numbers stay openable after later ones arrive.
        Assert.Equal("m4", Open(bob, bobSession, Seal(bobDevice, aliceSession, "m4")));
        Assert.Equal("m2", Open(bob, bobSession, envelopes[2]));
    }

    [Fact]
    public void Messages_delayed_across_a_ratchet_still_open()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        // a0 and a1 are both on Alice's first sending chain; only a0 is delivered before Bob
        // replies.
        var a0 = Seal(bobDevice, aliceSession, "a0");
        var a1 = Seal(bobDevice, aliceSession, "a1");
        var bobSession = crypto.CreateResponderSession(bob, a0);
        Assert.Equal("a0", Open(bob, bobSession, a0));

        // Bob's reply carries a new ratchet key; Alice ratchets, and so does Bob on her next chain.
        var b0 = Seal(aliceDevice, bobSession, "b0");
        Assert.Equal("b0", Open(alice, aliceSession, b0));
        // a2, a3 and a4 are sealed after Alice has opened b0, so they belong to her next chain;
        // next[0], next[1] and next[2] hold a2, a3 and a4.
        var next = Enumerable.Range(2, 3).Select(i => Seal(bobDevice, aliceSession, $"a{i}")).ToList();

        // a4 arrives first, then a1 of the old chain, whose number 1 the new chain also skipped.
        Assert.Equal("a4", Open(bob, bobSession, next[2]));
        Assert.Equal("a1", Open(bob, bobSession, a1));
        Assert.Equal("a3", Open(bob, bobSession, next[1]));
        Assert.Equal("a2", Open(bob, bobSession, next[0]));
        // After the crossed deliveries, Bob's sending side still produces envelopes that Alice can
        // open.
        Assert.Equal("b1", Open(alice, aliceSession, Seal(aliceDevice, bobSession, "b1")));
    }

    [Fact]
    public void Portable_development_ratchet_keeps_its_chain_after_a_forged_envelope()
    {
        // The portable development variant is checked with its own identities; bobDevice serves
        // only as the recipient address here.
        var portable = new PortableDevelopmentRatchetSessionCrypto();
        var (own, peer) = (portable.CreateIdentity(), portable.CreateIdentity());
        var sending = portable.CreateInitiatorSession(own, peer.PublicKeySpki);
        var envelopes = Enumerable.Range(0, 2).Select(i => portable.Encrypt(bobDevice, sending, Encoding.UTF8.GetBytes($"m{i}"))).ToList();
        var receiving = portable.CreateResponderSession(peer, envelopes[0]);

        // A forged number 5 on a real envelope would require stepping the chain past the numbers
        // in between. The throw, followed by m0 and m1 still opening, shows that the failed
        // attempt neither moved the chain nor used up keys.
        Assert.ThrowsAny<CryptographicException>(() => portable.Decrypt(peer, receiving, envelopes[1] with { MessageNumber = 5 }));
        // uint.MaxValue is the largest possible skip; it throws as well, and the two opens that
        // follow show the chain is unchanged.
        Assert.ThrowsAny<CryptographicException>(() => portable.Decrypt(peer, receiving, envelopes[1] with { MessageNumber = uint.MaxValue }));
        Assert.Equal("m0", Encoding.UTF8.GetString(portable.Decrypt(peer, receiving, envelopes[0])));
        Assert.Equal("m1", Encoding.UTF8.GetString(portable.Decrypt(peer, receiving, envelopes[1])));
    }

    [Fact]
    public void Tampered_or_misaddressed_envelopes_are_rejected_and_leave_the_session_intact()
    {
        var aliceSession = crypto.CreateInitiatorSession(alice, bob.PublicKeySpki);
        var envelope = Seal(bobDevice, aliceSession, "geheim");
        var bobSession = crypto.CreateResponderSession(bob, envelope);
        var cipher = Convert.FromBase64String(envelope.CipherText);
        // Flips the lowest bit of the first ciphertext byte; the authenticated decryption must
        // notice a single-bit change.
        cipher[0] ^= 1;

        // Each of the three forgeries changes one field: the ciphertext, the recipient device or
        // the message number. The original envelope still opens afterwards, so none of the failed
        // attempts consumed its key.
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

        // Eve builds a responder session from Alice's envelope herself, but Alice sealed it for
        // Bob's public key, so decryption with Eve's identity throws.
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(eve, crypto.CreateResponderSession(eve, envelope), envelope));
    }
}
