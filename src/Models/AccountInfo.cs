/*
 * Describes the account data that is exchanged as JSON with the account server, using the
 * DataMember names as the wire keys. AccountServerResponse is the server reply: a token, an
 * optional user, an optional license and a message. AccountInfo keeps the same user and license
 * fields in one flat record and adds a parsed expiry date.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    [DataContract]
    public class AccountInfo
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
        [DataMember(Name = "avatar")] public string AvatarUrl { get; set; }
        [DataMember(Name = "provider")] public string Provider { get; set; }
        [DataMember(Name = "license_type")] public string LicenseType { get; set; }
        [DataMember(Name = "license_expires")] public string LicenseExpires { get; set; }     // "yyyy-MM-ddTHH:mm:ss" UTC
        [DataMember(Name = "license_payload")] public string LicensePayload { get; set; }
        [DataMember(Name = "license_sig")] public string LicenseSig { get; set; }

        /// <summary>
        /// LicenseExpires is parsed with the invariant culture. A string with no offset counts as
        /// UTC, and the result is converted to local time, so midnight UTC reads as 03:00 in a
        /// UTC+3 zone. A blank or unparsable value gives null, not an exception.
        /// </summary>
        public DateTime? LicenseExpiresDate
        {
            get
            {
                DateTime d;
                if (!string.IsNullOrWhiteSpace(LicenseExpires)
                    && DateTime.TryParse(LicenseExpires, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
                    return d.ToLocalTime();
                return null;
            }
        }
    }

    [DataContract]
    public class AccountServerUser
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
        [DataMember(Name = "avatar")] public string Avatar { get; set; }
        [DataMember(Name = "provider")] public string Provider { get; set; }
    }

    [DataContract]
    public class AccountServerLicense
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        /// <summary>
        /// This is kept as the raw server string; nothing in this file parses it.
        /// </summary>
        [DataMember(Name = "expires_at")] public string ExpiresAt { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
        [DataMember(Name = "sig")] public string Sig { get; set; }
    }

    /// <summary>
    /// When a key is missing from the JSON, DataContractJsonSerializer leaves its member at the
    /// default, so User, License and the strings can all be null.
    /// </summary>
    [DataContract]
    public class AccountServerResponse
    {
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "user")] public AccountServerUser User { get; set; }
        [DataMember(Name = "license")] public AccountServerLicense License { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}
