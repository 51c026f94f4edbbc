using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxtaRo.Licensing;

public enum LicenceStatus
{
    Trial,
    Active,
    Ended,
}

/// <summary>What the user may do: everything while a trial runs or a key is active, only viewing after.</summary>
public sealed record LicenceState(LicenceStatus Status, int DaysLeft, string? Holder = null)
{
    public bool AllowsEditing => Status != LicenceStatus.Ended;

    public string Summary => Status switch
    {
        LicenceStatus.Active => "Licensed to " + Holder,
        LicenceStatus.Trial => DaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {DaysLeft} days left",
        _ => "Trial ended",
    };
}

public static class IxtaRoLicencePolicy
{
    public const int TrialDays = 14;

    /// <summary>A trial that starts now, for the designer: no stored start is read.</summary>
    public static LicenceState CreateLocalTrial(DateTimeOffset now) => CreateLocalTrial(now, now);

    public static LicenceState CreateLocalTrial(DateTimeOffset now, DateTimeOffset trialStart)
    {
        var left = trialStart.AddDays(TrialDays) - now;
        return left > TimeSpan.Zero
            ? new LicenceState(LicenceStatus.Trial, (int)Math.Ceiling(left.TotalDays))
            : new LicenceState(LicenceStatus.Ended, 0);
    }
}

/// <summary>The first start of the trial, kept in a file of the given folder and reused after that.</summary>
public static class TrialAnchor
{
    public static DateTimeOffset GetOrCreateTrialStart(string folder, DateTimeOffset now)
    {
        var path = Path.Combine(folder, "trial.start");
        if (File.Exists(path)
            && DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stored))
        {
            return stored;
        }

        Directory.CreateDirectory(folder);
        File.WriteAllText(path, now.ToString("O", CultureInfo.InvariantCulture));
        return now;
    }
}

/// <summary>A key that a licence holder receives.</summary>
public sealed record LicenceKey(string Holder, string Plan, DateTimeOffset? ExpiresAt);

/// <summary>
/// Licence keys are "RCPDF-" + base64url(payload) + "." + base64url(signature), where the payload is
/// "holder|plan|expiry (yyyy-MM-dd or empty)" in UTF-8, signed with ECDSA P-256 and SHA-256. Only the public
/// key is here: keys are issued elsewhere.
/// </summary>
public static class SignedLicence
{
    private const string Prefix = "RCPDF-";
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP0a+wkPEh77OtTffReTSjCPkk3pRCysv6rT//mEb4JNvzacwkWxZlfdKoQFfh1YRjB/Q8QW9aNav6Z+DdIXisQ==";

    /// <summary>The key's contents when its signature verifies, else null.</summary>
    public static LicenceKey? Verify(string? key)
    {
        if (string.IsNullOrWhiteSpace(key) || !key.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var parts = key[Prefix.Length..].Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var payload = Base64UrlDecode(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payload, Base64UrlDecode(parts[1]), HashAlgorithmName.SHA256))
            {
                return null;
            }

            var fields = Encoding.UTF8.GetString(payload).Split('|');
            if (fields.Length != 3 || fields[0].Length == 0)
            {
                return null;
            }

            DateTimeOffset? expires = fields[2].Length == 0
                ? null
                : DateTimeOffset.ParseExact(fields[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            return new LicenceKey(fields[0], fields[1], expires);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>An active licence for a key that verifies and has not expired at <paramref name="now"/>.</summary>
    public static LicenceState? Activate(string? key, DateTimeOffset now)
    {
        var licence = Verify(key);
        if (licence is null || licence.ExpiresAt <= now)
        {
            return null;
        }

        var days = licence.ExpiresAt is { } end ? (int)Math.Ceiling((end - now).TotalDays) : int.MaxValue;
        return new LicenceState(LicenceStatus.Active, days, licence.Holder);
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
