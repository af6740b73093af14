using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace WindowCapture.Detection {
/// <summary>
/// Flat-region map of the picture: connected zones of near-constant colour, each a draggable
/// target. Built in four passes (per-pixel edge weights -> per-strip flood fill ->
/// per-strip seam collection -> serial merge), plus a per-block noise pass so a dither field
/// that does not fit the flatness rule is still walkable.
/// </summary>
internal sealed class RegionMap {
    /// <summary>Largest edge weight a flood steps across outside noisy blocks.</summary>
    public const int FlatStep = 1;

    /// <summary>Internal-colour-distance divisor: a small region tolerates a larger step to its
    /// neighbours than its own interior shows.</summary>
    public const float Scale = 300f;

    /// <summary>Block grid of the noise pass: noise belongs to the surrounding field, and a
    /// flood must be allowed to step on noise pixels belonging to a flat field — which an
    /// individual-pixel weight does not allow, since a dither pixel is individually
    /// indistinguishable from an edge.</summary>
    public const int Block = 8;

    /// <summary>Rows per unit of work in the fill and seam passes: big enough to amortise the
    /// per-task overhead, small enough to balance the load.</summary>
    private const int Strip = 32;
    /// <summary>
    /// Added to a region number so a root slot holds a negative value that cannot be read as a
    /// parent index; subtracting it back gives the number, 0..Count-1.
    /// </summary>
    private const int LabelMark = int.MinValue;

    /// <summary>
    /// Count is the number of regions; every entry of Label lies in 0..Count-1.
    /// </summary>
    public int W, H, Count;
    public int[] Label;        // W*H, each pixel's flat region number
    /// <summary>
    /// Bounds are inclusive pixel coordinates; First is the row-major index of a region's first
    /// pixel, used by FillRep.
    /// </summary>
    public int[] Size, MinX, MinY, MaxX, MaxY, First;
    public long[] NoiseSum;    // per region: sum of noise-block values over its pixels
    public byte[] Inner;       // largest internal colour distance inside each region
    public uint[] Rep;         // per region: a representative colour (filled by FillRep)
    public long HardEdges;     // adjacent pairs left as real edges (counted by Build)
    public double[] PhaseMs = new double[6];
    public int NoisyBlocks;

    /// <summary>Mean noise of a region, 0..255.</summary>
    public int NoiseOf(int l) { return Size[l] > 0 ? (int)(NoiseSum[l] / Size[l]) : 0; }

    /// <summary>
    /// Path halving: each visited slot is pointed at its grandparent, so repeated lookups flatten
    /// long chains. A negative entry marks a root.
    /// </summary>
    static int Find(int[] uf, int i) {
        for (;;) { var a = uf[i]; if (a < 0) return i; var b = uf[a]; if (b < 0) return a; uf[i] = b; i = b; }
    }

    /// <summary>Links the smaller region under the larger one: a root's negative entry holds its
    /// size, and a long region's tree stays shallow.</summary>
    static int Link(int[] uf, int a, int b) {
        // Root entries are negative sizes, so the larger value is the smaller region; swapping
        // keeps a the larger one. Example: -10 and -3 give a root holding -13.
        if (uf[a] > uf[b]) { var t = a; a = b; b = t; }
        uf[a] += uf[b]; uf[b] = a; return a;
    }

    /// <summary>Largest per-channel difference of two ARGB pixels; 0 when they are identical or
    /// both fully transparent.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int Weight(uint a, uint b) {
        if (a == b) return 0;
        // Alpha is the top byte; two fully transparent pixels match whatever their colour bytes
        // hold.
        if ((a >> 24) == 0 && (b >> 24) == 0) return 0;   // two transparent
        int d = ((int)a & 0xff) - ((int)b & 0xff); if (d < 0) d = -d;
        int e = (((int)a >> 8) & 0xff) - (((int)b >> 8) & 0xff); if (e < 0) e = -e; if (e > d) d = e;
        e = (((int)a >> 16) & 0xff) - (((int)b >> 16) & 0xff); if (e < 0) e = -e; if (e > d) d = e;
        // Result stays in 0..255, so it fits the byte weight arrays and the 256-slot histograms.
        e = (int)(a >> 24) - (int)(b >> 24); if (e < 0) e = -e; if (e > d) d = e;
        return d;
    }

    // Geometric histogram bins: <=1, 2..3, 4..7, 8..15, 16..31, 32..63, >=64.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Bin(int wt) {
        // Bin k holds weights up to 2^(k+1)-1, the same bound the noise value is rebuilt from in
        // Prepare.
        if (wt <= 1) return 0;
        if (wt <= 3) return 1;
        if (wt <= 7) return 2;
        if (wt <= 15) return 3;
        if (wt <= 31) return 4;
        if (wt <= 63) return 5;
        return 6;
    }

    /// <summary>Step limit between two blocks: the smaller of their noise values, never below
    /// the flat step.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FlatLimit(int na, int nb) {
        int m = na < nb ? na : nb;
        // A flat block has noise 0, so the limit falls back to FlatStep and matches the non-noisy
        // rule.
        return m > FlatStep ? m : FlatStep;
    }

    /// <summary>Gate for a pixel step in a noisy picture: walkable when the weight is within the
    /// block limit.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Soft(byte[] wR, byte[] wD, int wt, int limit, int a, int xa, int b, int xb, int w) {
        return wt <= limit;
    }

    /// <summary>Flood one row to the right: a step joins when it is flat, or within the block
    /// limit when the picture has noisy blocks.</summary>
    private static void FlatRow(int[] uf, byte[] inner, byte[] wR, byte[] wD, byte[] noise,
            int[] hist, int y, int w, int bw, bool noisy) {
        int row = y * w, head = row;
        // Block row of y; the shift by 3 assumes Block is 8.
        int nr = (y >> 3) * bw;
        for (int x = 1; x < w; x++) {
            int wt = wR[row + x - 1];
            bool joins = !noisy ? wt <= FlatStep :
                Soft(wR, wD, wt, FlatLimit(noise[nr + ((x - 1) >> 3)], noise[nr + (x >> 3)]), row + x - 1, x - 1, row + x, x, w);
            if (joins) {
                // Pixels joined along a row point straight at the row head, so the head's negative
                // count grows by one per joined pixel.
                uf[row + x] = head; uf[head]--;
                if (wt > inner[head]) inner[head] = (byte)wt;
            } else {
                // A rejected step is tallied at its weight; these counts size the seam array
                // later, so they must match what the seam pass collects.
                hist[wt]++;
                head = row + x;
            }
        }
    }

    /// <summary>Flood row y-1 down into row y. Union by size per region with the internal
    /// distance carried at the root; the last pair of row heads is cached, which short-circuits
    /// the common case where neighbours already merged on the horizontal flood.</summary>
    private static void FlatDown(int[] uf, byte[] inner, byte[] wR, byte[] wD, byte[] noise,
            int[] hist, int y, int w, int bw, bool noisy) {
        int y0 = y * w, y1 = y0 - w, par = -1, pbr = -1;
        // Block rows of the upper and the lower pixel; they differ only when y is a multiple of 8.
        int na = (y - 1 >> 3) * bw, nb = (y >> 3) * bw;
        for (int x = 0; x < w; x++) {
            int wt = wD[y1 + x];
            bool joins = !noisy ? wt <= FlatStep :
                Soft(wR, wD, wt, FlatLimit(noise[na + (x >> 3)], noise[nb + (x >> 3)]), y1 + x, x, y0 + x, x, w);
            if (!joins) { hist[wt]++; continue; }
            int ia = y1 + x, ib = y0 + x;
            // Row pixels point straight at their head or are heads, so one lookup gives the row
            // head without Find.
            int a = uf[ia] < 0 ? ia : uf[ia], b = uf[ib] < 0 ? ib : uf[ib];
            if (a == par && b == pbr) continue;
            par = a; pbr = b;
            int ra = Find(uf, a), rb = Find(uf, b);
            if (ra == rb) continue;
            // The merged root keeps the larger internal distance, raised to this step's weight if
            // that is bigger.
            var cl = inner[ra] > inner[rb] ? inner[ra] : inner[rb];
            if (wt > cl) cl = (byte)wt;
            inner[Link(uf, ra, rb)] = cl;
        }
    }

    /// <summary>Builds the map: per-pixel edge weights, per-strip flood fill, per-strip seam
    /// collection, a serial counting-sort merge, then a serial tally.</summary>
    public static unsafe RegionMap Build(byte* scan0, int stride, int w, int h) {
        var p = Prepare(scan0, stride, w, h);
        var map = Finish(p, null);
        map.FillRep(scan0, stride);
        return map;
    }

    /// <summary>The image-read half of Build split off: a map shares nothing with the next
    /// beyond the read-only pixel data.</summary>
    internal sealed class Prepared {
        public byte[] WR, WD, Noise;
        public int W, H, NoisyBlocks;
        public double Ms;
    }

    public unsafe void FillRep(byte* scan0, int stride) {
        for (int l = 0; l < Count; l++) {
            int p = First[l];
            if (p >= 0) Rep[l] = *(uint*)(scan0 + (long)(p / W) * stride + (p % W) * 4);
        }
    }

    /// <summary>Per-pixel edge weights plus the block noise rule: the read-only first half of
    /// Build. The scan is 32bpp.</summary>
    public static unsafe Prepared Prepare(byte* scan0, int stride, int w, int h) {
        var sw = Stopwatch.StartNew();
        int area = w * h;
        // Block grid rounded up: w=20 gives bw=3, the last block covering columns 16..19.
        int bw = (w + Block - 1) / Block, bh = (h + Block - 1) / Block;
        var basePtr = (IntPtr)scan0;

        // Each edge test reaches across the row into the next one; the last row and the last
        // column get weight 255.
        var wR = new byte[area];
        var wD = new byte[area];

        // Noise rule, built during the same loop: each block row accumulates a local histogram
        // per block, so the pass is a single add per pixel and each task writes its own blocks.
        var noise = new byte[bw * bh];
        int noisyBlocks = 0;
        // One task per block row: each writes only its own rows of wR/wD and its own noise
        // entries, so no locking is needed except for the counter.
        Parallel.For(0, bh, delegate(int by) {
            var bp = (byte*)basePtr;
            // Eight slots per block column; slots 0..6 are the bins and slot 7 is never used.
            var hist = new int[bw * 8];
            int blockEndY = Math.Min(h, by * Block + Block);
            for (int y = by * Block; y < blockEndY; y++) {
                var row0 = (uint*)(bp + (long)y * stride);
                var row1 = y + 1 < h ? (uint*)(bp + (long)(y + 1) * stride) : (uint*)null;
                int rowBase = y * w;
                for (int x = 0; x < w; x++) {
                    uint c = row0[x];
                    // xb is the block's histogram base, x rounded down to a multiple of 8; 255
                    // marks a missing neighbour so the flood never crosses the image edge.
                    int xb = x >> 3 << 3, wt = 255, wtDown = 255;
                    if (x + 1 < w) { wt = Weight(c, row0[x + 1]); hist[xb + Bin(wt)]++; }
                    wR[rowBase + x] = (byte)wt;
                    if (row1 != null) { wtDown = Weight(c, row1[x]); hist[xb + Bin(wtDown)]++; }
                    wD[rowBase + x] = (byte)wtDown;
                }
            }
            int cnt = 0;
            for (int bx = 0; bx < bw; bx++) {
                int histBase = bx * 8;
                int stepCount = 0;
                for (int i = 0; i < 7; i++) { stepCount += hist[histBase + i]; }
                // Pass the noise probe only if most steps in the block exceed the flat rule.
                if (stepCount == 0 || hist[histBase] * 2 >= stepCount) { continue; }
                int sum = 0, k = 6;
                // k is the first bin where the running count reaches 75% of the block's steps.
                for (int i = 0; i < 7; i++) { sum += hist[histBase + i]; if (sum * 4 >= stepCount * 3) { k = i; break; } }
                // A block still holding 30% flat steps stays quiet unless its 75% mark falls in
                // bin 0 or 1.
                if (hist[histBase] * 10 >= stepCount * 3 && k > 1) { continue; }
                // Upper bound is the smallest bin containing the 75% mark (bins 0..6
                // = <=1, 2..3, 4..7, 8..15, 16..31, 32..63, 64+).
                int val = k < 6 ? (2 << k) - 1 : 255;
                // Where the coarse bins hold only a small share of the block, the value is
                // capped at 3 so two flat fields across a dither seam stay mutually walkable.
                int near = hist[histBase + 5] + hist[histBase + 6];
                // Example: stepCount=100 with 15 steps of weight 32 or more and val 15 drops to 3.
                if (near > 0 && near * 5 <= stepCount && val > 3) val = 3;
                noise[by * bw + bx] = (byte)val;
                cnt++;
            }
            if (cnt > 0) Interlocked.Add(ref noisyBlocks, cnt);
        });

        return new Prepared { WR = wR, WD = wD, Noise = noise, W = w, H = h, NoisyBlocks = noisyBlocks,
            Ms = sw.Elapsed.TotalMilliseconds };
    }

    /// <summary>The flood half of Build. Returns null as soon as a cancel check succeeds.</summary>
    public static RegionMap Finish(Prepared p, Func<bool> cancelled) {
        var sw = Stopwatch.StartNew();
        var phase = new double[6];
        int w = p.W, h = p.H;
        int area = w * h;
        int bw = (w + Block - 1) / Block;
        int strips = (h + Strip - 1) / Strip;
        var wR = p.WR; var wD = p.WD; var noise = p.Noise;
        int noisyBlocks = p.NoisyBlocks;
        // The Prepared object gives up its weight arrays so only this method keeps them alive.
        p.WR = p.WD = null;
        bool noisy = noisyBlocks > 0;

        // Pass 2: each strip floods its own rows; the first row of a strip starts as self-roots.
        double prepareMs = p.Ms;
        phase[0] = prepareMs;
        // The cancel check returns null before any map is built; callers must accept null.
        if (cancelled != null && cancelled()) return null;
        var uf = new int[area];
        var inner = new byte[area];
        var histOf = new int[strips][];
        Parallel.For(0, strips, delegate(int s) {
            var hist = new int[256];
            histOf[s] = hist;
            int y0 = s * Strip, y1 = Math.Min(h, y0 + Strip);
            // Each strip resets only its own rows, so strips can run in parallel; links across
            // strips are made afterwards.
            for (int i = y0 * w; i < y1 * w; i++) uf[i] = -1;
            for (int y = y0; y < y1; y++) {
                FlatRow(uf, inner, wR, wD, noise, hist, y, w, bw, noisy);
                if (y > y0) FlatDown(uf, inner, wR, wD, noise, hist, y, w, bw, noisy);
            }
        });

        // Pass 3: the boundaries between strips are flooded serially, their rejected steps
        // tallied into the strip above.
        for (int s = 1; s < strips; s++) FlatDown(uf, inner, wR, wD, noise, histOf[s - 1], s * Strip, w, bw, noisy);
        phase[1] = prepareMs + sw.Elapsed.TotalMilliseconds;

        // Counting sort of the remaining edges by weight: the histograms give each weight's
        // start in one shared array.
        var baseOf = new int[257];
        int total = 0;
        for (int wt = 0; wt < 256; wt++) {
            baseOf[wt] = total;
            // Weights 0 and 1 always join in the flood, so they get no slots in the sorted edge
            // array.
            if (wt <= 1) continue;
            for (int s = 0; s < strips; s++) total += histOf[s][wt];
        }
        baseOf[256] = total;
        var edges = new int[total];
        // Each strip's transient histogram becomes its per-weight write offsets.
        var offOf = new int[strips][];
        var k0 = new int[256];
        Array.Copy(baseOf, k0, 256);
        for (int s = 0; s < strips; s++) {
            // Strip s writes from the running offset, so strips fill disjoint ranges of each
            // weight's block and run in parallel.
            offOf[s] = (int[])k0.Clone();
            for (int wt = 2; wt < 256; wt++) k0[wt] += histOf[s][wt];
        }
        Parallel.For(0, strips, delegate(int s) {
            var offs = offOf[s];
            int y0 = s * Strip, y1 = Math.Min(h, y0 + Strip);
            for (int y = y0; y < y1; y++) {
                // nbr is the block row of y+1, for the downward step.
                int row = y * w, nar = (y >> 3) * bw, nbr = (y + 1 >> 3) * bw;
                for (int x = 0; x < w; x++) {
                    int i = row + x;
                    int wt = wR[i];
                    if (wt > 1 && x + 1 < w &&
                        (!noisy || !Soft(wR, wD, wt, FlatLimit(noise[nar + (x >> 3)], noise[nar + (x + 1 >> 3)]), i, x, i + 1, x + 1, w)))
                        edges[offs[wt]++] = i << 1;
                    wt = wD[i];
                    if (wt > 1 && y + 1 < h &&
                        (!noisy || !Soft(wR, wD, wt, FlatLimit(noise[nar + (x >> 3)], noise[nbr + (x >> 3)]), i, x, i + w, x, w)))
                        edges[offs[wt]++] = (i << 1) | 1;
                }
            }
        });
        wR = null; wD = null;   // seams carry the weights from here on
        phase[2] = prepareMs + sw.Elapsed.TotalMilliseconds;

        if (cancelled != null && cancelled()) return null;
        // Serial merge in increasing weight order.
        for (int wt = 2; wt < 256; wt++) {
            int weightEnd = baseOf[wt + 1], e = baseOf[wt];
            for (; e < weightEnd; e++) {
                // Cancellation is polled once every 65536 edges to keep the check cheap.
                if ((e & 0xffff) == 0 && cancelled != null && cancelled()) return null;
                int packed = edges[e];
                int pa = packed >> 1, pb = (packed & 1) == 0 ? pa + 1 : pa + w;
                int ra = Find(uf, pa), rb = Find(uf, pb);
                if (ra == rb) continue;
                int sa = -uf[ra], sb = -uf[rb];
                // Tolerance shrinks with size: a 3-pixel region with inner 2 accepts up to
                // 2+100=102, a 300-pixel one only up to 3.
                float la = inner[ra] + Scale / sa, lb = inner[rb] + Scale / sb;
                if (wt > la || wt > lb) continue;   // outside either side's local scale: a real boundary
                // Two large regions whose interiors differ in texture by 4 or more stay apart even
                // when the step is small.
                if (sa >= 256 && sb >= 256 && Math.Abs(inner[ra] - inner[rb]) >= 4) continue;
                // The merged root keeps the larger internal distance, raised to the merge weight
                // if that is bigger.
                var cl = inner[ra] > inner[rb] ? inner[ra] : inner[rb];
                if (wt > cl) cl = (byte)wt;
                inner[Link(uf, ra, rb)] = cl;
            }
        }
        edges = null;
        phase[3] = prepareMs + sw.Elapsed.TotalMilliseconds;

        if (cancelled != null && cancelled()) return null;
        // Labelling in three parallel steps: each pixel's root and a per-strip root count, a
        // numbered marker written into every root, and a final remap through the markers.
        var label = new int[area];
        var rootsIn = new int[strips];
        Parallel.For(0, strips, delegate(int s) {
            int lo = s * Strip * w, hi = Math.Min(h, s * Strip + Strip) * w;
            int roots = 0;
            for (int i = lo; i < hi; i++) {
                int j = i;
                while (uf[j] >= 0) j = uf[j];
                label[i] = j;
                if (j == i) roots++;
            }
            rootsIn[s] = roots;
        });
        var firstNo = new int[strips];
        int count = 0;
        for (int s = 0; s < strips; s++) { firstNo[s] = count; count += rootsIn[s]; }
        var innerOf = new byte[count];
        Parallel.For(0, strips, delegate(int s) {
            int lo = s * Strip * w, hi = Math.Min(h, s * Strip + Strip) * w;
            int n = firstNo[s];
            // Roots are numbered in scan order, strip by strip from firstNo, giving dense labels
            // 0..Count-1.
            for (int i = lo; i < hi; i++) if (uf[i] < 0) { innerOf[n] = inner[i]; uf[i] = LabelMark + n; n++; }
        });
        inner = null;
        Parallel.For(0, strips, delegate(int s) {
            int lo = s * Strip * w, hi = Math.Min(h, s * Strip + Strip) * w;
            // label held each pixel's root index; the marker stored at that root now yields the
            // region number.
            for (int i = lo; i < hi; i++) label[i] = uf[label[i]] - LabelMark;
        });
        uf = null;
        phase[4] = prepareMs + sw.Elapsed.TotalMilliseconds;

        if (cancelled != null && cancelled()) return null;
        var map = new RegionMap { W = w, H = h, Count = count, Label = label, Inner = innerOf,
            HardEdges = total, NoisyBlocks = noisyBlocks,
            Size = new int[count], MinX = new int[count], MinY = new int[count], MaxX = new int[count], MaxY = new int[count],
            First = new int[count], Rep = new uint[count], NoiseSum = new long[count] };
        // Sentinels so the first run of each region sets its bounds.
        for (int l = 0; l < count; l++) { map.MinX[l] = int.MaxValue; map.MaxX[l] = -1; map.First[l] = -1; }
        for (int y = 0; y < h; y++) {
            int row = y * w;
            int x = 0;
            int brow = (y >> 3) * bw;
            while (x < w) {
                int l = label[row + x], x0 = x;
                while (x + 1 < w && label[row + x + 1] == l) x++;
                map.Size[l] += x - x0 + 1;
                if (map.First[l] < 0) { map.First[l] = row + x0; map.MinY[l] = y; }
                if (x0 < map.MinX[l]) map.MinX[l] = x0;
                if (x > map.MaxX[l]) map.MaxX[l] = x;
                map.MaxY[l] = y;
                if (noisy)
                    for (int bx0 = x0 >> 3; bx0 <= x >> 3; bx0++) {
                        int val = noise[brow + bx0]; if (val == 0) continue;
                        // Only the part of the run inside block bx0 is weighted by that block's
                        // noise value.
                        int seg = Math.Max(x0, bx0 << 3), seg1 = Math.Min(x, (bx0 << 3) + Block - 1);
                        map.NoiseSum[l] += (long)val * (seg1 - seg + 1);
                    }
                x++;
            }
        }
        phase[5] = prepareMs + sw.Elapsed.TotalMilliseconds;
        map.PhaseMs = phase;
        return map;
    }
}
}
