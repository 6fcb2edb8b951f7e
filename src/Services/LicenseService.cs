/*
 * Tracks a per-install trial and license activation, stored as JSON in license.json. Each public
 * call loads the record, or creates and saves a fresh one with a new install ID and trial start,
 * and then derives a LicenseSnapshot from it. TryActivate checks a four-part key against this
 * install's code and an HMAC signature. Only when the key passes does it store the key and plan.
 * The storage path is chosen once in the constructor, preferring the machine-wide data folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClickForge.Core;
using ClickForge.Models;

namespace ClickForge.Services;

public sealed class LicenseService
{
    private const int TrialDays = 14;
    private const string Secret = "LICENSE_SIGNING_SECRET";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _storageFile;

    public LicenseService()
    {
        _storageFile = ResolveStorageFile();
    }

    public LicenseSnapshot GetSnapshot()
    {
        var record = LoadOrCreate();
        return BuildSnapshot(record);
    }

    public bool TryActivate(string key, out LicenseSnapshot snapshot, out string message)
    {
        var record = LoadOrCreate();
        // Null becomes empty and surrounding whitespace is dropped, so the stored key is the
        // trimmed form.
        var normalized = (key ?? string.Empty).Trim();
        // The key is checked against this record's install ID, so it matches only one install
        // code.
        var isValid = TryParseAndValidate(normalized, record.InstallId, out var activatedPlan);

        if (!isValid)
        {
            // A failed activation saves nothing and reports the current state unchanged, such as a
            // running trial.
            snapshot = BuildSnapshot(record);
            message = "Invalid license key.";
            return false;
        }

        record.LicenseKey = normalized;
        record.ActivatedPlan = activatedPlan;
        Save(record);

        snapshot = BuildSnapshot(record);
        // Anything other than Plus22 is reported as Pro, because validation yields only Pro15 or
        // Plus22.
        message = activatedPlan == "Plus22"
            ? "License activated: Plus $22"
            : "License activated: Pro $15";
        return true;
    }

    private static LicenseSnapshot BuildSnapshot(LicenseRecord record)
    {
        var installCode = BuildInstallCode(record.InstallId);

        if (string.Equals(record.ActivatedPlan, "Plus22", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseSnapshot
            {
                Plan = LicensePlan.Plus22,
                TrialDaysRemaining = 0,
                InstallCode = installCode
            };
        }

        if (string.Equals(record.ActivatedPlan, "Pro15", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseSnapshot
            {
                Plan = LicensePlan.Pro15,
                TrialDaysRemaining = 0,
                InstallCode = installCode
            };
        }

        var elapsed = record.TrialStartUtc == default
            ? DateTime.UtcNow
            : record.TrialStartUtc;

        // Partial days are floored. With 13.9 days elapsed this gives 13, so 14 - 13 = 1 day
        // remains, and at 14 or more days the plan is Expired. A start later than now would go
        // negative and is clamped to 0.
        var elapsedDays = (int)Math.Floor((DateTime.UtcNow - elapsed).TotalDays);
        if (elapsedDays < 0)
            elapsedDays = 0;

        var remaining = TrialDays - elapsedDays;
        if (remaining <= 0)
        {
            return new LicenseSnapshot
            {
                Plan = LicensePlan.Expired,
                TrialDaysRemaining = 0,
                InstallCode = installCode
            };
        }

        return new LicenseSnapshot
        {
            Plan = LicensePlan.Trial,
            TrialDaysRemaining = remaining,
            InstallCode = installCode
        };
    }

    /// <summary>
    /// A blank install ID or unset start date in a parsed record is repaired in memory only, and is
    /// written back only if a later Save runs. A null parse or any exception falls through to a
    /// brand-new record, which restarts the trial.
    /// </summary>
    private LicenseRecord LoadOrCreate()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storageFile)!);
            if (File.Exists(_storageFile))
            {
                var json = File.ReadAllText(_storageFile);
                var parsed = JsonSerializer.Deserialize<LicenseRecord>(json, JsonOptions);
                if (parsed is not null)
                {
                    if (string.IsNullOrWhiteSpace(parsed.InstallId))
                        parsed.InstallId = Guid.NewGuid().ToString("N");
                    if (parsed.TrialStartUtc == default)
                        parsed.TrialStartUtc = DateTime.UtcNow;
                    return parsed;
                }
            }
        }
        catch
        {
            // Fall through and create a new local record.
        }

        var created = new LicenseRecord
        {
            InstallId = Guid.NewGuid().ToString("N"),
            TrialStartUtc = DateTime.UtcNow
        };

        Save(created);
        return created;
    }

    /// <summary>
    /// Write failures are swallowed, so callers go on with the in-memory record even when nothing
    /// reached disk.
    /// </summary>
    private void Save(LicenseRecord record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storageFile)!);
            var json = JsonSerializer.Serialize(record, JsonOptions);
            File.WriteAllText(_storageFile, json);
        }
        catch
        {
            // Ignore persistence failures.
        }
    }

    /// <summary>
    /// Expects CF-&lt;PRO|PLUS&gt;-&lt;install code&gt;-&lt;signature&gt;, splitting on hyphens,
    /// dropping empty parts and trimming each. Case is ignored throughout. For example,
    /// "cf-pro-&lt;code&gt;-&lt;sig&gt;" yields Pro15 when the third part equals this install's
    /// code and the fourth equals ComputeSignature("PRO", code).
    /// </summary>
    private static bool TryParseAndValidate(string key, string installId, out string plan)
    {
        plan = "";
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var parts = key.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 4)
            return false;

        if (!parts[0].Equals("CF", StringComparison.OrdinalIgnoreCase))
            return false;

        var type = parts[1].ToUpperInvariant();
        if (type == "PRO")
            plan = "Pro15";
        else if (type == "PLUS")
            plan = "Plus22";
        else
            return false;

        // An install ID shorter than 8 characters once hyphens are removed gives an empty code,
        // which rejects every key.
        var installShort = BuildInstallCode(installId);
        if (string.IsNullOrWhiteSpace(installShort))
            return false;

        if (!string.Equals(parts[2].ToUpperInvariant(), installShort, StringComparison.Ordinal))
            return false;

        var expectedSig = ComputeSignature(type, installShort);
        var actualSig = parts[3].ToUpperInvariant();
        return string.Equals(expectedSig, actualSig, StringComparison.Ordinal);
    }

    /// <summary>
    /// HMAC-SHA256 over "&lt;plan token&gt;:&lt;install code&gt;:V1", keyed with the UTF-8 bytes of
    /// Secret. Convert.ToHexString returns uppercase hex, so its first 10 characters compare
    /// directly with the upper-cased key part.
    /// </summary>
    private static string ComputeSignature(string planToken, string installShort)
    {
        var payload = $"{planToken}:{installShort}:V1";
        var secretBytes = Encoding.UTF8.GetBytes(Secret);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);

        using var hmac = new HMACSHA256(secretBytes);
        var hash = hmac.ComputeHash(payloadBytes);
        var hex = Convert.ToHexString(hash);
        return hex[..10];
    }

    /// <summary>
    /// Opening with OpenOrCreate probes whether the shared folder is writable, creating an empty
    /// file if none exists. An empty file then fails to parse in LoadOrCreate, which makes a new
    /// record. On any failure the per-user folder is used without a probe.
    /// </summary>
    private static string ResolveStorageFile()
    {
        var primaryDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ClickForge");
        var primaryFile = Path.Combine(primaryDir, "license.json");

        try
        {
            Directory.CreateDirectory(primaryDir);
            using var probe = File.Open(primaryFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            return primaryFile;
        }
        catch
        {
            var fallbackDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ClickForge");
            return Path.Combine(fallbackDir, "license.json");
        }
    }

    /// <summary>
    /// Strips hyphens, upper-cases and keeps the first 8 characters. For a GUID stored in "N" form
    /// (32 hex digits), the code is its first 8 digits in uppercase.
    /// </summary>
    private static string BuildInstallCode(string installId)
    {
        var clean = installId.Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
        if (clean.Length < 8)
            return "";
        return clean[..8];
    }
}
