/*
 * Decides whether the app runs as Free, Trial or Pro, and exposes the result as static properties.
 * Refresh reads the saved key file and verifies it through Check. A valid key gives Pro; otherwise
 * the first-run date from TrialStart sets the trial days left. Check tests the format, the RSA
 * signature against the embedded public key, the product fields and the machine binding, in that
 * order, and returns a user-facing reason on the first failure. Activate saves a checked key and
 * Deactivate deletes it, and both then call Refresh, which raises Changed only when the plan, days
 * left or licensee differ.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace FenneNex.Services
{
    public enum PlanState { Free, Trial, Pro }

    /// <summary>
    /// Free, trial and Pro plans. A Pro LICENSE KEY is "SR1-" + Base64url(JSON).Base64url(RSA-SHA256 signature),
    /// bound to one PC by its machine id. The app only holds the public key.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Counted in whole local days from the stored first-run date.
        /// </summary>
        public const int TrialDays = 30;
        public const int FreeMinutes = 10;
        public const int FreeMaxWidth = 1280, FreeMaxHeight = 720, FreeMaxFps = 30;
        /// <summary>
        /// Must equal the payload's "p" field for a key to be accepted.
        /// </summary>
        public const string Product = "fennenex";
        public const string BuyUrl = "https://recorder.example/screen-recorder/pro";

        /// <summary>
        /// Holds only the public half, so the app can verify signatures but cannot create them.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>24qvc/3KUfhN5jUisE9VacXmX/bzJHLXBFRUyfwQkgbQbRSahPpGxqWLP8pzCFBpPyoMXK6kEaRJO628BtFhUsiUrnlvM+6U7ffsnqoQ6+mh6NxkKdrVpR3Z/1bbCBuBkWOLA77oJGwUsIqPwYV1V41Mrl8f/pPiXDDllaByc6mOUcAfHsnx5pUdB67GlOJ+K8sNjT77YnVuZP7KaPODIN8O9yWlg07ekcPVw4foa2cSDdZom+cH9wIZu0DDzz7HxmfiI4p2SOs/Hr5bc33E0cUhNT6X6+HLcyl5wPMqfXZeAnJKOSgQlEKkiafC9gPiK1YEhdjlAqYMYs/M82iRcQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The HKCU subkey that holds the FirstRun value when no test state dir is set.
        /// </summary>
        private const string RegPath = @"Software\Pelrivia\ScreenRecorder";
        private static string _machineId;

        /// <summary>
        /// Raised only from Refresh.
        /// </summary>
        public static event System.Action Changed;

        public static int TrialDaysLeft { get; private set; }
        public static PlanState State { get; private set; } = PlanState.Free;
        /// <summary>
        /// True during the trial too, since any state other than Free counts.
        /// </summary>
        public static bool IsPro => State != PlanState.Free;
        public static string LicensedTo { get; private set; } = "";
        public static string OrderNo { get; private set; } = "";

        /// <summary>Tests point both files elsewhere; normal users never set it.</summary>
        private static string StateDir =>
            string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("FENNENEX_STATE_DIR"))
            ? null : System.Environment.GetEnvironmentVariable("FENNENEX_STATE_DIR");

        /// <summary>
        /// license.key goes in the test state dir when set, otherwise in %AppData%\FenneNex.
        /// </summary>
        private static string LicenseFile => Path.Combine(StateDir
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            "FenneNex"), "license.key");

        /// <summary>Short stable id for this Windows install; a key is bound to it.</summary>
        public static string MachineId => _machineId ?? (_machineId = ComputeMachineId());

        /// <summary>
        /// Reads MachineGuid through the 64-bit registry view, so 32-bit and 64-bit processes see
        /// the same value. The machine name is used when the GUID is unreadable. Hashes "fennenex|"
        /// plus the trimmed, lowercased value with SHA-256, keeps the first 8 bytes, and formats
        /// them as four groups of four uppercase hex digits.
        /// </summary>
        private static string ComputeMachineId()
        {
            var guid = "";
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (guid.Length == 0) guid = System.Environment.MachineName; // MachineGuid could not be read
            using var sha = SHA256.Create();
            // BitConverter.ToString gives uppercase pairs joined by dashes; the dashes are
            // removed, leaving 16 characters.
            var h = System.BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes("fennenex|" + guid.Trim().ToLowerInvariant()))
                   , 0, 8).Replace("-", ""); // 16 hex chars
            return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4);
        }

        /// <summary>
        /// Filled from the payload's short JSON fields n, e, m and o.
        /// </summary>
        public sealed class KeyInfo
        {
            public string Name { get; set; } = "";
            public string Email { get; set; } = "";
            public string Machine { get; set; } = "";
            public string Order { get; set; } = "";
        }

        /// <summary>Checks a key without changing anything. On failure, why.</summary>
        public static KeyInfo Check(string key, out string reason)
        {
            reason = "";
            // Drops surrounding whitespace and every CR, LF and space, so a key pasted across
            // lines still parses.
            key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
            if (!key.StartsWith("SR1-", System.StringComparison.Ordinal) || key.IndexOf('.') < 0)
            { reason = "This is not a Pelrivia Screen Recorder license key. It starts with SR1-."; return null; }
            byte[] payload, sig;
            try
            {
                // Exactly one dot must follow "SR1-". Two dots give three parts and the
                // "incomplete" message.
                var parts = key.Substring(4).Split('.');
                if (parts.Length != 2) throw new FormatException();
                payload = FromB64Url(parts[0]);
                sig = FromB64Url(parts[1]);
            }
            catch { reason = "The key is incomplete. Copy the whole key again."; return null; }

            bool ok;
            try
            {
                using var rsa = new RSACryptoServiceProvider();
                // Keeps the imported public key out of any persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKeyXml);
                // The signature covers the payload bytes exactly as decoded, and it is checked
                // before any JSON is parsed.
                ok = rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig);
            }
            catch { ok = false; }
            if (!ok)
            { reason = "This key is not valid. Copy the whole key again, exactly as it was sent."; return null; }

            try
            {
                using var doc = JsonDocument.Parse(payload);
                var r = doc.RootElement;
                // A missing field reads as empty. A non-string value throws, which the outer catch
                // turns into "not valid".
                string S(string k) => r.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
                if (S("p") != Product || S("plan") != "pro")
                { reason = "This key is for another product."; return null; }
                var info = new KeyInfo { Name = S("n"), Email = S("e"), Machine = S("m"), Order = S("o") };
                // A Machine value of exactly "ANY" accepts every PC. Any other value must match
                // this PC's id, ignoring case.
                if (info.Machine != "ANY" && !string.Equals(info.Machine, MachineId, System.StringComparison.OrdinalIgnoreCase))
                { reason = "This key is for another PC (" + info.Machine + "). This PC is " + MachineId + ". Write to us with your order number to move it."; return null; }
                return info;
            }
            catch { reason = "This key is not valid."; return null; }
        }

        /// <summary>Saves the key and unlocks. False = nothing changed, message says why.</summary>
        public static bool Activate(string key, out string message)
        {
            var info = Check(key, out message);
            if (info == null) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
                // The trimmed original text is stored; Check normalises it again each time Refresh
                // reads it.
                File.WriteAllText(LicenseFile, key.Trim());
            }
            catch (System.Exception ex) { message = "The key is valid but could not be saved: " + ex.Message; return false; }
            Log.Info("Pro activated: order " + info.Order);
            // Refresh re-reads the saved file, so the new state comes from what is on disk.
            Refresh();
            message = "Pro is on. Licensed to " + info.Name + ".";
            return true;
        }

        /// <summary>
        /// Deleting the file ignores errors. Refresh then falls back to Trial or Free based on the
        /// first-run date.
        /// </summary>
        public static void Deactivate()
        {
            try { File.Delete(LicenseFile); } catch { }
            Refresh();
        }

        private static byte[] FromB64Url(string s)
        {
            // Base64url back to Base64, padding restored.
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding: a 6-character part gets (4 - 2) % 4 = 2 '=' characters, and an
            // 8-character part gets none.
            return System.Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        /// <summary>The first run date, read from HKCU (or trial.txt in the test state dir).
        /// When none is stored, today is written and returned.</summary>
        private static DateTime TrialStart()
        {
            var s = DateTime.Today;
            DateTime? got = null;
            try
            {
                string raw;
                if (StateDir != null)
                {
                    var p = Path.Combine(StateDir, "trial.txt");
                    raw = File.Exists(p) ? File.ReadAllText(p).Trim() : null;
                }
                else
                    using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                        raw = k?.GetValue("FirstRun") as string;
                // A value that is missing or not in exact yyyy-MM-dd form counts as absent, so it
                // is overwritten with today below.
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", null, DateTimeStyles.None, out var d)) got = d;
            }
            catch { }
            if (got.HasValue) return got.Value;
            try
            {
                var text = s.ToString("yyyy-MM-dd");
                if (StateDir != null)
                {
                    Directory.CreateDirectory(StateDir);
                    File.WriteAllText(Path.Combine(StateDir, "trial.txt"), text);
                }
                else
                    using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                        k.SetValue("FirstRun", text);
            }
            catch { }
            // Today is returned even when storing it fails.
            return s;
        }

        public static void Refresh()
        {
            // A snapshot of the three fields compared at the end to decide whether Changed fires.
            var old = (State, TrialDaysLeft, LicensedTo);
            LicensedTo = ""; OrderNo = "";
            KeyInfo lic = null;
            try
            {
                if (File.Exists(LicenseFile))
                    lic = Check(File.ReadAllText(LicenseFile), out _);
            }
            catch { }
            if (lic != null)
            {
                State = PlanState.Pro;
                LicensedTo = lic.Email.Length > 0 ? lic.Name + " (" + lic.Email + ")" : lic.Name;
                OrderNo = lic.Order;
                TrialDaysLeft = 0;
            }
            else
            {
                var start = TrialStart();
                // Example: with a start 10 days ago, elapsed is 10, leaving 20 days and Trial. At
                // 30 days or more, the result is 0 and Free. A start date in the future makes
                // elapsed negative, which also gives 0 and Free.
                var elapsed = (int)(DateTime.Today - start).TotalDays;
                TrialDaysLeft = elapsed < 0 ? 0 : System.Math.Max(0, TrialDays - elapsed);
                State = TrialDaysLeft > 0 ? PlanState.Trial : PlanState.Free;
            }
            if (old != (State, TrialDaysLeft, LicensedTo)) Changed?.Invoke();
        }

        /// <summary>
        /// How long a Free recording may run. 10 minutes, except PELRIVIA_FREE_SECONDS (tests only).
        /// </summary>
        public static System.TimeSpan FreeLimit
        {
            get
            {
                var s = System.TimeSpan.FromMinutes(FreeMinutes);
                // The override is used only when it is positive and below the 600-second default.
                // For example 90 gives 90 s, while 900 or a non-number keeps 10 minutes.
                if (int.TryParse(System.Environment.GetEnvironmentVariable("PELRIVIA_FREE_SECONDS"), out var sec)
                    && sec > 0 && sec < s.TotalSeconds)
                    return System.TimeSpan.FromSeconds(sec);
                return s;
            }
        }

        /// <summary>The unlock page: the buy link with this PC's id and this version in it.</summary>
        public static string BuyLink() =>
            BuyUrl + "?machine=" + MachineId + "&v=" + UpdateService.Current.ToString(3);
    }
}
