using System;

namespace SydeRio.Broadcast
{
    // Frame sequencing for the TV screen plane, kept free of Unity types so it
    // stays unit-testable. Everything here is deterministic arithmetic over
    // elapsed seconds, charge, and atlas grid geometry.
    internal readonly struct TvFlipbookSample : IEquatable<TvFlipbookSample>
    {
        internal readonly TvScreenStage Stage;
        internal readonly int FrameIndex;
        internal readonly float ScaleX;
        internal readonly float ScaleY;
        internal readonly float OffsetX;
        internal readonly float OffsetY;

        internal TvFlipbookSample(
            TvScreenStage stage,
            int frameIndex,
            float scaleX,
            float scaleY,
            float offsetX,
            float offsetY)
        {
            Stage = stage;
            FrameIndex = frameIndex;
            ScaleX = scaleX;
            ScaleY = scaleY;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public bool Equals(TvFlipbookSample other)
        {
            // Floats compare with Equals, so NaN fields match each other and the hash stays
            // consistent with equality.
            return Stage == other.Stage
                && FrameIndex == other.FrameIndex
                && ScaleX.Equals(other.ScaleX)
                && ScaleY.Equals(other.ScaleY)
                && OffsetX.Equals(other.OffsetX)
                && OffsetY.Equals(other.OffsetY);
        }

        public override bool Equals(object obj)
        {
            return obj is TvFlipbookSample value && Equals(value);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each field is mixed in by multiplying by 397 and xoring. Wrap-around on overflow
                // is expected here.
                int hash = (int)Stage;
                hash = (hash * 397) ^ FrameIndex;
                hash = (hash * 397) ^ ScaleX.GetHashCode();
                hash = (hash * 397) ^ ScaleY.GetHashCode();
                hash = (hash * 397) ^ OffsetX.GetHashCode();
                hash = (hash * 397) ^ OffsetY.GetHashCode();
                return hash;
            }
        }
    }

    internal static class TvScreenFlipbook
    {
        // Every atlas is a grid of 256 px cells, so the sample UV follows from
        // cols/rows alone.
        internal const int CellPixels = 256;

        // Frame counts, rows and playback rates per stage.
        internal const int StaticCols = 4;
        /// <summary>
        /// For each stage, cols times rows must equal the frame count: 4x4 = 16, 4x4 = 16, 8x4 = 32
        /// and 8x8 = 64.
        /// </summary>
        internal const int StaticRows = 4;
        internal const int StaticFrameCount = 16;
        internal const float StaticFps = 15f;

        internal const int EmptyRoomCols = 4;
        internal const int EmptyRoomRows = 4;
        internal const int EmptyRoomFrameCount = 16;
        internal const float EmptyRoomFps = 12f;

        internal const int BackToWallCols = 8;
        internal const int BackToWallRows = 4;
        internal const int BackToWallFrameCount = 32;
        internal const float BackToWallFps = 12f;

        internal const int HittingGlassCols = 8;
        internal const int HittingGlassRows = 8;
        internal const int HittingGlassFrameCount = 64;
        internal const float HittingGlassFps = 12f;

        // HittingGlass is split into an early-break range and an intense break
        // range. Frame indices in file order.
        internal const int EarlyBreakFrameStart = 0;
        /// <summary>
        /// The two ranges split the 64 HittingGlass frames into 0..31 and 32..63.
        /// </summary>
        internal const int EarlyBreakFrameCount = 32;
        internal const int IntenseBreakFrameStart = 32;
        internal const int IntenseBreakFrameCount = 32;

        // Charge thresholds for the stage ladder.
        internal const float EmptyRoomThreshold = 0.25f;
        /// <summary>
        /// The thresholds must stay ascending. ChargeBucket and Evaluate test them from opposite
        /// ends and have to agree.
        /// </summary>
        internal const float BackToWallThreshold = 0.55f;
        internal const float HittingGlassThreshold = 0.85f;
        internal const float IntenseBreakThreshold = 0.95f;

