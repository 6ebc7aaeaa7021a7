/*
 * Scores the weld and bend detections of one analysis run, then derives adjusted detector settings
 * from that score. Evaluate combines weld-quality, regional speed-consistency, weld-gap and
 * stoppage checks into a weld score, and zone- or rate-based checks into a bend score. It records
 * issue strings and regional under/over-detection fractions on an AutoTuneEvaluation.
 * ComputeAdjustments reads that evaluation, copies the config, and steps weld and bend settings in
 * the indicated direction, with steps damped by an iteration number. ClassifyOutcome,
 * BuildSummary, MergeBestConfigs and PatchExportOptions turn final scores and settings into a
 * quality tier, a text summary, a merged config and export options, and diagnostics go to the
 * console throughout.
 */
using PigViewAnalytics.Core.Settings;
using System.Text.Json;

namespace PigViewAnalytics.Core.Analysis
{
    public static class AnalysisAutoTuner
    {
        public const int DefaultMaxIterations = 20;
        public const int FixedSpeedSmoothingWindowSize = 51;
        /// <summary>
        /// Score thresholds for acceptance and for ClassifyOutcome; the challenging pair replaces
        /// the normal pair when the data is flagged difficult. Several are also reused as plain
        /// numbers elsewhere: 0.70 is the window CV cutoff and the top bad-window tier in
        /// EvaluateRegionalConsistency, 0.40 is its middle tier, and 0.30 is the weld severity
        /// floor, the regional boost factor and the under-detection level that selects the largest
        /// peak-threshold base. Changing one moves those too.
        /// </summary>
        private const double GoodScoreThreshold = 0.70;
        private const double BestEffortScoreThreshold = 0.40;
        private const double ChallengingGoodScoreThreshold = 0.55;
        private const double ChallengingBestEffortScoreThreshold = 0.30;
        /// <summary>
        /// Base step sizes and clamp ranges for bend settings; ApplyBendStep scales the duration
        /// and angular-velocity steps by severity times damping, and the clamps keep minimum bend
        /// duration within 0.2–5.0 s and the angular velocity threshold within 3–20. The 20.0
        /// maximum also serves as the floor for the recommended stoppage duration.
        /// </summary>
        private const double BendAngleBaseStep = 10.0;
        private const double BendAngularVelocityBaseStep = 5.0;
        private const double BendGyroCutoffBaseStep = 1.0;
        private const double BendDurationBaseStep = 0.5;
        private const double BendAngleMin = 5.0;
        private const double BendAngleMax = 45.0;
        private const double BendAngularVelocityMin = 3.0;
        private const double BendAngularVelocityMax = 20.0;
        private const double BendGyroCutoffMin = 0.5;
        private const double BendGyroCutoffMax = 4.0;
        private const double BendDurationMin = 0.2;
        private const double BendDurationMax = 5.0;
        private const double MidRunDensityAcceptable = 1.0;
        private const double MidRunDensityMild = 3.0;
        /// <summary>
        /// Fewer than three bends across the launch and receive zones counts as unhealthy ends in
        /// both bend scoring and bend adjustment.
        /// </summary>
        private const double EndZoneHealthyMinBends = 3.0;
        /// <summary>
        /// Weld step sizes and clamp ranges used by ApplyWeldParameterChanges. The threshold
        /// multiplier moves additively within 2–8, the peak threshold multiplicatively within
        /// 0.08–15, and the minimum interval additively within bounds that may widen with the
        /// expected weld interval. The 39 maximum is the gas high-pass cutoff, and the 15 peak
        /// maximum doubles as the non-gas cutoff.
        /// </summary>
        private const double WeldThresholdMultiplierBaseStep = 1.5;
        private const double WeldPeakThresholdBaseMultiplier = 1.5;
        private const double WeldHighPassBaseStep = 7.0;
        private const double WeldMinIntervalBaseStep = 0.5;
        private const double WeldThresholdMultiplierMin = 2.0;
        private const double WeldThresholdMultiplierMax = 8.0;
        private const double WeldPeakThresholdMin = 0.08;
        private const double WeldPeakThresholdMax = 15.0;
        private const double WeldHighPassMin = 5.0;
        private const double WeldHighPassMax = 39.0;
        private const double WeldMinIntervalMin = 0.8;
        private const double WeldMinIntervalMax = 5.0;
        /// <summary>
        /// Both the regional speed check and the weld-gap check split time into ten equal windows,
        /// and FormatWindowRange labels with the same count. The 2.5 dense threshold is reused as
        /// the stoppage interval multiplier and as the most aggressive peak-threshold base.
        /// </summary>
        private const int RegionalWindowCount = 10;
        private const double SparseWindowThreshold = 0.5;
        private const double DenseWindowThreshold = 2.5;

        #region Data Difficulty Assessment

        /// <summary>
        /// Only loose mounting marks the data as challenging, which later lowers the score
        /// thresholds. A null mounting is read as the enum's default value. Any medium other than
        /// gas, including null, is labeled liquid in the message. Secure mounting in a liquid line,
        /// and other combinations not listed, return not challenging with an empty reason.
        /// </summary>
        public static (bool isChallenging, string reason) AssessDataDifficulty(
            PipelineMedium? medium, DeviceMountingType? mounting)
        {
            if (mounting.GetValueOrDefault() == DeviceMountingType.Loose)
            {
                var mediumLabel = medium == PipelineMedium.Gas ? "gas" : "liquid";
                return (true, $"Loose device mounting in {mediumLabel} pipeline — expect elevated vibration and shock from device movement.");
            }

            if (mounting.GetValueOrDefault() == DeviceMountingType.Unknown)
            {
                return (false, "Unknown mounting — using secure mount defaults. Results may need review if device was loosely loaded.");
            }

            if (medium == PipelineMedium.Gas &&
                mounting == DeviceMountingType.SecurelyMounted)
            {
                return (false, "Gas pipeline with secure mount — moderate vibration expected.");
            }

            return (false, "");
        }

        #endregion

        #region Stoppage Duration Tuning

        /// <summary>
        /// Derives a minimum stoppage duration from typical weld spacing: 2.5 times the median
        /// interval between consecutive welds, never below 20 s, rounded to whole seconds. Returns
        /// null with fewer than three welds or fewer than three usable intervals. Example:
        /// intervals 10, 12, 14, 30 s give a median at index 2 of 14 s and a result of 35 s; a 5 s
        /// median gives 12.5 s, which the floor lifts to 20 s.
        /// </summary>
        public static double? ComputeRecommendedStoppageDuration(ReportData report)
        {
            var welds = report.WeldDetectionResult?.Welds;
            if (welds == null || welds.Count < 3)
                return null;

            // Sorting by time is needed because intervals are taken between neighbours; duplicate
            // timestamps give zero intervals, which the next filter drops.
            var sorted = welds.OrderBy(w => w.Timestamp).ToList();
            var intervals = new List<double>();

            for (int i = 1; i < sorted.Count; i++)
            {
                double intervalSeconds = (sorted[i].Timestamp - sorted[i - 1].Timestamp).TotalSeconds;
                // Zero, negative, and 600 s or longer intervals are excluded so coincident
                // detections and long pauses do not pull the median.
                if (intervalSeconds > 0 && intervalSeconds < 600)
                    intervals.Add(intervalSeconds);
            }

            if (intervals.Count < 3)
                return null;

            intervals.Sort();
            // With an even count this takes the upper of the two middle values rather than
            // averaging them.
            double medianInterval = intervals[intervals.Count / 2];

            double recommendedMinDuration = Math.Max(
                BendAngularVelocityMax,
                medianInterval * DenseWindowThreshold);

            Console.WriteLine(
                $"[AUTO-TUNE] Stoppage duration from weld intervals: " +
                $"median={medianInterval:F1}s, recommended MinDuration={recommendedMinDuration:F0}s " +
                $"(from {intervals.Count} intervals, range {intervals.First():F1}–{intervals.Last():F1}s)");

            // Math.Round with no mode rounds halves to even, so 32.5 becomes 32.
            return Math.Round(recommendedMinDuration, 0);
        }

        #endregion

        #region Evaluation

