using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace BpfStudio.Plugins.Licensing
{
    /// <summary>
    /// Where a license key lives, and the check against it.
    /// </summary>
    public static class LicenseCheck
    {
        public const string Table = "m3_deployedlicense";
        public const string KeyColumn = "m3_licensekey";

        /// <summary>
        /// Written only by DeployedLicensePlugin from what the key says.
        /// </summary>
        public const string ApplicationColumn = "m3_applicationname";
        public const string ExpirationColumn = "m3_expirationdate";

        /// <summary>How long a verdict from the table is trusted.</summary>
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by organization; each entry holds the time it was computed and the verdict. Being
        /// static, it is shared by every call in the same process.
        /// </summary>
        private static readonly Dictionary<Guid, KeyValuePair<DateTime, LicenseStatus>> Cache
            = new Dictionary<Guid, KeyValuePair<DateTime, LicenseStatus>>();

        public static LicenseStatus Check(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            Guid org = context.OrganizationId;
            DateTime now = DateTime.UtcNow;

            // The lock covers only the dictionary. The table read runs outside it, so two callers
            // on a cold cache may both read, and the later write wins.
            lock (Gate)
            {
                KeyValuePair<DateTime, LicenseStatus> hit;
                // An entry computed at 10:00:00 is reused until just before 10:01:00.
                if (Cache.TryGetValue(org, out hit) && now - hit.Key < CacheFor) { return hit.Value; }
            }

            // A null user id runs as the system user, so stored keys are seen regardless of the
            // caller's own read rights.
            LicenseStatus status = Evaluate(StoredKeys(((IOrganizationServiceFactory)serviceProvider
                .GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null)), org, now);

            // Stamped with the time the read started, not when it finished.
            lock (Gate) { Cache[org] = new KeyValuePair<DateTime, LicenseStatus>(now, status); }
            return status;
        }

        /// <summary>
        /// Drops a cached verdict.
        /// </summary>
        public static void Forget(Guid organizationId)
        {
            lock (Gate) { Cache.Remove(organizationId); }
        }

        /// <summary>
        /// Newest keys first. A dead key ahead of a good one must not be able to refuse it, which is why
        /// the others are asked about before one is given up on.
        /// </summary>
        public static LicenseStatus Evaluate(IEnumerable<string> keys, Guid organizationId, DateTime todayUtc)
        {
            // Holds only the first qualifying refusal, which comes from the newest such key.
            LicenseStatus refusal = null;

            foreach (string key in keys)
            {
                LicenseStatus status = LicenseKey.Check(key, "sCaUZ3L1zp2_wEn5VNiziCUyxZYp7ZLZcuSNcJY4ZQau-L4lUmh0U5moxuMOrTBqca8HzeoYl_Tu2MnA_uM_R6dnlZHoIOHF12gJkrkdnYUA0lLr3PmJwUcTPYHhesP96g1JgvYy4qk0yhoYh3081I4l0gA85iq1uTSXMHhHrj0x75wxLLoPPEke-PF8sMrEM4ql04XWfEhJFsEd6LEtmTXUZJY19Q-T1CqnHACMt2UeRPhlh1HxHrHE1jPFONBvHaxsaWySkPQGgmewM588yF4sHylp8d0_WBISDLmkLhliZS6tol9YCAmzjs1JNi4UsathURJAtjTnKTWfdzux7g4R1aKNpH6Xvaiupvnwh_FAJTYmMCwjxe705O0_20bl6Jv8NGWMFCXfPYC0OMFI6IXNU3jFL4iFxNA-uSiLpC3bJmSi3XnBfQsER9s3nAvhsgrVj3u2uct41oHnGOusOK23HQKtcsi06MmK-FOXUmLW7dKsKA8a1jlew6RBOnz1.AQAB", organizationId, todayUtc, "BPF Studio");
                // The first key that allows saving wins, even when a newer key was refused.
                if (status.AllowsSave) { return status; }

                // Only a refusal of an unreadable key or of a key for this application is kept; a key
                // for another application does not outrank the trial.
                if (status.Info == null || string.Equals(status.Info.Application, "BPF Studio", StringComparison.OrdinalIgnoreCase))
                {
                    if (refusal == null) { refusal = status; }
                }
            }

            // Nothing stored, or nothing good enough to outrank: the trial period for this build.
            return refusal ?? LicenseKey.Check(null, "sCaUZ3L1zp2_wEn5VNiziCUyxZYp7ZLZcuSNcJY4ZQau-L4lUmh0U5moxuMOrTBqca8HzeoYl_Tu2MnA_uM_R6dnlZHoIOHF12gJkrkdnYUA0lLr3PmJwUcTPYHhesP96g1JgvYy4qk0yhoYh3081I4l0gA85iq1uTSXMHhHrj0x75wxLLoPPEke-PF8sMrEM4ql04XWfEhJFsEd6LEtmTXUZJY19Q-T1CqnHACMt2UeRPhlh1HxHrHE1jPFONBvHaxsaWySkPQGgmewM588yF4sHylp8d0_WBISDLmkLhliZS6tol9YCAmzjs1JNi4UsathURJAtjTnKTWfdzux7g4R1aKNpH6Xvaiupvnwh_FAJTYmMCwjxe705O0_20bl6Jv8NGWMFCXfPYC0OMFI6IXNU3jFL4iFxNA-uSiLpC3bJmSi3XnBfQsER9s3nAvhsgrVj3u2uct41oHnGOusOK23HQKtcsi06MmK-FOXUmLW7dKsKA8a1jlew6RBOnz1.AQAB", organizationId, todayUtc, "BPF Studio");
        }

        /// <summary>Reads up to 20 active stored keys, most recently modified first.</summary>
        private static IEnumerable<string> StoredKeys(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression(Table)
            {
                ColumnSet = new ColumnSet(KeyColumn),
                TopCount = 20
            };
            // Only active rows are read, and at most the 20 most recently modified. A 21st older
            // row is never evaluated, even if it is the only good key.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.AddOrder("modifiedon", OrderType.Descending);

            List<string> keys = new List<string>();
            foreach (Entity row in service.RetrieveMultiple(query).Entities)
            {
                string key = row.GetAttributeValue<string>(KeyColumn);
                // Blank keys are skipped so they cannot produce a refusal.
                if (!string.IsNullOrWhiteSpace(key)) { keys.Add(key); }
            }
            return keys;
        }

        /// <summary>
        /// Refuses the save outright when there is nothing to save with.
        /// </summary>
        public static void Require(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            // Uses the same cache as Check, so the verdict can be up to a minute old unless Forget
            // has run.
            LicenseStatus status = Check(serviceProvider, context);
            if (!status.AllowsSave)
            {
                throw new InvalidPluginExecutionException(status.Message);
            }
        }
    }

    /// <summary>
    /// What a check concluded. Only Trial and Licensed allow saving.
    /// </summary>
    public enum LicenseState { Missing, Invalid, Expired, Trial, Licensed }

    public sealed class LicenseStatus
    {
        public LicenseStatus(LicenseState state, string message, LicenseInfo info = null)
        {
            State = state;
            Message = message;
            Info = info;
        }

        public LicenseState State { get; private set; }
        public string Message { get; private set; }
        public LicenseInfo Info { get; private set; }

        /// <summary>
        /// Only Licensed and Trial allow saving; every other state refuses.
        /// </summary>
        public bool AllowsSave
        {
            get { return State == LicenseState.Licensed || State == LicenseState.Trial; }
        }
    }

    public sealed class LicenseInfo
    {
        public string Id { get; set; }
        public string Application { get; set; }
        public string Customer { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationUrl { get; set; }
        public string Edition { get; set; }
        public DateTime Issued { get; set; }
        public DateTime? Expires { get; set; }
        public bool Trial { get; set; }
    }
}
