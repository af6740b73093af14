using System;

namespace WindowCapture.Effects
{
    public sealed partial class MeshWarp
    {
        /// <summary>
        /// Pixels of shrink level <paramref name="level"/> as a packed premultiplied array
        /// (pitch = width). Level 0 is read in place from the locked snapshot, so it returns an
        /// empty array. Each level is built once from the one above it and kept until Dispose.
        /// </summary>
        private unsafe int[] Level(int level)
        {
            if (level <= 0) return levels[0] ?? (levels[0] = new int[0]);
            int[] done = levels[level];
            if (done != null) return done;
            int[] above = level == 1 ? null : Level(level - 1);
            int[] pixels = new int[widths[level] * heights[level]];
            fixed (int* d = pixels)
            fixed (int* a = above)
            {
                // Level 1 halves the locked frame, whose rows may be padded; deeper levels halve
                // the packed array of the level above.
                if (level == 1) ShrinkFrom((int*)locked.Scan0, locked.Stride / 4, widths[0], heights[0], d, widths[1], heights[1]);
                else ShrinkFrom(a, widths[level - 1], widths[level - 1], heights[level - 1], d, widths[level], heights[level]);
            }
            levels[level] = pixels;
            return pixels;
        }
    }
}