        // Normalizes NaN, -Inf, and <= 0 to 0, and +Inf or >= 1 to 1, so a weird
        // charge value can never emit a bad bucket.
        internal static float SanitizeCharge(float charge01)
        {
            // Values strictly inside (0, 1) pass through unchanged.
            if (float.IsNaN(charge01) || float.IsNegativeInfinity(charge01) || charge01 <= 0f)
            {
                return 0f;
            }

            if (float.IsPositiveInfinity(charge01) || charge01 >= 1f)
            {
                return 1f;
            }

            return charge01;
        }

        // Normalizes NaN, +/-Inf, and <= 0 to 0 before flipbook arithmetic.
        internal static double SanitizeElapsed(double elapsedSeconds)
        {
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds <= 0d)
            {
                return 0d;
            }

            return elapsedSeconds;
        }

        // 0 Static, 1 EmptyRoom, 2 BackToWall, 3 HittingGlass, 4 IntenseBreak.
        internal static byte ChargeBucket(float charge01)
        {
            // Lower bounds are inclusive, so 0.25 is bucket 1 and 0.9 is bucket 3. Bucket 4
            // corresponds to the second half of HittingGlass in Evaluate.
            float c = SanitizeCharge(charge01);
            if (c >= IntenseBreakThreshold)
            {
                return 4;
            }

            if (c >= HittingGlassThreshold)
            {
                return 3;
            }

            if (c >= BackToWallThreshold)
            {
                return 2;
            }

            if (c >= EmptyRoomThreshold)
            {
                return 1;
            }

            return 0;
        }

        // Grid geometry per stage: columns, rows, full frame count, playback rate.
        internal static void AtlasSpec(
            TvScreenStage stage,
            out int cols,
            out int rows,
            out int frameCount,
            out float fps)
        {
            switch (stage)
            {
                case TvScreenStage.EmptyRoom:
                    cols = EmptyRoomCols;
                    rows = EmptyRoomRows;
                    frameCount = EmptyRoomFrameCount;
                    fps = EmptyRoomFps;
                    return;
                case TvScreenStage.BackToWall:
                    cols = BackToWallCols;
                    rows = BackToWallRows;
                    frameCount = BackToWallFrameCount;
                    fps = BackToWallFps;
                    return;
                case TvScreenStage.HittingGlass:
                    cols = HittingGlassCols;
                    rows = HittingGlassRows;
                    frameCount = HittingGlassFrameCount;
                    fps = HittingGlassFps;
                    return;
                // Static and any stage not listed above share the Static grid.
                default:
                    cols = StaticCols;
                    rows = StaticRows;
                    frameCount = StaticFrameCount;
                    fps = StaticFps;
                    return;
            }
        }

        // Sample UV for one frame cell, y-flipped: PNG rows read top-down but
        // UVs start at the bottom-left, so frame 0 lands at the last cell row.
        // The half-texel inset keeps sampling off adjacent cells.
        // Scale = 255 / (cols * 256).
        internal static void CellUv(
            TvScreenStage stage,
            int frameIndex,
            out float scaleX,
            out float scaleY,
            out float offsetX,
            out float offsetY)
        {
            AtlasSpec(stage, out int cols, out int rows, out int frameCount, out _);

            // Out-of-range indices clamp to the first or the last cell.
            int idx = frameIndex < 0 ? 0 : (frameIndex >= frameCount ? frameCount - 1 : frameIndex);
            int gridCol = idx % cols;
            int gridRow = idx / cols;
            // Example: BackToWall (8x4) frame 9 sits at column 1 and grid row 1, which gives uvRow
            // 2.
            int uvRow = rows - 1 - gridRow;

            float atlasWidth = cols * (float)CellPixels;
            float atlasHeight = rows * (float)CellPixels;

            // For that frame the scale is 255/2048 ≈ 0.1245 by 255/1024 ≈ 0.2490, and the offset
            // is 256.5/2048 ≈ 0.1252 by 512.5/1024 ≈ 0.5005. That is a 255 px window starting half
            // a pixel into its cell.
            scaleX = 255f / atlasWidth;
            scaleY = 255f / atlasHeight;

            offsetX = (gridCol * (float)CellPixels + 0.5f) / atlasWidth;
            offsetY = (uvRow * (float)CellPixels + 0.5f) / atlasHeight;
        }

