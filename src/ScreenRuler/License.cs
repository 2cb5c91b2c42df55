/*
 * Reads licence keys and checks them and update-manifest signatures against two embedded RSA
 * public keys. Extract finds a key in pasted text or a link. TryParse decodes the key's two
 * base64url halves and verifies the signature over the raw payload bytes before reading any field,
 * then splits out the serial, issue date and owner. VerifyText checks a standard base64 signature
 * with the release key, and UpdatePayload2 builds the exact text such a signature covers, so it
 * must match the signed text byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ScreenRuler
{
    // Licenční klíč "RF-<payload>.<podpis>" (base64url), payload = "serial|yyyy-MM-dd|owner" v UTF-8, podpis RSA SHA-256 PKCS#1
    internal static class License
    {
        // jen veřejné poloviny klíčů; soukromá polovina licenčního klíče neexistuje nikde v repu
        private const string LicenseKeyXml = "<RSAKeyValue><Modulus>yTIS9eqD/y4Xa+wcASTnPn/i1SIED6aOl7uZkGSMMK/2Oi4oNs4k4K7s3MkGcuEYSzzjsZt7rroDw/jWE5tNexGNw9G9Fl6zElUypze2QnBV0ySrBrqEmimz7E6bay5r3zX9ezvEuDDVXq5LxLmfzMbjPFi3uFMhRnl+Ipc3rcvDGdBgNpYR67utQ74xA7uOQ2ZLb5WaGM7jbQtUi1nmW3hy2vxlqljG0L6sNk/TwwR+rbJkER5KX50XHD6StmEQdUPiHTQArabG1sHqV06dDsZqW0oR/rPjZG92kttp7hVvY4svTUC2hO9RFd0npH9Rx+Tc/rSinZHwhhlkogDkAQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string ReleaseKeyXml = "<RSAKeyValue><Modulus>tUW4efMDV4PmOwCO2veRytqk8mePUpRBFatmH609HWZuQOSK32OdIAyErRk3fvUgDJe8Spq9JXg0awuukwgxXzusOxKeq8XuHKMCTyvBjGHKBJvd8bp+E9Uc+F6OLJVJzXbFkewDApVE1jW4PKYI4uFwEWW6HK6LXeDYjDvjXQTqqIrp5Xg+hOc7BT/5mvQnax6vNQBUHDRU59LLq0Z8o66RGD7nNQDHFWK/x74uOR2F6XLQlmxvE6ZCU9HT3EeBeNC9zOdGJrjXF2NOP5VZL7qqhpmFkJcBIUayEVX8XBA7gUzP+kIsZUSPYBp4QdhJvvBfvACArxmPMpUc901t5w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Holds the fields of a payload whose signature has already been verified.
        /// </summary>
        internal sealed class Info
        {
            public uint Serial;
            public DateTime Issued;
            public string Owner;
        }

        // klíč ve vloženém textu nebo v aktivačním odkazu (parametr), null když tam žádný není
        public static string Extract(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // The lookbehind rejects a match that continues a longer token, so "XRF-…" is not
            // taken but "?key=RF-…" inside a link is; '.' is outside the character class, so the
            // match stops at a second dot.
            var m = Regex.Match(text, @"(?<![A-Za-z0-9_-])RF-[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+");
            return m.Success ? m.Value : null;
        }

        public static bool TryParse(string key, out Info info)
        {
            info = null;
            try
            {
                if (string.IsNullOrEmpty(key) || !key.StartsWith("RF-", StringComparison.Ordinal)) return false;
                // A second dot anywhere yields three parts, and the key is rejected.
                string[] parts = key.Substring(3).Split('.');
                if (parts.Length != 2) return false;
                byte[] payload = B64Url(parts[0]);
                if (!Verify(LicenseKeyXml, payload, B64Url(parts[1]))) return false;
                // Splitting into at most three fields lets the owner name itself contain '|'.
                string[] f = Encoding.UTF8.GetString(payload).Split(new[] { '|' }, 3);
                if (f.Length != 3) return false;
                // NumberStyles.None accepts plain digits only, with no sign or spaces. A serial
                // above uint.MaxValue, a malformed date or bad base64 throws and ends up as a
                // false result in the catch.
                info = new Info
                {
                    Serial = uint.Parse(f[0], NumberStyles.None, CultureInfo.InvariantCulture),
                    Issued = DateTime.ParseExact(f[1], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Owner = f[2]
                };
                return true;
            }
            catch { info = null; return false; }
        }

        // podpis manifestu aktualizací (base64) klíčem vydání
        public static bool VerifyText(string text, string sig)
        {
            // Unlike licence keys, this signature is standard base64, not base64url; any decoding
            // or key error returns false.
            try { return Verify(ReleaseKeyXml, Encoding.UTF8.GetBytes(text), Convert.FromBase64String(sig)); }
            catch { return false; }
        }

        // sig2 podepisuje řádky (\n): "RowFocus update 2", E(version), E(url), E(sha), size, počet poznámek, E(jazyk)+"="+E(text) řazené ordinal, revoked spojené ","; E: \ CR LF = -> \\ \r \n \=
        public static string UpdatePayload2(string version, string url, string sha, long size, Dictionary<string, string> notes, List<uint> revoked)
        {
            var sb = new StringBuilder("RowFocus update 2\n");
            sb.Append(E(version)).Append('\n').Append(E(url)).Append('\n').Append(E(sha)).Append('\n');
            sb.Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n').Append(notes.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            var langs = new List<string>(notes.Keys);
            // Ordinal sorting fixes the line order regardless of dictionary enumeration order or
            // culture.
            langs.Sort(StringComparer.Ordinal);
            foreach (string k in langs) sb.Append(E(k)).Append('=').Append(E(notes[k])).Append('\n');
            var nums = new List<string>();
            foreach (uint r in revoked) nums.Add(r.ToString(CultureInfo.InvariantCulture));
            // An empty revoked list still leaves an empty last line; revoked serials 7 and 12 give
            // "7,12\n".
            return sb.Append(string.Join(",", nums)).Append('\n').ToString();
        }

        /// <summary>
        /// Backslashes are escaped first so that the backslashes added by the later replacements
        /// are not doubled; "a=b" becomes "a\=b".
        /// </summary>
        private static string E(string s) { return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("=", "\\="); }

        private static byte[] B64Url(string s)
        {
            // Example: a 10-character segment gets (4 - 2) % 4 = 2 padding characters, while a
            // length already divisible by 4 gets none.
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        private static bool Verify(string xml, byte[] data, byte[] sig)
        {
            // A fresh provider is loaded on each call and disposed afterwards.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
