/*
 * Carries a user's identity, token expiry and environment, plus a flag recording whether metrics
 * were posted.
 */
namespace GalneRen.Models
{
    public class UserInfo
    {
        public string userName { get; set; }
        public string userId { get; set; }
        public string orgId { get; set; }
        public int tokenExpiry { get; set; }
        public string environment { get; set; }
        public bool postedMetrics { get; set; }

        public UserInfo(string userName, string userId, string orgId, int tokenExpiry, string environment)
        {
            this.userName = userName;
            this.userId = userId;
            this.orgId = orgId;
            this.tokenExpiry = tokenExpiry;
            this.environment = environment;
        }

        /// <summary>
        /// Equality ignores tokenExpiry and postedMetrics. Two records differing only in expiry
        /// compare equal, and GetHashCode uses the same four fields, so hashed collections treat
        /// them as one user.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is UserInfo userInfo &&
                   userName == userInfo.userName &&
                   userId == userInfo.userId &&
                   orgId == userInfo.orgId &&
                   environment == userInfo.environment;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(userName, userId, orgId, environment);
        }
    }
}
