using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Security.Cryptography;
using BpfStudio.Plugins.Compiler;

namespace BpfStudio.Plugins.Licensing
{
    /// <summary>
    /// Reads and checks BPF Studio licence keys, entirely offline.
    ///
    /// A key is three dot-separated parts:
    ///     BPFS1.&lt;payload&gt;.&lt;signature&gt;
    /// where &lt;payload&gt; is the licence as base64url-encoded JSON and &lt;signature&gt; is a
    /// SHA-256 RSA signature of the encoded payload text, signed with the vendor's private key.
    ///
    /// Checking a key only needs the PUBLIC key, so a key can be verified here but not
    /// created without the vendor's private key.
    ///
    /// Verification is done by hand with BigInteger: it verifies PKCS#1 v1.5 over SHA-256 as
    /// modular arithmetic, comparing the expected encoding with the recovered message,
    /// so it only needs the base class library.
    ///
    /// None of this is uncrackable - anything running in the customer's process can be
    /// patched - so it is a deterrent and a commercial channel, not DRM.
    /// </summary>
    public static class LicenseKey
    {
        public const string Prefix      = "BPFS1";
        public const string ProductName = "BPF Studio";

        /// <param name="application">The application this key is required for; the key's own
        /// "product" claim has to match it. Null accepts whichever application the key names.</param>
        public static LicenseStatus Check(string key, string publicKey, Guid organizationId, DateTime todayUtc,
            string application = ProductName)
        {
            var needed = application ?? ProductName;

            // Whitespace-only text counts as Missing, not Invalid. The organisation ID is shown in
            // "D" form (hyphens, no braces) so it can be sent to the vendor as-is.
            if (string.IsNullOrWhiteSpace(key))
            {
                return new LicenseStatus(LicenseState.Missing,
                    needed + " isn't licensed for this organization yet, so it's view-only. To get a license, "
                        + "send this organization's ID (" + organizationId.ToString("D")
                        + "), then add the key you receive under Licenses in the " + needed + " app.",
                    null);
            }

            LicenseInfo info;
            string why;
            if (!TryRead(key, publicKey, out info, out why))
            {
                return new LicenseStatus(LicenseState.Invalid,
                    "The " + needed + " license key isn't valid: " + why + ".", null);
            }

            // With no application requested, messages use the product the key names.
            if (application == null) needed = info.Application;
            else if (!string.Equals(info.Application, application, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseStatus(LicenseState.Invalid,
                    "This license key is for " + info.Application + ", not " + application + ".", info);
            }

            // This compares Guid values, so the case or bracing of the "org" claim text doesn't
            // matter.
            if (info.OrganizationId != organizationId)
            {
                return new LicenseStatus(LicenseState.Invalid,
                    "The " + needed + " license is for another organization ("
                        + info.OrganizationId.ToString("D") + "), not this one ("
                        + organizationId.ToString("D") + ").", info);
            }

            // Only the dates are compared, so a key stays valid for the whole of its expiry day
            // and counts as expired from the next UTC day.
            if (info.Expires.HasValue && todayUtc.Date > info.Expires.Value.Date)
            {
                return new LicenseStatus(LicenseState.Expired,
                    "The " + needed + " " + (info.Trial ? "trial" : "license") + " for " + info.Customer
                        + " ended on " + Day(info.Expires.Value) + ". " + needed + " is view-only until a new license is added.",
                    info);
            }

            string until = info.Expires.HasValue ? " until " + Day(info.Expires.Value) : "";
            // Trial or Licensed is decided only after every check has passed. A trial key with no
            // expiry still reports Trial.
            return info.Trial
                ? new LicenseStatus(LicenseState.Trial, needed + " trial for " + info.Customer + until + ".", info)
                : new LicenseStatus(LicenseState.Licensed,
                    needed + " " + info.Edition + " licensed to " + info.Customer + until + ".", info);
        }

        /// <summary>Reads and verifies a key without applying any date, organisation or
        /// application match check.</summary>
        public static bool TryRead(string key, string publicKey, out LicenseInfo info, out string error)
        {
            info  = null;
            error = null;

            // Surrounding whitespace is allowed, but there must be exactly three parts, and the
            // prefix is compared case-sensitively.
            var parts = (key ?? "").Trim().Split('.');
            if (parts.Length != 3 || parts[0] != Prefix)
            {
                error = "it isn't in the BPF Studio key format";
                return false;
            }

            byte[] json, signature;
            if (!TryBase64Url(parts[1], out json) || !TryBase64Url(parts[2], out signature))
            {
                error = "it has been changed or cut short";
                return false;
            }

            // The format and encoding are checked first, so a malformed key reports its format
            // error even when no public key is configured.
            if (string.IsNullOrEmpty(publicKey))
            {
                error = "this build of BPF Studio has no license public key";
                return false;
            }

            // The signature covers the ASCII text of the encoded payload, not the decoded JSON, so
            // re-encoding the same JSON in any other way breaks the match.
            if (!Verify(Encoding.ASCII.GetBytes(parts[1]), signature, publicKey))
            {
                error = "its signature doesn't match (it has been changed, or wasn't issued for BPF Studio)";
                return false;
            }

            JsonObject claims;
            // The claims are parsed only after the signature has passed. Only FormatException is
            // turned into an error here.
            try { claims = Json.Parse(Encoding.UTF8.GetString(json)) as JsonObject; }
            catch (FormatException) { claims = null; }
            if (claims == null) { error = "its contents can't be read"; return false; }

            // Only a JSON boolean true makes a trial. An edition that is missing or not a string
            // reads as "Standard".
            var result = new LicenseInfo
            {
                Id              = claims["id"]       as string,
                Application     = ((claims["product"] as string) ?? "").Trim(),
                Customer        = claims["customer"] as string ?? "",
                OrganizationUrl = claims["url"]      as string ?? "",
                Edition         = claims["edition"]  as string ?? "Standard",
                Trial           = claims["trial"] is bool && (bool)claims["trial"],
            };

            if (result.Application.Length == 0) { error = "it doesn't name an application"; return false; }

            Guid org;
            if (!Guid.TryParse(claims["org"] as string, out org)) { error = "it doesn't name an organization"; return false; }
            result.OrganizationId = org;

            DateTime issued;
            if (!TryDay(claims["issued"] as string, out issued)) { error = "it has no issue date"; return false; }
            result.Issued = issued;

            // With no "expires" claim the key has no expiry date, and Check never marks it
            // expired.
            if (claims["expires"] != null)
            {
                DateTime expires;
                if (!TryDay(claims["expires"] as string, out expires))
                {
                    error = "its expiry date can't be read";
                    return false;
                }
                result.Expires = expires;
            }

            info = result;
            return true;
        }

        /// <summary>
        /// The issuing tool signs the ASCII bytes of the string returned here.
        /// </summary>
        public static string EncodePayload(string payloadJson)
        {
            return Base64Url(Encoding.UTF8.GetBytes(payloadJson));
        }

        /// <summary>Assembles a key from an encoded payload and the SHA-256 RSA signature of
        /// the encoded payload's ASCII bytes.</summary>
        public static string ToKey(string encodedPayload, byte[] signature)
        {
            return Prefix + "." + encodedPayload + "." + Base64Url(signature);
        }

        /// <summary>Public key as "&lt;base64url modulus&gt;.&lt;base64url exponent&gt;", for baking into the binary.</summary>
        public static string FormatPublicKey(byte[] modulus, byte[] exponent)
        {
            return Base64Url(modulus) + "." + Base64Url(exponent);
        }

        /// <summary>
        /// PKCS#1 v1.5 SHA-256 signature check (RFC 8017):
        ///
        ///     EM = 0x00 || 0x01 || PS || 0x00 || DigestInfo || Hash
        ///
        /// Raising the signature to the public exponent modulo n recovers EM, which is then
        /// compared with the expected encoding. This only ever verifies PKCS#1 v1.5 over
        /// SHA-256; the format is fixed, so nothing is configurable for it to be talked into
        /// accepting something else.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature, string publicKey)
        {
            var parts = publicKey.Split('.');
            byte[] modulusBytes, exponentBytes;
            if (parts.Length != 2 ||
                !TryBase64Url(parts[0], out modulusBytes) ||
                !TryBase64Url(parts[1], out exponentBytes))
            {
                return false;
            }

            // k counts the modulus's significant bytes. For example, a 257-byte modulus with one
            // leading 0x00 gives k = 256.
            int k = modulusBytes.Length;
            while (k > 0 && modulusBytes[modulusBytes.Length - k] == 0) k--;   // strip leading zeros
            // The signature must be exactly k bytes long; 128 bytes is a 1024-bit modulus.
            if (k < 128 || signature.Length != k) return false;                // at least 1024-bit

            var modulus   = FromBigEndian(modulusBytes);
            var exponent  = FromBigEndian(exponentBytes);
            var sig       = FromBigEndian(signature);
            // A value at or above n isn't a valid signature representative.
            if (sig >= modulus) return false;

            // Recover the encoded message EM = sig^e mod n.
            var em = ToBigEndian(BigInteger.ModPow(sig, exponent, modulus), k);
            // Null means the result didn't fit in k bytes.
            if (em == null) return false;

            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);

            // EM = 0x00 || 0x01 || PS || 0x00 || DigestInfo || Hash
            int t = Sha256DigestInfo.Length + hash.Length;
            // With SHA-256, t = 19 + 32 = 51, so k must be at least 62. The 128-byte minimum above
            // already exceeds this.
            if (k < t + 11) return false;                                      // need >= 8 bytes of PS

            if (em[0] != 0x00 || em[1] != 0x01) return false;

            // For a 2048-bit key, k = 256 and separator = 204, so PS fills bytes 2 to 203: 202
            // bytes of 0xFF.
            int separator = k - t - 1;
            for (int i = 2; i < separator; i++) if (em[i] != 0xFF) return false;
            if (em[separator] != 0x00) return false;

            for (int i = 0; i < Sha256DigestInfo.Length; i++)
                if (em[separator + 1 + i] != Sha256DigestInfo[i]) return false;

            for (int i = 0; i < hash.Length; i++)
                if (em[separator + 1 + Sha256DigestInfo.Length + i] != hash[i]) return false;

            return true;
        }

