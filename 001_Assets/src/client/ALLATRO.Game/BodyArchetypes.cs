/*
 * Holds a fixed table of five display-only body variants, indexed by id. Each entry gives scale
 * factors plus flags for arms, legs and hopping. Every lookup goes through Get, which clamps the
 * id into range. TryParse turns a key or a number string into an id, and HasZone uses the limb
 * flags to decide which dye zones a variant can show.
 */
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// 体型变体：纯表现层配置，不改模拟。每个位置共享的配置表。
    /// </summary>
    public static class BodyArchetypes
    {
        public const int Standard = 0, Tall = 1, Stout = 2, Legless = 3, Armless = 4, Count = 5;
        /// <summary>
        /// Forwards to the simulation namespace's Sanitize and returns its archetype type rather
        /// than an int.
        /// </summary>
        public static ALLATRO.Sim.BodyArchetype Sanitize(int id) => ALLATRO.Sim.BodyArchetypes.Sanitize(id);

        /// <summary>腿长 / 臂长 / 身体粗 / 球大小 四个缩放倍率，外加有无腿臂、是否跳着走。</summary>
        public sealed class Spec
        {
            public int Id;
            public string Key;
            public string Name;
            public float LegLength;
            public float ArmLength;
            public float Thickness;
            public float Ball;
            public bool Legs = true, Arms = true;
            public bool Hop;
        }

        /// <summary>
        /// The array order must match the id constants, because Get and TryParse use the array
        /// position as the id.
        /// </summary>
        private static readonly Spec[] Specs =
        {
            new Spec { Id = Standard, Key = "standard", Name = "标准 standard", LegLength = 1.3f, ArmLength = 1.2f, Thickness = 1f, Ball = 1f },
            new Spec { Id = Tall, Key = "tall", Name = "高瘦 tall", LegLength = 1.6f, ArmLength = 1.4f, Thickness = 0.8f, Ball = 0.9f },
            new Spec { Id = Stout, Key = "stout", Name = "矮胖 stout", LegLength = 0.8f, ArmLength = 0.9f, Thickness = 1.3f, Ball = 1.15f },
            new Spec { Id = Legless, Key = "legless", Name = "无腿球 legless", LegLength = 1.3f, ArmLength = 0.9f, Thickness = 1f, Ball = 1f, Legs = false, Hop = true },
            new Spec { Id = Armless, Key = "armless", Name = "无臂球 armless", LegLength = 1.3f, ArmLength = 1.2f, Thickness = 1f, Ball = 1f, Arms = false },
        };

        /// <summary>
        /// Clamping means id -3 returns Standard and id 9 returns Armless (Count - 1 = 4), so any
        /// int yields an entry instead of throwing.
        /// </summary>
        public static Spec Get(int id) => Specs[Mathf.Clamp(id, 0, Count - 1)];

        public static string Key(int id) => Get(id).Key;

        public static string Name(int id) => Get(id).Name;

        /// <summary>窄处用的短款：到第一个空格为止（"标准 standard"→"标准"）。</summary>
        public static string ShortName(int id)
        {
            string name = Get(id).Name;
            int space = name.IndexOf(' ');
            // The check requires space > 0, so a name with no space, or one that starts with a
            // space, is returned whole.
            return space > 0 ? name.Substring(0, space) : name;
        }

        /// <summary>按键解析（不分大小写）；认不出 → false（调用方退回标准体型）。</summary>
        public static bool TryParse(string key, out int id)
        {
            id = Standard;
            if (string.IsNullOrEmpty(key)) return false;
            for (int i = 0; i < Specs.Length; i++)
                if (string.Equals(Specs[i].Key, key, System.StringComparison.OrdinalIgnoreCase)) { id = i; return true; }

            // 数字：值就是体型 id。
            if (int.TryParse(key, out int asInt) && asInt >= 0 && asInt < Count) { id = asInt; return true; }
            return false;
        }

        /// <summary>这个体型染得了这一块吗（无腿/无臂时对应的槽不可染，其余照样能染）。</summary>
        public static bool HasZone(int id, Dye.DyeZone zone)
        {
            var spec = Get(id);
            // This relies on the enum order: every zone from armL through gloveR counts as an arm
            // zone, and every zone from legL through sockCuff counts as a leg zone.
            if (zone >= Dye.DyeZone.armL && zone <= Dye.DyeZone.gloveR) return spec.Arms;
            if (zone >= Dye.DyeZone.legL && zone <= Dye.DyeZone.sockCuff) return spec.Legs;
            return true;
        }
    }
}
