using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// A cross-machine check on what the workshop does with a seed: one hash per roster name over the exact
    /// paint and finish bytes its bot wears, folded into a single code so two machines can compare looks.
    /// </summary>
    public static class DyeLookCheck
    {
        /// <summary>The name the check always includes.</summary>
        public const string Ringer = "Draletro Boom";

        /// <summary>The roster the check wears: <see cref="Ringer"/> plus <see cref="Bots"/> draws from this seed.</summary>
        public const int BotSeed = 12345;
        public const int Bots = 8;

        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        private static Task<string> _task;

        /// <summary>The finished checksum, or null while it is still computing.</summary>
        public static string Code { get { return _task != null && _task.Status == TaskStatus.RanToCompletion ? _task.Result : null; } }

        /// <summary>The names the check rolls, Ringer included.</summary>
        public static List<string> Names()
        {
            var rng = new System.Random(BotSeed);
            var names = new List<string>();
            for (int i = 0; i < Bots; i++) names.Add(BotNames.Draw(rng, names));
            names.Add(Ringer); // last - it draws nothing, so the draws above are untouched
            return names;
        }

        /// <summary>
        /// Rolls every name on the calling thread, then builds and hashes the looks on a worker task,
        /// logging each name's hash and the final code.
        /// </summary>
        public static void Start()
        {
            if (_task != null) return;

            var zones = DyeStore.Zones;
            var roller = DyeLooks.Roller;
            if (zones == null || roller == null) { _task = Task.FromResult<string>(null); return; }

            var names = Names();
            var rolls = new List<DyeLookRoller.Roll>();
            foreach (var name in names) rolls.Add(roller.RollFor(name));

            _task = Task.Run(() =>
            {
                ulong decisionHash = FnvOffset;
                for (int i = 0; i < names.Count; i++)
                {
                    ulong h = Hash(roller.Build(rolls[i], zones));
                    Debug.Log($"[LookHash] {names[i]} {h:x16}");
                    for (int b = 0; b < 8; b++)
                        decisionHash = (decisionHash ^ (byte)(h >> 8 * b)) * FnvPrime;
                }
                string code = ((uint)(decisionHash ^ (decisionHash >> 32))).ToString("X8");
                Debug.Log($"[LookHash] code {code} ({names.Count} names)");
                return code;
            });
        }

        private static ulong Hash(DyeDocument doc)
        {
            ulong h = FnvOffset;
            foreach (byte b in Encoding.UTF8.GetBytes(doc.SaveText())) h = (h ^ b) * FnvPrime;
            foreach (var c in doc.Brush) { h = (h ^ c.r) * FnvPrime; h = (h ^ c.g) * FnvPrime; h = (h ^ c.b) * FnvPrime; h = (h ^ c.a) * FnvPrime; }
            foreach (byte f in doc.BrushFinish) h = (h ^ f) * FnvPrime;
            return h;
        }
    }
}
