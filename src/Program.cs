using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        private const string EmbeddedResourceName = "MarketplaceHubPayload.zip";
        private const string EmbeddedPayloadVersion = "0.1.6a";
        private const string PayloadBuildHash = "0.1.6a-492558392bc6";
        private const string PythonInstallerUrl = "https://www.python.org/ftp/python/3.12.8/python-3.12.8-amd64.exe";
        private const string PrimaryVpsBaseUrl = "http://203.0.113.10";
        private const string SecureVpsBaseUrl = "https://203-0-113-10.sslip.io";
        private const string OtaPublicKeyXml = "<RSAKeyValue><Modulus>pDFZYRn3QA8ZAsmeeES+Dz7radcSZvfjQaus8C5nIOBcAsGqHJAugGIUKceo9Vlp6kt1hoYPX1XntYQ2xicNRgcDUbQpPTVXD6cG/9qvJnOZ/sfxfO31HNXQ5Vdulg/fuxRvr01caoWG4vNTQC3XNH7FXoHp+nMDS62HfL1/YzXNM9VBDCxU83aSk1u1Rh26HJnIDO6TfI7sesg0p/67MfINHFMF2P6qGfqw39eHSGyRP2qLpV4dnbF8x8Aq/dE2ODpXXEkyRCqwIzt6629gRB5w1Pqw1RrrDfNl3nZajC5VnC7UyAA3JTRQUMY5zATZx7XzGQ2FMtCrK9/FJC4L1Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static bool _justExtractedNewPayload;
        private static Action<string> _logHandler;
        private static Action<string> _statusHandler;

        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        private static int[] ParseVersionParts(string v)
        {
            string normalized = (v ?? "").Trim().ToLowerInvariant().TrimStart('v');
            // Only the text before the first '-' counts, so build suffixes never affect ordering.
            string core = normalized.Split('-')[0].Trim();
            if (string.IsNullOrEmpty(core))
            {
                return new int[4];
            }

            MatchCollection numbers = Regex.Matches(core, "\\d+");
            // A digit run beyond int range makes int.Parse throw, which propagates to the caller.
            int major = numbers.Count > 0 ? int.Parse(numbers[0].Value) : 0;
            int minor = numbers.Count > 1 ? int.Parse(numbers[1].Value) : 0;
            int patch = numbers.Count > 2 ? int.Parse(numbers[2].Value) : 0;
            int build = numbers.Count > 3 ? int.Parse(numbers[3].Value) : 0;

            // Legacy "0.x.y" / alpha versions are ranked above the old 6.1 line.
            if (major == 0 && (minor > 0 || patch > 0 || core.Contains("a")))
            {
                // Example: "0.1.6a" yields {6, 2, 100 + 100 + 6 = 206, 0}, so it sorts above any
                // 6.1.x and above 6.2 patches below 206.
                return new[] { 6, 2, 100 + minor * 100 + patch, build };
            }
            return new[] { major, minor, patch, build };
        }

        private static int CompareVersionStrings(string v1, string v2)
        {
            int[] left = ParseVersionParts(v1);
            int[] right = ParseVersionParts(v2);
            for (int i = 0; i < 4; i++)
            {
                if (left[i] != right[i])
                {
                    return left[i].CompareTo(right[i]);
                }
            }
            return 0;
        }

        private static string GetInstalledPayloadVersion(string targetDir)
        {
            string best = "0.0.0";
            bool found = false;
            try
            {
                foreach (string marker in new[] { ".ota_applied.json", ".ota_applied" })
                {
                    string markerPath = Path.Combine(targetDir, marker);
                    if (!File.Exists(markerPath))
                    {
                        continue;
                    }
                    string text = File.ReadAllText(markerPath, Encoding.UTF8);
                    Match match = Regex.Match(text, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                    {
                        string version = match.Groups[1].Value.Trim();
                        // The highest version across all markers wins, not the first one found.
                        if (!found || CompareVersionStrings(version, best) > 0)
                        {
                            best = version;
                            found = true;
                        }
                    }
                }

                string payloadVersionPath = Path.Combine(targetDir, ".payload_version");
                if (File.Exists(payloadVersionPath))
                {
                    string content = (File.ReadAllText(payloadVersionPath, Encoding.UTF8) ?? "").Trim();
                    if (!string.IsNullOrEmpty(content))
                    {
                        string firstLine = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                        // The first non-empty line is cut at '-', so a value like "0.1.6a-<hash>"
                        // reduces to "0.1.6a".
                        string version = firstLine.Split('-')[0].Trim();
                        if (!found || CompareVersionStrings(version, best) > 0)
                        {
                            best = version;
                            found = true;
                        }
                    }
                }
            }
            catch
            {
            }

            // With no readable marker, the installed version is the embedded one, so the caller
            // sees the two as equal.
            if (!found)
            {
                return EmbeddedPayloadVersion;
            }
            return best;
        }

        private static bool IsTargetDirProtectedByNewerOta(string targetDir)
        {
            try
            {
                if (File.Exists(Path.Combine(targetDir, ".ota_applied")) || File.Exists(Path.Combine(targetDir, ".ota_applied.json")))
                {
                    string installed = GetInstalledPayloadVersion(targetDir);
                    // Only a strictly newer installed version protects the directory; an equal
                    // version does not.
                    if (CompareVersionStrings(installed, EmbeddedPayloadVersion) > 0)
                    {
                        return true;
                    }
                }

                string payloadVersionPath = Path.Combine(targetDir, ".payload_version");
                if (File.Exists(payloadVersionPath))
                {
                    string installed = GetInstalledPayloadVersion(targetDir);
                    if (CompareVersionStrings(installed, EmbeddedPayloadVersion) > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static void SeedExistingUserDataIfAvailable(string targetDir)
        {
        }

        private static string VerifyOtaPayload(byte[] payload, string expectedSha)
        {
            // Exactly 64 hex digits are required, so a missing or truncated digest is rejected
            // before hashing.
            if (!Regex.IsMatch(expectedSha ?? "", "^[0-9a-fA-F]{64}$"))
            {
                throw new InvalidDataException("OTA manifest does not contain a valid SHA-256 digest");
            }

            string actualSha;
            using (SHA256 sha = SHA256.Create())
            {
                actualSha = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            }

            if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("OTA payload SHA-256 does not match the manifest");
            }
            // The digest is returned in lowercase hex, whatever the manifest's casing.
            return actualSha;
        }

        private static bool VerifyRsaSignature(byte[] hashBytes, string signatureRaw)
        {
            if (string.IsNullOrWhiteSpace(signatureRaw))
            {
                return false;
            }

            try
            {
                byte[] signature;
                string trimmed = signatureRaw.Trim();
                // A string of only hex digits, at least 128 long, is always read as hex, even if
                // it would also decode as base64.
                if (Regex.IsMatch(trimmed, "^[0-9a-fA-F]{128,}$"))
                {
                    signature = new byte[trimmed.Length / 2];
                    for (int i = 0; i < signature.Length; i++)
                    {
                        signature[i] = Convert.ToByte(trimmed.Substring(i * 2, 2), 16);
                    }
                }
                else
                {
                    signature = Convert.FromBase64String(trimmed);
                }

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(OtaPublicKeyXml);
                    RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    deformatter.SetHashAlgorithm("SHA256");
                    // hashBytes must already be the SHA-256 digest; this checks a PKCS#1 v1.5
                    // signature over that digest, not over the payload.
                    return deformatter.VerifySignature(hashBytes, signature);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
