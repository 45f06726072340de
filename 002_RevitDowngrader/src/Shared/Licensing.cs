/*
 * Decides whether this machine may convert a project, either with a signed license key or with a
 * trial limited to one project. MachineCode hashes the registry MachineGuid, the system volume
 * serial and the computer name into a short code. Sign builds a key from the text that Payload
 * produces. Parse checks the key's RSA signature first, then its field layout, its machine code
 * and its expiry date. Current runs Parse on the saved key file using the embedded public key. The
 * trial stores the first converted project id with an HMAC tag in both HKCU and a state file;
 * TrialAllows and TrialMarkUsed both rely on TrialUsedProject to read it back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RevitDowngrader.Shared {

    /// <summary>
    /// Result of Parse. Valid is set only after every check passes, otherwise Error gives the
    /// reason. A default instance with no Error means no license file was found.
    /// </summary>
    public sealed class LicenseInfo {
        public bool Valid;
        public string Error;        // причина отказа, если не Valid
        public string Id, Customer, Machine;
        public DateTime Issued, Expires;

        public string Describe() {
            if (Valid) return "Лицензия № " + Id + " · " + Customer + " · до " + Expires.ToString("dd.MM.yyyy");
            // Only null counts as an unused trial, so a damaged mark ("?") is described as a used
            // trial.
            bool trial = Licensing.TrialUsedProject() == null;
            return (trial ? "Пробная версия: можно перевести один проект"
                          : "Пробная версия использована (разрешён только уже переведённый проект)")
                 + (string.IsNullOrEmpty(Error) ? "" : " — " + Error);
        }
    }

    /// <summary>
    /// Лицензии: RSA 2048 / SHA-256, ключ проверяется открытым ключом. Ключ привязан к машине:
    /// SHA-256 от MachineGuid, серийного номера системного тома и имени компьютера.
    /// Срок записан в подписанное поле.
    ///
    /// Пробная версия: можно перевести один проект. Его id хранится в метке с подписью HMAC
    /// (в реестре HKCU и в файле); переводить разрешается только этот проект.
    /// </summary>
    public static class Licensing {

        public const int DefaultMonths = 6;
        public const string TrialMessage = "Пробная версия RevitDowngrader позволяет перевести только один проект, и она уже использована для другого проекта. Для работы с другими проектами нужна лицензия: sales@vendor.example, vendor.example.";
        private const string Magic = "RDG1";
        private const string TrialRegKey = @"Software\BRARERIX\RevitDowngrader";
        private const string TrialRegValue = "S";

        public static string LicensePath
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "RevitDowngrader", "license.lic");

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string root, StringBuilder volName, int volNameSize,
            out uint serial, out uint maxComponent, out uint flags, StringBuilder fsName, int fsNameSize);

        public static string MachineCode() {
            string guid = "";
            try {
                // The 64-bit registry view is opened so that 32-bit and 64-bit processes read the
                // same MachineGuid.
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k?.GetValue("MachineGuid") as string ?? "";
            } catch {}
            // If a source fails, its default stays in place (empty guid, serial 0) and a code is
            // still produced, but that code changes if the source becomes readable later.
            uint serial = 0;
            try {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint mc, fl;
                // The return value is not checked, so only an exception leads to the catch.
                GetVolumeInformation(root, null, 0, out serial, out mc, out fl, null, 0);
            } catch {}
            // The serial is written as eight hex digits and the name is upper-cased, so
            // differences in letter case of the computer name do not change the code.
            string raw = guid + "|" + serial.ToString("X8") + "|" + Environment.MachineName.ToUpperInvariant();
            using (SHA256 sha = SHA256.Create()) {
                // Only the first 16 hex characters (64 bits) of the hash are kept, grouped in
                // fours. For example, "0123456789ABCDEF..." becomes "RDG-0123-4567-89AB-CDEF".
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                                         .Replace("-", "").Substring(0, 16);
                return "RDG-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-"
                     + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        /// <summary>
        /// Null becomes empty, and spaces are removed and letters upper-cased, so a typed code like
        /// "rdg-0123 -4567-89ab-cdef" still compares equal. Other whitespace inside the code is
        /// kept.
        /// </summary>
        public static string NormalizeCode(string code)
            => (code ?? "").Trim().ToUpperInvariant().Replace(" ", "");

        // ---------- подпись ----------

        public static string Payload(string id, string customer, string machine, DateTime issued, DateTime expires)
            => string.Format("{0}|{1}|{2}|{3}|{4:yyyy-MM-dd}|{5:yyyy-MM-dd}",
                Magic, id, (customer ?? "").Replace("|", "/"), NormalizeCode(machine), issued, expires);

        /// <summary>Подпись payload приватным ключом; формат ключа: Base64(payload).Base64(sig).</summary>
        public static string Sign(string payload, string privateKeyXml) {
            using (RSA rsa = RSA.Create()) {
                rsa.FromXmlString(privateKeyXml);
                byte[] data = Encoding.UTF8.GetBytes(payload);
                byte[] sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The payload and signature are each Base64 and joined by '.'. Base64 never
                // contains '.', so Parse can split on it.
                return Convert.ToBase64String(data) + "." + Convert.ToBase64String(sig);
            }
        }

        // ---------- проверка ----------

        public static LicenseInfo Parse(string key, string publicKeyXml, string machineCode) {
            var r = new LicenseInfo();
            try {
                // A missing or malformed public key is reported as an Error instead of being
                // passed to RSA.
                if (string.IsNullOrWhiteSpace(publicKeyXml) || !publicKeyXml.Contains("<Modulus>")) {
                    r.Error = "проверка лицензий не настроена"; return r; }
                // Line breaks and spaces are removed so that a key pasted across several lines
                // still parses. Base64 itself never contains them.
                key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
                string[] parts = key.Split('.');
                if (parts.Length != 2) { r.Error = "неверный формат ключа"; return r; }
                byte[] data = Convert.FromBase64String(parts[0]);
                byte[] sig = Convert.FromBase64String(parts[1]);
                using (RSA rsa = RSA.Create()) {
                    rsa.FromXmlString(publicKeyXml);
                    // The signature is checked before any field is read, so editing any field of
                    // the payload makes the key fail here.
                    if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                        r.Error = "ключ повреждён или не от ООО «ZALVAFEN»"; return r; }
                }
                string[] f = Encoding.UTF8.GetString(data).Split('|');
                // Payload replaces '|' in the customer name with '/', so a valid key always splits
                // into exactly six fields.
                if (f.Length != 6 || f[0] != Magic) { r.Error = "неизвестная версия ключа"; return r; }
                r.Id = f[1]; r.Customer = f[2]; r.Machine = f[3];
                r.Issued = DateTime.ParseExact(f[4], "yyyy-MM-dd", null);
                r.Expires = DateTime.ParseExact(f[5], "yyyy-MM-dd", null);
                // Payload already stores the code normalized, so only the local code needs
                // normalizing.
                if (r.Machine != NormalizeCode(machineCode)) { r.Error = "ключ выдан для другого компьютера"; return r; }
                // Expires has no time part, so the key still works on the expiry day itself and is
                // rejected from the next day.
                if (DateTime.Today > r.Expires) { r.Error = "срок лицензии истёк " + r.Expires.ToString("dd.MM.yyyy"); return r; }
                r.Valid = true;
            } catch (Exception ex) { r.Error = "ключ не читается: " + ex.Message; }
            return r;
        }

        public static LicenseInfo Current() {
            // No file gives a LicenseInfo with no Error, which Describe shows as plain trial text.
            if (!File.Exists(LicensePath)) return new LicenseInfo();
            try {
                // Exceptions from reading the file become the Error text.
                return Parse(File.ReadAllText(LicensePath),
                    "<RSAKeyValue><Modulus>15rvYFRhpQUvkRfkGWRbSUkETi4Jq77doAapNzIlqhebozQ8HypwCcZoeDpOwGGBkx2oCgUXCGf8De1Q3zJx7rVmtswTaJf79nO1yS7wbmIcd+Xw8UVTFZOig+SHKKpMELrW6MGvKcQIWPH7XHi/K0VxF8vDRKp5vQxXmb7mu1G9IFN+/YGspWGIt/djN/N107japolsRkX6Wg0LeitfBU5gHQCiRF6GFjG0Nq5Jq/ZLA5ymFWMuQTlpHcqzdOAZSZ8073d/uF+11OcnZz1c0VWLhbr2idu4abqfTvhUqNSml2PJ7gPZ7HfLZh4EN9tqM9/0x+gWaxmhzbFzVyolLQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                    MachineCode());
            } catch (Exception ex) { return new LicenseInfo { Error = ex.Message }; }
        }

        // ---------- пробная локальная активация (без доступа к интернету) ----------

        private static string TrialFile
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "RevitDowngrader", "state.dat");

        private static string TrialSign(string projectId) {
            // The HMAC key includes the machine code, so a mark copied from another computer fails
            // verification and decodes as "?".
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes("BRARERIX.RevitDowngrader.trial/" + MachineCode())))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(projectId ?? "")));
        }

        private static string TrialDecode(string blob) {
            try {
                string raw = Encoding.UTF8.GetString(Convert.FromBase64String(blob)); // "projectId|sig"
                // LastIndexOf is used because the project id may contain '|' but a Base64 tag
                // cannot. bar <= 0 rejects both a missing separator and an empty id.
                int bar = raw.LastIndexOf('|');
                if (bar <= 0) return "?";
                string projectId = raw.Substring(0, bar);
                // The id is returned only when the tag matches. Any other content gives "?", which
                // is not null and so counts as a used trial.
                return TrialSign(projectId) == raw.Substring(bar + 1) ? projectId : "?";
            } catch { return "?"; }
        }

        /// <summary>
        /// id проекта, ставшего пробным, или null. Метка ищется сначала в реестре, затем в файле;
        /// повреждённая или чужая метка даёт "?".
        /// </summary>
        public static string TrialUsedProject() {
            try {
                // A non-empty registry value decides the result on its own; the file is read only
                // when the registry holds no mark.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TrialRegKey)) {
                    string blob = key?.GetValue(TrialRegValue) as string;
                    if (!string.IsNullOrEmpty(blob)) return TrialDecode(blob);
                }
            } catch { /* реестр недоступен */ }
            try {
                if (File.Exists(TrialFile)) return TrialDecode(File.ReadAllText(TrialFile));
            } catch { }
            // Null means neither store holds a mark.
            return null;
        }

        /// <summary>Разрешён ли перевод этого проекта (пробная версия не использована или это её проект).</summary>
        public static bool TrialAllows(string projectId) {
            string used = TrialUsedProject();
            // A null projectId passes only while no mark exists.
            return used == null || (projectId != null && used == projectId);
        }

        /// <summary>Сделать проект пробным навсегда (один раз, первый удачный перевод).</summary>
        public static void TrialMarkUsed(string projectId) {
            // Once any mark exists, even "?", nothing is written, so the first trial project
            // cannot be replaced.
            if (TrialUsedProject() != null) return;
            // The blob is Base64 of "projectId|tag", the layout TrialDecode expects.
            string blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(projectId + "|" + TrialSign(projectId)));
            try {
                // Each store is written separately and its failure is ignored, so the mark
                // survives if at least one write succeeds.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TrialRegKey))
                    key.SetValue(TrialRegValue, blob);
            } catch { }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(TrialFile));
                File.WriteAllText(TrialFile, blob);
            } catch { }
        }

        public static void Save(string key) {
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            // The key is trimmed and written as UTF-8 without a byte order mark.
            File.WriteAllText(LicensePath, key.Trim(), new UTF8Encoding(false));
        }
    }
}
