using System;
using System.Collections.Generic;

namespace ALLATRO.Sim
{
    /// <summary>
    /// The bot name pool.
    /// </summary>
    public static class BotNames
    {
        /// <summary>The full pool, in pick order.</summary>
        public static readonly string[] All =
        {
            "Alex", "Sam", "Kai", "Remy", "Noor", "Ari", "Jun", "Sky", "Rin", "Lee",
            "Ash", "Bo", "Cas", "Dev", "Eli", "Fen", "Gale", "Hal", "Ira", "Jay",
            "Kim", "Lin", "Max", "Nat", "Oli", "Pat", "Quin", "Ray", "Sol", "Tam",
            "Uli", "Val", "Wen", "Xan", "Yu", "Zed", "Ren", "Mika", "Nico", "Robin",
            "Sasha", "Tobi", "Yael", "Jules", "Kit", "Lior", "Mo", "Nell", "Onyx", "Pax",
            "Reese", "Shay", "Teo", "Umi", "Vic", "Wren", "Yuki", "Zia", "Blair", "Coby",
            "Dana", "Emery", "Finn", "Gray",
        };

        /// <summary>
        /// True when 'name' is one of the pool names.
        /// </summary>
        public static bool IsPoolName(string name)
        {
            return Array.IndexOf(All, name) >= 0;
        }

        /// <summary>
        /// A random pool name not already taken, else Guest NNN.
        /// 'taken' null means nobody's taken yet.
        /// </summary>
        public static string Draw(System.Random rng, ICollection<string> taken)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            // Count the pool entries not already taken.
            int freeCount = 0;
            for (int i = 0; i < All.Length; i++)
            {
                if (taken == null || !taken.Contains(All[i])) freeCount++;
            }
            if (freeCount == 0) return "Guest" + rng.Next(100, 1000);
            int pick = rng.Next(freeCount);
            for (int i = 0; i < All.Length; i++)
            {
                if (taken != null && taken.Contains(All[i])) continue;
                if (pick == 0) return All[i];
                pick--;
            }
            return All[0]; // unreachable
        }
    }
}
