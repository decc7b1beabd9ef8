// Stand-in for the vendor's referral-programme web client (the About page's referral card). The
// programme's accounts, links, points and claims live on the vendor's referral server, which this
// build cannot reach and has no address for; so every call answers NotConfigured and nothing is
// sent: the card shows that the programme is unavailable, and a claim code typed by the user is
// kept as the pending claim (TryClaimPendingAsync leaves it pending while no server is set).
namespace ZendeRix.cs
{
    public static class ReferralHelper
    {
        /// <summary>How a call to the referral server ended.</summary>
        public enum CallStatus
        {
            Ok,
            /// <summary>No user is signed in on this install.</summary>
            NotSignedIn,
            /// <summary>This install is not registered with the programme.</summary>
            NotRegistered,
            /// <summary>No referral server is set for this build.</summary>
            NotConfigured,
            /// <summary>The server could not be reached.</summary>
            Unreachable,
            /// <summary>The server answered with an error.</summary>
            Failed
        }

        /// <summary>Point balances of the install's referral account.</summary>
        public class ReferralPoints
        {
            public double available { get; set; }
            public double earned { get; set; }
            public double pending { get; set; }
            public double redeemed { get; set; }
        }

        /// <summary>The next reward: its title, its price in points and the points still missing.</summary>
        public class ReferralReward
        {
            public string title { get; set; } = "";
            public double points { get; set; }
            public double remaining { get; set; }
        }

        /// <summary>Who referred this install.</summary>
        public class ReferralReferrer
        {
            public string label { get; set; } = "";
        }

        /// <summary>The referral card: link, points, next reward, counts and whether a code may still be claimed.</summary>
        public class ReferralInfo
        {
            public CallStatus Status { get; set; }
            public string? link { get; set; }
            public ReferralPoints? points { get; set; }
            public ReferralReward? next_reward { get; set; }
            public int referred_count { get; set; }
            public int active_count { get; set; }
            public ReferralReferrer? referred_by { get; set; }
            public bool can_claim { get; set; }
        }

        /// <summary>The answer to a claimed code: result is "attached", "invalid", "self", "already_referred" or "too_late".</summary>
        public class ClaimResult
        {
            public CallStatus Status { get; set; }
            public string result { get; set; } = "";
            public string? referrer_label { get; set; }
        }

        /// <summary>A one-time sign-in address of the referral dashboard.</summary>
        public class LoginUrlResult
        {
            public CallStatus Status { get; set; }
            public string? url { get; set; }
        }

        /// <summary>The code waiting to be claimed once the server can be reached ("" = none).</summary>
        public static string PendingClaimCode { get; private set; } = "";

        /// <summary>Reads the referral card; no server is set, so it is NotConfigured.</summary>
        public static Task<ReferralInfo> GetInfoAsync()
            => Task.FromResult(new ReferralInfo { Status = CallStatus.NotConfigured });

        /// <summary>Asks for the dashboard sign-in address; no server is set, so there is none.</summary>
        public static Task<LoginUrlResult> GetLoginUrlAsync()
            => Task.FromResult(new LoginUrlResult { Status = CallStatus.NotConfigured });

        /// <summary>Claims a referral code; with no server the code is kept as the pending claim and the answer is NotConfigured.</summary>
        public static Task<ClaimResult> ClaimAsync(string code)
        {
            PendingClaimCode = (code ?? "").Trim();
            return Task.FromResult(new ClaimResult { Status = CallStatus.NotConfigured });
        }

        /// <summary>Sends the pending claim, if any; with no server nothing is sent, the code stays pending and null is returned.</summary>
        public static Task<ClaimResult?> TryClaimPendingAsync()
            => Task.FromResult<ClaimResult?>(null);
    }
}
