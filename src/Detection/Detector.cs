using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WindowCapture.App;

namespace WindowCapture.Detection {
/// <summary>
/// Finds the area under a point on a picture of the screen (or inside a shot): the field a
/// panel, a button or a window paints flat around what it holds. Built on the flat-region map
/// (<see cref="RegionMap"/>): the region under the point, if it is only a detail (a letter, an
/// icon stroke), gives way to the region that surrounds it, and each further level steps out to
/// the next surrounding field.
/// </summary>
public sealed class Detector {
    /// <summary>A region narrower or lower than this is a detail, not a target of its own (px).</summary>
    private const int MinTargetWidth = 40, MinTargetHeight = 20;
    /// <summary>Most steps outward a single search takes, so a degenerate map cannot loop long.</summary>
    private const int MaxSteps = 64;

    private readonly object gate = new object();
    private Task<RegionMap> building;
    private CancellationTokenSource cancel;
    private RegionMap map;
    private int generation;

    /// <summary>
    /// Takes the picture to search. The pixels are copied at once, so the caller may change or
    /// dispose the bitmap afterwards; the map is built on a background thread and the first
    /// <see cref="Detect"/> waits for it. Null drops the picture and the map.
    /// </summary>
    public void SetScreen(Bitmap pixels) {
        lock (gate) {
            if (cancel != null) cancel.Cancel();
            cancel = null; building = null; map = null;
            generation++;
            if (pixels == null || pixels.Width < 1 || pixels.Height < 1) return;
            int w = pixels.Width, h = pixels.Height;
            int[] copy = new int[w * h];
            Rectangle r = new Rectangle(0, 0, w, h);
            BitmapData data = pixels.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, copy, y * w, w);
            } finally { pixels.UnlockBits(data); }
            var source = new CancellationTokenSource();
            cancel = source;
            building = Task.Run(() => Build(copy, w, h, source));
        }
    }

    private static unsafe RegionMap Build(int[] pixels, int w, int h, CancellationTokenSource source) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        fixed (int* p = pixels) {
            var prepared = RegionMap.Prepare((byte*)p, w * 4, w, h);
            var built = RegionMap.Finish(prepared, () => source.IsCancellationRequested);
            if (built == null) return null;
            built.FillRep((byte*)p, w * 4);
            PerformanceLogger.Event("поиск областей", "карта {0}x{1}: {2:N0} областей за {3:F0} мс", w, h, built.Count, clock.Elapsed.TotalMilliseconds);
            return built;
        }
    }

    /// <summary>The map of the current picture, waiting for its build; null without a picture.</summary>
    private RegionMap Map() {
        Task<RegionMap> task;
        int gen;
        lock (gate) {
            if (map != null) return map;
            task = building; gen = generation;
        }
        if (task == null) return null;
        RegionMap built;
        try { built = task.Result; }
        catch (AggregateException ex) { PerformanceLogger.Error("поиск областей", "карта областей", ex.InnerException ?? ex); return null; }
        lock (gate) {
            if (gen != generation) return null;
            map = built;
            building = null;
            return map;
        }
    }

    /// <summary>
    /// The area around <paramref name="point"/> (picture coordinates) as a new path the caller
    /// owns; <paramref name="level"/> 0 is the smallest field around the point, every level one
    /// field wider. Null outside the picture or when there is nothing wider.
    /// </summary>
    public GraphicsPath Detect(Point point, int level) {
        RegionMap m = Map();
        if (m == null || point.X < 0 || point.Y < 0 || point.X >= m.W || point.Y >= m.H) return null;
        int label = m.Label[point.Y * m.W + point.X];
        // The answer covers every region on the way out, so it always holds the point.
        Rectangle bounds = Bounds(m, label);
        int steps = 0;
        // A detail gives way to the field around it.
        while (IsDetail(m, label) && steps++ < MaxSteps)
            if (!StepOut(m, ref label, ref bounds)) break;
        for (int i = 0; i < level; i++) {
            Rectangle before = bounds;
            // A field that adds only a thin line round the last one (its border) is passed over,
            // so every level is visibly wider.
            do {
                if (steps++ >= MaxSteps || !StepOut(m, ref label, ref bounds)) return null;
            } while (Near(before, bounds));
        }
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;
        var path = new GraphicsPath();
        path.AddRectangle(bounds);
        return path;
    }

    private static bool StepOut(RegionMap m, ref int label, ref Rectangle bounds) {
        int outer = Surrounding(m, label);
        if (outer < 0) return false;
        label = outer;
        bounds = Rectangle.Union(bounds, Bounds(m, label));
        return true;
    }

    /// <summary>Two areas whose edges all lie within a few pixels of each other.</summary>
    private static bool Near(Rectangle a, Rectangle b) {
        const int slack = 4;
        return Math.Abs(a.Left - b.Left) <= slack && Math.Abs(a.Top - b.Top) <= slack
            && Math.Abs(a.Right - b.Right) <= slack && Math.Abs(a.Bottom - b.Bottom) <= slack;
    }

    private static Rectangle Bounds(RegionMap m, int label) {
        return Rectangle.FromLTRB(m.MinX[label], m.MinY[label], m.MaxX[label] + 1, m.MaxY[label] + 1);
    }

    private static bool IsDetail(RegionMap m, int label) {
        return m.MaxX[label] - m.MinX[label] + 1 < MinTargetWidth || m.MaxY[label] - m.MinY[label] + 1 < MinTargetHeight;
    }

    /// <summary>
    /// The region that holds <paramref name="label"/>: the one met most often just outside its
    /// bounds among those whose bounds enclose it (or, when none encloses it, the most frequent
    /// neighbour with larger bounds). -1 when the region already reaches every edge.
    /// </summary>
    private static int Surrounding(RegionMap m, int label) {
        Rectangle b = Bounds(m, label);
        var counts = new Dictionary<int, int>();
        Action<int, int> look = (x, y) => {
            if (x < 0 || y < 0 || x >= m.W || y >= m.H) return;
            int l = m.Label[y * m.W + x];
            if (l == label) return;
            int c;
            counts.TryGetValue(l, out c);
            counts[l] = c + 1;
        };
        // The ring one pixel outside the bounds, with a stride so a wide region costs little.
        int stepX = Math.Max(1, b.Width / 256), stepY = Math.Max(1, b.Height / 256);
        for (int x = b.Left - 1; x <= b.Right; x += stepX) { look(x, b.Top - 1); look(x, b.Bottom); }
        for (int y = b.Top; y < b.Bottom; y += stepY) { look(b.Left - 1, y); look(b.Right, y); }
        if (counts.Count == 0) return -1;
        int best = -1, bestCount = 0, wider = -1, widerCount = 0;
        long area = (long)b.Width * b.Height;
        foreach (KeyValuePair<int, int> kv in counts) {
            Rectangle o = Bounds(m, kv.Key);
            if (o.Contains(b) && o != b) {
                if (kv.Value > bestCount) { best = kv.Key; bestCount = kv.Value; }
            } else if ((long)o.Width * o.Height > area && kv.Value > widerCount) { wider = kv.Key; widerCount = kv.Value; }
        }
        return best >= 0 ? best : wider;
    }
}
}
