/*
 * Keeps the user's connection settings and favorites in a per-user JSON file and optionally
 * remembers a password. Load returns defaults if the file is missing or cannot be parsed.
 * StoreLogin encrypts the password with Windows data protection for the current user, using
 * address, email and pin as extra entropy. TryGetPassword decrypts it only when those three values
 * match the stored ones, and every change is written to disk straight away by Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace EllaRel.Windows
{
    public class Preferences
    {
        internal static string Location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaLor", "Connect", "preferences.json");

        public Preferences()
        {
            Address = BuildInfo.ServerOrigin;
            Favorites = new HashSet<string>();
        }

        public string Email { get; set; }
        public string Address { get; set; }
        public string Pin { get; set; }
        public bool RememberLogin { get; set; }
        /// <summary>
        /// Left out of the JSON and written through FavoriteKeys instead, whose setter rebuilds the
        /// set, folding duplicates and treating null as empty.
        /// </summary>
        [ScriptIgnore]
        public HashSet<string> Favorites { get; set; }
        public string[] FavoriteKeys { get { return Favorites.ToArray(); } set { Favorites = new HashSet<string>(value ?? new string[0]); } }
        public string ProtectedPassword { get; set; }

        public static Preferences Load()
        {
            try
            {
                Preferences loaded = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(Location, Encoding.UTF8));
                // A blank stored address falls back to the build's server origin.
                loaded.Address = string.IsNullOrWhiteSpace(loaded.Address) ? BuildInfo.ServerOrigin : loaded.Address;
                return loaded;
            }
            catch (Exception)
            {
                return new Preferences();
            }
        }

        public void Save()
        {
            // The folder may not exist on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(Location));
            File.WriteAllText(Location, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }

        private static byte[] Scope(string address, string email, string pin)
        {
            // Address, email and pin are joined with newlines, with a null pin as empty;
            // decryption succeeds only with byte-identical values.
            return Encoding.UTF8.GetBytes(address + "\n" + email + "\n" + (pin ?? ""));
        }

        public bool TryGetPassword(string address, string email, string pin, out string password)
        {
            password = null;
            // Any mismatch returns false without decrypting; a null pin and an empty pin count as
            // equal.
            if (!RememberLogin || ProtectedPassword == null || address != Address || email != Email || (pin ?? "") != (Pin ?? "")) return false;
            try { password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), Scope(address, email, pin), DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { return false; }
            return true;
        }

        public void StoreLogin(string address, string email, string pin, string password, bool persist)
        {
            Address = address;
            Pin = pin;
            // Without persist, email and password are dropped, while address and pin are still
            // kept.
            Email = persist ? email : null;
            RememberLogin = persist;
            ProtectedPassword = persist ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Scope(address, email, pin), DataProtectionScope.CurrentUser)) : null;
            Save();
        }

        public void ClearLogin()
        {
            // Address and Pin stay, so the next login form can start from the same server.
            Email = null;
            RememberLogin = false;
            ProtectedPassword = null;
            Save();
        }
    }
}