        // Narrows a full-cell UV window to a crop: cropScaleU x cropScaleV is
        // the retained fraction of each cell and (cropOffsetU, cropOffsetV) is
        // the retained region's lower-left. Crop bounds clamp to [0, 1], and
        // offset + scale <= 1 keeps every sample inside its own cell. A
        // non-positive scale retains no source and snaps to 0.
        internal static void ComposeCrop(
            in TvFlipbookSample sample,
            float cropScaleU,
            float cropScaleV,
            float cropOffsetU,
            float cropOffsetV,
            out float scaleX,
            out float scaleY,
            out float offsetX,
            out float offsetY)
        {
            float su = Clamp01(cropScaleU, 1f);
            float sv = Clamp01(cropScaleV, 1f);
            float ou = Clamp01(cropOffsetU, 0f);
            float ov = Clamp01(cropOffsetV, 0f);
            // Example: an offset of 0.5 with a scale of 0.8 shrinks the scale to 0.5, so the crop
            // ends at the cell edge.
            if (ou + su > 1f) su = 1f - ou;
            if (ov + sv > 1f) sv = 1f - ov;

            // Crop values are fractions of one cell, so they are multiplied by the cell's scale
            // before being added to its offset.
            scaleX = sample.ScaleX * su;
            scaleY = sample.ScaleY * sv;
            offsetX = sample.OffsetX + sample.ScaleX * ou;
            offsetY = sample.OffsetY + sample.ScaleY * ov;
        }

        // Charge selects the displayed stage while video is on. During emerge
        // the intense-break range plays.
        internal static TvFlipbookSample Evaluate(
            TvPhase phase,
            float charge01,
            double elapsedSeconds,
            bool isEmerging)
        {
            double elapsed = SanitizeElapsed(elapsedSeconds);
            // Emerge is checked before phase, so it plays even while video is off.
            if (isEmerging)
            {
                return SampleSubRange(
                    TvScreenStage.HittingGlass,
                    IntenseBreakFrameStart,
                    IntenseBreakFrameCount,
                    HittingGlassFps,
                    elapsed);
            }

            if (phase != TvPhase.On)
            {
                // Any phase other than On shows the first static frame, frozen.
                return SampleFrame(TvScreenStage.Static, 0);
            }

            // The first seconds after video comes on always show static.
            const double initialStaticSeconds = 4d;
            // Every stage reads the same elapsed clock, so a stage change continues mid-loop
            // instead of restarting at frame 0. Example: 5 s into EmptyRoom at 12 fps (16 frames,
            // a 1.333 s loop) reduces to t = 1.0 s, which is frame 12.
            if (elapsed < initialStaticSeconds)
            {
                return SampleLoop(TvScreenStage.Static, elapsed);
            }

            float c = SanitizeCharge(charge01);
            if (c < EmptyRoomThreshold)
            {
                return SampleLoop(TvScreenStage.Static, elapsed);
            }

            if (c < BackToWallThreshold)
            {
                return SampleLoop(TvScreenStage.EmptyRoom, elapsed);
            }

            if (c < HittingGlassThreshold)
            {
                return SampleLoop(TvScreenStage.BackToWall, elapsed);
            }

            // Early-break charge (0.85..0.95) shows the first half of
            // HittingGlass; the intense charge (0.95+) shows the second half.
            if (c < IntenseBreakThreshold)
            {
                return SampleSubRange(
                    TvScreenStage.HittingGlass,
                    EarlyBreakFrameStart,
                    EarlyBreakFrameCount,
                    HittingGlassFps,
                    elapsed);
            }

            return SampleSubRange(
                TvScreenStage.HittingGlass,
                IntenseBreakFrameStart,
                IntenseBreakFrameCount,
                HittingGlassFps,
                elapsed);
        }

        // Whole-stage looping playback.
        internal static TvFlipbookSample SampleLoop(TvScreenStage stage, double elapsedSeconds)
        {
            AtlasSpec(stage, out _, out _, out int frameCount, out float fps);
            double elapsed = SanitizeElapsed(elapsedSeconds);
            int frame = LoopFrame(elapsed, fps, frameCount);
            return SampleFrame(stage, frame);
        }

