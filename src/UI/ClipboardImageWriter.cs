using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// Puts a picture on the clipboard the way image programs and Word read it: as a bitmap and as
    /// PNG. The clipboard is often held for a moment by another program, so the write is retried
    /// for about a second before it gives up.
    /// </summary>
    public static class ClipboardImageWriter
    {
        private const int Attempts = 10;
        private const int PauseMs = 100;

        /// <summary>
        /// Writes <paramref name="flattened"/> (opaque; the caller keeps it) to the clipboard.
        /// Throws when the clipboard stays busy, with the system's reason.
        /// </summary>
        public static void Invoke(Bitmap flattened)
        {
            if (flattened == null) throw new ArgumentNullException("flattened");
            byte[] png;
            using (MemoryStream encoded = new MemoryStream())
            {
                flattened.Save(encoded, ImageFormat.Png);
                png = encoded.ToArray();
            }
            // The clipboard keeps these after the call (a system that hands the data out on request
            // reads them later), so they are left to the collector, not disposed here. The bitmap is
            // read back from the PNG, so it knows its format and can be serialized where the
            // clipboard does that.
            Bitmap picture = new Bitmap(new MemoryStream(png));
            DataObject data = new DataObject();
            data.SetData(DataFormats.Bitmap, true, picture);
            data.SetData("PNG", false, new MemoryStream(png));
            Exception last = null;
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    // copy: true leaves the data on the clipboard after this program closes.
                    Clipboard.SetDataObject(data, true);
                    App.PerformanceLogger.Event("буфер", "снимок {0}x{1} в буфере обмена{2}", flattened.Width, flattened.Height, i > 0 ? " (попытка " + (i + 1) + ")" : "");
                    return;
                }
                catch (ExternalException ex) { last = ex; }
                Thread.Sleep(PauseMs);
            }
            throw new ExternalException("Буфер обмена занят другой программой: " + (last != null ? last.Message : ""), last);
        }
    }
}
