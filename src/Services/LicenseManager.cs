/*
 * Works out which license tier the current account is on and what that tier allows. It trusts only
 * a payload that LicenseSignature.Verify accepts and that matches this product, device and
 * hardware. Current, Expires and DaysLeft read AccountService.Current on each access and go
 * through Signed, so an unsigned, mismatched or stale license falls back to the free tier. Dates
 * are measured against TrustedNow, whose clock comes from AccountService.NoteLicenseTime and the
 * license issue time. Free accounts keep up to MaxServices visible services, and the rest are over
 * limit until the grace period from LicenseFreeSinceTicks runs out, when they become blocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class LicenseManager
    {
        public const string PricingUrl = "https://vendor.example/#pricing";
        public const int MaxServices = 2;
        public const int MaxReplies = 3;
        public const int GraceDays = 30;
        public const int OfflineDays = 30;

        public enum Kind { None, Trial, Standard, Team, Free }

        public static Kind Current
        {
            get
            {
                var a = AccountService.Current;
                if (a == null) return Kind.None;
                // TypeOf yields "free" when no signed license is usable, and the match ignores
                // case and surrounding spaces, so an unknown type also ends up Free.
                switch ((TypeOf(a) ?? "").Trim().ToLowerInvariant())
                {
                    case "trial":
                        int? dt = DaysLeft;
                        // A trial with no expiry date stays a trial; with DaysLeft of 0 (expires
                        // today) it is still a trial, and at -1 it drops to Free.
                        return (!dt.HasValue || dt.Value >= 0) ? Kind.Trial : Kind.Free;
                    // A paid license with no expiry date is never expired, so it keeps its tier.
                    case "standard": return IsExpired ? Kind.Free : Kind.Standard;
                    case "team": return IsExpired ? Kind.Free : Kind.Team;
                    case "free": return Kind.Free;
                    default: return Kind.Free;
                }
            }
        }

        public static DateTime? Expires
        {
            get
            {
                var a = AccountService.Current;
                return a == null ? (DateTime?)null : ExpiresOf(a);
            }
        }

        public static int? DaysLeft
        {
            get
            {
                var e = Expires;
                if (!e.HasValue) return null;
                // Compares calendar dates only: expiry on the 10th with a trusted today of the 7th
                // gives 3, and the day after expiry gives -1.
                return (int)(e.Value.Date - TrustedToday).TotalDays;
            }
        }

        private static bool IsExpired
        {
            get
            {
                int? d = DaysLeft;
                return d.HasValue && d.Value < 0;
            }
        }

        public static bool? TeamFeatures
        {
            get
            {
                switch (Current)
                {
                    case Kind.Trial:
                    case Kind.Team: return true;
                    case Kind.Standard:
                    case Kind.Free: return false;
                    // Only Kind.None, meaning no account, reaches here, so callers get null for
                    // unknown rather than false.
                    default: return null;
                }
            }
        }

        public static bool IsFree
        { get { var k = Current; return k == Kind.Free || k == Kind.None; } }

        public static int GraceDaysLeft(AppSettings s)
        {
            // Zero or negative ticks mean the free period has not started, so the full GraceDays
            // remains.
            if (s == null || s.LicenseFreeSinceTicks <= 0) return GraceDays;
            DateTime since = new DateTime(s.LicenseFreeSinceTicks).Date;
            // Counted in whole trusted local days: free since 10 days ago gives 30 - 10 = 20, and
            // after more than 30 days the result goes negative, which IsBlocked treats like 0.
            return GraceDays - (int)(TrustedToday - since).TotalDays;
        }

        public static List<string> KeptServiceIds(IList<ServiceItem> services, AppSettings s)
        {
            // Null entries and services listed in HiddenServiceIds never count toward the kept
            // set.
            List<ServiceItem> visible = (services ?? new List<ServiceItem>())
                .Where(x => x != null && (s == null || s.HiddenServiceIds == null || !s.HiddenServiceIds.Contains(x.Id))).ToList();

            // Saved picks survive only if they still name a visible service, deduplicated and
            // capped at MaxServices in their saved order.
            List<string> chosen = ((s == null || s.LicenseKeepServiceIds == null) ? new List<string>() : s.LicenseKeepServiceIds)
                .Where(id => visible.Any(v => v.Id == id)).Distinct().Take(MaxServices).ToList();

            // With no valid pick, the first MaxServices visible services in list order are kept,
            // e.g. the first two of five.
            if (chosen.Count == 0)
                return visible.Take(MaxServices).Select(v => v.Id).ToList();
            return chosen;
        }

        public static bool IsOverLimit(ServiceItem svc, IList<ServiceItem> services, AppSettings s)
        {
            // Trial and paid tiers never put a service over limit; only Free and None compare
            // against the kept list.
            return svc != null && IsFree && !KeptServiceIds(services, s).Contains(svc.Id);
        }

        public static bool IsBlocked(ServiceItem svc, IList<ServiceItem> services, AppSettings s)
        {
            // An over-limit service stays usable until the grace count reaches zero.
            return IsOverLimit(svc, services, s) && GraceDaysLeft(s) <= 0;
        }

        public static SignedLicense SignedRaw(AccountInfo a)
        {
            if (a == null) return null;
            // Verify returns null for a missing, malformed or badly signed payload, so the later
            // checks only run on a decoded license.
            SignedLicense d = LicenseSignature.Verify(a.LicensePayload, a.LicenseSig);
            if (d == null) return null;
            if (!string.Equals(d.Product, "telmetor", StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.Equals(d.DeviceId, AccountService.DeviceId, StringComparison.OrdinalIgnoreCase)) return null;
            string hw = AccountService.HardwareId;
            // The hardware check is skipped when either side has no hardware id, so only two
            // present and differing ids reject the license.
            if (!string.IsNullOrEmpty(d.HwId) && !string.IsNullOrEmpty(hw)
                && !string.Equals(d.HwId, hw, StringComparison.OrdinalIgnoreCase)) return null;
            return d;
        }

        public static SignedLicense Signed(AccountInfo a)
        {
            var d = SignedRaw(a);
            // SignedRaw ignores the issue time; staleness is applied here so NeedsOnlineCheck can
            // still see a signed but stale license.
            return (d != null && !IsStale(d)) ? d : null;
        }

        private static DateTime? ParseUtc(string s)
        {
            DateTime t;
            // Timestamps without a zone are read as UTC and results are converted to UTC; blank or
            // unparsable text yields null.
            return (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) ? (DateTime?)t : null;
        }

        private static DateTime TrustedUtc(SignedLicense d)
        {
            DateTime real = DateTime.UtcNow;
            DateTime? issued = d == null ? null : ParseUtc(d.IssuedAt);
            if (!issued.HasValue) return real;
            // License checks use whatever AccountService.NoteLicenseTime returns for the issue
            // time and the real UTC clock; without a parsable issue time the real clock is used.
            return AccountService.NoteLicenseTime(d.IssuedAt, issued.Value, real);
        }

        public static DateTime TrustedNow
        {
            get
            {
                AccountInfo a = AccountService.Current;
                // Takes the verified payload without the product, device or staleness checks, so
                // any correctly signed license supplies an issue time for the clock.
                SignedLicense d = a == null ? null : LicenseSignature.Verify(a.LicensePayload, a.LicenseSig);
                return TrustedUtc(d).ToLocalTime();
            }
        }

        public static DateTime TrustedToday => TrustedNow.Date;

        private static bool IsStale(SignedLicense d)
        {
            DateTime? issued = ParseUtc(d.IssuedAt);
            // A license with no readable issue time is stale; otherwise it goes stale once more
            // than OfflineDays days pass after issue, e.g. issued 31 days ago.
            return !issued.HasValue || (TrustedUtc(d) - issued.Value).TotalDays > OfflineDays;
        }

        public static bool NeedsOnlineCheck(AccountInfo a)
        {
            if (a == null) return false;
            // A missing payload or signature asks for an online check, but a present payload that
            // fails SignedRaw does not.
            if (string.IsNullOrEmpty(a.LicensePayload) || string.IsNullOrEmpty(a.LicenseSig)) return true;
            SignedLicense d = SignedRaw(a);
            return d != null && IsStale(d);
        }

        public static bool HasFeature(string name)
        {
            var d = Signed(AccountService.Current);
            if (d == null || string.IsNullOrWhiteSpace(d.Features) || string.IsNullOrWhiteSpace(name)) return false;
            // Features is a comma-separated list, and names match after trimming and ignoring
            // case.
            return d.Features.Split(',').Any(f => string.Equals(f.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        public static string TypeOf(AccountInfo a) { var d = Signed(a); return d != null ? d.Type : "free"; }

        public static DateTime? ExpiresOf(AccountInfo a)
        {
            var d = Signed(a);
            if (d == null) return null;
            // Reuses AccountInfo's own date parsing for the signed expires_at string by filling a
            // temporary instance.
            return new AccountInfo { LicenseExpires = d.ExpiresAt }.LicenseExpiresDate;
        }

        public static void OpenPricing() { AccountService.OpenInBrowser(PricingUrl); }
    }
}
