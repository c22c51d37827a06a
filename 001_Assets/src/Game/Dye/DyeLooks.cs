/*
 * Builds and caches textured body looks: a received look is keyed by its hash and a name's rolled
 * look by its seed, and each key gets one Entry that TryUploaded or TryRolled creates and appends
 * to Queue. Pump harvests finished tasks, turning at most one result per frame into textures, then
 * starts queued entries until MaxWorkers tasks are running. Worker lambdas capture only locals, so
 * they never read the dictionaries or Queue. BoardBuilt advances Board and evicts entries not
 * requested for more than KeepBoards boards, while Release and ReleaseRolled free idle entries on
 * demand.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// Every remote body's look, built OFF the main thread.
    /// </summary>
    /// <remarks>Rolled and received alike: a villager's body is a name's composed look too. Up to `MaxWorkers` workers run
    /// at once, and they NEVER touch the GPU or Unity's API: each composes into plain arrays (`DyeComposer.ComposeOffline`)
    /// and builds its own mip chain, and the MAIN thread uploads finished results with `Texture2D.SetPixelData` + `Apply`.
    /// An upload is a whole-texture GPU transfer, so it is rationed to one per frame.
    ///
    /// TWO store keys, one look surface. `Uploaded` keys on a received look's hash and `Rolled` keys on a name's seed,
    /// but both land in the SAME `Look`.</remarks>
    public static class DyeLooks
    {
        /// <summary>
        /// Edge length of each uploaded texture; Chain's first level is ComposedSize / 2, which
        /// must equal this.
        /// </summary>
        public const int AtlasSize = 512;
        /// <summary>
        /// An entry is evicted once Board - LastBoard exceeds this: last requested on board 5, it
        /// goes when Board reaches 9.
        /// </summary>
        public const int KeepBoards = 3;

        /// <summary>
        /// Chain starts at this size and keeps every halving down to 1x1: 512, 256, ..., 1 gives 10
        /// levels, the full chain of a 512 texture.
        /// </summary>
        private const int ComposedSize = 1024;

        private static DyeLookRoller _roller;
        /// <summary>
        /// Set after the first WarmTiles call so the warm-up runs once.
        /// </summary>
        private static bool _warm;

        private static readonly Dictionary<ulong, Entry> Uploaded = new Dictionary<ulong, Entry>();
        private static readonly Dictionary<int, Entry> Rolled = new Dictionary<int, Entry>();
        /// <summary>
        /// Entries still Queued or Working; Pump drops them once they turn Ready or Failed, and
        /// Release and Evict also remove them.
        /// </summary>
        private static readonly List<Entry> Queue = new List<Entry>();
        /// <summary>
        /// Starts at -1 so the very first frame may upload.
        /// </summary>
        private static int _uploadedFrame = -1;

        /// <summary>
        /// Indexed like Look.Maps: 0-5 are RGBA colour maps and 6-9 two-channel maps, alternating
        /// sphere and limbs.
        /// </summary>
        private static readonly string[] MapNames =
        {
            "LookSphere", "LookLimbs",
            "LookSphereFinish", "LookLimbsFinish",
            "LookSphereNormal", "LookLimbsNormal",
            "LookSphereTranslucency", "LookLimbsTranslucency",
            "LookSphereGlowPearl", "LookLimbsGlowPearl"
        };

        /// <summary>
        /// Leaves two cores free, between 1 and 3 workers: 8 cores give 3, 4 give 2, and 2 give 0,
        /// clamped to 1.
        /// </summary>
        public static int MaxWorkers => Mathf.Clamp(SystemInfo.processorCount - 2, 1, 3);

        public static int Board { get; private set; }

        public static int Composed { get; private set; }

        public static int Failures { get; private set; }

        /// <summary>
        /// When LoadOrNull returns null, _roller stays null, so the next access tries loading
        /// again.
        /// </summary>
        public static DyeLookRoller Roller => _roller ?? (_roller = DyeLookRoller.LoadOrNull());

        /// <summary>
        /// Only the first call for a hash keeps its blob and queues it; later calls ignore blob and
        /// refresh LastBoard and LastFrame, which protects the entry from eviction and release. A
        /// failed entry stays in Uploaded, so it is reported through failed and is never queued
        /// again until released.
        /// </summary>
        public static bool TryUploaded(ulong hash, byte[] blob, out Look look, out bool failed)
        {
            look = null;
            failed = false;
            if (!Uploaded.TryGetValue(hash, out Entry entry))
            {
                entry = new Entry { Blob = blob, Label = "look " + Sim.Transport.Looks.ToHex(hash) };
                Uploaded[hash] = entry;
                Queue.Add(entry);
            }
            entry.LastBoard = Board;
            entry.LastFrame = Time.frameCount;
            failed = entry.State == State.Failed;
            look = entry.State == State.Ready ? entry.Look : null;
            return look != null;
        }

        /// <summary>
        /// A null name counts as empty. Names with the same seed share one entry, which composes
        /// for whichever name arrived first.
        /// </summary>
        public static bool TryRolled(string name, out Look look)
        {
            look = null;
            name = name ?? "";
            int seed = BodyPool.SeedOf(name);
            if (!Rolled.TryGetValue(seed, out Entry entry))
            {
                entry = new Entry { Name = name, Label = "rolled " + name };
                Rolled[seed] = entry;
                Queue.Add(entry);
            }
            entry.LastBoard = Board;
            entry.LastFrame = Time.frameCount;
            look = entry.State == State.Ready ? entry.Look : null;
            return look != null;
        }

        /// <summary>
        /// Returns false when the hash is unknown, still composing, or was requested fewer than
        /// idleFrames frames ago: LastFrame 100, frame 130 and idleFrames 60 give 30 &lt; 60, so it
        /// stays.
        /// </summary>
        public static bool Release(ulong hash, int idleFrames)
        {
            return Release(Uploaded, hash, idleFrames);
        }

        public static bool Has(ulong hash)
        {
            return Uploaded.ContainsKey(hash);
        }

        public static bool HasRolled(string name)
        {
            return Rolled.ContainsKey(BodyPool.SeedOf(name ?? ""));
        }

        public static bool ReleaseRolled(string name, int idleFrames)
        {
            return Release(Rolled, BodyPool.SeedOf(name ?? ""), idleFrames);
        }

        private static bool Release<TKey>(Dictionary<TKey, Entry> map, TKey key, int idleFrames)
        {
            // A Working entry is kept so its running task can still be harvested by Pump.
            if (!map.TryGetValue(key, out Entry entry)
                || entry.State == State.Working
                || Time.frameCount - entry.LastFrame < idleFrames)
            {
                return false;
            }
            // Look is null until the entry is Ready, so queued and failed entries only lose their
            // cache slot.
            entry.Look?.Release();
            Queue.Remove(entry);
            map.Remove(key);
            return true;
        }

        /// <summary>
        /// Every entry of either store that was not requested on one of the last KeepBoards boards
        /// is freed here.
        /// </summary>
        public static void BoardBuilt()
        {
            Board++;
            Evict(Uploaded);
            Evict(Rolled);
        }

        private static void Evict<TKey>(Dictionary<TKey, Entry> map)
        {
            List<TKey> stale = null;
            foreach (KeyValuePair<TKey, Entry> pair in map)
            {
                Entry entry = pair.Value;
                // Entries with a running task are skipped, as in Release.
                if (Board - entry.LastBoard > KeepBoards && entry.State != State.Working)
                {
                    entry.Look?.Release();
                    Queue.Remove(entry);
                    (stale ?? (stale = new List<TKey>())).Add(pair.Key);
                }
            }
            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            if (stale != null)
            {
                foreach (TKey key in stale)
                {
                    map.Remove(key);
                }
            }
        }

        /// <summary>
        /// Three steps: harvest finished tasks, start queued entries up to MaxWorkers, then drop
        /// entries that failed to start.
        /// </summary>
        public static void Pump()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Entry entry = Queue[i];
                if (entry.State != State.Working || !entry.Task.IsCompleted)
                {
                    continue;
                }
                // A finished look waits for the next frame once this frame has had its upload.
                if (entry.Task.IsCompletedSuccessfully && entry.Task.Result != null && _uploadedFrame == Time.frameCount)
                {
                    // Remaining in Queue and Working, the entry is retried on the next Pump.
                    continue;
                }
                Queue.RemoveAt(i);
                // IsFaulted is checked first, so Result is only read on a task that did not fault.
                if (entry.Task.IsFaulted || entry.Task.Result == null)
                {
                    entry.State = State.Failed;
                    Failures++;
                    // A task that faulted has an exception message; one that returned null has
                    // none, so "no document" is shown.
                    Debug.LogWarning("[Look] " + entry.Label + " could not be composed: "
                                     + (entry.Task.Exception?.GetBaseException().Message ?? "no document"));
                }
                else
                {
                    // MainMs adds this upload time to the preparation time Start measured.
                    double started = Time.realtimeSinceStartupAsDouble;
                    _uploadedFrame = Time.frameCount;
                    entry.Look = Upload(entry.Task.Result, entry.Label);
                    entry.Look.Outfit = entry.Outfit ?? "";
                    entry.Look.WorkerMs = entry.Task.Result.WorkerMs;
                    entry.Look.MainMs = entry.MainMs + (Time.realtimeSinceStartupAsDouble - started) * 1000d;
                    // Dropping the task and blob frees the composed arrays and the received bytes
                    // once the textures exist.
                    entry.Task = null;
                    entry.Blob = null;
                    entry.State = State.Ready;
                    Composed++;
                }
            }

            // Tasks still running from earlier pumps count against MaxWorkers.
            int working = 0;
            foreach (Entry entry in Queue)
            {
                if (entry.State == State.Working)
                {
                    working++;
                }
            }

            bool decoded = false;
            foreach (Entry entry in Queue)
            {
                if (working >= MaxWorkers)
                {
                    break;
                }
                // At most one received look is decoded per pump.
                if (entry.State == State.Queued && !(entry.Blob != null && decoded))
                {
                    // Start sets decoded only for entries with a blob, so rolled entries do not
                    // count toward the one-decode limit. An entry that cannot start becomes Failed
                    // and stays in its dictionary, so it is not retried.
                    if (!Start(entry, ref decoded))
                    {
                        entry.State = State.Failed;
                        Failures++;
                    }
                    else
                    {
                        working++;
                    }
                }
            }

            // Removes entries that just failed to start. Entries that failed on harvest were
            // already taken out above.
            Queue.RemoveAll(e => e.State == State.Failed);
        }

        /// <summary>
        /// Does main-thread preparation and launches the worker task. It returns false, leaving the
        /// entry Queued for the caller to mark Failed, when zones, roller or a received blob is
        /// unusable.
        /// </summary>
        private static bool Start(Entry entry, ref bool decoded)
        {
            DyeZoneMap zones = DyeStore.Zones;
            DyeLookRoller roller = Roller;
            if (zones == null || roller == null)
            {
                return false;
            }
            if (!_warm)
            {
                DyeComposer.WarmTiles();
                _warm = true;
            }

            double started = Time.realtimeSinceStartupAsDouble;
            if (entry.Blob != null)
            {
                // Set before unpacking, so even an unreadable blob uses up this pump's one decode.
                decoded = true;
                if (!LookCodec.TryUnpack(entry.Blob, out LookCodec.Parts parts, out string error)
                    || !DyeDocument.DecodeLayers(parts?.BrushPng, parts?.FinishPng,
                        out Color32[] brush, out byte[] finish, out error))
                {
                    Debug.LogWarning("[Look] " + entry.Label + " is not a readable look (" + error + "): the seat wears its name's look");
                    return false;
                }
                // Values copied to locals so the worker lambda never touches the entry or the
                // roller's fields.
                DyePresets presets = roller.Presets;
                string text = parts.Text;
                entry.Outfit = parts.Outfit;
                entry.Task = Task.Run(() =>
                {
                    System.DateTime workerStarted = System.DateTime.UtcNow;
                    if (!DyeDocument.TryRead(text, brush, finish, zones, presets, out DyeDocument doc, out string readError))
                    {
                        // Throwing faults the task, and Pump logs this message as the failure
                        // reason.
                        throw new System.InvalidOperationException(readError);
                    }
                    return Compose(doc, workerStarted);
                });
            }
            else
            {
                // Rolling and building the label happen here; roller.Build runs on the worker.
                DyeLookRoller.Roll roll = roller.RollFor(entry.Name);
                entry.Label = "rolled " + entry.Name + " (" + roll.PaletteLabel + ", "
                              + DyeFinishes.Name(roll.BodyFinish) + " / " + DyeFinishes.Name(roll.LimbFinish)
                              + (roll.RewardId != null ? ", " + roll.RewardId : "")
                              + ", " + roll.Stamps.Count + " stamps)";
                entry.Task = Task.Run(() => Compose(roller.Build(roll, zones), System.DateTime.UtcNow));
            }
            // Time spent on the main thread before the task starts; Pump later adds the upload
            // time.
            entry.MainMs = (Time.realtimeSinceStartupAsDouble - started) * 1000d;
            entry.State = State.Working;
            return true;
        }

        /// <summary>
        /// Runs on a worker: composes the document, reduces every buffer to a mip chain and times
        /// the whole job from started.
        /// </summary>
        private static Pixels Compose(DyeDocument doc, System.DateTime started)
        {
            DyeComposer.ComposeOffline(doc).Buffers(
                out Color32[] sphere, out Color32[] limbs,
                out Color32[] sphereFinish, out Color32[] limbsFinish,
                out Color32[] sphereNormal, out Color32[] limbsNormal,
                out byte[] sphereTranslucency, out byte[] limbsTranslucency,
                out byte[] sphereGlowPearl, out byte[] limbsGlowPearl);

            Pixels pixels = new Pixels();
            // This order must match MapNames indices 0-5, since Upload names textures by index.
            Color32[][] colour = { sphere, limbs, sphereFinish, limbsFinish, sphereNormal, limbsNormal };
            for (int i = 0; i < colour.Length; i++)
            {
                pixels.Colour[i] = Chain(colour[i]);
            }
            // Stored as Pairs 0-3 and uploaded as maps 6-9.
            byte[][] pairs = { sphereTranslucency, limbsTranslucency, sphereGlowPearl, limbsGlowPearl };
            for (int i = 0; i < pairs.Length; i++)
            {
                pixels.Pairs[i] = Chain(pairs[i]);
            }
            pixels.WorkerMs = (System.DateTime.UtcNow - started).TotalMilliseconds;
            return pixels;
        }

        /// <summary>Box-filtered mip chain of a composed image, starting one level below it.</summary>
        private static Color32[][] Chain(Color32[] full)
        {
            List<Color32[]> levels = new List<Color32[]>();
            Color32[] source = full;
            // Expects full to hold ComposedSize x ComposedSize pixels. Each pass halves the edge,
            // and the full-size image itself is never stored.
            for (int size = ComposedSize; size > 1; size /= 2)
            {
                int half = size / 2;
                Color32[] level = new Color32[half * half];
                for (int y = 0; y < half; y++)
                {
                    for (int x = 0; x < half; x++)
                    {
                        // Top-left of the 2x2 block in a source row of width size: y=1, x=2 with
                        // size 1024 gives 2052. Adding 2 before >> 2 rounds the average, so
                        // 1+1+2+2 becomes 2, not 1.
                        int at = 2 * y * size + 2 * x;
                        Color32 p00 = source[at];
                        Color32 p01 = source[at + 1];
                        Color32 p10 = source[at + size];
                        Color32 p11 = source[at + size + 1];
                        level[y * half + x] = new Color32(
                            (byte)((p00.r + p01.r + p10.r + p11.r + 2) >> 2),
                            (byte)((p00.g + p01.g + p10.g + p11.g + 2) >> 2),
                            (byte)((p00.b + p01.b + p10.b + p11.b + 2) >> 2),
                            (byte)((p00.a + p01.a + p10.a + p11.a + 2) >> 2));
                    }
                }
                levels.Add(level);
                source = level;
            }
            return levels.ToArray();
        }

        /// <summary>Box-filtered mip chain of a composed two-channel byte image, starting one level below it.</summary>
        private static byte[][] Chain(byte[] full)
        {
            List<byte[]> levels = new List<byte[]>();
            byte[] source = full;
            for (int size = ComposedSize; size > 1; size /= 2)
            {
                int half = size / 2;
                byte[] level = new byte[half * half * 2];
                for (int y = 0; y < half; y++)
                {
                    for (int x = 0; x < half; x++)
                    {
                        // Each pixel takes two bytes, so byte offsets are doubled: row is the byte
                        // length of one source row, and +2 steps to the next pixel's same channel.
                        int at = 2 * (2 * y * size + 2 * x);
                        int row = 2 * size;
                        int to = 2 * (y * half + x);
                        level[to] = (byte)((source[at] + source[at + 2] + source[at + row] + source[at + row + 2] + 2) >> 2);
                        level[to + 1] = (byte)((source[at + 1] + source[at + 3] + source[at + row + 1] + source[at + row + 3] + 2) >> 2);
                    }
                }
                levels.Add(level);
                source = level;
            }
            return levels.ToArray();
        }

        /// <summary>
        /// Creates the ten GPU textures from the precomputed chains; this is the once-per-frame
        /// main-thread step.
        /// </summary>
        private static Look Upload(Pixels pixels, string label)
        {
            Look look = new Look { Label = label };
            for (int map = 0; map < 6; map++)
            {
                Color32[][] levels = pixels.Colour[map];
                // The two base colour maps are sRGB, the rest linear.
                Texture2D texture = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, levels.Length, map >= 2)
                {
                    name = MapNames[map],
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                for (int mip = 0; mip < levels.Length; mip++)
                {
                    texture.SetPixelData(levels[mip], mip);
                    // Each Color32 is four bytes, so a 512x512 level adds 1,048,576.
                    look.Bytes += levels[mip].Length * 4;
                }
                // Mips are not regenerated because every level was supplied. The second argument
                // makes the texture unreadable, freeing its CPU-side copy.
                texture.Apply(false, true);
                look.Maps[map] = texture;
            }
            for (int pair = 0; pair < 4; pair++)
            {
                byte[][] levels = pixels.Pairs[pair];
                // RG16 holds two bytes per pixel, matching the byte chains. The last argument
                // makes these textures linear.
                Texture2D texture = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RG16, levels.Length, true)
                {
                    name = MapNames[6 + pair],
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                for (int mip = 0; mip < levels.Length; mip++)
                {
                    texture.SetPixelData(levels[mip], mip);
                    look.Bytes += levels[mip].Length;
                }
                texture.Apply(false, true);
                look.Maps[6 + pair] = texture;
            }
            return look;
        }

        /// <summary>
        /// Resident and bytes count only Ready looks; pending counts every entry still queued or
        /// working.
        /// </summary>
        public static void Stats(out int resident, out long bytes, out int pending)
        {
            resident = 0;
            bytes = 0L;
            pending = Queue.Count;
            foreach (Entry entry in Uploaded.Values)
            {
                if (entry.State == State.Ready)
                {
                    resident++;
                    bytes += entry.Look.Bytes;
                }
            }
            foreach (Entry entry in Rolled.Values)
            {
                if (entry.State == State.Ready)
                {
                    resident++;
                    bytes += entry.Look.Bytes;
                }
            }
        }

        /// <summary>
        /// One line per Ready look with its label, worker time and main-thread time; other entries
        /// are skipped.
        /// </summary>
        public static string Describe()
        {
            StringBuilder builder = new StringBuilder();
            foreach (Entry entry in Uploaded.Values)
            {
                AppendReady(builder, entry);
            }
            foreach (Entry entry in Rolled.Values)
            {
                AppendReady(builder, entry);
            }
            return builder.ToString();
        }

        private static void AppendReady(StringBuilder builder, Entry entry)
        {
            if (entry.State != State.Ready)
            {
                return;
            }
            builder.Append(entry.Label)
                .Append("  worker ").Append(entry.Look.WorkerMs.ToString("F0"))
                .Append(" ms  main ").Append(entry.Look.MainMs.ToString("F1"))
                .Append(" ms\n");
        }

        /// <summary>
        /// The ten textures of one composed look, plus timing and size figures shown by Stats and
        /// Describe.
        /// </summary>
        public sealed class Look
        {
            public string Label;
            public double WorkerMs;
            public double MainMs;
            public long Bytes;
            public int LastBoard;
            /// <summary>
            /// Index order follows MapNames, and ApplyTo hands them to DyeComposer in that same
            /// order.
            /// </summary>
            public readonly Texture2D[] Maps = new Texture2D[10];
            public string Outfit = "";

            public void ApplyTo(GameObject body)
            {
                DyeComposer.ApplyTo(body, Maps[0], Maps[1], Maps[2], Maps[3], Maps[4],
                    Maps[5], Maps[6], Maps[7], Maps[8], Maps[9]);
            }

            /// <summary>
            /// Destroys each texture and nulls the slot, so a second call does nothing.
            /// </summary>
            internal void Release()
            {
                for (int i = 0; i < Maps.Length; i++)
                {
                    if (Maps[i] != null)
                    {
                        Object.Destroy(Maps[i]);
                    }
                    Maps[i] = null;
                }
            }
        }

        /// <summary>
        /// Cache slot for one key. State moves Queued, then Working, then Ready or Failed. Exactly
        /// one of Blob or Name identifies the source: Blob for received looks, Name for rolled
        /// ones.
        /// </summary>
        private sealed class Entry
        {
            public State State;
            public Look Look;
            public string Label;
            public byte[] Blob;
            public string Name;
            /// <summary>
            /// Set by Start and cleared once Pump uploads the result.
            /// </summary>
            public Task<Pixels> Task;
            public double MainMs;
            public int LastBoard;
            public int LastFrame;
            /// <summary>
            /// Copied from the unpacked parts in Start and onto the Look at upload; rolled looks
            /// keep it empty.
            /// </summary>
            public string Outfit = "";
        }

        /// <summary>
        /// Worker output passed to Upload: Colour[map][mip] and Pairs[pair][mip], each holding the
        /// mip chain of one map.
        /// </summary>
        private sealed class Pixels
        {
            public double WorkerMs;
            public readonly Color32[][][] Colour = new Color32[6][][];
            public readonly byte[][][] Pairs = new byte[4][][];
        }

        private enum State
        {
            Queued,
            Working,
            Ready,
            Failed
        }
    }
}
