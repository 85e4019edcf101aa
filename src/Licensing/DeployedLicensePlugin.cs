using System;
using Microsoft.Xrm.Sdk;

namespace BpfStudio.Plugins.Licensing
{
    /// <summary>
    /// Keeps the deployed-license table's columns to what their key actually says, and clears the
    /// environment's own cache so a new key takes effect now rather than in a minute.
    ///
    /// The key is the whole record: its application and its date are what the validator trusts,
    /// never what somebody typed into a cell.
    /// </summary>
    public sealed class DeployedLicensePlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Messages on any other table are ignored, not refused.
            if (!string.Equals(context.PrimaryEntityName, LicenseCheck.Table, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A target that is not an Entity, such as the EntityReference a Delete carries, means
            // there are no columns to check.
            Entity target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as Entity : null;
            if (target == null)
            {
                return;
            }

            bool isCreate = string.Equals(context.MessageName, "Create", StringComparison.OrdinalIgnoreCase);

            // null means the key column was not touched. A key column present but empty becomes
            // "", which FillFromKey refuses.
            string key = target.Contains(LicenseCheck.KeyColumn)
                ? (target.GetAttributeValue<string>(LicenseCheck.KeyColumn) ?? "").Trim()
                : null;

            // On Create, a missing key is treated as empty and refused, so every row must carry a
            // key.
            if (key != null || isCreate)
            {
                FillFromKey(target, key ?? "", context.OrganizationId);
            }
            else
            {
                // An edit that changed a column derived from the key while leaving the key alone is a
                // change the key cannot account for.
                if (target.Contains(LicenseCheck.ApplicationColumn))
                {
                    throw new InvalidPluginExecutionException(
                        "Application Name comes from the license key. To change it, paste a new license key.");
                }
                if (target.Contains(LicenseCheck.ExpirationColumn))
                {
                    throw new InvalidPluginExecutionException(
                        "Expiration Date comes from the license key. To change it, add a new license.");
                }
            }

            // Runs after every accepted write to this table, even one touching other columns. The
            // next check then rereads the table.
            LicenseCheck.Forget(context.OrganizationId);
        }

        private static void FillFromKey(Entity target, string key, Guid thisOrg)
        {
            // Both the read and the check below must pass before any column is set.
            if (key.Length == 0)
            {
                throw new InvalidPluginExecutionException("Paste the license key you were sent into License Key.");
            }

            LicenseInfo info;
            string why;
            if (!LicenseKey.TryRead(key, "sCaUZ3L1zp2_wEn5VNiziCUyxZYp7ZLZcuSNcJY4ZQau-L4lUmh0U5moxuMOrTBqca8HzeoYl_Tu2MnA_uM_R6dnlZHoIOHF12gJkrkdnYUA0lLr3PmJwUcTPYHhesP96g1JgvYy4qk0yhoYh3081I4l0gA85iq1uTSXMHhHrj0x75wxLLoPPEke-PF8sMrEM4ql04XWfEhJFsEd6LEtmTXUZJY19Q-T1CqnHACMt2UeRPhlh1HxHrHE1jPFONBvHaxsaWySkPQGgmewM588yF4sHylp8d0_WBISDLmkLhliZS6tol9YCAmzjs1JNi4UsathURJAtjTnKTWfdzux7g4R1aKNpH6Xvaiupvnwh_FAJTYmMCwjxe705O0_20bl6Jv8NGWMFCXfPYC0OMFI6IXNU3jFL4iFxNA-uSiLpC3bJmSi3XnBfQsER9s3nAvhsgrVj3u2uct41oHnGOusOK23HQKtcsi06MmK-FOXUmLW7dKsKA8a1jlew6RBOnz1.AQAB", out info, out why))
            {
                throw new InvalidPluginExecutionException("This license key isn't valid: " + why + ".");
            }

            // Checked before anything is written, so a key that cannot be used records nothing.
            LicenseStatus status = LicenseKey.Check(key, "sCaUZ3L1zp2_wEn5VNiziCUyxZYp7ZLZcuSNcJY4ZQau-L4lUmh0U5moxuMOrTBqca8HzeoYl_Tu2MnA_uM_R6dnlZHoIOHF12gJkrkdnYUA0lLr3PmJwUcTPYHhesP96g1JgvYy4qk0yhoYh3081I4l0gA85iq1uTSXMHhHrj0x75wxLLoPPEke-PF8sMrEM4ql04XWfEhJFsEd6LEtmTXUZJY19Q-T1CqnHACMt2UeRPhlh1HxHrHE1jPFONBvHaxsaWySkPQGgmewM588yF4sHylp8d0_WBISDLmkLhliZS6tol9YCAmzjs1JNi4UsathURJAtjTnKTWfdzux7g4R1aKNpH6Xvaiupvnwh_FAJTYmMCwjxe705O0_20bl6Jv8NGWMFCXfPYC0OMFI6IXNU3jFL4iFxNA-uSiLpC3bJmSi3XnBfQsER9s3nAvhsgrVj3u2uct41oHnGOusOK23HQKtcsi06MmK-FOXUmLW7dKsKA8a1jlew6RBOnz1.AQAB", thisOrg, DateTime.UtcNow, null);
            if (!status.AllowsSave)
            {
                throw new InvalidPluginExecutionException(status.Message);
            }

            // The trimmed key is what was validated, so that is what is stored.
            target[LicenseCheck.KeyColumn] = key;
            // The column holds at most 100 characters. A 130-character name is stored as its first
            // 100.
            target[LicenseCheck.ApplicationColumn] = info.Application.Length <= 100 ? info.Application : info.Application.Substring(0, 100);
            // The time of day is dropped. An expiry at 13:45 is stored as midnight of the same
            // day, and a key with no expiry clears the column.
            target[LicenseCheck.ExpirationColumn] = info.Expires == null ? (object)null : DateTime.SpecifyKind(info.Expires.Value.Date, DateTimeKind.Unspecified);
        }
    }
}