        /// <summary>
        /// Produces a weld score and bend score in 0–1, their minimum as the overall score, and
        /// acceptability flags; a disabled analysis scores 1.0 and is acceptable so it never holds
        /// back the other. The evaluation also carries regional under- and over-detection fractions
        /// and stoppage figures that ComputeAdjustments later reads to choose direction and
        /// severity.
        /// </summary>
        public static AutoTuneEvaluation Evaluate(
            ReportData report,
            AnalysisConfigSettings config,
            double? expectedSpeedMph = null,
            double? pipelineLengthMiles = null,
            double? expectedJointLengthFeet = null,
            bool isChallenging = false)
        {
            var eval = new AutoTuneEvaluation();
            var issues = eval.Issues;

            eval.WeldAnalysisEnabled = config.IncludeWeldAnalysis;
            eval.BendAnalysisEnabled = config.IncludeBendAnalysis;

            if (config.IncludeWeldAnalysis)
            {
                var weldScore = EvaluateWeldQuality(report, config, expectedSpeedMph, pipelineLengthMiles, expectedJointLengthFeet, issues);
                // Order matters: the regional speed check assigns the regional fractions outright,
                // and the gap check that follows can only raise the under-detection fraction, so
                // swapping them would let the speed result overwrite gap findings.
                eval.SpeedProfileScore = EvaluateRawSpeedQuality(report, config, expectedSpeedMph, issues, eval);
                double gapPenalty = EvaluateWeldGaps(report, issues, eval);
                // Blends 60% weld quality with 40% speed consistency, then subtracts the gap
                // penalty. Example: weld 0.8, speed 0.75 and gap penalty 0.15 give 0.48 + 0.30 −
                // 0.15 = 0.63.
                eval.WeldScore = Math.Clamp(weldScore * 0.6 + eval.SpeedProfileScore * 0.4 - gapPenalty, 0.0, 1.0);
                // With no welds the score is forced to zero and the whole run is treated as
                // under-detected, overriding whatever the blend produced.
                if (report.WeldCount == 0)
                {
                    eval.WeldScore = 0.0;
                    eval.RegionalUnderDetectionFraction = Math.Max(eval.RegionalUnderDetectionFraction, 1.0);
                }

                // Excessive mid-run stoppages are a strong signal of severe weld under-detection.
                // Many false stoppages get classified as actual stoppages even though they are regions
                // of no welds, non-uniform speed just before/throughout a weld interval, or dropout of signal
                int midRunStoppages = report.Stoppages.Count(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed);
                // Only undismissed entries classified as actual stoppages are counted.
                eval.MidRunStoppageCount = midRunStoppages;

                // The 0.1-hour floor keeps very short or zero-length runs from dividing by zero or
                // inflating the rate.
                double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
                double stoppagesPerHour = midRunStoppages / runHours;

                // Severe tier: above 30 stoppages or 8 per hour, the penalty is capped at 0.50 and
                // under-detection raised to at least 0.5. Example: 40 stoppages in 4 h (10/hr)
                // gives min(0.50, 0.40 + 0.30) = 0.50.
                if (midRunStoppages > 30 || stoppagesPerHour > 8.0)
                {
                    eval.HasExcessiveStoppages = true;
                    double severityPenalty = Math.Min(0.50, midRunStoppages * 0.01 + stoppagesPerHour * 0.03);
                    eval.WeldScore = Math.Clamp(eval.WeldScore - severityPenalty, 0.0, 1.0);
                    eval.RegionalUnderDetectionFraction = Math.Max(eval.RegionalUnderDetectionFraction, 0.5);
                    issues.Add($"Excessive stoppages ({midRunStoppages} mid-run, {stoppagesPerHour:F1}/hr) — very likely severe weld under-detection");
                    Console.WriteLine($"[AUTO-TUNE] Excessive stoppages: {midRunStoppages} ({stoppagesPerHour:F1}/hr) — penalizing weld score by {severityPenalty:F2}");
                }
                else if (midRunStoppages > 10 || stoppagesPerHour > 3.0)
                {
                    // Milder tier: above 10 stoppages or 3 per hour, the penalty caps at 0.30 and
                    // under-detection is raised to at least 0.25. Example: 12 in 6 h (2/hr) gives
                    // 0.096 + 0.04 = 0.136.
                    eval.HasExcessiveStoppages = true;
                    double severityPenalty = Math.Min(0.30, midRunStoppages * 0.008 + stoppagesPerHour * 0.02);
                    eval.WeldScore = Math.Clamp(eval.WeldScore - severityPenalty, 0.0, 1.0);
                    eval.RegionalUnderDetectionFraction = Math.Max(eval.RegionalUnderDetectionFraction, 0.25);
                    issues.Add($"High stoppage count ({midRunStoppages} mid-run, {stoppagesPerHour:F1}/hr) — likely under-detecting welds");
                    Console.WriteLine($"[AUTO-TUNE] High stoppages: {midRunStoppages} ({stoppagesPerHour:F1}/hr) — penalizing weld score by {severityPenalty:F2}");
                }
                else
                {
                    eval.HasExcessiveStoppages = false;
                }

                // Any nonzero regional fraction, whether set by the speed check, the gap check,
                // zero welds or stoppages, blocks weld acceptance regardless of the score.
                bool hasRegionalIssue = eval.RegionalUnderDetectionFraction > 0 || eval.RegionalOverDetectionFraction > 0;
                double goodScoreThreshold = isChallenging ? ChallengingGoodScoreThreshold : GoodScoreThreshold;
                eval.WeldIsAcceptable = eval.WeldScore >= goodScoreThreshold && !hasRegionalIssue && !eval.HasExcessiveStoppages;
            }
            else
            {
                eval.WeldScore = 1.0;
                eval.WeldIsAcceptable = true;
            }

            if (config.IncludeBendAnalysis)
            {
                // Bend acceptance depends only on the score; unlike welds, no regional or stoppage
                // condition applies.
                eval.BendScore = EvaluateBendQuality(report, config, issues);
                double bendGoodThreshold = isChallenging ? ChallengingGoodScoreThreshold : GoodScoreThreshold;
                eval.BendIsAcceptable = eval.BendScore >= bendGoodThreshold;
            }
            else
            {
                eval.BendScore = 1.0;
                eval.BendIsAcceptable = true;
            }

            // The overall score is the weaker of the two, so one poor analysis caps the result.
            eval.OverallScore = Math.Min(eval.WeldScore, eval.BendScore);
            eval.IsAcceptable = eval.WeldIsAcceptable && eval.BendIsAcceptable;

            return eval;
        }

