/*
 * Checks that a base64url license payload carries an RSA PKCS#1 SHA-256 signature made with the
 * embedded public key, and reads the payload as JSON into SignedLicense. Verify remembers only its
 * most recent input and result under a lock, so repeated calls with the same payload and
 * signature, as LicenseManager makes on every property read, skip the RSA work. A failed check is
 * remembered as null too. VerifyRaw makes the same check without the JSON step or the cache and
 * returns the signed bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    /// <summary>
    /// Property names follow the JSON keys of the signed payload; all values stay strings, and
    /// callers parse the dates.
    /// </summary>
    [DataContract]
    public class SignedLicense
    {
        [DataMember(Name = "v")] public string V { get; set; }
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "expires_at")] public string ExpiresAt { get; set; }
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
        [DataMember(Name = "hw_id")] public string HwId { get; set; }
        [DataMember(Name = "user")] public string User { get; set; }
        [DataMember(Name = "issued_at")] public string IssuedAt { get; set; }

        /// <summary>
        /// Comma-separated feature names, read by LicenseManager.HasFeature.
        /// </summary>
        [DataMember(Name = "features")] public string Features { get; set; }
    }

    public static class LicenseSignature
    {
        /// <summary>
        /// Guards the one-entry cache so _lastKey and _last are always read and written as a pair.
        /// </summary>
        private static readonly object Sync = new object();

        private const string Modulus =
            "qs1Zd+Uf6wVC9R8GNkrNr4LV3LkbTJTBAOLsMgQnFu4wD5DoePxBGnl+MQX6nr1jJzkQBI+v6knXlymNdRpTdE66odVh9loYyeAP4Vcw3PYvC7yVYLm/lPqCyMLHG9XgTOxS3uY0ApjC4+AW/x72JvuronLq6S9Jt5L5UOJiOdlgfjewbVIBA1UxpGT5ZTKBJSF8pG/OQom4v7mOYErT5Ev2dV/5T4+SegYhLGcp2nbBa7vS8jnfYai+9Pygpe98UsH8A0xhtgkssiwy1fHDqm7EREvyvCMj4VZLj76CDa+5e+K465SJa0RPIYaOgsCV33g64DDQEA7xxLEROPa3LQ==";
        private const string Exponent = "AQAB";

        /// <summary>
        /// Cache key is the payload and signature joined by a dot; the result stored with it may be
        /// null.
        /// </summary>
        private static string _lastKey;
        private static SignedLicense _last;

        public static SignedLicense Verify(string payload, string sig)
        {
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(sig)) return null;
            string key = payload + "." + sig;
            lock (Sync)
            {
                // The lock is released while verifying, so two threads with a new key may both
                // verify and the last to finish sets the cache.
                if (key == _lastKey) return _last;
            }

            SignedLicense res = null;
            try
            {
                byte[] bytes = FromBase64Url(payload);
                byte[] s = FromBase64Url(sig);
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Modulus),
                        Exponent = Convert.FromBase64String(Exponent)
                    });
                    // The signature covers the raw payload bytes, so the JSON is parsed only after
                    // the signature checks out.
                    if (rsa.VerifyData(bytes, s, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        using (var ms = new MemoryStream(bytes))
                            res = (SignedLicense)new DataContractJsonSerializer(typeof(SignedLicense)).ReadObject(ms);
                    }
                    else
                    {
                        AppLog.Info("License: signature invalid");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Info("License: verify failed: " + ex.Message);
                // Bad base64, a key import error or malformed JSON all end here and are cached as
                // a null result.
                res = null;
            }
            lock (Sync) { _lastKey = key; _last = res; }
            return res;
        }

        public static byte[] VerifyRaw(string payload, string sig)
        {
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(sig)) return null;
            try
            {
                byte[] bytes = FromBase64Url(payload);
                byte[] s = FromBase64Url(sig);
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Modulus),
                        Exponent = Convert.FromBase64String(Exponent)
                    });
                    // Hands back the decoded payload bytes only when the signature matches,
                    // otherwise null.
                    return rsa.VerifyData(bytes, s, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? bytes : null;
                }
            }
            catch (Exception ex)
            {
                AppLog.Info("Signature: verify failed: " + ex.Message);
                return null;
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            // Turns base64url into standard base64: '-' and '_' map back to '+' and '/', and
            // padding is restored, e.g. a length of 22 gets "==" to reach 24. A remainder of 1 is
            // left as is and Convert rejects it.
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
