/*
 * Checks license key verification with an RSA key pair made for these tests. Sign builds a JSON
 * claims payload, encodes it with LicenseKey.EncodePayload, signs the encoded text's ASCII bytes
 * with SHA-256 and PKCS#1 v1.5 padding, and joins both parts with LicenseKey.ToKey. PublicKey
 * gives LicenseKey.Check only the public half. Tests cover malformed keys, how organization,
 * product, expiry and trial claims set state and message, how LicenseCheck.Evaluate chooses among
 * stored keys, and that LicenseCheck.Check keeps its verdict until DeployedLicensePlugin accepts a
 * license write.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BpfStudio.Plugins.DataverseHost;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace BpfStudio.Plugins.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// The organization every check runs for. OtherOrg appears only as a key's claim, to test a
        /// mismatch.
        /// </summary>
        private const string Org = "0b7e3f52-91c4-4d2a-b6e8-5a1f09c3d7e4";
        private const string OtherOrg = "6d2c8a15-3e7f-4b90-a4d1-c85e2f7b0936";

        /// <summary>A key pair of the tests' own; its public key is handed to LicenseKey only.</summary>
        private static readonly RSA Pair = RSA.Create(2048);

        private static string PublicKey
        {
            get
            {
                // ExportParameters(false) exports only the modulus and exponent, never the private
                // key.
                RSAParameters p = Pair.ExportParameters(false);
                return LicenseKey.FormatPublicKey(p.Modulus, p.Exponent);
            }
        }

        private static string Sign(string product, bool trial, string org)
        {
            string payload = LicenseKey.EncodePayload("{\"id\":\"k1\",\"product\":\"" + product + "\",\"customer\":\"Contoso\",\"org\":\"" + org
                + "\",\"issued\":\"2026-01-01\",\"expires\":\"2026-12-31\",\"edition\":\"Pro\",\"trial\":" + (trial ? "true" : "false") + "}");
            return LicenseKey.ToKey(payload, Pair.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Whitespace alone reads as Missing, and its message includes the organization id. A wrong
        /// prefix or too few dot-separated parts is a format error. A middle part containing '!' is
        /// reported as changed or cut short.
        /// </summary>
        [Theory]
        [InlineData("   ", LicenseState.Missing, "BPF Studio isn't licensed for this organization yet, so it's view-only. To get a license, send this organization's ID (" + Org + ")")]
        [InlineData("BPFX.abc.def", LicenseState.Invalid, "The BPF Studio license key isn't valid: it isn't in the BPF Studio key format.")]
        [InlineData("BPFS1.abc", LicenseState.Invalid, "The BPF Studio license key isn't valid: it isn't in the BPF Studio key format.")]
        [InlineData("BPFS1.a!c.def", LicenseState.Invalid, "The BPF Studio license key isn't valid: it has been changed or cut short.")]
        public void Check_refuses_missing_and_malformed_keys(string key, LicenseState state, string message)
        {
            LicenseStatus status = LicenseKey.Check(key, PublicKey, new Guid(Org), DateTime.UtcNow);

            Assert.Equal(state, status.State);
            Assert.StartsWith(message, status.Message);
            // No refused or missing key permits saving.
            Assert.False(status.AllowsSave);
        }

        /// <summary>
        /// The today column drives expiry. A trial key before expiry reports Trial, and the day
        /// after expiry reports Expired. A null application skips the product check, so an "Other
        /// App" key is Licensed.
        /// </summary>
        [Theory]
        [InlineData("BPF Studio", false, Org, "2026-12-31", "BPF Studio", LicenseState.Licensed, "BPF Studio Pro licensed to Contoso until 2026-12-31.")]
        [InlineData("BPF Studio", true, Org, "2026-06-01", "BPF Studio", LicenseState.Trial, "BPF Studio trial for Contoso until 2026-12-31.")]
        [InlineData("BPF Studio", false, Org, "2027-01-01", "BPF Studio", LicenseState.Expired, "The BPF Studio license for Contoso ended on 2026-12-31. BPF Studio is view-only until a new license is added.")]
        [InlineData("BPF Studio", false, OtherOrg, "2026-06-01", "BPF Studio", LicenseState.Invalid, "The BPF Studio license is for another organization (" + OtherOrg + "), not this one (" + Org + ").")]
        [InlineData("Other App", false, Org, "2026-06-01", "BPF Studio", LicenseState.Invalid, "This license key is for Other App, not BPF Studio.")]
        [InlineData("Other App", false, Org, "2026-06-01", null, LicenseState.Licensed, "Other App Pro licensed to Contoso until 2026-12-31.")]
        public void Check_applies_the_signed_claims(string product, bool trial, string keyOrg, string today, string application, LicenseState state, string message)
        {
            // Every key here carries a valid signature from the test pair, so only the claims and
            // the date decide the outcome.
            LicenseStatus status = LicenseKey.Check(Sign(product, trial, keyOrg), PublicKey, new Guid(Org), DateTime.Parse(today), application);

            Assert.Equal(state, status.State);
            Assert.Equal(message, status.Message);
        }

        [Fact]
        public void Evaluate_returns_the_newest_refusal_or_Missing()
        {
            Guid org = new Guid(Org);
            // Signed by the tests' own pair rather than the key LicenseCheck uses, so its
            // signature cannot match.
            string notSignedByTheBuiltInKey = Sign("BPF Studio", false, Org);

            Assert.Equal(LicenseState.Missing, LicenseCheck.Evaluate(new string[0], org, DateTime.UtcNow).State);
            // Given a badly signed key and a malformed one, Evaluate reports the signature
            // refusal, not the format refusal.
            LicenseStatus status = LicenseCheck.Evaluate(new[] { notSignedByTheBuiltInKey, "not a key" }, org, DateTime.UtcNow);
            Assert.Equal(LicenseState.Invalid, status.State);
            Assert.Equal("The BPF Studio license key isn't valid: its signature doesn't match (it has been changed, or wasn't issued for BPF Studio).", status.Message);
        }

        [Fact]
        public void Check_keeps_its_verdict_until_an_accepted_license_write_forgets_it()
        {
            InMemoryOrganizationService service = new InMemoryOrganizationService();
            Guid org = Guid.NewGuid();
            PluginContext context = new PluginContext(CompileBpfPlugin.MessageName, "none", org);
            HostServices host = new HostServices(context, service);

            Assert.Equal(LicenseState.Missing, LicenseCheck.Check(host, context).State);
            service.AddLicense("not a key");
            // Still Missing although a row now exists, because the verdict from the first Check is
            // kept.
            Assert.Equal(LicenseState.Missing, LicenseCheck.Check(host, context).State);

            PluginContext update = new PluginContext("Update", LicenseCheck.Table, org);
            Entity target = new Entity(LicenseCheck.Table);
            target["m3_name"] = "Production";
            update.InputParameters["Target"] = target;
            // An accepted Update of the license table, here changing only m3_name, makes the kept
            // verdict be forgotten.
            new DeployedLicensePlugin().Execute(new HostServices(update, service));

            // The stored row is now read, and "not a key" gives Invalid.
            Assert.Equal(LicenseState.Invalid, LicenseCheck.Check(host, context).State);
        }
    }
}
