using System;
using System.Text;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>
    /// The local half of a name. The server can garrison a name but it cannot tell one
    /// player of that name from another, so the key lives here, in the account's own
    /// directory:
    ///
    ///   …/keys/&lt;server-slug&gt;.txt
    ///
    /// <para><b>One file per server the account is entered on.</b> Each server keeps its
    /// own garrison of the name, so each gets its own key.</para>
    /// </summary>
    public static class AccountKeyStore
    {
        /// <summary>The folder, inside the account's own directory, that holds the key files.</summary>
        const string Folder = "keys";

        /// <summary>
        /// A transfer code armed in this process for one account name. It never reaches
        /// disk, and it is refused for any name but the one it was armed for.
        /// </summary>
        static string _codeName, _code;

        /// <summary>
        /// The account name this process was last REFUSED as, until a key for that name
        /// arrives or it is cleared.
        /// </summary>
        public static string LockedName { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { _code = _codeName = LockedName = null; }

        /// <summary>
        /// The server's identity, slugged for a file NAME, readable instead of a hash. The
        /// scheme, trailing slash and case do not change the slug.
        /// </summary>
        public static string ServerSlug(string url)
        {
            var s = (url ?? "").Trim().ToLowerInvariant();
            var scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
                s = s.Substring(scheme + 3);
            var sb = new StringBuilder();
            foreach (char c in s.TrimEnd('/'))
                sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-'
                    ? c : '_');
            return sb.Length > 0 ? sb.ToString() : "server";
        }

        public static string PathFor(string name, string url)
        {
            return System.IO.Path.Combine(Profiles.DirectoryOf(name), Folder,
                ServerSlug(url) + ".txt");
        }

        /// <summary>
        /// Returns null if this machine has never logged this name in TO THIS SERVER OR
        /// the file is unusable (the server will then issue a key).
        /// </summary>
        public static string Load(string name, string url)
        {
            try
            {
                var path = PathFor(name, url);
                return System.IO.File.Exists(path)
                    ? AccountKeys.Normalize(System.IO.File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[G2] Could not read the account key of " + name + ": " + e.Message);
                return null;
            }
        }

        public static void Save(string name, string url, string key)
        {
            key = AccountKeys.Normalize(key);
            if (key == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                var path = PathFor(name, url);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, key + "\n");
                Debug.Log("[G2] Stored the account key of " + name + " for " + ServerSlug(url));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[G2] Could not store the account key of " + name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Arm this process with the transfer code for this one name (or disarm with an
        /// empty code).
        /// </summary>
        public static void SetTransferCode(string name, string code)
        {
            code = TransferCodes.Normalize(code);
            _codeName = code != null ? name : null;
            _code = code;
        }

        static bool SameName(string a, string b)
        {
            return a != null && b != null && string.Equals(Profiles.Key(a), Profiles.Key(b),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The transfer code this process is armed with for this name, or null — only ever
        /// for the name it was armed for.
        /// </summary>
        public static string TransferCodeFor(string name)
        {
            return SameName(_codeName, name) ? _code : null;
        }

        /// <summary>
        /// Wire a client to this name's account before its first request: the stored key
        /// for this server, the armed transfer code (if any), and the grant event bound to
        /// store the key that arrives — and to disarm the code when it answered.
        /// </summary>
        public static void Prepare(MatchClient client, string name, string url)
        {
            client.AccountKey = Load(name, url);
            client.TransferCode = TransferCodeFor(name);
            client.AccountKeyArrived += grant =>
            {
                Save(grant.Name, url, grant.Key);
                if (SameName(_codeName, grant.Name))
                    _code = _codeName = null;
                if (SameName(LockedName, grant.Name)) LockedName = null;
            };
        }

        /// <summary>
        /// The plain-text answer for a refused name. Every refusal disarms the transfer
        /// code; an unknown or locked name is remembered as <see cref="LockedName"/>, and a
        /// locked name refused with a code armed gets its own words.
        /// </summary>
        public static string RejectText(string code, string name)
        {
            bool armed = TransferCodeFor(name) != null;
            _code = _codeName = null;
            if (code == "unknown") { LockedName = name; return MenuBinder.NameErrorText(code); }
            if (code == "locked")
            {
                LockedName = name;
                return MenuBinder.NameErrorText(armed ? "locked_code" : "locked");
            }
            return MenuBinder.NameErrorText(code);
        }

        public static void ClearLocked() { LockedName = null; }
    }
}