        // DER DigestInfo prefix for SHA-256 (RFC 8017, section 9.2 note).
        internal static readonly byte[] Sha256DigestInfo = {
            0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03,
            0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
        };

        // BigInteger takes little-endian magnitude bytes; RSA values are big-endian.
        internal static BigInteger FromBigEndian(byte[] be)
        {
            // Without the spare byte, a leading 0x80 or higher in the input would make the result
            // negative.
            var littleEndian = new byte[be.Length + 1]; // spare high byte keeps it non-negative
            for (int i = 0; i < be.Length; i++)
                littleEndian[i] = be[be.Length - 1 - i];
            return new BigInteger(littleEndian);
        }

        internal static byte[] ToBigEndian(BigInteger v, int length)
        {
            var raw = v.ToByteArray();    // little-endian magnitude
            int size = raw.Length;
            while (size > 0 && raw[size - 1] == 0) size--; // drop the sign byte
            if (size > length) return null;

            var result = new byte[length];
            for (int i = 0; i < size; i++)
                result[length - 1 - i] = raw[i];
            return result;
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool TryBase64Url(string s, out byte[] data)
        {
            data = null;
            if (string.IsNullOrEmpty(s)) return false;

            string padded = s.Replace('-', '+').Replace('_', '/');
            // Unpadded base64 never leaves a remainder of 1. For example, 32 bytes encode to 43
            // characters and need one "=". A remainder of 0 needs no padding.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "=";  break;
                case 1: return false;
            }
            try { data = Convert.FromBase64String(padded); return true; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// The invariant culture keeps the digits and separators fixed whatever the user's locale.
        /// </summary>
        public static string Day(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static bool TryDay(string s, out DateTime d)
        {
            // Only the exact yyyy-MM-dd form is accepted, and the result is a UTC midnight.
            return DateTime.TryParseExact(s, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d);
        }
    }
}