        // A contiguous frame range inside an atlas, looped by index math so the
        // last frame is always counted and the loop restarts cleanly at the first.
        internal static TvFlipbookSample SampleSubRange(
            TvScreenStage stage,
            int startFrame,
            int count,
            float fps,
            double elapsedSeconds)
        {
            AtlasSpec(stage, out _, out _, out int atlasFrameCount, out _);

            // The start clamps into the atlas and the count clamps to the frames left after it. A
            // start of 60 with a count of 32 loops frames 60..63.
            int start = startFrame < 0 ? 0 : (startFrame >= atlasFrameCount ? atlasFrameCount - 1 : startFrame);
            int remaining = atlasFrameCount - start;
            // A count below 1 becomes 1, which shows a single still frame.
            int clampedCount = count < 1 ? 1 : (count > remaining ? remaining : count);

            double elapsed = SanitizeElapsed(elapsedSeconds);
            int local = LoopFrame(elapsed, fps, clampedCount);
            int absolute = start + local;
            return SampleFrame(stage, absolute);
        }

        // Maps progress through one stage's full frame count (normalized 0..1) to
        // a single frame.
        internal static TvFlipbookSample SampleProgress(TvScreenStage stage, double progress01)
        {
            AtlasSpec(stage, out _, out _, out int frameCount, out _);

            double p = progress01;
            // NaN or non-positive progress shows the first frame, and 1 or more shows the last.
            if (double.IsNaN(p) || double.IsNegativeInfinity(p) || p <= 0d)
            {
                return SampleFrame(stage, 0);
            }

            if (double.IsPositiveInfinity(p) || p >= 1d)
            {
                return SampleFrame(stage, frameCount - 1);
            }

            // Example: BackToWall at 0.5 gives frame 16. The clamps that follow guard against
            // rounding at either end.
            int frame = (int)Math.Floor(p * frameCount);
            if (frame < 0)
            {
                frame = 0;
            }

            if (frame >= frameCount)
            {
                frame = frameCount - 1;
            }

            return SampleFrame(stage, frame);
        }

        // Pure frame sample from a stage's atlas grid and an index (clamped into
        // range).
        internal static TvFlipbookSample SampleFrame(TvScreenStage stage, int frameIndex)
        {
            AtlasSpec(stage, out _, out _, out int frameCount, out _);

            // CellUv clamps the same way, so the index stored in the sample always matches its UV.
            int idx = frameIndex < 0 ? 0 : (frameIndex >= frameCount ? frameCount - 1 : frameIndex);
            CellUv(stage, idx, out float scaleX, out float scaleY, out float offsetX, out float offsetY);
            return new TvFlipbookSample(stage, idx, scaleX, scaleY, offsetX, offsetY);
        }

        // Converts elapsed seconds to a loop frame at fps. The time is reduced
        // modulo the loop length first; degenerate inputs give frame 0.
        private static int LoopFrame(double elapsedSeconds, float fps, int frameCount)
        {
            // A NaN fps fails !(fps > 0) and gives frame 0.
            if (frameCount <= 1 || !(fps > 0f) || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds <= 0d)
            {
                return 0;
            }

            double period = frameCount / (double)fps;
            // Example: Static loops 16 frames at 15 fps, a 1.067 s period. At 1.5 s this reduces
            // to 0.433 s, which is frame 6.
            double t = elapsedSeconds - Math.Floor(elapsedSeconds / period) * period;
            if (double.IsNaN(t) || double.IsInfinity(t) || t <= 0d)
            {
                return 0;
            }

            int frame = (int)Math.Floor(t * fps);
            if (frame < 0)
            {
                return 0;
            }

            // Rounding can push t * fps up to frameCount at the end of a period, and this keeps it
            // on the last frame.
            return frame >= frameCount ? frameCount - 1 : frame;
        }

        // Non-finite input takes the caller fallback; finite values clamp into
        // [0, 1]. Keeps a NaN/Inf crop value from emitting a bad crop window.
        private static float Clamp01(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }

            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