        /// <summary>
        /// Starts at 1.0 and subtracts penalties for a speed ratio far from expected and a weld
        /// count far from the expected count. When detection quality figures are present, it then
        /// penalizes erratic spacing and blends 60/40 with the detector's own quality score. Zero
        /// welds score 0.0 immediately.
        /// </summary>
        private static double EvaluateWeldQuality(
            ReportData report,
            AnalysisConfigSettings config,
            double? expectedSpeedMph,
            double? pipelineLengthMiles,
            double? expectedJointLengthFeet,
            List<string> issues)
        {
            if (report.WeldCount == 0)
            {
                issues.Add("No welds detected");
                return 0.0;
            }

            double score = 1.0;
            double? avgSpeedMph = report.SpeedProfile?.AverageSpeedMph;

            WeldDetectionQuality freqDomainQuality = report.WeldDetectionResult?.Quality;

            if (expectedSpeedMph.HasValue && expectedSpeedMph > 0 && avgSpeedMph.HasValue && avgSpeedMph > 0)
            {
                // Ratio of detected to expected average speed; a higher detected speed is read as
                // over-detection.
                double speedRatio = avgSpeedMph.Value / expectedSpeedMph.Value;
                if (speedRatio > 3.0)
                {
                    // The penalty grows with the ratio, capped at 0.5; ratio 4.0 subtracts (4.0 −
                    // 1.5) × 0.15 = 0.375.
                    score -= Math.Min(0.5, (speedRatio - 1.5) * 0.15);
                    issues.Add($"Detected speed {avgSpeedMph:F1}mph is {speedRatio:F1}× expected ({expectedSpeedMph:F1}mph) — likely over-detecting (false welds)");
                }
                else if (speedRatio < 0.33)
                {
                    // Mirrors the high case using the inverted ratio; ratio 0.25 inverts to 4.0
                    // and also subtracts 0.375.
                    score -= Math.Min(0.5, (1.0 / speedRatio - 1.5) * 0.15);
                    issues.Add($"Detected speed {avgSpeedMph:F1}mph is {1.0 / speedRatio:F1}× lower than expected — likely under-detecting (missing welds)");
                }
                else if (speedRatio > 1.5 || speedRatio < 0.67)
                {
                    // Ratios between the severe bands and the ideal 0.67–1.5 band take a flat
                    // 0.15.
                    score -= 0.15;
                    issues.Add($"Speed ratio {speedRatio:F2} outside ideal range (0.67–1.5)");
                }
            }

            if (pipelineLengthMiles.HasValue && expectedJointLengthFeet.HasValue && expectedJointLengthFeet > 0)
            {
                // Holds an expected weld count, pipeline length in feet divided by joint length;
                // 10 miles with 40 ft joints gives 1320.
                double expectedWeldSpacingFromCount = pipelineLengthMiles.Value * 5280.0 / expectedJointLengthFeet.Value;
                double weldCountRatio = report.WeldCount / expectedWeldSpacingFromCount;
                // Counts below half or above double the expected count take a flat 0.20.
                if (weldCountRatio > 2.0 || weldCountRatio < 0.5)
                {
                    score -= 0.20;
                    issues.Add($"Weld count {report.WeldCount} vs expected ~{expectedWeldSpacingFromCount:F0} (ratio {weldCountRatio:F2})");
                }
            }

            if (freqDomainQuality != null)
            {
                if (freqDomainQuality.IntervalCV > 0.60)
                {
                    // A coefficient of variation above 0.60 is penalized from a 0.30 baseline,
                    // capped at 0.30; CV 0.90 subtracts 0.24.
                    score -= Math.Min(0.30, (freqDomainQuality.IntervalCV - 0.30) * 0.40);
                    issues.Add($"Weld interval CV={freqDomainQuality.IntervalCV:F2} — erratic spacing");
                }
                // The blend applies whenever quality figures exist, so a high detector score can
                // lift a penalized score and a low one can pull a clean score down; 1.0 with a 0.5
                // detector score becomes 0.80.
                score = score * 0.6 + freqDomainQuality.OverallQualityScore * 0.4;
            }

            return Math.Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Zero bends and extreme counts (over 200, or over 20 per hour) score 0.0 outright.
        /// Otherwise bends are split into launch, mid-run and receive zones by distance, and
        /// without a usable distance the rate-based simple check is used instead. Mid-run density
        /// and end-zone counts then subtract penalties from 1.0.
        /// </summary>
        private static double EvaluateBendQuality(
            ReportData report,
            AnalysisConfigSettings config,
            List<string> issues)
        {
            if (report.BendCount == 0)
            {
                issues.Add("0 bends detected — very likely under-detecting");
                return 0.0;
            }

            double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
            double bendsPerHour = report.BendCount / runHours;

            if (report.BendCount > 200 || bendsPerHour > 20)
            {
                issues.Add($"Extreme over-detection: {report.BendCount} bends ({bendsPerHour:F0}/hr) — aggressive tightening required");
                return 0.0;
            }

            var zoneResult = ClassifyBendsByZone(report);
            int launchCount = zoneResult.launchCount;
            int midCount = zoneResult.midCount;
            int receiveCount = zoneResult.receiveCount;
            double totalDistMiles = zoneResult.totalDistMiles;

            if (totalDistMiles <= 0)
            {
                return EvaluateBendQualitySimple(report, issues);
            }

            double score = 1.0;
            int endBendCount = launchCount + receiveCount;
            // Mid-run length removes both end zones, each the smaller of 2 miles and 15% of the
            // run; 20 miles leaves 16, and the 0.1-mile floor prevents division by zero on tiny
            // runs.
            double estimatedMidRunMiles = Math.Max(0.1, totalDistMiles - (2 * Math.Min(2.0, totalDistMiles * 0.15)));
            double midRunBendsPerMile = midCount / estimatedMidRunMiles;

            // Example: 24 mid-run bends over 16 miles is 1.5 per mile, subtracting 0.15; above 5
            // per mile subtracts 0.50.
            if (midRunBendsPerMile > 5.0)
            {
                score -= 0.50;
                issues.Add($"Mid-run: {midCount} bends ({midRunBendsPerMile:F1}/mi) — almost certainly false positives");
            }
            else if (midRunBendsPerMile > 3.0)
            {
                score -= 0.30;
                issues.Add($"Mid-run: {midCount} bends ({midRunBendsPerMile:F1}/mi) — likely false positives");
            }
            else if (midRunBendsPerMile > 1.0)
            {
                score -= 0.15;
                issues.Add($"Mid-run: {midCount} bends ({midRunBendsPerMile:F1}/mi) — may include false positives");
            }

            // End-zone penalties only apply to runs longer than 2 miles.
            if (endBendCount == 0 && totalDistMiles > 2.0)
            {
                score -= 0.30;
                issues.Add($"No bends at pipeline ends (launch: {launchCount}, receive: {receiveCount}) — likely under-detecting");
            }
            else if (endBendCount < EndZoneHealthyMinBends && totalDistMiles > 2.0)
            {
                score -= 0.15;
                issues.Add($"Few bends at ends (launch: {launchCount}, receive: {receiveCount}) — may be under-detecting");
            }

            return Math.Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Used when distance is unavailable, judging bends purely by hourly rate. Above 10 per
        /// hour subtracts 0.40, above 5 subtracts 0.20, and 5 or fewer scores 1.0. Zero and extreme
        /// counts give 0.0 as in the zone-based path.
        /// </summary>
        private static double EvaluateBendQualitySimple(ReportData report, List<string> issues)
        {
            if (report.BendCount == 0)
            {
                issues.Add("0 bends detected — very likely under-detecting");
                return 0.0;
            }

            double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
            double bendsPerHour = report.BendCount / runHours;

            if (report.BendCount > 200 || bendsPerHour > 20)
            {
                issues.Add($"Extreme over-detection: {report.BendCount} bends ({bendsPerHour:F0}/hr) — aggressive tightening required");
                return 0.0;
            }

            double score = 1.0;

            if (bendsPerHour > 10)
            {
                score -= 0.40;
                issues.Add($"High bend rate: {bendsPerHour:F0}/hr — likely many false positives");
            }
            else if (bendsPerHour > 5)
            {
                score -= 0.20;
                issues.Add($"Elevated bend rate: {bendsPerHour:F0}/hr — may include false positives");
            }

            return Math.Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Returns a neutral 0.5 with fewer than five speed segments. Otherwise it turns the
        /// regional penalty into a score as 1 − penalty, so penalties of 0.25–0.60 give 0.75–0.40
        /// and a clean run gives 1.0. Passing eval lets the regional check record under- and
        /// over-detection fractions.
        /// </summary>
        private static double EvaluateRawSpeedQuality(
            ReportData report,
            AnalysisConfigSettings config,
            double? expectedSpeedMph,
            List<string> issues,
            AutoTuneEvaluation eval = null)
        {
            var segments = report.SpeedProfile?.SpeedSegments;
            if (segments == null || segments.Count < 5)
                return 0.5;

            // Uses mph values if any segment has a positive mph, otherwise relative speed for
            // every window.
            bool hasMphValues = segments.Any(s => s.SpeedMph is > 0);

            var score = EvaluateRegionalConsistency(
                segments, report.DataStartTime, report.DataEndTime,
                expectedSpeedMph, hasMphValues, issues, eval);

            return Math.Clamp(1.0 - score, 0.0, 1.0);
        }

        /// <summary>
        /// Checks for large temporal gaps between consecutive detected welds.
        /// When weld detection misses or spaces welds irregularly, there will be unusually
        /// long gaps between welds in the middle of the run — a clear signal of under-detection
        /// in that time region.
        /// </summary>
        private static double EvaluateWeldGaps(
            ReportData report,
            List<string> issues,
            AutoTuneEvaluation eval)
        {
            var welds = report.WeldDetectionResult?.Welds;
            if (welds == null || welds.Count < 3)
                return 0.0;

            var runStart = report.DataStartTime;
            var runDuration = report.DataEndTime - runStart;
            // Runs under 10 minutes, and weld spans under 5 minutes, add no penalty because ten
            // windows would be too short to judge.
            if (runDuration.TotalMinutes < 10)
                return 0.0;

            var sortedWelds = welds.OrderBy(w => w.Timestamp).ToList();
            var firstWeldTime = sortedWelds.First().Timestamp;
            var lastWeldTime = sortedWelds.Last().Timestamp;
            var weldSpan = lastWeldTime - firstWeldTime;

            if (weldSpan.TotalMinutes < 5)
                return 0.0;

            // Use 10 time windows across the weld detection span to find large gaps
            var windowDuration = TimeSpan.FromTicks(weldSpan.Ticks / RegionalWindowCount);
            // Windows span from the first to the last weld rather than the whole run, so quiet
            // stretches before the first or after the last weld are not counted as gaps.
            var welds10 = new int[RegionalWindowCount];

            foreach (var weld in sortedWelds)
            {
                // Window length is truncated, so the last weld lands at index 10 or beyond;
                // indexes are clamped into 0–9.
                int w = (int)((weld.Timestamp - firstWeldTime).Ticks / windowDuration.Ticks);
                if (w >= RegionalWindowCount) w = RegionalWindowCount - 1;
                if (w < 0) w = 0;
                welds10[w]++;
            }

            var sortedCounts = welds10.OrderBy(c => c).ToArray();
            // The median is the sixth-smallest count; a floor of 1 keeps the sparse test
            // meaningful when most windows are empty.
            double medianCount = sortedCounts[RegionalWindowCount / 2];
            if (medianCount < 1) medianCount = 1;

            int emptyWindows = welds10.Count(c => c == 0);
            // Sparse means nonzero but under 20% of the median. Example: counts 12, 10, 0, 3, 11,
            // 9, 14, 1, 10, 12 have median 10, so the window with 1 is sparse, the one with 0 is
            // empty, and the gap fraction is 0.2.
            int sparseWindows = welds10.Count(c => c > 0 && c < medianCount * 0.2);
            int gapWindows = emptyWindows + sparseWindows;

            Console.WriteLine($"[WELD-GAP] Weld span: {firstWeldTime:HH:mm:ss} to {lastWeldTime:HH:mm:ss} ({weldSpan.TotalMinutes:F0}min)");
            for (int w = 0; w < RegionalWindowCount; w++)
            {
                Console.WriteLine($"[WELD-GAP]   Window {w} ({FormatWindowRange(w)}): {welds10[w]} welds");
            }
            Console.WriteLine($"[WELD-GAP] Median={medianCount:F0}, empty={emptyWindows}, sparse={sparseWindows}, gap={gapWindows}/{RegionalWindowCount}");

            if (gapWindows == 0)
                return 0.0;

            double gapFraction = gapWindows / (double)RegionalWindowCount;
            if (eval != null)
            {
                // Upgrade RegionalUnderDetectionFraction to reflect weld gaps.
                // Only update if the gap fraction is higher — don't downgrade what speed found.
                double newFraction = gapFraction;
                if (newFraction > eval.RegionalUnderDetectionFraction)
                {
                    Console.WriteLine($"[WELD-GAP] Upgrading RegionalUnderDetection from {eval.RegionalUnderDetectionFraction:F2} " +
                        $"to {newFraction:F2} based on weld gap analysis");
                    eval.RegionalUnderDetectionFraction = newFraction;
                }
            }

            double gapPenalty;
            // Penalty tiers: half or more of the windows gapped gives 0.50, 30% or more gives
            // 0.40, and 10% or more gives 0.30. The example above with fraction 0.2 returns 0.30.
            if (gapFraction >= 0.5)
            {
                gapPenalty = 0.50;
                issues.Add($"Weld gaps: {gapWindows}/{RegionalWindowCount} windows have no/few welds " +
                    $"({emptyWindows} empty, {sparseWindows} sparse) — likely multi-diameter or signal dropout");
            }
            else if (gapFraction >= 0.3)
            {
                gapPenalty = 0.40;
                issues.Add($"Weld gaps: {gapWindows}/{RegionalWindowCount} windows have no/few welds — under-detecting in portions of the run");
            }
            else if (gapFraction >= 0.1)
            {
                gapPenalty = 0.30;
                issues.Add($"Weld gaps in {gapWindows} windows — may be under-detecting in some sections");
            }
            else
            {
                gapPenalty = 0.15;
            }

            Console.WriteLine($"[WELD-GAP] Penalty: {gapPenalty:F2} (gapFraction={gapFraction:F2})");
            return gapPenalty;
        }

        /// <summary>
        /// Splits the run into ten equal time windows and gathers the positive speed values whose
        /// start time falls in each. For each window it computes the mean, population CV and
        /// median. Each window is judged against a reference speed and counted as good,
        /// over-detecting (biased high) or under-detecting (biased low or sparse). The counts set
        /// the evaluation's regional fractions and a penalty of 0.25 to 0.60. Returns 0.0 with
        /// fewer than ten segments, a run under 10 minutes, or no positive window mean.
        /// </summary>
        private static double EvaluateRegionalConsistency(
            List<SpeedEstimate> allSegments,
            DateTime runStart,
            DateTime runEnd,
            double? expectedSpeedMph,
            bool hasMph,
            List<string> issues,
            AutoTuneEvaluation eval)
        {
            if (allSegments.Count < RegionalWindowCount)
                return 0.0;

            var runDuration = runEnd - runStart;
            if (runDuration.TotalMinutes < 10)
                return 0.0;

            var windowDuration = TimeSpan.FromTicks(runDuration.Ticks / RegionalWindowCount);
            string speedLabel = hasMph ? "mph" : "rel";

            var windowCounts = new int[RegionalWindowCount];
            var windowMeans = new double[RegionalWindowCount];
            var windowMedians = new double[RegionalWindowCount];
            var windowCvs = new double[RegionalWindowCount];

            var windowOutlierFractions = new double[RegionalWindowCount];
            var windowValues = new List<double>[RegionalWindowCount];

            for (int w = 0; w < RegionalWindowCount; w++)
            {
                var wStart = runStart + TimeSpan.FromTicks(windowDuration.Ticks * w);
                // The last window ends at run end so truncated ticks are not lost; windows are
                // half-open, so a segment starting exactly at run end falls in none.
                var wEnd = w == RegionalWindowCount - 1 ? runEnd : wStart + windowDuration;

                var values = hasMph
                    ? allSegments.Where(s => s.StartTime >= wStart && s.StartTime < wEnd && s.SpeedMph is > 0)
                        .Select(s => s.SpeedMph!.Value).ToList()
                    : allSegments.Where(s => s.StartTime >= wStart && s.StartTime < wEnd && s.RelativeSpeed > 0)
                        .Select(s => s.RelativeSpeed).ToList();

                windowCounts[w] = values.Count;
                windowValues[w] = values;
                // Windows with fewer than two values keep zero mean, CV and median.
                if (values.Count < 2) continue;

                double wMean = values.Average();
                // Population variance, divided by n rather than n − 1.
                double wVariance = values.Sum(s => (s - wMean) * (s - wMean)) / values.Count;
                double wStdDev = Math.Sqrt(wVariance);
                windowMeans[w] = wMean;
                windowCvs[w] = wMean > 0 ? wStdDev / wMean : 0;

                var sorted = values.OrderBy(s => s).ToList();
                windowMedians[w] = sorted[sorted.Count / 2];
            }

            // Active windows need at least two values. With fewer than three active windows the
            // run is treated as largely under-detected: the empty fraction can only raise the
            // under-detection fraction, and a fixed 0.4 penalty is returned.
            var activeWindows = Enumerable.Range(0, RegionalWindowCount).Where(w => windowCounts[w] >= 2).ToList();
            if (activeWindows.Count < 3)
            {
                double emptyFraction = (RegionalWindowCount - activeWindows.Count) / (double)RegionalWindowCount;
                if (eval != null && emptyFraction > eval.RegionalUnderDetectionFraction)
                {
                    eval.RegionalUnderDetectionFraction = emptyFraction;
                    Console.WriteLine($"[SPEED-EVAL] Sparse coverage: only {activeWindows.Count}/{RegionalWindowCount} windows have data — " +
                        $"setting under-detection={emptyFraction:F2}");
                }
                issues.Add($"Speed data in only {activeWindows.Count}/{RegionalWindowCount} time windows — likely under-detecting welds in large portions of the run");
                return 0.4;
            }

            var activeMeans = activeWindows.Select(w => windowMeans[w]).Where(m => m > 0).ToList();
            // Median of active window means, taking the upper-middle value on even counts.
            double runMedian = activeMeans.Count > 0 ? activeMeans.OrderBy(m => m).ToList()[activeMeans.Count / 2] : 0;
            if (runMedian <= 0)
                return 0.0;

            // Expected speed is the reference only when values are in mph; relative speeds are
            // compared to their own run median.
            double referenceSpeed = (hasMph && expectedSpeedMph.HasValue && expectedSpeedMph > 0)
                ? expectedSpeedMph.Value
                : runMedian;
            // Values above 1.5 times or below 1/1.5 of the reference count as outliers; a 6 mph
            // reference gives above 9 or below 4.
            double outlierThreshold = referenceSpeed * 1.5;
            double lowOutlierThreshold = referenceSpeed / 1.5;

            for (int w = 0; w < RegionalWindowCount; w++)
            {
                // Outlier fraction is computed only for windows with at least five values, taking
                // the larger of the high and low fractions.
                if (windowCounts[w] >= 5)
                {
                    int highOutliers = windowValues[w].Count(s => s > outlierThreshold);
                    int lowOutliers = windowValues[w].Count(s => s < lowOutlierThreshold);
                    windowOutlierFractions[w] = (double)Math.Max(highOutliers, lowOutliers) / windowCounts[w];
                }
            }

            int badHighCount = 0;
            int badLowCount = 0;
            int goodCount = 0;
            var issueNotes = new List<string>();

            for (int w = 0; w < RegionalWindowCount; w++)
            {
                // A window is bad if it is sparse, or has a CV above 0.70, a mean outside
                // 0.75–1.25 of the reference, or more than 10% outliers.
                bool hasData = windowCounts[w] >= 2;
                bool highVariance = hasData && windowCvs[w] > GoodScoreThreshold;
                double deviation = hasData && referenceSpeed > 0 ? windowMeans[w] / referenceSpeed : 1.0;
                bool highMean = hasData && deviation > 1.25;
                bool lowMean = hasData && deviation < 0.75;
                bool isSparse = !hasData || windowCounts[w] < 3;
                bool hasOutliers = hasData && windowOutlierFractions[w] > 0.10;

                int highOutliersCount = hasData ? windowValues[w].Count(s => s > outlierThreshold) : 0;
                int lowOutliersCount = hasData ? windowValues[w].Count(s => s < lowOutlierThreshold) : 0;
                bool outliersAreHigh = highOutliersCount > lowOutliersCount;

                string rangeLabel = FormatWindowRange(w);

                // Windows with fewer than three values, including empty ones, count toward
                // under-detection.
                if (isSparse)
                {
                    // Sparse window — too few speed segments, counted as under-detection.
                    badLowCount++;
                    issueNotes.Add($"{rangeLabel}: sparse ({windowCounts[w]} segments)");
                }
                else if (highVariance || highMean || lowMean || hasOutliers)
                {
                    var noteParts = new List<string>();
                    if (highVariance) noteParts.Add($"CV={windowCvs[w]:F2}");
                    if (highMean) noteParts.Add($"mean={windowMeans[w]:F1} ({deviation:F1}× ref)");
                    if (lowMean) noteParts.Add($"mean={windowMeans[w]:F1} ({deviation:F1}× ref)");
                    if (hasOutliers) noteParts.Add($"outliers={windowOutlierFractions[w]:P0} >{1.5}×ref");

                    // Direction is tested high first, then low. High variance alone decides
                    // direction only when the mean is more than 10% off, and an outlier tie goes
                    // to low. A high-variance window with its mean within 0.90–1.10 of the
                    // reference falls through and is counted as high.
                    if (highMean || (hasOutliers && outliersAreHigh) || (highVariance && deviation > 1.10))
                    {
                        badHighCount++;
                    }
                    else if (lowMean || (hasOutliers && !outliersAreHigh) || (highVariance && deviation < 0.90))
                    {
                        badLowCount++;
                    }
                    else
                    {
                        badHighCount++;
                    }

                    issueNotes.Add($"{rangeLabel}: " + string.Join(", ", noteParts));
                }
                else
                {
                    goodCount++;
                }
            }

            // With an expected speed and at least five active windows, a majority more than 10%
            // below (or above) the reference lifts the bad-low (or bad-high) count to that number,
            // replacing rather than adding. Example: 8 active windows, 5 below, turns a bad-low
            // count of 2 into 5. The low check wins when both reach half.
            if (expectedSpeedMph.HasValue && expectedSpeedMph > 0 && activeWindows.Count >= 5)
            {
                int windowsBelowExpected = activeWindows.Count(w => windowMeans[w] < referenceSpeed * 0.9);
                int windowsAboveExpected = activeWindows.Count(w => windowMeans[w] > referenceSpeed * 1.1);
                double fractionBelowExpected = (double)windowsBelowExpected / activeWindows.Count;
                double fractionAboveExpected = (double)windowsAboveExpected / activeWindows.Count;

                if (fractionBelowExpected >= 0.5 && badLowCount < windowsBelowExpected)
                {
                    int additionalBadLow = windowsBelowExpected - badLowCount;
                    badLowCount = windowsBelowExpected;
                    issueNotes.Add($"Systematic low bias: {windowsBelowExpected}/{activeWindows.Count} windows >10% below expected speed");
                    Console.WriteLine($"[SPEED-EVAL] Systematic under-detection: {windowsBelowExpected}/{activeWindows.Count} windows >10% below expected → promoted {additionalBadLow} to badLow");
                }
                else if (fractionAboveExpected >= 0.5 && badHighCount < windowsAboveExpected)
                {
                    int additionalBadHigh = windowsAboveExpected - badHighCount;
                    badHighCount = windowsAboveExpected;
                    issueNotes.Add($"Systematic high bias: {windowsAboveExpected}/{activeWindows.Count} windows >10% above expected speed");
                    Console.WriteLine($"[SPEED-EVAL] Systematic over-detection: {windowsAboveExpected}/{activeWindows.Count} windows >10% above expected → promoted {additionalBadHigh} to badHigh");
                }
            }

            int badCount = badHighCount + badLowCount;
            double badFraction = badCount / (double)RegionalWindowCount;

            Console.WriteLine($"[SPEED-EVAL] Reference={referenceSpeed:F1}{speedLabel} " +
                $"{(expectedSpeedMph.HasValue ? "(expected)" : "(median)")}" +
                $", HighVarianceCV={GoodScoreThreshold}, DeviationBand={0.75:F2}-{1.25:F2}×, " +
                $"OutlierThreshold={outlierThreshold:F1}{speedLabel} ({1.5}×ref)");
            for (int w = 0; w < RegionalWindowCount; w++)
            {
                double dev = referenceSpeed > 0 ? windowMeans[w] / referenceSpeed : 0;
                Console.WriteLine($"[SPEED-EVAL]   {FormatWindowRange(w)}: count={windowCounts[w]}, " +
                    $"mean={windowMeans[w]:F1}, median={windowMedians[w]:F1}, CV={windowCvs[w]:F2}, " +
                    $"dev={dev:F2}×, outliers={windowOutlierFractions[w]:P0}");
            }
            Console.WriteLine($"[SPEED-EVAL] Result: badHigh(over-detect)={badHighCount}, badLow(under-detect)={badLowCount}, " +
                $"good={goodCount}, badFraction={badFraction:F2}");

            if (eval != null)
            {
                // These assignments replace earlier fraction values, which is why the weld-gap
                // check runs afterwards.
                eval.RegionalUnderDetectionFraction = badLowCount / (double)RegionalWindowCount;
                eval.RegionalOverDetectionFraction = badHighCount / (double)RegionalWindowCount;
                // A conflict, with both high and low windows present, later halves the regional
                // adjustment severity.
                eval.HasRegionalConflict = badHighCount > 0 && badLowCount > 0;
            }

            double penalty = 0.0;

            if (badCount > 0)
            {
                // At most four window notes are listed, followed by a count of the rest.
                string noteDetail = issueNotes.Count <= 4
                    ? string.Join("; ", issueNotes)
                    : string.Join("; ", issueNotes.Take(4)) + $" +{issueNotes.Count - 4} more";

                string direction = badLowCount > badHighCount
                    ? "under-detecting welds (speed biased low — missed welds → long gaps)"
                    : badHighCount > badLowCount
                        ? "over-detecting welds (speed biased high — false welds → short gaps)"
                        : "mixed detection issues";

                // Penalty tiers by bad-window fraction: 70% or more gives 0.60, 40% or more 0.45,
                // at least two windows 0.35, and a single window 0.25. Example: three sparse
                // windows plus one high-variance window is 4/10 = 0.40, penalty 0.45.
                if (badFraction >= GoodScoreThreshold)
                {
                    penalty += 0.60;
                    issues.Add($"Weld detection poor across {badCount}/{RegionalWindowCount} windows — {direction}. {noteDetail}");
                }
                else if (badFraction >= BestEffortScoreThreshold)
                {
                    penalty += 0.45;
                    issues.Add($"Weld detection issues in {badCount}/{RegionalWindowCount} windows — {direction}. {noteDetail}");
                }
                else if (badCount >= 2)
                {
                    penalty += 0.35;
                    issues.Add($"Weld detection issues in {badCount} windows — {direction}. {noteDetail}");
                }
                else
                {
                    penalty += 0.25;
                    issues.Add($"Weld detection issue in 1 window — {direction}. {noteDetail}");
                }
            }

            return penalty;
        }

        /// <summary>
        /// Labels window 3 as 30–40%; the percentages are of whichever span the caller divided, the
        /// run for speed windows and the weld span for gap windows.
        /// </summary>
        private static string FormatWindowRange(int windowIndex)
        {
            int startPct = windowIndex * 100 / RegionalWindowCount;
            int endPct = (windowIndex + 1) * 100 / RegionalWindowCount;
            return $"{startPct}–{endPct}%";
        }

        #endregion

        #region Adjustments

        /// <summary>
        /// Works on a JSON-made copy of the current config, so the caller's config is untouched,
        /// and returns it with the list of changes. Weld settings are stepped only when weld
        /// analysis is enabled and not acceptable, and bend settings likewise. When nothing is
        /// adjusted the copy matches the input and the list is empty. The weld path may also raise
        /// the evaluation's under-detection fraction.
        /// </summary>
        public static (AnalysisConfigSettings config, List<AutoTuneAdjustment> adjustments) ComputeAdjustments(
            ReportData report,
            AnalysisConfigSettings currentConfig,
            AutoTuneEvaluation evaluation,
            int iteration,
            double? expectedSpeedMph = null,
            double? pipelineLengthMiles = null,
            double? expectedJointLengthFeet = null,
            PipelineMedium? medium = null,
            BendAdjustmentBracket bendBracket = null)
        {
            var adjustments = new List<AutoTuneAdjustment>();
            var newConfig = CloneConfig(currentConfig);

            if (evaluation.WeldAnalysisEnabled && !evaluation.WeldIsAcceptable)
            {
                AdjustWeldParameters(report, newConfig, adjustments, iteration, evaluation, expectedSpeedMph, pipelineLengthMiles, expectedJointLengthFeet, medium);
            }

            if (evaluation.BendAnalysisEnabled && !evaluation.BendIsAcceptable)
            {
                AdjustBendParameters(report, newConfig, adjustments, iteration, bendBracket);
            }

            return (newConfig, adjustments);
        }

        private static void AdjustWeldParameters(
            ReportData report,
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            int iteration,
            AutoTuneEvaluation evaluation,
            double? expectedSpeedMph,
            double? pipelineLengthMiles,
            double? expectedJointLengthFeet,
            PipelineMedium? medium = null)
        {
            // Damping shrinks steps as iterations grow: iteration 1 gives 1.0, 16 gives 0.5, and
            // 81 gives about 0.33. The iteration number is expected to start at 1.
            double damping = 1.0 / Math.Pow(iteration, 0.25);

            // Zero welds override every other signal: undamped full-severity loosening, with the
            // evaluation's under-detection fraction raised to 1.0, which also selects the 2.5 peak
            // base.
            if (report.WeldCount == 0)
            {
                Console.WriteLine("[AUTO-TUNE] Zero welds detected — forcing maximum loosen on all weld parameters");
                evaluation.RegionalUnderDetectionFraction = Math.Max(evaluation.RegionalUnderDetectionFraction, 1.0);
                ApplyWeldParameterChanges(config, adjustments, iteration, evaluation, 1.0, 1.0, true, false, -1, " (0 welds — total under-detection)", medium, expectedSpeedMph, expectedJointLengthFeet);
                return;
            }

            // Excessive stoppages also bypass speed analysis and damping. Severity is 1.0 above 50
            // stoppages or 8 per hour, 0.8 above 20 or 5 per hour, else 0.6. Example: 25 stoppages
            // over 10 h (2.5/hr) gives 0.8.
            if (evaluation.HasExcessiveStoppages)
            {
                int stoppageCount = evaluation.MidRunStoppageCount;
                double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
                double stoppagesPerHour = stoppageCount / runHours;
                double stoppageSeverity = stoppageCount > 50 || stoppagesPerHour > 8.0 ? 1.0
                    : stoppageCount > 20 || stoppagesPerHour > 5.0 ? 0.8
                    : 0.6;

                Console.WriteLine($"[AUTO-TUNE] Excessive stoppages ({stoppageCount}, {stoppagesPerHour:F1}/hr) — forcing aggressive weld loosening (severity={stoppageSeverity:F1}, no damping)");
                ApplyWeldParameterChanges(config, adjustments, iteration, evaluation, 1.0, stoppageSeverity, true, false, -1,
                    $" ({stoppageCount} stoppages — severe under-detection)", medium, expectedSpeedMph, expectedJointLengthFeet);
                return;
            }

            double? avgSpeedMph = report.SpeedProfile?.AverageSpeedMph;
            double speedRatio = 1.0;
            bool hasSpeedData = false;
            if (expectedSpeedMph.HasValue && expectedSpeedMph > 0 && avgSpeedMph.HasValue && avgSpeedMph > 0)
            {
                // This ratio is expected over detected, the inverse of the one in
                // EvaluateWeldQuality, so above 1 means detected speed is low and welds are being
                // missed.
                speedRatio = expectedSpeedMph.Value / avgSpeedMph.Value;
                hasSpeedData = true;
            }
            else if (pipelineLengthMiles.HasValue && expectedJointLengthFeet.HasValue && expectedJointLengthFeet > 0)
            {
                // Without speeds, the ratio comes from weld counts instead, expected count over
                // detected; 1320 expected and 660 detected gives 2.0, read as too few welds. It
                // needs an expected count above 10.
                double expectedWeldSpacingFromCount = pipelineLengthMiles.Value * 5280.0 / expectedJointLengthFeet.Value;
                if (expectedWeldSpacingFromCount > 10 && report.WeldCount > 0)
                {
                    speedRatio = report.WeldCount / expectedWeldSpacingFromCount;
                    speedRatio = 1.0 / speedRatio;
                    hasSpeedData = true;
                }
            }

            // A fraction of 0.10, one window in ten, is enough to count as a regional issue.
            bool hasUnderDetection = evaluation.RegionalUnderDetectionFraction >= 0.10;
            bool hasOverDetection = evaluation.RegionalOverDetectionFraction >= 0.10;
            bool hasRegionalIssue = hasUnderDetection || hasOverDetection;

            if (!hasSpeedData && !hasRegionalIssue)
                return;

            // Prioritize regional speed evaluation when the overall speed ratio is unknown or in range:
            // more under-detecting windows → loosening, more over-detecting windows → tightening
            bool isTooManyWelds;
            bool isTooFewWelds;
            double severity;

            // When the overall ratio is unknown or within 0.67–1.5, direction comes from whichever
            // regional fraction is larger, with severity twice that fraction clamped to 0.30–1.0.
            // Example: 0.3 under and 0.1 over give loosening at 0.6, halved to 0.3 when windows
            // conflict. Equal fractions set neither flag, which leads to tightening below.
            if (hasRegionalIssue && (!hasSpeedData || (speedRatio >= 0.67 && speedRatio <= 1.5)))
            {
                double undersFrac = evaluation.RegionalUnderDetectionFraction;
                double oversFrac = evaluation.RegionalOverDetectionFraction;
                isTooFewWelds = undersFrac > oversFrac;
                isTooManyWelds = oversFrac > undersFrac;

                severity = Math.Clamp(Math.Max(undersFrac, oversFrac) * 2.0, ChallengingBestEffortScoreThreshold, 1.0);

                if (evaluation.HasRegionalConflict)
                {
                    severity *= 0.5;
                }
            }
            else if (hasSpeedData)
            {
                // Ratios beyond 2.5 or below 0.4 use full severity, and beyond 1.5 or below 0.67
                // use 0.5.
                if (speedRatio > 2.5 || speedRatio < 0.4)
                    severity = 1.0;
                else if (speedRatio > 1.5 || speedRatio < 0.67)
                    severity = 0.5;
                else if (hasRegionalIssue)
                    severity = 0.4;
                else
                    return;

                // A ratio below 1 means detected speed exceeds expected, read as too many welds.
                // Matching regional evidence then adds its fraction times 0.30, capped at 1.0, so
                // a 1.8 ratio with 0.4 under-detection gives 0.5 + 0.12 = 0.62.
                isTooManyWelds = speedRatio < 1.0;
                isTooFewWelds = speedRatio > 1.0;

                // Regional speed evaluation can also upgrade severity
                if (isTooFewWelds && hasUnderDetection)
                    severity = Math.Min(1.0, severity + evaluation.RegionalUnderDetectionFraction * ChallengingBestEffortScoreThreshold);
                if (isTooManyWelds && hasOverDetection)
                    severity = Math.Min(1.0, severity + evaluation.RegionalOverDetectionFraction * ChallengingBestEffortScoreThreshold);
            }
            else
            {
                return;
            }

            // Loosening is −1 and tightening +1; any case not flagged as too few welds tightens.
            int direction = isTooFewWelds ? -1 : 1;
            string regionNote = hasRegionalIssue
                ? $" ({evaluation.RegionalUnderDetectionFraction * 100:F0}% under, {evaluation.RegionalOverDetectionFraction * 100:F0}% over)"
                : "";
            ApplyWeldParameterChanges(config, adjustments, iteration, evaluation, damping, severity, isTooFewWelds, isTooManyWelds, direction, regionNote, medium, expectedSpeedMph, expectedJointLengthFeet);
        }

        /// <summary>
        /// Applies one step to each weld setting: additive for the threshold multiplier,
        /// multiplicative for the peak threshold, and additive for the minimum interval, while the
        /// high-pass cutoff is set to a fixed value. Direction −1 loosens, step sizes scale with
        /// severity times damping, and every result is clamped. Each change of at least 0.001 is
        /// recorded.
        /// </summary>
        private static void ApplyWeldParameterChanges(
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            int iteration,
            AutoTuneEvaluation evaluation,
            double damping,
            double severity,
            bool tooFewWelds,
            bool tooManyWelds,
            int direction,
            string regionNote,
            PipelineMedium? medium,
            double? expectedSpeedMph = null,
            double? expectedJointLengthFeet = null)
        {
            // Threshold multiplier
            double thresholdStep = WeldThresholdMultiplierBaseStep * severity * damping;
            double oldThreshold = config.WeldAdaptiveThresholdMultiplier;
            // Example: 4.0 with severity 0.6, damping 1.0 and direction −1 becomes 4.0 − 0.9 =
            // 3.1.
            config.WeldAdaptiveThresholdMultiplier = Math.Clamp(oldThreshold + direction * thresholdStep, WeldThresholdMultiplierMin, WeldThresholdMultiplierMax);
            RecordAdjustment(adjustments, "Weld Threshold Multiplier",
                $"{oldThreshold:F1}×", $"{config.WeldAdaptiveThresholdMultiplier:F1}×",
                oldThreshold, config.WeldAdaptiveThresholdMultiplier,
                (tooFewWelds ? "Missing welds" : "False welds") + regionNote);

            double peakMultiplierBase = WeldPeakThresholdBaseMultiplier;
            // Heavier regional under-detection uses a larger base: 2.5 at 30% or more, 2.0 at 15%
            // or more, else 1.5.
            if (tooFewWelds && evaluation.RegionalUnderDetectionFraction >= ChallengingBestEffortScoreThreshold)
            {
                peakMultiplierBase = DenseWindowThreshold;
                Console.WriteLine($"[AUTO-TUNE] Aggressive peak threshold step (base={peakMultiplierBase}) due to {evaluation.RegionalUnderDetectionFraction:P0} under-detection");
            }
            else if (tooFewWelds && evaluation.RegionalUnderDetectionFraction >= 0.15)
            {
                peakMultiplierBase = 2.0;
            }

            // The multiplier is the base raised to severity × damping; with base 2.5 and full
            // severity, a 0.5 peak threshold becomes 0.2. When neither too few nor too many welds
            // is flagged, the threshold is multiplied and so raised.
            double peakMultiplier = Math.Pow(peakMultiplierBase, severity * damping);
            double oldPeak = config.WeldMinimumPeakThreshold;
            config.WeldMinimumPeakThreshold = Math.Clamp(
                tooFewWelds ? oldPeak / peakMultiplier : oldPeak * peakMultiplier,
                WeldPeakThresholdMin, WeldPeakThresholdMax);
            // Rounding after clamping keeps stored values to three decimals.
            config.WeldMinimumPeakThreshold = Math.Round(config.WeldMinimumPeakThreshold, 3);
            RecordAdjustment(adjustments, "Weld Min Peak Threshold",
                FormatValue(oldPeak), FormatValue(config.WeldMinimumPeakThreshold),
                oldPeak, config.WeldMinimumPeakThreshold,
                tooFewWelds ? "Lowering floor to catch weaker welds" : "Raising floor to filter noise");

            // The cutoff is set outright rather than stepped: 39 Hz for gas and 15 Hz for any
            // other or unknown medium. It is recorded only when it changes.
            double highPassCutoff = medium == PipelineMedium.Gas ? WeldHighPassMax : WeldPeakThresholdMax;
            string mediumLabel = medium == PipelineMedium.Gas ? "Gas" : "Liquid";
            if (config.WeldHighPassCutoffHz != highPassCutoff)
            {
                double oldCutoff = config.WeldHighPassCutoffHz;
                config.WeldHighPassCutoffHz = highPassCutoff;
                RecordAdjustment(adjustments, "Weld High Pass Cutoff",
                    $"{oldCutoff:F1} Hz", $"{highPassCutoff:F1} Hz",
                    oldCutoff, highPassCutoff,
                    $"{mediumLabel} line — locking high-pass at {highPassCutoff:F0} Hz");
            }

            // When an expected weld interval can be derived, it sets the bounds for the minimum
            // interval. The maximum is the larger of 5 s and half that interval, and the minimum
            // the larger of 0.8 s and 15% of it. Example: a 20 s interval gives bounds of 3–10 s.
            double? expectedWeldIntervalSeconds = AnalysisWizardPresets.GetExpectedWeldIntervalSeconds(expectedSpeedMph, expectedJointLengthFeet);
            double minIntervalMax = expectedWeldIntervalSeconds.HasValue
                ? Math.Max(5.0, expectedWeldIntervalSeconds.Value * 0.5)
                : 5.0;
            double minIntervalMin = expectedWeldIntervalSeconds.HasValue
                ? Math.Max(WeldMinIntervalMin, expectedWeldIntervalSeconds.Value * 0.15)
                : WeldMinIntervalMin;
            double intervalRange = minIntervalMax / 5.0;

            // The step scales with the upper bound relative to 5 s; in the 20 s example a range
            // factor of 2 gives a 1.0 s step at full severity and damping. Clamping can also pull
            // an out-of-range old value into bounds regardless of step size.
            double intervalStep = WeldMinIntervalBaseStep * intervalRange * severity * damping;
            double oldMinInterval = config.WeldMinimumIntervalSeconds;
            config.WeldMinimumIntervalSeconds = Math.Clamp(oldMinInterval + direction * intervalStep, minIntervalMin, minIntervalMax);
            config.WeldMinimumIntervalSeconds = Math.Round(config.WeldMinimumIntervalSeconds, 2);
            RecordAdjustment(adjustments, "Weld Min Interval",
                $"{oldMinInterval:F2}s", $"{config.WeldMinimumIntervalSeconds:F2}s",
                oldMinInterval, config.WeldMinimumIntervalSeconds,
                tooFewWelds ? "Allowing closer weld detections" : "Rejecting close-together false detections");
        }

        /// <summary>
        /// Extreme cases come first: zero bends, or over 200 bends or 20 per hour. If a bracket
        /// with known angular velocity or duration bounds is supplied, those settings are bisected;
        /// otherwise an undamped full step loosens or tightens. Remaining cases use zone
        /// classification, or the rate-based simple adjustment when there is no distance.
        /// </summary>
        private static void AdjustBendParameters(
            ReportData report,
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            int iteration,
            BendAdjustmentBracket bracket = null)
        {
            // These extremes match EvaluateBendQuality's, so a zero bend score from either there
            // lands in this branch.
            double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
            double bendsPerHour = report.BendCount / runHours;
            bool tooFewBends = report.BendCount == 0;
            bool tooManyBends = report.BendCount > 200 || bendsPerHour > 20;

            if (tooFewBends || tooManyBends)
            {
                if (bracket != null && (bracket.HasAngVelBracket || bracket.HasDurationBracket))
                {
                    Console.WriteLine($"[AUTO-TUNE] Bend: {(tooFewBends ? "0 bends" : $"extreme over ({report.BendCount} bends, {bendsPerHour:F0}/hr)")} — bracket known {bracket}, bisecting");
                    ApplyBendBisection(config, adjustments, bracket, tooFewBends ? "Under-detect with known bracket" : $"Over-detect with known bracket");
                }
                else if (tooFewBends)
                {
                    Console.WriteLine("[AUTO-TUNE] Bend: 0 bends detected — aggressively loosening all parameters (no bracket yet)");
                    ApplyBendStep(config, adjustments, 1.0, 1.0, -1, -1, -1, 1, "0 bends detected — aggressive loosening");
                }
                else
                {
                    Console.WriteLine($"[AUTO-TUNE] Bend: extreme over-detection ({report.BendCount} bends, {bendsPerHour:F0}/hr) — aggressively tightening (no bracket yet)");
                    ApplyBendStep(config, adjustments, 1.0, 1.0, 1, 1, 1, -1, $"Extreme over-detection: {report.BendCount} bends ({bendsPerHour:F0}/hr)");
                }
                return;
            }

            var zoneResult = ClassifyBendsByZone(report);
            int launchCount = zoneResult.launchCount;
            int midCount = zoneResult.midCount;
            int receiveCount = zoneResult.receiveCount;
            double totalDistMiles = zoneResult.totalDistMiles;

            if (totalDistMiles <= 0)
            {
                AdjustBendParametersSimple(report, config, adjustments, iteration);
                return;
            }

            int endBendCount = launchCount + receiveCount;
            double estimatedMidRunMiles = Math.Max(0.1, totalDistMiles - (2 * Math.Min(2.0, totalDistMiles * 0.15)));
            double midRunBendsPerMile = midCount / estimatedMidRunMiles;

            // More than one mid-run bend per mile counts as excess. Ends are healthy at three or
            // more bends, and too few at zero or at under three on runs longer than 2 miles. One
            // or two end bends on a run of 2 miles or less is neither.
            bool tooMuchMidRun = midRunBendsPerMile > 1.0;
            bool healthyEnds = endBendCount >= EndZoneHealthyMinBends;
            bool tooFewEnded = endBendCount == 0 || (endBendCount < EndZoneHealthyMinBends && totalDistMiles > 2.0);

            double damping = 1.0 / Math.Pow(iteration, 0.25);
            // Severity is 1.0 above 5 per mile, 0.75 above 3, otherwise 0.5.
            double severity = midRunBendsPerMile > 5.0 ? 1.0
                : midRunBendsPerMile > 3.0 ? 0.75
                : 0.5;

            Console.WriteLine($"[AUTO-TUNE] Bend zones: launch={launchCount}, midRun={midCount} ({midRunBendsPerMile:F1}/mi), receive={receiveCount}, totalDist={totalDistMiles:F1}mi");

            // Four outcomes: excess mid-run with healthy ends tightens both settings, and excess
            // mid-run with few end bends shortens minimum duration but raises the angular velocity
            // threshold. Normal mid-run with few end bends loosens both, and anything else leaves
            // bend settings alone.
            if (tooMuchMidRun && healthyEnds)
            {
                Console.WriteLine("[AUTO-TUNE] Bend Case 1: High mid-run + healthy ends → tighten");
                ApplyBendStep(config, adjustments, damping, severity, 1, 1, 1, -1,
                    $"Mid-run {midRunBendsPerMile:F1} bends/mi, ends healthy ({endBendCount})");
            }
            else if (tooMuchMidRun && tooFewEnded)
            {
                Console.WriteLine("[AUTO-TUNE] Bend Case 2: High mid-run + low ends → tighten noise, loosen shape");
                ApplyBendStep(config, adjustments, damping, severity, -1, -1, 1, -1,
                    $"Mid-run {midRunBendsPerMile:F1} bends/mi + only {endBendCount} at ends");
            }
            else if (!tooMuchMidRun && tooFewEnded)
            {
                Console.WriteLine("[AUTO-TUNE] Bend Case 3: Low mid-run + low ends → loosen");
                // This case passes its own factor as the severity argument, full with no end bends
                // and half with some, still multiplied by damping.
                double effectiveDamping = endBendCount == 0 ? 1.0 : 0.5;
                ApplyBendStep(config, adjustments, damping, effectiveDamping, -1, -1, -1, 1,
                    $"Only {endBendCount} bends at ends — likely under-detecting");
            }
            else
            {
                Console.WriteLine("[AUTO-TUNE] Bend Case 4: Good — no bend adjustments needed");
            }
        }

        /// <summary>
        /// Moves minimum bend duration by 0.5 × severity × damping and the angular velocity
        /// threshold by 5 × severity × damping in the given directions, rounding before clamping to
        /// 0.2–5.0 s and 3–20. Example: threshold 8 at full severity and damping with direction −1
        /// becomes 3.0; a further loosening step stays clamped at 3 and records nothing.
        /// </summary>
        private static void ApplyBendStep(
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            double damping,
            double severity,
            int angleDir,
            int durationDir,
            int angVelDir,
            int gyroCutoffDir,
            string reason)
        {
            double effectiveDamping = severity * damping;
            double durationStep = BendDurationBaseStep * effectiveDamping;
            double oldDuration = config.MinimumBendDuration;
            config.MinimumBendDuration = Math.Clamp(
                Math.Round(oldDuration + durationDir * durationStep, 2), BendDurationMin, 5.0);
            RecordAdjustment(adjustments, "Minimum Bend Duration",
                $"{oldDuration:F2}s", $"{config.MinimumBendDuration:F2}s",
                oldDuration, config.MinimumBendDuration, reason);

            double angVelStep = BendAngularVelocityBaseStep * effectiveDamping;
            double oldAngVel = config.AngularVelocityThreshold;
            config.AngularVelocityThreshold = Math.Clamp(
                Math.Round(oldAngVel + angVelDir * angVelStep, 1), BendAngularVelocityMin, 20.0);
            RecordAdjustment(adjustments, "Angular Velocity Threshold",
                $"{oldAngVel:F1}°/s", $"{config.AngularVelocityThreshold:F1}°/s",
                oldAngVel, config.AngularVelocityThreshold, reason);
        }

        /// <summary>
        /// Sets each bracketed setting straight to the bracket's bisected value instead of
        /// stepping, rounded and clamped to the same ranges as stepping. A setting without a
        /// bracket keeps its current value.
        /// </summary>
        private static void ApplyBendBisection(
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            BendAdjustmentBracket bracket,
            string contextReason)
        {
            if (bracket.HasAngVelBracket)
            {
                double oldAngVel = config.AngularVelocityThreshold;
                double target = bracket.GetBisectedAngVel();
                config.AngularVelocityThreshold = Math.Clamp(
                    Math.Round(target, 1), BendAngularVelocityMin, 20.0);
                RecordAdjustment(adjustments, "Angular Velocity Threshold",
                    $"{oldAngVel:F1}°/s", $"{config.AngularVelocityThreshold:F1}°/s",
                    oldAngVel, config.AngularVelocityThreshold,
                    $"{contextReason} — bisecting [{bracket.OverDetectAngVel:F1}, {bracket.UnderDetectAngVel:F1}]");
            }

            if (bracket.HasDurationBracket)
            {
                double oldDuration = config.MinimumBendDuration;
                double target = bracket.GetBisectedDuration();
                config.MinimumBendDuration = Math.Clamp(
                    Math.Round(target, 2), BendDurationMin, 5.0);
                RecordAdjustment(adjustments, "Minimum Bend Duration",
                    $"{oldDuration:F2}s", $"{config.MinimumBendDuration:F2}s",
                    oldDuration, config.MinimumBendDuration,
                    $"{contextReason} — bisecting [{bracket.OverDetectDuration:F2}, {bracket.UnderDetectDuration:F2}]");
            }
        }

        /// <summary>
        /// Rate-based counterpart used when bends cannot be placed by distance. Zero bends loosen
        /// and extreme counts tighten at full undamped strength. Above 5 per hour tightens with
        /// damping, at severity 1.0 above 10 per hour or 0.6 otherwise, and 5 or fewer per hour
        /// changes nothing.
        /// </summary>
        private static void AdjustBendParametersSimple(
            ReportData report,
            AnalysisConfigSettings config,
            List<AutoTuneAdjustment> adjustments,
            int iteration)
        {
            if (report.BendCount == 0)
            {
                Console.WriteLine("[AUTO-TUNE] Bend (simple): 0 bends — aggressively loosening");
                ApplyBendStep(config, adjustments, 1.0, 1.0, -1, -1, -1, 1,
                    "0 bends detected — aggressive loosening");
                return;
            }

            double runHours = Math.Max(0.1, report.DataDuration.TotalHours);
            double bendsPerHour = report.BendCount / runHours;

            if (report.BendCount > 200 || bendsPerHour > 20)
            {
                Console.WriteLine($"[AUTO-TUNE] Bend (simple): extreme over-detection ({report.BendCount} bends, {bendsPerHour:F0}/hr)");
                ApplyBendStep(config, adjustments, 1.0, 1.0, 1, 1, 1, -1,
                    $"Extreme over-detection: {report.BendCount} bends ({bendsPerHour:F0}/hr)");
            }
            else if (bendsPerHour > 5)
            {
                double severity = bendsPerHour > 10 ? 1.0 : 0.6;
                double damping = 1.0 / Math.Pow(iteration, 0.25);
                ApplyBendStep(config, adjustments, damping, severity, 1, 1, 1, -1,
                    $"{bendsPerHour:F0} bends/hr — reducing false positives");
            }
        }

        /// <summary>
        /// Splits bends into launch, mid-run and receive zones by distance along the run, each end
        /// zone being the smaller of 2 miles and 15% of the total. Example: 8 miles gives 1.2-mile
        /// ends, with launch up to 1.2 and receive from 6.8. A zero distance tells callers to fall
        /// back to rate-based logic.
        /// </summary>
        private static (int launchCount, int midCount, int receiveCount, double totalDistMiles) ClassifyBendsByZone(ReportData report)
        {
            double? totalDistMiles = report.SpeedProfile?.TotalIntegratedDistanceMiles;
            // All zeros come back when the distance is missing or non-positive or the bend list is
            // empty.
            if (!totalDistMiles.HasValue || totalDistMiles <= 0 || report.Bends.Count == 0)
                return (0, 0, 0, 0);

            double totalDist = totalDistMiles.Value;
            double zoneBoundary = Math.Min(2.0, totalDist * 0.15);
            int launchCount = 0, midCount = 0, receiveCount = 0;

            foreach (var bend in report.Bends)
            {
                double? distFromStart = report.SpeedProfile?.GetDistanceAtTime(bend.StartTime);
                if (distFromStart.HasValue)
                {
                    // The distance at a bend's start time is divided by 5280, so it is treated as
                    // feet; bends with no distance are left out of every zone.
                    double distMiles = distFromStart.Value / 5280.0;
                    if (distMiles <= zoneBoundary)
                        launchCount++;
                    else if (distMiles >= totalDist - zoneBoundary)
                        receiveCount++;
                    else
                        midCount++;
                }
            }

            Console.WriteLine($"[AUTO-TUNE] Bend zone classification: launch={launchCount} (0–{zoneBoundary:F1}mi), " +
                $"midRun={midCount} ({zoneBoundary:F1}–{totalDist - zoneBoundary:F1}mi), " +
                $"receive={receiveCount} ({totalDist - zoneBoundary:F1}–{totalDist:F1}mi)");

            return (launchCount, midCount, receiveCount, totalDist);
        }

        #endregion

        #region Outcome

        /// <summary>
        /// Good requires the score to reach 0.70, or 0.55 for challenging data, whether or not it
        /// improved. Best effort requires 0.40, or 0.30, plus an improvement, and anything else is
        /// unreliable. Example: 0.5 on normal data is best effort only if the score improved.
        /// </summary>
        public static AnalysisQualityTier ClassifyOutcome(double finalScore, bool isChallengingDataset, bool scoreImproved)
        {
            double goodThreshold = isChallengingDataset ? ChallengingGoodScoreThreshold : GoodScoreThreshold;
            double bestEffortThreshold = isChallengingDataset ? ChallengingBestEffortScoreThreshold : BestEffortScoreThreshold;

            if (finalScore >= goodThreshold)
                return AnalysisQualityTier.Good;

            if (finalScore >= bestEffortThreshold && scoreImproved)
                return AnalysisQualityTier.BestEffort;

            return AnalysisQualityTier.Unreliable;
        }

        /// <summary>
        /// Builds a sentence summary: a single pass line when at most one iteration ran, otherwise
        /// the iteration count, convergence, distinct adjusted parameter names and score change. It
        /// then adds the difficulty reason for challenging data and a confidence line for the
        /// quality tier.
        /// </summary>
        public static string BuildSummary(AutoTuneResult result)
        {
            var parts = new List<string>();

            if (result.IterationsRun <= 1)
            {
                parts.Add("Initial analysis passed quality checks.");
            }
            else
            {
                parts.Add($"Auto-tuned over {result.IterationsRun} iteration{(result.IterationsRun > 1 ? "s" : "")}.");

                if (result.Converged)
                    parts.Add("Parameters converged to optimal values.");

                if (result.AllAdjustments.Count > 0)
                {
                    // Parameters adjusted in several iterations are listed once.
                    var changedParameters = result.AllAdjustments.Select(a => a.ParameterName).Distinct().ToList();
                    parts.Add($"Adjusted {changedParameters.Count} parameter{(changedParameters.Count > 1 ? "s" : "")}: {string.Join(", ", changedParameters)}.");
                }

                parts.Add($"Quality improved from {result.InitialScore:F2} to {result.FinalScore:F2}.");
            }

            if (result.IsChallengingDataset)
                parts.Add(result.DataDifficultyReason);

            switch (result.QualityTier)
            {
                case AnalysisQualityTier.Good:
                    parts.Add("Results are high confidence.");
                    break;
                case AnalysisQualityTier.BestEffort:
                    parts.Add("Results are usable but should be reviewed — data quality limits detection accuracy.");
                    break;
                case AnalysisQualityTier.Unreliable:
                    parts.Add("Results may be unreliable — signal-to-noise ratio is very low. Manual review recommended.");
                    break;
            }

            return string.Join(" ", parts);
        }

        #endregion

        #region Export

        /// <summary>
        /// Copies tuned weld, bend and gyro settings into export options, writing only the sections
        /// present. Returns true only when the weld high-pass cutoff differed by more than 0.01,
        /// and other weld field changes are copied without setting the flag. The minimum weld
        /// interval maps to the pig transit time field.
        /// </summary>
        public static bool PatchExportOptions(ReportExportOptions options, AnalysisConfigSettings config)
        {
            bool weldConfigChanged = false;

            if (options.WeldDetectionConfig != null)
            {
                var wc = options.WeldDetectionConfig;

                if (Math.Abs(wc.HighPassCutoffHz - config.WeldHighPassCutoffHz) > 0.01)
                    weldConfigChanged = true;

                wc.HighPassCutoffHz = config.WeldHighPassCutoffHz;
                wc.ThresholdMultiplier = config.WeldAdaptiveThresholdMultiplier;
                wc.MinimumThreshold = config.WeldMinimumPeakThreshold;
                wc.PigTransitTimeSeconds = config.WeldMinimumIntervalSeconds;
                wc.SpeedSmoothingWindowSize = config.SpeedSmoothingWindowSize;
                wc.ExpectedJointLengthFeet = config.ExpectedJointLengthFeet;
                wc.VibrationThresholdPercent = config.VibrationThresholdPercent;
                wc.VibrationBaselinePercentile = config.VibrationBaselinePercentile;
                wc.VibrationShortTermWindowSeconds = config.VibrationShortTermWindowSeconds;
                wc.ShockThresholdMultiple = config.ShockThresholdMultiple;
                wc.ShockMinimumMagnitude = config.ShockMinimumMagnitude;
                wc.ShockMinimumAbsoluteMagnitude = config.ShockMinimumAbsoluteMagnitude;
                wc.ShockBaselinePercentile = config.ShockBaselinePercentile;
                wc.HighShockUseRelativeOnly = config.HighShockUseRelativeOnly;
                wc.HighShockRelativeMultiple = config.HighShockRelativeMultiple;
                wc.HighShockUseAbsoluteOnly = config.HighShockUseAbsoluteOnly;
                wc.HighShockAbsoluteOnlyThreshold = config.HighShockAbsoluteOnlyThreshold;
            }

            if (options.BendDetectionConfig != null)
            {
                options.BendDetectionConfig.MinimumBendAngle = config.MinimumBendAngle;
                options.BendDetectionConfig.MinimumDurationSeconds = config.MinimumBendDuration;
                options.BendDetectionConfig.AngularVelocityThreshold = config.AngularVelocityThreshold;
            }

            // The gyro cutoff is written only when it differs by more than 0.01.
            if (Math.Abs(options.GyroCutoffFrequencyHz - config.GyroCutoffFrequency) > 0.01)
            {
                options.GyroCutoffFrequencyHz = config.GyroCutoffFrequency;
            }

            return weldConfigChanged;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Skips changes smaller than 0.001, so steps blocked by a clamp or erased by rounding
        /// leave no entry; BuildSummary counts parameters from these entries.
        /// </summary>
        private static void RecordAdjustment(
            List<AutoTuneAdjustment> adjustments,
            string name,
            string oldStr,
            string newStr,
            double oldVal,
            double newVal,
            string reason)
        {
            if (Math.Abs(newVal - oldVal) < 0.001)
                return;

            adjustments.Add(new AutoTuneAdjustment
            {
                ParameterName = name,
                OldValue = oldStr,
                NewValue = newStr,
                Reason = reason
            });
        }

        /// <summary>
        /// Precision follows magnitude: 12.34 gives 12.3, 1.234 gives 1.23, and 0.1234 gives 0.123,
        /// matching the three-decimal rounding of the peak threshold.
        /// </summary>
        private static string FormatValue(double value)
        {
            if (value >= 10)
                return $"{value:F1}";
            if (value >= 1)
                return $"{value:F2}";
            return $"{value:F3}";
        }

        /// <summary>
        /// Deep copy by a System.Text.Json round trip; only members the default serializer handles,
        /// public properties with accessible setters, are carried over.
        /// </summary>
        private static AnalysisConfigSettings CloneConfig(AnalysisConfigSettings source)
        {
            var json = JsonSerializer.Serialize(source);
            return JsonSerializer.Deserialize<AnalysisConfigSettings>(json);
        }

        #endregion

        #region Best-Of-Tracking

        /// <summary>
        /// Starts from a copy of the base config. It takes high-pass, peak threshold, threshold
        /// multiplier, minimum interval and spike threshold from the best weld config, and angular
        /// velocity, minimum duration, minimum angle and gyro cutoff from the best bend config.
        /// Every other setting comes from the base.
        /// </summary>
        public static AnalysisConfigSettings MergeBestConfigs(
            AnalysisConfigSettings bestWeldConfig,
            AnalysisConfigSettings bestBendConfig,
            AnalysisConfigSettings baseConfig)
        {
            var merged = CloneConfig(baseConfig);

            merged.WeldHighPassCutoffHz = bestWeldConfig.WeldHighPassCutoffHz;
            merged.WeldMinimumPeakThreshold = bestWeldConfig.WeldMinimumPeakThreshold;
            merged.WeldAdaptiveThresholdMultiplier = bestWeldConfig.WeldAdaptiveThresholdMultiplier;
            merged.WeldMinimumIntervalSeconds = bestWeldConfig.WeldMinimumIntervalSeconds;
            merged.SpikeThreshold = bestWeldConfig.SpikeThreshold;

            merged.AngularVelocityThreshold = bestBendConfig.AngularVelocityThreshold;
            merged.MinimumBendDuration = bestBendConfig.MinimumBendDuration;
            merged.MinimumBendAngle = bestBendConfig.MinimumBendAngle;
            merged.GyroCutoffFrequency = bestBendConfig.GyroCutoffFrequency;

            return merged;
        }

        #endregion
    }
}
