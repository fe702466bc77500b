/*
 * Tests the license checks with keys signed at run time. NewPair makes an RSA pair and
 * hand-encodes its public half; Key signs a JSON license payload with the private half into the
 * BBR1- text form. LicenseEvaluator.Evaluate takes the key text, trial start, today, machine ID
 * and public key bytes. CanStart counts concurrent users, and LicenseStore keeps trial start, last
 * seen day and key in an in-memory registry.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Server;
using Xunit;

namespace IxlaTec.Tests.Core;

/// <summary>Keys here are signed with a pair made at run time; only its public half reaches Evaluate.</summary>
public class LicensingTests
{
    private static readonly DateOnly Day1 = DateOnly.FromDateTime(new DateTime(2026, 3, 1));
    private const string Machine = "1A2B-3C4D-5E6F-7A8B";

    /// <summary>
    /// Writes modulus and exponent as a sequence, then wraps it in a bit string after an algorithm
    /// identifier with a NULL parameter: the SubjectPublicKeyInfo layout.
    /// </summary>
    private static (RSA Key, byte[] Spki) NewPair()
    {
        var rsa = RSA.Create();
        rsa.KeySize = 2048;
        var p = rsa.ExportParameters(false);
        var key = new AsnWriter(AsnEncodingRules.DER);
        using (key.PushSequence())
        {
            key.WriteIntegerUnsigned(p.Modulus);
            key.WriteIntegerUnsigned(p.Exponent);
        }
        var spki = new AsnWriter(AsnEncodingRules.DER);
        using (spki.PushSequence())
        {
            using (spki.PushSequence())
            {
                spki.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                spki.WriteNull();
            }
            spki.WriteBitString(key.Encode());
        }
        return (rsa, spki.Encode());
    }

    private static string Key(RSA rsa, string machine = Machine, string expires = "2026-03-20", int users = 3)
    {
        var payload = Encoding.UTF8.GetBytes($"{{\"Id\":\"L-7\",\"CustomerName\":\"Harbor Supplies\",\"Mobile\":\"9\",\"Email\":\"a@b.c\",\"MachineId\":\"{machine}\",\"MaxConcurrentUsers\":{users},\"IssuedOn\":\"2026-01-01\",\"ExpiresOn\":\"{expires}\"}}");
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The form is prefix, encoded payload, a dot, then the encoded signature; the tampering
        // test cuts at that dot.
        return "BBR1-" + B64(payload) + "." + B64(sig);
    }

    [Fact]
    public void Trial_runs_three_days_for_one_user()
    {
        var spki = NewPair().Spki;
        Assert.Equal(LicenseState.NotStarted, LicenseEvaluator.Evaluate(null, null, Day1, Machine, spki).State);
        var first = LicenseEvaluator.Evaluate(null, Day1, Day1, Machine, spki);
        // On the trial's first day, three days are left for one user.
        Assert.Equal((LicenseState.Trial, 3, 1, true), (first.State, first.DaysLeft, first.MaxUsers, first.AllowsRemoteUse));
        // A blank key counts as no key, and two days in, one day is left.
        Assert.Equal(1, LicenseEvaluator.Evaluate(" ", Day1, Day1.AddDays(2), Machine, spki).DaysLeft);
        var over = LicenseEvaluator.Evaluate(null, Day1, Day1.AddDays(3), Machine, spki);
        // On the third day the trial has ended and allows no users.
        Assert.Equal((LicenseState.TrialExpired, 0, false), (over.State, over.MaxUsers, over.AllowsRemoteUse));
    }

    [Fact]
    public void Signed_key_counts_its_expiry_day_and_its_machine()
    {
        var (rsa, spki) = NewPair();
        var key = Key(rsa);
        // Spaces and a line break inside the key are ignored, and the machine ID matches without
        // case or dashes. On the expiry day itself the license still holds, with 0 days left.
        var status = LicenseEvaluator.Evaluate("  " + key.Insert(20, "\r\n "), Day1, DateOnly.FromDateTime(new DateTime(2026, 3, 20)), "1a2b3c4d5e6f7a8b", spki);
        Assert.Equal((LicenseState.Licensed, 0, 3), (status.State, status.DaysLeft, status.MaxUsers));
        Assert.Equal("Harbor Supplies", status.License!.CustomerName);
        Assert.Contains("Renew soon: 0 day(s) left.", status.Message);
        Assert.Equal(LicenseState.Expired, LicenseEvaluator.Evaluate(key, null, DateOnly.FromDateTime(new DateTime(2026, 3, 21)), Machine, spki).State);
        var wrong = LicenseEvaluator.Evaluate(key, null, Day1, "FFFF-0000-0000-0000", spki);
        Assert.Equal((LicenseState.WrongMachine, 0), (wrong.State, wrong.MaxUsers));
    }

    [Fact]
    public void Tampered_foreign_and_malformed_keys_are_invalid_and_never_fall_back_to_the_trial()
    {
        var (rsa, spki) = NewPair();
        var key = Key(rsa);
        var dot = key.IndexOf('.');
        // Joins the payload of a key granting 50 users to the signature of the 3-user key.
        var tampered = Key(rsa, users: 50).Substring(0, Key(rsa, users: 50).IndexOf('.')) + key.Substring(dot);
        Assert.Contains("signature does not match", LicenseEvaluator.Evaluate(tampered, Day1, Day1, Machine, spki).Message);
        Assert.Contains("does not start with BBR1-", LicenseEvaluator.Evaluate("ABC", Day1, Day1, Machine, spki).Message);
        Assert.Contains("incomplete or damaged", LicenseEvaluator.Evaluate("BBR1-abc", Day1, Day1, Machine, spki).Message);
        // A key checked against the built-in public key is Invalid, and the given trial start does
        // not turn it into a trial.
        Assert.Equal(LicenseState.Invalid, LicenseEvaluator.Evaluate(key, Day1, Day1, Machine, LicensePublicKey.Spki).State);
    }

    [Fact]
    public void User_count_skips_the_caller_local_and_inactive_sessions()
    {
        var sessions = new[]
        {
            new UserSession { Id = 2, Account = "Ann", State = SessionState.Active, IsRemote = true },
            new UserSession { Id = 3, Account = "ann", State = SessionState.Active, IsRemote = true },
            new UserSession { Id = 4, Account = "bob", State = SessionState.Disconnected, IsRemote = true },
            new UserSession { Id = 1, Account = "admin", State = SessionState.Active, IsRemote = false },
            new UserSession { Id = 5, Account = "me", State = SessionState.Active, IsRemote = true },
        };
        // Both Ann sessions count once, since accounts match without case; the disconnected, local
        // and caller sessions are skipped. That leaves one other user, so a limit of 1 refuses the
        // caller and a limit of 2 admits them.
        Assert.Equal((false, 1), LicenseEvaluator.CanStart(sessions, "ME", 1));
        Assert.Equal((true, 1), LicenseEvaluator.CanStart(sessions, "ME", 2));
        // Without the caller's session, and with ann as caller, no other user remains.
        Assert.Equal((true, 0), LicenseEvaluator.CanStart(sessions.Take(4), "ann", 1));
    }

    [Fact]
    public void Store_starts_the_trial_once_and_never_runs_the_clock_back()
    {
        var registry = new MemoryRegistry();
        var store = new LicenseStore(registry);
        store.EnsureTrialStarted(Day1);
        // The later start is ignored, so the first recorded start stands.
        store.EnsureTrialStarted(Day1.AddDays(5));
        Assert.Equal(Day1, store.TrialStart);
        store.RecordSeen(Day1.AddDays(2));
        store.RecordSeen(Day1);
        // Recording an earlier day does not lower the last seen day, so today counts as two days
        // after the start, leaving one trial day.
        Assert.Equal(Day1.AddDays(2), store.EffectiveToday(Day1));
        Assert.Equal(1, store.Evaluate(Day1, Machine).DaysLeft);
        store.SaveKey(" BBR1-a \n b ");
        Assert.Equal("BBR1-ab", store.StoredKey);
        // A stored bad key makes the state Invalid; only removing it returns to the trial.
        Assert.Equal(LicenseState.Invalid, store.Evaluate(Day1, Machine).State);
        store.RemoveKey();
        Assert.Equal(LicenseState.Trial, store.Evaluate(Day1, Machine).State);
    }
}
