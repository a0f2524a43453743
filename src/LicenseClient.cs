/*
 * Keeps a per-device licence verdict that counts only while a server-signed token allows it. The
 * constructor loads or creates a P-256 device key and the stored licence code from a
 * DPAPI-encrypted file, derives the key id, loads the pinned mint public key and writes the file
 * back. ActivateAsync and RefreshAsync both run ValidateAsync, which fetches a challenge, signs it
 * with the device key, posts it, and checks the returned token against the mint key and the
 * request before storing the verdict and its lifetime. Callers read IsCacheValid, and a semaphore
 * stops validations from overlapping.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Resources;

namespace AddOns;

/// Server-authoritative licence, bound to a P-256 device identity.
/// The server issues every verdict as a short-lived ECDSA-signed token,
/// verified against a pinned licence-mint public key. The client proves key
/// possession by signing the server's challenge, checks the signed token
/// fields against this device and request, and keeps the verdict only for
/// the token's signed lifetime.
public sealed class LicenseClient : IDisposable
{
    public const string AccountUrl = "https://alnolin.com/pen-account";
    public const string ProductUrl = "https://alnolin.com/tool/alnolin-pen";
    private const string ServerUrl = "https://license.alnolin.com";

    private readonly ECDsa deviceKey; // device identity P-256, generated on first run
    private readonly ECDsa mintKey; // licence-mint pin
    private readonly HttpClient http;
    /// <summary>
    /// Allows one validation at a time; ValidateAsync takes it without waiting, so a second caller
    /// gets the current cache state instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Location of the encrypted identity file; Save writes a temp sibling next to it and renames
    /// it over this path.
    /// </summary>
    private readonly string configPath;

    private string licenseCode;         // server-signed licence code
    private string keyId;               // SPKI DER SHA-256 hex of this device's key
    private long verifiedAt;            // monotonic instant of the last verified verdict token
    private long validUntil;            // monotonic expiry of the verdict (0 = none)
    private DateTime verifiedWallClock; // wall clock UTC at verifiedAt, for the sanity cross-check
    private bool disposed;

    /// <summary>
    /// Set by the constructor and replaced on every outcome of ValidateAsync, so it always reflects
    /// the latest attempt.
    /// </summary>
    public string StatusMessage { get; private set; }

    /// <summary>
    /// Filled only from a token payload that has passed every signature and field check.
    /// </summary>
    public string SessionToken { get; private set; }

    public bool HasActivationKey => !string.IsNullOrEmpty(licenseCode);

    /// A verdict only counts inside its signed lifetime and while the wall
    /// clock still agrees with the monotonic clock.
    public bool IsCacheValid => !disposed && validUntil > Stopwatch.GetTimestamp()
        && Math.Abs((DateTime.UtcNow - verifiedWallClock).TotalSeconds - Stopwatch.GetElapsedTime(verifiedAt).TotalSeconds) < 3;

    /// <summary>
    /// Uses a string-table file name in the app data folder; the null arguments select the default
    /// HTTP client and the mint key embedded in the assembly.
    /// </summary>
    public LicenseClient()
        : this(Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString128()),
            null, null)
    {
    }

    /// <summary>
    /// A non-null handler replaces the default HTTP client, and a non-null PEM replaces the
    /// embedded mint key.
    /// </summary>
    private LicenseClient(string identityPath, HttpMessageHandler handler, string mintPem)
    {
        deviceKey = ECDsa.Create();
        mintKey = ECDsa.Create();
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        configPath = identityPath;
        licenseCode = StringTable.GetString33();
        StatusMessage = StringTable.GetString129();
        SessionToken = StringTable.GetString33();
        // The default client is disposed before the swap, and the injected handler's own redirect
        // settings then apply instead of the disabled redirects above.
        if (handler != null)
        {
            http.Dispose();
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        }
        if (File.Exists(configPath))
        {
            // On any load failure start a fresh identity - the worst case is
            // one re-activation. The config is encrypted at rest (DPAPI,
            // current user): decrypt and scrub the key copy.
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(configPath), null,
                    DataProtectionScope.CurrentUser);
                try
                {
                    // A missing property makes GetProperty throw, which the outer catch turns into
                    // a fresh identity as well.
                    using var doc = JsonDocument.Parse(plain);
                    deviceKey.ImportPkcs8PrivateKey(
                        Convert.FromBase64String(doc.RootElement.GetProperty(StringTable.GetString130()).GetString()),
                        out _);
                    // A JSON null licence value falls back to the constructor's default code
                    // string instead of null.
                    licenseCode = doc.RootElement.GetProperty(StringTable.GetString131()).GetString() ?? StringTable.GetString33();
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            catch
            {
                // Corrupt or foreign-user (unreadable DPAPI) identity: fresh
                // start, record why, never crash startup over a config.
                StatusMessage = StringTable.GetString132();
                deviceKey.GenerateKey(ECCurve.NamedCurves.nistP256);
            }
        }
        else
        {
            deviceKey.GenerateKey(ECCurve.NamedCurves.nistP256);
        }
        // Computed only after the key is final, whether loaded or generated; the result is 64
        // lowercase hex characters. ValidateAsync compares it with the challenge prefix and the
        // token's key field.
        keyId = Convert.ToHexString(SHA256.HashData(deviceKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
        if (mintPem != null)
        {
            mintKey.ImportFromPem(mintPem.AsSpan());
        }
        else
        {
            using var stream = typeof(LicenseClient).Assembly.GetManifestResourceStream(StringTable.GetString133());
            using var reader = new StreamReader(stream!);
            mintKey.ImportFromPem(reader.ReadToEnd().AsSpan());
        }
        // Runs on every start, so after a load failure the unreadable file is replaced by the new
        // identity.
        Save();
    }

    /// Persist the identity key and the current licence code. Atomic write
    /// (sibling temp + rename) so a crash mid-write cannot leave a torn or
    /// emptied config; the file is DPAPI-encrypted at rest.
    private void Save()
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, object>
            {
                [StringTable.GetString130()] = Convert.ToBase64String(deviceKey.ExportPkcs8PrivateKey()),
                [StringTable.GetString131()] = licenseCode
            });
        try
        {
            var sealed_ = ProtectedData.Protect(
                plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(configPath + StringTable.GetString134(), sealed_);
            File.Move(configPath + StringTable.GetString134(), configPath, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] DecodeBase64Url(string text)
    {
        // Restores the standard alphabet and the padding that base64url drops. A 6-character input
        // gets (4 - 2) % 4 = 2 '=' signs, and an 8-character input gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')
            + new string('=', (4 - text.Length % 4) % 4));
    }

    private async Task<JsonDocument> PostJsonAsync(string path, object body)
    {
        var resp = await http.PostAsync(StringTable.GetString547() + path, new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            StringTable.GetString548()));
        using (resp)
        {
            string text = await resp.Content.ReadAsStringAsync();
            // The body is read in full before the length check; anything over 32768 characters is
            // rejected, even on success.
            if (text.Length > 32768)
            {
                throw new InvalidDataException(StringTable.GetString549());
            }
            // A failed status becomes a LicenseException carrying the server's error field when
            // the body is JSON with that field, or a generic string-table message otherwise.
            if (!resp.IsSuccessStatusCode)
            {
                string msg = StringTable.GetString550();
                try
                {
                    using var err = JsonDocument.Parse(text);
                    msg = err.RootElement.GetProperty(StringTable.GetString551()).GetString() ?? msg;
                }
                catch
                {
                    // Non-JSON error body - the generic message stands.
                }
                throw new LicenseException(msg);
            }
            return JsonDocument.Parse(text);
        }
    }

    public Task<bool> ActivateAsync(string code)
    {
        return ValidateAsync(StringTable.GetString135(), code.Trim());
    }

    /// <summary>
    /// Without a stored code there is nothing to refresh, so the call returns false without any
    /// network traffic.
    /// </summary>
    public Task<bool> RefreshAsync()
    {
        return string.IsNullOrEmpty(licenseCode) ? Task.FromResult(false) : ValidateAsync(StringTable.GetString136(), null);
    }

    // true = fresh verdict verified; false = rejected / offline / error
    // (the caller re-reads IsCacheValid).
    private async Task<bool> ValidateAsync(string mode, string code)
    {
        if (disposed)
        {
            return false;
        }
        // Zero timeout: if another validation holds the gate, this call returns immediately with
        // the current cache result.
        if (!await gate.WaitAsync(0))
        {
            return IsCacheValid;
        }
        // Both clocks are captured before the first request, so the token window is counted from
        // the start of the exchange and ends no later than the server intended.
        long ts = Stopwatch.GetTimestamp();
        DateTime wall = DateTime.UtcNow;
        try
        {
            using var doc = await PostJsonAsync(StringTable.GetString552(), new Dictionary<string, object>
            {
                [StringTable.GetString553()] = mode,
                [StringTable.GetString554()] = deviceKey.ExportSubjectPublicKeyInfoPem()
            });
            var root = doc.RootElement;
            string nonce = root.GetProperty(StringTable.GetString555()).GetString();
            string challenge = root.GetProperty(StringTable.GetString556()).GetString();
            // The challenge must begin with a prefix built from the mode, the server nonce and
            // this device's key id, so a challenge meant for another device or mode is refused
            // before anything is signed.
            var expected = StringTable.GetString557() + mode + StringTable.GetString558() + nonce
                + StringTable.GetString558() + keyId + StringTable.GetString558();
            if (!challenge.StartsWith(expected, StringComparison.Ordinal))
            {
                throw new CryptographicException();
            }
            // The P-256 P1363 signature is 64 bytes, which base64-encodes to 88 characters with
            // two '=' signs; these are trimmed and the alphabet swapped to base64url, leaving 86
            // characters.
            var device = Convert.ToBase64String(
                deviceKey.SignData(Encoding.UTF8.GetBytes(challenge),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            JsonDocument envelope;
            // Activation sends the code the user typed, and refresh sends the stored licence code;
            // both carry the same nonce and device signature.
            if (mode == StringTable.GetString135())
            {
                envelope = await PostJsonAsync(StringTable.GetString559(), new Dictionary<string, object>
                {
                    [StringTable.GetString560()] = code,
                    [StringTable.GetString555()] = nonce,
                    [StringTable.GetString561()] = device
                });
            }
            else
            {
                envelope = await PostJsonAsync(StringTable.GetString562(), new Dictionary<string, object>
                {
                    [StringTable.GetString131()] = licenseCode,
                    [StringTable.GetString555()] = nonce,
                    [StringTable.GetString561()] = device
                });
            }
            using (envelope)
            {
                // Dispose may have run during the awaits and disposed mintKey, so stop before
                // using it.
                if (disposed)
                {
                    return false;
                }
                var pair = envelope.RootElement.GetProperty(StringTable.GetString563()).GetString().Split('.');
                // The token must have exactly three dot-separated parts, and the mint key's
                // signature in the third must cover the first two joined by the string-table
                // separator.
                bool good = pair.Length == 3
                    && mintKey.VerifyData(
                        Encoding.UTF8.GetBytes(pair[0] + StringTable.GetString564() + pair[1]),
                        DecodeBase64Url(pair[2]),
                        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                if (!good)
                {
                    throw new CryptographicException();
                }
                using var header = JsonDocument.Parse(DecodeBase64Url(pair[0]));
                using var payloadDoc = JsonDocument.Parse(DecodeBase64Url(pair[1]));
                var pay = payloadDoc.RootElement;
                long issuedAt = pay.GetProperty(StringTable.GetString565()).GetInt64();
                long expiresAt = pay.GetProperty(StringTable.GetString566()).GetInt64();
                string verdict = pay.GetProperty(StringTable.GetString567()).GetString();
                // Beyond the signature, the header type and fixed payload fields must match, the
                // key id and nonce must be this request's, a further numeric field must equal the
                // issued time, and the window must be 1 to 300 seconds. On refresh with a stored
                // code, the verdict must equal that code.
                if (header.RootElement.GetProperty(StringTable.GetString568()).GetString()
                        != StringTable.GetString569()
                    || pay.GetProperty(StringTable.GetString570()).GetString() != StringTable.GetString547()
                    || pay.GetProperty(StringTable.GetString571()).GetString() != StringTable.GetString572()
                    || pay.GetProperty(StringTable.GetString573()).GetString() != keyId
                    || pay.GetProperty(StringTable.GetString574()).GetString() != nonce
                    || pay.GetProperty(StringTable.GetString575()).GetInt64() != issuedAt
                    || expiresAt <= issuedAt
                    || expiresAt - issuedAt > 300
                    || (!string.IsNullOrEmpty(licenseCode) && mode == StringTable.GetString136() && verdict != licenseCode))
                {
                    throw new CryptographicException();
                }
                // A licence end date, when present, must not lie before the
                // token's own expiry.
                if (pay.GetProperty(StringTable.GetString576()).ValueKind != JsonValueKind.Null
                    && expiresAt > pay.GetProperty(StringTable.GetString576()).GetInt64())
                {
                    throw new CryptographicException();
                }
                // On activation the server's verdict replaces the typed code, and Save persists it
                // with the device key.
                licenseCode = verdict;
                SessionToken = pay.GetProperty(StringTable.GetString577()).GetString();
                verifiedAt = ts;
                verifiedWallClock = wall;
                // The verdict lives exactly as long as the signed token window.
                validUntil = ts + (expiresAt - issuedAt) * Stopwatch.Frequency;
                Save();
                StatusMessage = pay.GetProperty(StringTable.GetString576()).ValueKind != JsonValueKind.Null
                    ? StringTable.GetString578() + DateTimeOffset.FromUnixTimeSeconds(pay.GetProperty(StringTable.GetString576()).GetInt64())
                        .ToLocalTime().ToString(StringTable.GetString579())
                    : StringTable.GetString580();
                // Returns IsCacheValid rather than true, so a window already spent or a clock jump
                // of 3 seconds or more during the exchange still yields false.
                return IsCacheValid;
            }
        }
        catch (LicenseException ex)
        {
            // The server's reason becomes the local status.
            string error = ex.ReadErrorMessage;
            // Only these three server errors clear the cached verdict; the other errors change the
            // status but keep any still-valid window.
            if (error == StringTable.GetString581() || error == StringTable.GetString582() || error == StringTable.GetString583())
            {
                validUntil = 0;
            }
            string reason =
                error == StringTable.GetString581() ? StringTable.GetString587()
                : error == StringTable.GetString582() ? StringTable.GetString588()
                : error == StringTable.GetString583() ? StringTable.GetString589()
                : error == StringTable.GetString584() ? StringTable.GetString590()
                : error == StringTable.GetString585() ? StringTable.GetString591()
                : error == StringTable.GetString586() ? StringTable.GetString592()
                : StringTable.GetString593();
            StatusMessage = reason;
            return false;
        }
        catch (CryptographicException)
        {
            // Forged or replayed token (signature / challenge / field check
            // failed): drop the verdict.
            validUntil = 0;
            StatusMessage = StringTable.GetString594();
            return false;
        }
        catch
        {
            // Parse / IO / TLS / HTTP plumbing.
            StatusMessage = StringTable.GetString595();
            return false;
        }
        finally
        {
            // Reached only when the gate was taken; the early returns above the try never acquire
            // it.
            gate.Release();
        }
    }

    public void Dispose()
    {
        // Setting the flag and zeroing validUntil makes IsCacheValid false at once, and an
        // in-flight ValidateAsync returns false at its next disposed check.
        disposed = true;
        validUntil = 0;
        http.Dispose();
        deviceKey.Dispose();
        mintKey.Dispose();
    }

    /// <summary>
    /// Thrown only by PostJsonAsync for non-success responses, so ValidateAsync can tell server
    /// refusals apart from crypto and transport failures.
    /// </summary>
    private sealed class LicenseException : Exception
    {
        public LicenseException(string errorMessage)
        {
            ReadErrorMessage = errorMessage;
        }

        public string ReadErrorMessage { get; }
    }
}
