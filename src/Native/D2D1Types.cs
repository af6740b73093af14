namespace WindowCapture.Native
{
    using System;
    using System.Runtime.InteropServices;

    // Structs and enums of the Direct2D declarations, laid out as in d2d1.h: sequential fields
    // and 4-byte enums, so they pass to the native calls unchanged.

    /// <summary>
    /// A single-threaded factory and everything made from it must be used from one thread.
    /// </summary>
    public enum D2D1_FACTORY_TYPE
    {
        SINGLE_THREADED = 0,
        MULTI_THREADED = 1
    }

    public enum D2D1_ALPHA_MODE
    {
        UNKNOWN = 0,
        PREMULTIPLIED = 1,
        STRAIGHT = 2,
        IGNORE = 3
    }

    /// <summary>
    /// Only the formats the renderer uploads are named; the value is the DXGI number.
    /// </summary>
    public enum DXGI_FORMAT
    {
        UNKNOWN = 0,
        B8G8R8A8_UNORM = 87
    }

    public enum D2D1_ANTIALIAS_MODE
    {
        PER_PRIMITIVE = 0,
        ALIASED = 1
    }

    public enum D2D1_TEXT_ANTIALIAS_MODE
    {
        DEFAULT = 0,
        CLEARTYPE = 1,
        GRAYSCALE = 2,
        ALIASED = 3
    }

    public enum D2D1_BITMAP_INTERPOLATION_MODE
    {
        NEAREST_NEIGHBOR = 0,
        LINEAR = 1
    }

    [Flags]
    public enum D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS
    {
        NONE = 0,
        GDI_COMPATIBLE = 1
    }

    /// <summary>
    /// COPY hands out a DC holding what the target has drawn so far; CLEAR one wiped to
    /// transparent.
    /// </summary>
    public enum D2D1_DC_INITIALIZE_MODE
    {
        COPY = 0,
        CLEAR = 1
    }

    [Flags]
    public enum D2D1_DRAW_TEXT_OPTIONS
    {
        NONE = 0,
        NO_SNAP = 1,
        CLIP = 2
    }

    public enum D2D1_EXTEND_MODE
    {
        CLAMP = 0,
        WRAP = 1,
        MIRROR = 2
    }

    public enum D2D1_GAMMA
    {
        GAMMA_2_2 = 0,
        GAMMA_1_0 = 1
    }

    public enum D2D1_OPACITY_MASK_CONTENT
    {
        GRAPHICS = 0,
        TEXT_NATURAL = 1,
        TEXT_GDI_COMPATIBLE = 2
    }

    public enum D2D1_FEATURE_LEVEL
    {
        DEFAULT = 0,
        LEVEL_9 = 0x9100,
        LEVEL_10 = 0xa000
    }

    public enum D2D1_RENDER_TARGET_TYPE
    {
        DEFAULT = 0,
        SOFTWARE = 1,
        HARDWARE = 2
    }

    [Flags]
    public enum D2D1_RENDER_TARGET_USAGE
    {
        NONE = 0,
        FORCE_BITMAP_REMOTING = 1,
        GDI_COMPATIBLE = 2
    }

    /// <summary>
    /// RETAIN_CONTENTS keeps the last presented frame in the swap chain, so a partial redraw
    /// starts from it instead of undefined pixels.
    /// </summary>
    [Flags]
    public enum D2D1_PRESENT_OPTIONS
    {
        NONE = 0,
        RETAIN_CONTENTS = 1,
        IMMEDIATELY = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_PIXEL_FORMAT
    {
        public DXGI_FORMAT format;
        public D2D1_ALPHA_MODE alphaMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_BITMAP_PROPERTIES
    {
        public D2D1_PIXEL_FORMAT pixelFormat;
        public float dpiX;
        public float dpiY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_RENDER_TARGET_PROPERTIES
    {
        public D2D1_RENDER_TARGET_TYPE type;
        public D2D1_PIXEL_FORMAT pixelFormat;
        public float dpiX;
        public float dpiY;
        public D2D1_RENDER_TARGET_USAGE usage;
        public D2D1_FEATURE_LEVEL minLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_HWND_RENDER_TARGET_PROPERTIES
    {
        public IntPtr hwnd;
        public D2D1_SIZE_U pixelSize;
        public D2D1_PRESENT_OPTIONS presentOptions;
    }

    /// <summary>
    /// Colour channels from 0 to 1, straight (not premultiplied) alpha.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_COLOR_F
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public D2D1_COLOR_F(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_POINT_2F
    {
        public float x;
        public float y;

        public D2D1_POINT_2F(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// Edges, not origin and size: right and bottom are coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_RECT_F
    {
        public float left;
        public float top;
        public float right;
        public float bottom;

        public D2D1_RECT_F(float left, float top, float right, float bottom)
        {
            this.left = left; this.top = top; this.right = right; this.bottom = bottom;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_SIZE_F
    {
        public float width;
        public float height;

        public D2D1_SIZE_F(float width, float height) { this.width = width; this.height = height; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_SIZE_U
    {
        public uint width;
        public uint height;

        public D2D1_SIZE_U(uint width, uint height) { this.width = width; this.height = height; }
    }

    /// <summary>
    /// Row-vector affine matrix: a point (x, y) maps to (x·_11 + y·_21 + _31, x·_12 + y·_22 + _32).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_MATRIX_3X2_F
    {
        public float _11, _12;
        public float _21, _22;
        public float _31, _32;

        public static D2D1_MATRIX_3X2_F Identity
        {
            get { return new D2D1_MATRIX_3X2_F { _11 = 1, _22 = 1 }; }
        }
    }
}
