using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SoltaLor.Services
{
    /// <summary>
    /// Separable Lanczos-3 downscaler for premultiplied BGRA buffers. It keeps the source rows needed by each block of
    /// output rows, allowing parallel chunks without duplicating the horizontal pass or retaining a full-size
    /// intermediate buffer.
    /// </summary>
    internal static class LanczosResampler
    {
        /// <summary>
        /// Number of kernel lobes on each side, which also sets the support radius in BuildTaps.
        /// </summary>
        private const int Lobes = 3;

        internal static byte[] Resize(byte[] source, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetWidth), "Image dimensions must be positive.");
            }

            // Expects 4 bytes per pixel with tightly packed rows and no stride padding.
            if (source.Length < sourceWidth * sourceHeight * 4)
            {
                throw new ArgumentException("The pixel buffer is smaller than the stated dimensions.", nameof(source));
            }

            // Same-size input still returns a fresh copy, so the caller always owns the result.
            if (sourceWidth == targetWidth && sourceHeight == targetHeight)
            {
                byte[] copy = new byte[sourceWidth * sourceHeight * 4];
                Buffer.BlockCopy(source, 0, copy, 0, copy.Length);
                return copy;
            }

            Tap[] horizontal = BuildTaps(sourceWidth, targetWidth);
            Tap[] vertical = BuildTaps(sourceHeight, targetHeight);
            const int rowsPerBlock = 32;
            // Ceiling division. For example, a targetHeight of 70 gives 3 blocks of 32, 32 and 6
            // rows.
            int blockCount = (targetHeight + rowsPerBlock - 1) / rowsPerBlock;
            byte[] result = new byte[targetWidth * targetHeight * 4];

            System.Threading.Tasks.Parallel.For(
                0,
                blockCount,
                () => (float[]?)null,
                (block, _, scratch) =>
                {
                    int first = block * rowsPerBlock;
                    int last = Math.Min(targetHeight, first + rowsPerBlock) - 1;
                    // Vertical tap starts never decrease as the output row grows, since the source
                    // centre rises and the start is clamped at 0, so the block's first row gives
                    // the lowest source row it needs.
                    int neededFirst = vertical[first].First;
                    // Take the maximum over every row, because edge clamping can make tap lengths
                    // differ.
                    int neededLast = 0;
                    for (int row = first; row <= last; row++)
                    {
                        neededLast = Math.Max(neededLast, vertical[row].First + vertical[row].Weights.Length - 1);
                    }

                    // Only the source rows this block reads get a horizontal pass. Neighbouring
                    // blocks may overlap and each redo their shared rows.
                    int cachedRows = neededLast - neededFirst + 1;
                    int required = cachedRows * targetWidth * 4;
                    // Scratch belongs to one worker and is reused across its blocks when large
                    // enough. Any tail past the required length is never read.
                    if (scratch == null || scratch.Length < required)
                    {
                        scratch = new float[required];
                    }

                    for (int row = 0; row < cachedRows; row++)
                    {
                        ResampleRow(source, (neededFirst + row) * sourceWidth * 4, horizontal, targetWidth,
                            scratch, row * targetWidth * 4);
                    }

                    for (int rowIndex = first; rowIndex <= last; rowIndex++)
                    {
                        Tap verticalTap = vertical[rowIndex];
                        int targetRow = rowIndex * targetWidth * 4;
                        for (int x = 0; x < targetWidth; x++)
                        {
                            float blue = 0f;
                            float green = 0f;
                            float red = 0f;
                            float alpha = 0f;
                            for (int i = 0; i < verticalTap.Weights.Length; i++)
                            {
                                float weight = verticalTap.Weights[i];
                                // The row offset is relative to neededFirst, matching the layout
                                // of the cached rows filled above.
                                int samplePixel = ((verticalTap.First - neededFirst + i) * targetWidth + x) * 4;
                                blue += weight * scratch[samplePixel];
                                green += weight * scratch[samplePixel + 1];
                                red += weight * scratch[samplePixel + 2];
                                alpha += weight * scratch[samplePixel + 3];
                            }

                            byte clampedAlpha = ClampToByte(alpha);
                            int destination = targetRow + x * 4;
                            // Negative lobes can push a colour above alpha, so colour is capped at
                            // alpha to keep the premultiplied output valid.
                            result[destination] = Math.Min(ClampToByte(blue), clampedAlpha);
                            result[destination + 1] = Math.Min(ClampToByte(green), clampedAlpha);
                            result[destination + 2] = Math.Min(ClampToByte(red), clampedAlpha);
                            result[destination + 3] = clampedAlpha;
                        }
                    }

                    return scratch;
                },
                _ => { });

            return result;
        }

        private static void ResampleRow(byte[] source, int sourceRow, Tap[] horizontal, int targetWidth,
                                        float[] target, int targetRow)
        {
            for (int x = 0; x < targetWidth; x++)
            {
                Tap tap = horizontal[x];
                float blue = 0f;
                float green = 0f;
                float red = 0f;
                float alpha = 0f;
                for (int i = 0; i < tap.Weights.Length; i++)
                {
                    float weight = tap.Weights[i];
                    int sourcePixel = sourceRow + (tap.First + i) * 4;
                    blue += weight * source[sourcePixel];
                    green += weight * source[sourcePixel + 1];
                    red += weight * source[sourcePixel + 2];
                    alpha += weight * source[sourcePixel + 3];
                }

                int destination = targetRow + x * 4;
                target[destination] = blue;
                target[destination + 1] = green;
                target[destination + 2] = red;
                target[destination + 3] = alpha;
            }
        }

        private static byte ClampToByte(float value)
        {
            if (value <= 0f)
            {
                return 0;
            }

            if (value >= byte.MaxValue)
            {
                return byte.MaxValue;
            }

            // Rounds half up. Only values strictly between 0 and 255 reach here.
            return (byte)(value + 0.5f);
        }

        private static Tap[] BuildTaps(int sourceLength, int targetLength)
        {
            double scale = sourceLength / (double)targetLength;
            // When downscaling, the kernel is widened by the scale so it averages every covered
            // source pixel; when upscaling, the width stays at 1. For example, 1000 to 250 gives a
            // scale of 4 and a support of 12 source pixels on each side.
            double filterScale = Math.Max(1d, scale);
            double support = Lobes * filterScale;
            Tap[] taps = new Tap[targetLength];

            for (int target = 0; target < targetLength; target++)
            {
                // Maps pixel centres to pixel centres. At a scale of 4, target 0 lands at source
                // 1.5.
                double sourceCenter = (target + 0.5d) * scale - 0.5d;
                int firstRaw = (int)Math.Ceiling(sourceCenter - support);
                int lastRaw = (int)Math.Floor(sourceCenter + support);
                float[] raw = new float[lastRaw - firstRaw + 1];
                double sum = 0d;
                for (int i = 0; i < raw.Length; i++)
                {
                    double distance = (firstRaw + i - sourceCenter) / filterScale;
                    double weight = Kernel(distance);
                    raw[i] = (float)weight;
                    sum += weight;
                }

                int first = Math.Max(firstRaw, 0);
                int last = Math.Min(lastRaw, sourceLength - 1);
                float[] clamped = new float[last - first + 1];
                for (int i = 0; i < raw.Length; i++)
                {
                    // Taps past the edge fold onto the nearest edge pixel, so border pixels are
                    // repeated instead of fading to black. Dividing by sum makes each tap's
                    // weights total 1.
                    int source = Math.Min(Math.Max(firstRaw + i, 0), sourceLength - 1);
                    clamped[source - first] += (float)(raw[i] / sum);
                }

                taps[target] = new Tap(first, clamped);
            }

            return taps;
        }

        private static double Kernel(double x)
        {
            x = Math.Abs(x);
            // Avoids 0/0 at the centre, where the kernel's limit is 1.
            if (x < 1e-9d)
            {
                return 1d;
            }

            // The kernel is zero outside the lobes, so taps beyond them add nothing.
            if (x >= Lobes)
            {
                return 0d;
            }

            double piX = Math.PI * x;
            // Lanczos-3 kernel: sinc(x) multiplied by sinc(x/3).
            return Lobes * Math.Sin(piX) * Math.Sin(piX / Lobes) / (piX * piX);
        }

        private readonly struct Tap
        {
            public Tap(int first, float[] weights)
            {
                First = first;
                Weights = weights;
            }

            public int First { get; }
            public float[] Weights { get; }
        }
    }
}
