/*
 * Holds the maths that fits walk and run cycles to a body and a ground speed. Factor scales the
 * reference clip speeds by leg length relative to MeasuredLeg and by object scale. ByMood
 * interpolates the per-mood reference speeds. Pick then uses both to choose walk or run and a
 * clamped playback rate.
 */
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// 周期步态的全部数学。
    /// </summary>
    public readonly struct DraletroGait
    {
        /// <summary>身厚对应的地面步幅系数：<c>Factor = scale · LeggedPerScale · 腿长 / MeasuredLeg</c>。</summary>
        const float LeggedPerScale = 0.924f;

        /// <summary>常数在此拍板的腿长。</summary>
        public const float MeasuredLeg = 1.3f;

        /// <summary>小于它视为停住，下肢不播。</summary>
        public const float StillBelow = 0.05f;

        /// <summary>换挡滞回，同时是播放速率下限；MaxRate 为上限。</summary>
        public const float MinRate = 0.15f;
        public const float MaxRate = 1.8f;

        /// <summary>BlendTree 参数中两段 Motion 的取值。</summary>
        public const float WalkParam = 1f;
        public const float RunParam = 2.5f;

        // 标准体格下的步速 (units/s) = [Normal, Happy, Sad]
        private static readonly float[] WalkClip = { 1.76f, 2.2f, 1.18f };
        private static readonly float[] RunClip = { 6.21f, 6.23f, 2.2f };

        public readonly float Factor;

        /// <summary>
        /// Example: legLength 1.3 and scale 1 give Factor 0.924; legLength 2.6 gives 1.848.
        /// </summary>
        public DraletroGait(float legLength, float scale) => Factor = scale * LeggedPerScale * legLength / MeasuredLeg;

        public static DraletroGait For(int archetype, float scale) => new(BodyArchetypes.Get(archetype).LegLength, scale);

        // 按心情在相邻两档之间插值。
        static float ByMood(float[] set, float mood)
        {
            // With three entries, mood 1.5 gives i=1 and blends Happy and Sad halfway; walk speed
            // = (2.2+1.18)/2 = 1.69.
            mood = Mathf.Clamp(mood, 0f, set.Length - 1);
            // Capping i at Length-2 keeps i+1 in range, so mood 2 gives i=1 and t=1, which returns
            // set[2].
            int i = Mathf.Min((int)mood, set.Length - 2);
            return Mathf.Lerp(set[i], set[i + 1], mood - i);
        }

        /// <summary>状态机里 Walk / WalkHappy / WalkSad / Run 在标准体格下的步速，乘上本体系数。</summary>
        public float Natural(bool run, float mood) => ByMood(run ? RunClip : WalkClip, mood) * Factor;

        /// <summary>只取 Normal 一档的步速。</summary>
        public float LeggedNatural(bool run) => (run ? RunClip[0] : WalkClip[0]) * Factor;

        /// <summary>剪辑的平均前向平移速度，乘上本体系数。</summary>
        public float ClipSpeed(AnimationClip clip) => clip != null ? clip.averageSpeed.z * Factor : 0;

        /// <summary>
        /// 按对数距离选离地面速度更近的一档（带 ±MinRate 滞回），
        /// 播放速率 = 地面速度 / 该档步速，限制在 [MinRate, MaxRate]。
        /// </summary>
        public void Pick(float speed, float mood, ref bool run, out float param, out float rate)
        {
            // Near-still speeds leave run unchanged and report the neutral rate of 1.
            if (speed < StillBelow) { param = 0f; rate = 1f; return; }
            float w = Natural(false, mood), r = Natural(true, mood);
            // Log distance treats ratios evenly: twice the walk speed counts as far as half of it.
            float dw = Mathf.Abs(Mathf.Log(speed / w)), dr = Mathf.Abs(Mathf.Log(speed / r));
            // Example with Factor 1 and mood 0 (w=1.76, r=6.21), walking at speed 3.3: dw≈0.629
            // and dr≈0.632. Since 0.632 is not below 0.479, the gait stays walking, and the rate
            // 1.875 is clamped to 1.8.
            run = run ? dr < dw + MinRate : dr < dw - MinRate;
            param = run ? RunParam : WalkParam;
            rate = Mathf.Clamp(speed / (run ? r : w), MinRate, MaxRate);
        }
    }
}
