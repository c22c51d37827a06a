using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// What you own, for the showcase's Local column and its Owned filter.  A local mirror of
    /// the server's answer, kept between launches so the Local column is populated at once,
    /// with no network wait; the next answer from the server overwrites it.
    /// </summary>
    public static class ShowcaseShelf
    {
        public struct Item
        {
            public WorkKind Kind;
            public ulong Hash;
            public string PackId; // a skin's pack; "" for a draletro
            public string Author;
            public string Name;
        }

        /// <summary>Cleared on launch: a per-launch read of last time's answer.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _cachedFile = null;
            _cached = null;
        }

        /// <summary>The folder one account's shelf and looks live in; null is the local one.</summary>
        public static string DirectoryOf(string account = null)
            => Path.Combine(account == null ? Profiles.Directory : Profiles.DirectoryOf(account), Folder);
        public const string Folder = "showcase";
        public const string FileName = "owned.txt";

        /// <summary>Looks are kept in this folder, one file per hash.</summary>
        public const string LooksFolder = "looks";
        public const string LookExtension = ".look";

        static string FileOf(string account) => Path.Combine(DirectoryOf(account), FileName);

        static string LookFile(ulong hash, string account)
            => Path.Combine(DirectoryOf(account), LooksFolder, Looks.ToHex(hash) + LookExtension);

        static string _cachedFile;
        static DateTime _cachedTime;
        static List<Item> _cached;

        /// <summary>
        /// The list returned is the cache itself, shared by every caller until the file changes:
        /// copy it before changing it, as Remember and Sync do.
        /// </summary>
        public static List<Item> Read(string account = null)
        {
            var path = FileOf(account);
            DateTime stamp;
            // An error reading the stamp is treated like an absent file: nothing owned.
            try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { stamp = DateTime.MinValue; }
            // Nearly every call here is per card (a price / a thumbnail), so read the file once per change.
            if (_cached != null && path == _cachedFile && stamp == _cachedTime)
                return _cached;
            var read = new List<Item>();
            // MinValue is the "read as nothing" stamp, so an unreadable file is cached like an absent
            // one: it re-read every call otherwise, which is exactly the per-card read this avoids.
            if (stamp != DateTime.MinValue)
            {
                try { read = Parse(File.ReadAllText(path)); }
                catch (Exception e)
                {
                    Debug.LogWarning("[Showcase] " + path + " unreadable (" + e.Message +
                                     "); nothing owned here until the showcase answers");
                }
            }
            _cachedFile = path;
            _cachedTime = stamp;
            _cached = read;
            return read;
        }

        /// <summary>One kind's slice, in the order the file holds: newest first.</summary>
        public static List<Item> Of(WorkKind kind, string account = null)
        {
            var list = new List<Item>();
            foreach (var item in Read(account))
                if (item.Kind == kind) list.Add(item);
            return list;
        }

        /// <summary>Whether the local shelf holds a skin of this pack.</summary>
        public static bool OwnsPack(string packId)
        {
            if (string.IsNullOrEmpty(packId)) return false;
            foreach (var item in Read())
                if (item.Kind == WorkKind.MapSkin && item.PackId == packId) return true;
            return false;
        }

        /// <summary>
        /// Matches a hash of any kind.
        /// </summary>
        public static bool Owns(ulong hash)
        {
            foreach (var item in Read())
                if (item.Hash == hash) return true;
            return false;
        }

        /// <summary>Remembers a new work at once, newest first, without waiting for the server's next answer.</summary>
        public static void Remember(WorkEntry work)
        {
            var read = new List<Item>(Read());
            // One entry per hash: a work remembered again moves to the top instead of appearing
            // twice.
            read.RemoveAll(i => i.Hash == work.Hash);
            read.Insert(0, From(work));
            Write(read);
        }

        /// <summary>
        /// The server's answer for one kind: `complete` replaces whatever the file held for that
        /// kind, while a possibly-capped list only adds what it names and corrects what it
        /// restates.  Quietly a no-op when nothing changed, which is the common case.
        /// </summary>
        public static void Sync(WorkKind kind, IReadOnlyList<WorkEntry> owned, bool complete)
        {
            var read = new List<Item>(Read());
            var fresh = new List<Item>();
            foreach (var entry in owned)
                if (entry.Kind == kind) fresh.Add(From(entry));
            if (complete)
                read.RemoveAll(i => i.Kind == kind);
            else
                read.RemoveAll(i => fresh.Exists(f => f.Hash == i.Hash));
            var insert = 0;
            // Inserting at rising positions keeps the server's order at the top of the shelf,
            // ahead of everything kept from before.
            foreach (var item in fresh) read.Insert(insert++, item);
            // read is a copy, so comparing it with the cached list tells whether anything changed;
            // order counts, so a reordered answer is written too.
            if (Same(read, Read())) return; // the common answer: nothing the shelf did not know
            Write(read);
        }

        /// <summary>One of this account's looks: verified against its own hash before it is kept.</summary>
        public static void StoreLook(ulong hash, byte[] blob)
        {
            // A missing blob or one that does not hash to its name is dropped without a word, so
            // nothing unverified is kept.
            if (blob == null || Looks.HashOf(blob) != hash) return;
            var path = LookFile(hash, null);
            if (File.Exists(path)) return; // a look is immutable under its hash: nothing to overwrite it with
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, blob);
        }

        public static bool TryLook(ulong hash, out byte[] blob)
        {
            blob = null;
            var path = LookFile(hash, null);
            try { if (File.Exists(path)) blob = File.ReadAllBytes(path); }
            catch (Exception e)
            {
                Debug.LogWarning("[Showcase] " + path + " unreadable: " + e.Message);
                return false;
            }
            // The file names its own hash, so a stray or tampered file can never pose as a look.
            return blob != null && Looks.HashOf(blob) == hash;
        }

        /// <summary>
        /// Nulls become "" so an item from the server compares equal in Same to the one parsed back
        /// from the file, which never holds null.
        /// </summary>
        static Item From(WorkEntry w) => new Item
        {
            Kind = w.Kind, Hash = w.Hash, PackId = w.PackId ?? "", Author = w.Author ?? "", Name = w.Name ?? "",
        };

        static bool Same(List<Item> a, List<Item> b)
        {
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (a[i].Hash != b[i].Hash || a[i].Kind != b[i].Kind || a[i].Name != b[i].Name
                    || a[i].Author != b[i].Author || a[i].PackId != b[i].PackId)
                    return false;
            return true;
        }

        static void Write(List<Item> items)
        {
            // Always the local account's file, matching Owns, OwnsPack, Remember and Sync, which
            // read only the local shelf.
            var path = FileOf(null);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Format(items));
            // Dropping the cache makes the next Read reparse even when the write left the stamp
            // equal to the cached one.
            _cached = null; // the next read must see what was just written, stamp or not
        }

        public static string Format(List<Item> items)
        {
            var sb = new StringBuilder();
            sb.Append("# Draletro Boom: what this account got from the showcase, as the server last said; the latest first.\n");
            foreach (var i in items)
            {
                // Fields are separated by spaces, so spaces in the author travel as \s; the name
                // comes last and keeps its spaces as they are.
                var author = (i.Author ?? "").Replace(" ", "\\s");
                if (i.Kind == WorkKind.MapSkin)
                    sb.Append("skin ").Append(Looks.ToHex(i.Hash)).Append(' ')
                      .Append(i.PackId).Append(' ').Append(author).Append(' ').Append(i.Name).Append('\n');
                else
                    sb.Append("draletro ").Append(Looks.ToHex(i.Hash)).Append(' ')
                      .Append(author).Append(' ').Append(i.Name).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Tolerant like the rest of the profile files: an unknown or malformed line is skipped, never an error.</summary>
        public static List<Item> Parse(string text)
        {
            var list = new List<Item>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // Skips the header line Format writes, and blank lines such as the one after the
                // final newline.
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(new[] { ' ' }, 5);
                var skin = parts[0] == "skin";
                // `draletro` is hash, author, name; `skin` is hash, pack, author, name.
                var need = skin ? 5 : 4;
                if (parts[0] != "draletro" && !skin) continue;
                // A skin needs hash, pack and author, a draletro hash and author; the name may be
                // missing and then reads as "". So "draletro 1f Bob" splits into 3 parts, passes
                // with need 4, and gets an empty name.
                if (parts.Length < need - 1) continue;
                if (!Looks.TryParseHex(parts[1], out var hash)) continue;
                if (skin)
                    list.Add(new Item
                    {
                        Kind = WorkKind.MapSkin, Hash = hash, PackId = parts[2],
                        Author = parts[3].Replace("\\s", " "), Name = parts.Length > 4 ? parts[4] : "",
                    });
                else
                {
                    // The five-way split above would cut a draletro's name at its second space;
                    // splitting into four keeps the whole rest of the line as the name.
                    var tri = line.Split(new[] { ' ' }, 4);
                    list.Add(new Item
                    {
                        Kind = WorkKind.Draletro, Hash = hash,
                        Author = tri[2].Replace("\\s", " "), Name = tri.Length > 3 ? tri[3] : "",
                    });
                }
            }
            return list;
        }
    }
}
