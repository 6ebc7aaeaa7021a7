/*
 * Tracks, for the angular velocity and duration thresholds, the tightest known bounds between the
 * value that over-detects bends and the value that detects none, so a caller can bisect between
 * them. Update takes one trial's outcome at a time and only ever narrows a bound. Counts that are
 * neither zero nor excessive change nothing. HasAngVelBracket or HasDurationBracket must be true
 * before calling the matching bisect method, because those methods dereference both bounds.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// All four bounds start null and only Update sets them.
    /// </summary>
    public class BendAdjustmentBracket
    {
        // ==================== 角速度範囲 ====================

        /// <summary>
        /// 角速度範囲：過検出された閾値の最大値
        /// </summary>
        public double? OverDetectAngVel { get; private set; }

        /// <summary>
        /// 角速度範囲：未検出が発生した閾値の最小値
        /// </summary>
        public double? UnderDetectAngVel { get; private set; }

        // ==================== 持続時間範囲 ====================

        /// <summary>
        /// 持続時間範囲：過検出された閾値の最大値
        /// </summary>
        public double? OverDetectDuration { get; private set; }

        /// <summary>
        /// 持続時間範囲：未検出が発生した閾値の最小値
        /// </summary>
        public double? UnderDetectDuration { get; private set; }

        // ==================== 判定メソッド ====================

        /// <summary>
        /// 角速度の範囲が有効かどうか（過検出 < 未検出）
        /// </summary>
        public bool HasAngVelBracket =>
            OverDetectAngVel.HasValue && UnderDetectAngVel.HasValue &&
            OverDetectAngVel.Value < UnderDetectAngVel.Value;

        /// <summary>
        /// 持続時間の範囲が有効かどうか（過検出 < 未検出）
        /// </summary>
        public bool HasDurationBracket =>
            OverDetectDuration.HasValue && UnderDetectDuration.HasValue &&
            OverDetectDuration.Value < UnderDetectDuration.Value;

        /// <summary>
        /// 角速度の二分探索点を算出
        /// </summary>
        public double GetBisectedAngVel() => (OverDetectAngVel!.Value + UnderDetectAngVel!.Value) / 2.0;

        /// <summary>
        /// 持続時間の二分探索点を算出
        /// </summary>
        public double GetBisectedDuration() => (OverDetectDuration!.Value + UnderDetectDuration!.Value) / 2.0;

        /// <summary>
        /// 頭振り検出数に応じて角速度と持続時間の範囲を更新
        /// </summary>
        /// <param name="bendCount">検出された頭振り数</param>
        /// <param name="dataDuration">分析対象のデータ時間</param>
        /// <param name="angVel">使用した角速度閾値</param>
        /// <param name="duration">使用した持続時間閾値</param>
        public void Update(int bendCount, TimeSpan dataDuration, double angVel, double duration)
        {
            // The 0.1-hour floor stops zero-length data from dividing by zero and caps the rate on
            // short data; for example, 3 bends over 3 minutes gives 3 / 0.1 = 30 per hour rather
            // than 60.
            var hours = Math.Max(0.1, dataDuration.TotalHours);
            // For example, 250 bends in 24 h is about 10.4 per hour but still exceeds the 200
            // total, so it counts as over-detection, while 100 bends in 24 h leaves every bound
            // unchanged.
            var countPerHour = bendCount / hours;

            // Zero is tested first, so an empty result can never fall into the over-detection
            // branch.
            if (bendCount == 0)
            {
                // 未検出：閾値が高すぎると判断
                UnderDetectAngVel = UnderDetectAngVel == null
                    ? angVel : Math.Min(UnderDetectAngVel.Value, angVel);
                // Min keeps the lowest threshold that found nothing, so this bound can only move
                // down.
                UnderDetectDuration = UnderDetectDuration == null
                    ? duration : Math.Min(UnderDetectDuration.Value, duration);
            }
            else if (bendCount > 200 || countPerHour > 20)
            {
                // 過検出：閾値が低すぎると判断
                OverDetectAngVel = OverDetectAngVel == null
                    ? angVel : Math.Max(OverDetectAngVel.Value, angVel);
                // Max keeps the highest threshold that still over-fired, so this bound can only
                // move up.
                OverDetectDuration = OverDetectDuration == null
                    ? duration : Math.Max(OverDetectDuration.Value, duration);
            }
        }

        /// <summary>
        /// A valid bracket prints its range and midpoint; otherwise each bound prints alone, with
        /// "-" when unset.
        /// </summary>
        public override string ToString()
        {
            // 角速度範囲の表示
            var angVelRange = HasAngVelBracket
                ? $"AV[{OverDetectAngVel:F1}..{UnderDetectAngVel:F1}]→{GetBisectedAngVel():F1}"
                : $"AV(over={OverDetectAngVel?.ToString("F1") ?? "-"}, under={UnderDetectAngVel?.ToString("F1") ?? "-"})";

            // 持続時間範囲の表示
            var durationRange = HasDurationBracket
                ? $"Dur[{OverDetectDuration:F2}..{UnderDetectDuration:F2}]→{GetBisectedDuration():F2}"
                : $"Dur(over={OverDetectDuration?.ToString("F2") ?? "-"}, under={UnderDetectDuration?.ToString("F2") ?? "-"})";

            return $"{angVelRange} | {durationRange}";
        }
    }
}
