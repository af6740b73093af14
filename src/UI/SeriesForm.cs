/*
 * Shows the current capture series as a grid of numbered thumbnail tiles in a borderless window.
 * Reload rebuilds the tiles from SeriesManager.Items(), reusing tiles by Id, and starts a
 * background thread that renders missing thumbnails and hands them back through BeginInvoke.
 * Dragging a tile previews the new order with a short glide and, on release, commits it through
 * SeriesManager.Move. The form listens to SeriesManager.Changed while open, so edits made
 * elsewhere reload the grid. A volatile generation counter, raised by every Reload and by closing,
 * makes any older thumbnail worker stop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.Integration;

namespace WindowCapture.UI
{
    public sealed class SeriesForm : Form
    {
        /// <summary>
        /// Fixed grid width; Slot and DragTo both map between tile index and cell with this value.
        /// </summary>
        const int Columns = 4;
        /// <summary>
        /// Duration passed to glide.Start for every reordering animation.
        /// </summary>
        const int GlideMs = 180;

        /// <summary>
        /// Recomputed through Dpi.Px on each read, like the other size properties, rather than
        /// cached.
        /// </summary>
        static int Pad { get { return Dpi.Px(20); } }
        static int Gap { get { return Dpi.Px(12); } }

        /// <summary>
        /// Shared by InsertAll and the Ask delegate: a confirmation with this caption gets the
        /// "insert again" button label instead of the plain one.
        /// </summary>
        internal const string AgainCaption = "Серия уже вставлена";

        readonly GlassScrollPanel scroller;
        readonly SmoothLabel hint;
        readonly SmoothLabel summary;
        readonly SmoothLabel empty;
        readonly RoundedActionButton insertButton, continueButton, clearButton;
        /// <summary>
        /// Tiles in display order; after Reload it matches the order of SeriesManager.Items(), and
        /// index i sits at Slot(i).
        /// </summary>
        readonly List<Tile> tiles = new List<Tile>();
        /// <summary>
        /// Thumbnail cache keyed by item Id. The form owns these bitmaps: they are disposed when
        /// replaced, when an item's file stamp changes, in RefreshThumb and in Dispose, while tiles
        /// only hold references.
        /// </summary>
        readonly Dictionary<string, Bitmap> thumbs = new Dictionary<string, Bitmap>();
        readonly UiAnimation glide;
        /// <summary>
        /// Kept in a field so the FormClosed handler can unsubscribe the same delegate it
        /// subscribed.
        /// </summary>
        readonly Action changed;
        /// <summary>
        /// Incremented in Reload and on close; each thumbnail worker captures the value at start
        /// and stops once it no longer matches.
        /// </summary>
        volatile int generation;

        /// <summary>
        /// One series item: a rounded card with its thumbnail, step number, a status note and a
        /// delete cross that appears on hover. It raises Pressed or DeleteRequested and leaves all
        /// reordering and deletion to the form.
        /// </summary>
        internal sealed class Tile : Control
        {
            public readonly string Id;
            /// <summary>
            /// Last-write time of the item's result file as of the previous Reload; MinValue means
            /// the tile has not been stamped yet.
            /// </summary>
            public DateTime Stamp = DateTime.MinValue;
            bool hover, crossHover, lifted, edited;
            int number;

            public event Action<Tile, Point> Pressed;
            public event Action<Tile> DeleteRequested;

            internal static int TileWidth { get { return Dpi.Px(170); } }
            internal static int TileHeight { get { return Dpi.Px(136); } }
            static int Inset { get { return Dpi.Px(8); } }
            /// <summary>
            /// The thumbnail box fills the tile width minus an inset on both sides, so thumbnails
            /// are requested at this size.
            /// </summary>
            internal static Size ThumbSize { get { return new Size(TileWidth - Inset * 2, Dpi.Px(100)); } }
            static int Cross { get { return Dpi.Px(24); } }

            public Tile(string id)
            {
                Id = id;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Size = new Size(TileWidth, TileHeight);
                BackColor = Theme.Panel;
                Cursor = Cursors.Hand;
            }

            public int Number
            {
                get { return number; }
                // The number also becomes the accessible name, so screen readers announce the same
                // step label that is painted.
                set { if (number != value) { number = value; AccessibleName = "Шаг " + value; Invalidate(); } }
            }

            public bool Edited
            {
                get { return edited; }
                set { if (edited != value) { edited = value; Invalidate(); } }
            }

            bool inserted;
            public bool Inserted
            {
                get { return inserted; }
                set { if (inserted != value) { inserted = value; Invalidate(); } }
            }
            /// <summary>
            /// Unlike the other flags this setter always repaints, even when the value is
            /// unchanged.
            /// </summary>
            public bool Lifted { get { return lifted; } set { lifted = value; Invalidate(); } }
            public Bitmap Thumb { get; private set; }
            public void SetThumb(Bitmap thumb) { Thumb = thumb; Invalidate(); }

            Rectangle ThumbRect { get { return new Rectangle(new Point(Inset, Inset), ThumbSize); } }
            /// <summary>
            /// A square of size Cross in the thumbnail's top-right corner, set in by 4 scaled
            /// pixels from both edges.
            /// </summary>
            Rectangle CrossRect
            {
                get
                {
                    Rectangle r = ThumbRect;
                    return new Rectangle(r.Right - Cross - Dpi.Px(4), r.Top + Dpi.Px(4), Cross, Cross);
                }
            }

            /// <summary>Квадрат уменьшенной картинки на экране.</summary>
            internal Rectangle ThumbOnScreen()
            {
                // Copies the property once so the null check and the size calculations use the
                // same bitmap.
                Bitmap bmp = Thumb;
                if (bmp == null || !IsHandleCreated || !Visible) return Rectangle.Empty;
                Rectangle t = ThumbRect;
                // Applies the same centering as OnPaint, so the rectangle covers exactly the drawn
                // image, not the whole thumbnail box.
                return RectangleToScreen(new Rectangle(
                    t.X + (t.Width - bmp.Width) / 2, t.Y + (t.Height - bmp.Height) / 2,
                    bmp.Width, bmp.Height));
            }

            /// <summary>То же, что щелчок по крестику.</summary>
            internal void ClickCross()
            {
                // Lets callers trigger deletion without a mouse event; it follows the same path as
                // a click on the cross.
                if (DeleteRequested != null) DeleteRequested(this);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                bool overCross = CrossRect.Contains(e.Location);
                // Repaints only when the pointer first enters or crosses the edge of the cross,
                // not on every mouse move.
                if (!hover || overCross != crossHover) { hover = true; crossHover = overCross; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                hover = crossHover = false;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                // A press on the cross requests deletion and is not reported as Pressed, so it can
                // never start a drag or open the editor.
                if (CrossRect.Contains(e.Location))
                {
                    if (DeleteRequested != null) DeleteRequested(this);
                    return;
                }
                if (Pressed != null) Pressed(this, e.Location);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The lifted tile keeps the hover fill while it is dragged, even though the
                // pointer may leave its bounds.
                Draw.FillRounded(g, hover || lifted ? Theme.Hover : Theme.Field, ClientRectangle, Theme.RadiusLargePx);
                if (lifted)
                {
                    // Shrinks the outline rectangle by one line width so its right and bottom
                    // edges stay inside the client area.
                    Rectangle r = ClientRectangle; r.Width -= Dpi.Line; r.Height -= Dpi.Line;
                    Draw.DrawRounded(g, Theme.Accent, Dpi.Line, r, Theme.RadiusLargePx);
                }

                Rectangle t = ThumbRect;
                Draw.FillRounded(g, Theme.Canvas, t, Theme.RadiusPx);
                if (Thumb != null)
                    g.DrawImageUnscaled(Thumb, t.X + (t.Width - Thumb.Width) / 2, t.Y + (t.Height - Thumb.Height) / 2);

                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (Font numFont = AppFonts.UiPx(12, FontStyle.Bold))
                using (SolidBrush ink = new SolidBrush(Theme.Text))
                    g.DrawString("Шаг " + number, numFont, ink, Inset, t.Bottom + Dpi.Px(5));

                // When both flags are set the inserted note and accent colour win over the edited
                // note.
                if (inserted || edited)
                {
                    using (Font smallFont = AppFonts.UiPx(11))
                    using (SolidBrush small = new SolidBrush(inserted ? Theme.Accent : Theme.Muted))
                    using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far })
                        g.DrawString(inserted ? "уже в Word" : "с пометками", smallFont, small,
                            new RectangleF(Inset, t.Bottom + Dpi.Px(6), Width - Inset * 2, Dpi.Px(20)), right);
                }

                // The cross is hidden while lifted, so a tile being dragged shows no delete
                // target.
                if (hover && !lifted)
                {
                    Rectangle c = CrossRect;
                    using (SolidBrush disk = new SolidBrush(crossHover ? Theme.DangerButton : Theme.Alpha(Theme.Ink, 200)))
                        g.FillEllipse(disk, c);
                    // The cross arms reach 22% of the disk width from its center; for a 24-pixel
                    // disk k is about 5.3, giving two strokes roughly 10.6 pixels long.
                    float k = c.Width * 0.22f, cx = c.X + c.Width / 2f, cy = c.Y + c.Height / 2f;
                    using (Pen cross = new Pen(Theme.Text, Dpi.PxF(1.6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(cross, cx - k, cy - k, cx + k, cy + k);
                        g.DrawLine(cross, cx - k, cy + k, cx + k, cy - k);
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Only drops the reference, because the bitmap belongs to the form's thumbnail
                // cache and may be reused by a later tile with the same Id.
                if (disposing) Thumb = null;
                base.Dispose(disposing);
            }
        }

        public SeriesForm()
        {
            WindowCapture.Helpers.AppIcon.Apply(this);
            Text = "Autoformat — серия снимков";
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.UiPx(12);
            KeyPreview = true;
            glide = new UiAnimation(this);

            // Four tiles plus three gaps make the grid width; the client width adds both pads and
            // 10 more scaled pixels.
            int width = Columns * Tile.TileWidth + (Columns - 1) * Gap;
            ClientSize = new Size(Pad * 2 + width + Dpi.Px(10), Dpi.Px(600));
            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            // Centers the window on the active working area, then FitToWorkArea adjusts it to the
            // screen.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            ScreenGeometry.FitToWorkArea(this);
            DarkTitleBar.Apply(this, "Серия снимков", false);

            int captionH = DarkTitleBar.Height + Dpi.Px(14);
            hint = new SmoothLabel
            {
                Text = "Перетащите снимок, чтобы поменять порядок. Щелчок — пометки в редакторе, крестик — убрать. "
                     + "Описания пишутся по порядку: каждое знает предыдущие шаги.",
                Font = AppFonts.UiPx(12), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                Location = new Point(Pad, captionH), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Measures the wrapped hint text with a screen Graphics so the label gets exactly the
            // height its lines need, plus 4 scaled pixels.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                int hintWidth = ClientSize.Width - Pad * 2;
                hint.Size = new Size(hintWidth, (int)Math.Ceiling(g.MeasureString(hint.Text, hint.Font, hintWidth).Height) + Dpi.Px(4));
            }
            Controls.Add(hint);

            int buttonH = Dpi.Px(38);
            // The buttons share one row near the bottom; the summary and the scroll area are
            // placed relative to this top edge.
            int buttonsTop = ClientSize.Height - Dpi.Px(16) - buttonH;
            insertButton = new RoundedActionButton(true)
            {
                Text = "Описать и вставить всё",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            int insertW = ButtonWidth(insertButton, Dpi.Px(200));
            // Buttons are laid out right to left: insert at the right padding, then continue, then
            // clear, each 10 scaled pixels left of the previous one.
            insertButton.SetBounds(ClientSize.Width - Pad - insertW, buttonsTop, insertW, buttonH);
            insertButton.Click += (s, e) => InsertAll();
            Controls.Add(insertButton);

            continueButton = new RoundedActionButton(false)
            {
                Text = "Снимать дальше",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            int continueW = ButtonWidth(continueButton, Dpi.Px(140));
            continueButton.SetBounds(insertButton.Left - Dpi.Px(10) - continueW, buttonsTop, continueW, buttonH);
            // Restarts capturing into the series and closes this window.
            continueButton.Click += (s, e) => { WindowCapture.App.SeriesManager.Start(); Close(); };
            Controls.Add(continueButton);

            clearButton = new RoundedActionButton(false)
            {
                Text = "Очистить",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            int clearW = ButtonWidth(clearButton, Dpi.Px(110));
            clearButton.SetBounds(continueButton.Left - Dpi.Px(10) - clearW, buttonsTop, clearW, buttonH);
            clearButton.Click += (s, e) => ClearAll();
            Controls.Add(clearButton);

            // Placed 30 scaled pixels above the button row and filled by Reload with CostText.
            summary = new SmoothLabel
            {
                Font = AppFonts.UiPx(12), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(Pad, buttonsTop - Dpi.Px(30)),
                Size = new Size(ClientSize.Width - Pad * 2, Dpi.Px(24)),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(summary);

            int gridTop = hint.Bottom + Dpi.Px(10);
            // The scroll area stretches from below the hint to 8 scaled pixels above the summary
            // and grows with the window through its anchors.
            scroller = new GlassScrollPanel
            {
                Ground = Theme.Panel,
                Location = new Point(Pad, gridTop),
                Size = new Size(ClientSize.Width - Pad - Dpi.Px(6), summary.Top - Dpi.Px(8) - gridTop),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(scroller);

            // Not added to any container here; Reload inserts it into the scroll content only
            // while the series is empty.
            empty = new SmoothLabel
            {
                Text = "В серии пока нет снимков.\n\n«Снимать дальше» — и снимайте шаги как обычно (" + Settings.ActivationKeyName
                     + "): редактор не откроется, снимок уйдёт сюда. " + KeyBindings.GetKeyName(KeyBindings.SeriesFinish) + " — закончить и вернуться.",
                Font = AppFonts.UiPx(13), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                TextAlign = ContentAlignment.TopCenter, Visible = false
            };

            // The event may come from another thread, so Reload is marshalled onto the UI thread;
            // BeginInvoke throwing InvalidOperationException once the handle is gone is swallowed.
            changed = delegate
            {
                // Серия пополняется и из редактора другого снимка — обновить, когда этот диалог жив.
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Reload)); } catch (InvalidOperationException) { }
            };
            WindowCapture.App.SeriesManager.Changed += changed;
            // After closing, no reload is queued and any running thumbnail worker sees a changed
            // generation and stops.
            FormClosed += (s, e) =>
            {
                WindowCapture.App.SeriesManager.Changed -= changed;
                generation++;    // заказанные миниатюры больше не нужны
            };
            Reload();
        }

        /// <summary>
        /// Width is the measured text plus 34 scaled pixels of padding, but never below minimum.
        /// </summary>
        static int ButtonWidth(Button button, int minimum)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                return Math.Max(minimum, (int)Math.Ceiling(g.MeasureString(button.Text, button.Font).Width) + Dpi.Px(34));
            }
        }

        // ---- тестовые контракты: входы — вид, проверки — только наблюдаемое поведение -------

        internal int TileCount { get { return tiles.Count; } }
        /// <summary>
        /// These accessors read the tile list directly and assume index is within 0 to TileCount -
        /// 1.
        /// </summary>
        internal string TileId(int index) { return tiles[index].Id; }
        /// <summary>
        /// Builds a new list on each call, so changing it leaves the form's tile list untouched.
        /// </summary>
        internal IList<Control> TileControls { get { return tiles.ConvertAll(delegate(Tile t) { return (Control)t; }); } }
        internal bool ThumbnailReady(int index) { return tiles[index].Thumb != null; }
        internal string SummaryText { get { return summary.Text; } }
        internal bool EmptyShown { get { return empty.Visible; } }

        internal static void ShowWindow()
        {
            // When Dialogs.RaiseOpen returns true, no second series window is created.
            if (Dialogs.RaiseOpen<SeriesForm>()) return;
            new SeriesForm().Show();
        }

        /// <summary>Читает серию заново. Пока идёт перетаскивание, плитки не меняются.</summary>
        internal void Reload()
        {
            // During a drag, tiles and dragOrder indexes must stay fixed, so any reload is skipped
            // rather than deferred.
            if (dragging != null) return;
            // Raising the generation first makes any thumbnail worker started by an earlier Reload
            // stop before it delivers stale results.
            generation++;
            List<WindowCapture.App.SeriesManager.Item> items = WindowCapture.App.SeriesManager.Items();

            // Tiles still left in this map after the loop belong to items no longer in the series
            // and are disposed below.
            Dictionary<string, Tile> existing = new Dictionary<string, Tile>();
            foreach (Tile t in tiles) existing[t.Id] = t;

            List<Tile> kept = new List<Tile>();
            scroller.Content.SuspendLayout();
            for (int i = 0; i < items.Count; i++)
            {
                Tile tile;
                if (!existing.TryGetValue(items[i].Id, out tile))
                {
                    tile = new Tile(items[i].Id);
                    // New tiles start directly at their slot; existing tiles are moved afterwards
                    // by GlideToSlots.
                    tile.Location = Slot(i);
                    tile.Pressed += TilePressed;
                    tile.DeleteRequested += delegate(Tile t) { Delete(t.Id); };
                    scroller.Content.Controls.Add(tile);
                    // Миниатюра уже была — не уменьшать заново.
                    Bitmap cached;
                    if (thumbs.TryGetValue(tile.Id, out cached)) tile.SetThumb(cached);
                }
                existing.Remove(items[i].Id);

                DateTime stamp = DateTime.MinValue;
                // A file that cannot be read leaves the stamp at MinValue.
                try { stamp = System.IO.File.GetLastWriteTimeUtc(items[i].ResultPath); } catch { }
                // A changed write time on an already stamped tile means the image was edited, so
                // the cached thumbnail is discarded and LoadThumbnails renders it again.
                if (tile.Stamp != DateTime.MinValue && stamp != tile.Stamp)
                {
                    Bitmap old;
                    if (thumbs.TryGetValue(tile.Id, out old)) { old.Dispose(); thumbs.Remove(tile.Id); }
                    tile.SetThumb(null);
                }
                tile.Stamp = stamp;
                // Numbers follow the series order, starting at 1.
                tile.Number = i + 1;
                tile.Edited = items[i].Meta != null && items[i].Meta.Edited;
                // An item counts as inserted when its metadata holds a non-empty Inserted value;
                // missing metadata means neither edited nor inserted.
                tile.Inserted = items[i].Meta != null && !string.IsNullOrEmpty(items[i].Meta.Inserted);
                kept.Add(tile);
            }
            foreach (Tile gone in existing.Values)
            {
                scroller.Content.Controls.Remove(gone);
                gone.Dispose();
            }
            tiles.Clear();
            tiles.AddRange(kept);

            // The empty notice is removed each time and added back only while there are no tiles,
            // so it never sits among tiles.
            if (empty.Parent != null) scroller.Content.Controls.Remove(empty);
            if (tiles.Count == 0)
            {
                empty.SetBounds(0, Dpi.Px(40), scroller.Width - Dpi.Px(12), Dpi.Px(160));
                empty.Visible = true;
                scroller.Content.Controls.Add(empty);
            }
            else empty.Visible = false;
            scroller.Content.ResumeLayout();
            scroller.SetupScroll();                       // высота могла смениться
            scroller.HookChildWheelEvents(scroller.Content);   // колесо над новой плиткой тоже листает окно
            // Moves every tile, including reordered survivors, to the slot matching its new index.
            GlideToSlots(null);

            // The summary stays blank for an empty series, and both series actions are disabled.
            summary.Text = tiles.Count == 0 ? "" : CostText(items);
            insertButton.Enabled = tiles.Count > 0;
            clearButton.Enabled = tiles.Count > 0;

            // Renders only tiles still without a thumbnail, tied to the generation just set.
            LoadThumbnails(generation);
        }

        /// <summary>Сколько рисунков будет вставлено, что вставлено раньше и сколько единиц тарифа осталось.</summary>
        internal string CostText(List<WindowCapture.App.SeriesManager.Item> items = null)
        {
            WindowCapture.App.SeriesManager.InsertPlan plan = WindowCapture.App.SeriesManager.Plan(items ?? WindowCapture.App.SeriesManager.Items());
            int needed = plan.Todo.Count;
            // A negative quota means the remainder is unknown, so the "left" part is omitted.
            int left = LicenseInfo.Instance.QuotaLeft;
            int total = plan.Todo.Count + plan.Done.Count;
            string text = HistoryForm.Plural(total, "снимок", "снимка", "снимков");
            if (plan.Todo.Count == 0)
                text += " · все уже вставлены в Word";
            else
            {
                // Assumes one unit per item still to insert; for example 5 items with 2 done give
                // 5 in the count, 3 units needed and "2 already inserted".
                text += " · описание и вставка — около " + HistoryForm.Plural(needed, "AI-единицы", "AI-единиц", "AI-единиц");
                if (plan.Done.Count > 0) text += " · уже в Word: " + plan.Done.Count;
            }
            if (left >= 0) text += " · осталось " + left;
            if (WindowCapture.App.SeriesManager.Inserting) text += " · идёт вставка";
            return text;
        }

        /// <summary>
        /// Maps an index to the top-left point of its cell; with a tile width of 170 and a gap of
        /// 12, index 5 is row 1, column 1, at (182, 148) plus the tile height offset.
        /// </summary>
        Point Slot(int index)
        {
            int row = index / Columns, col = index % Columns;
            return new Point(col * (Tile.TileWidth + Gap), row * (Tile.TileHeight + Gap));
        }

        /// <param name="sequence">Порядок, по которому лежат плитки (при перетаскивании — тот, который вернётся в серию).</param>
        void GlideToSlots(Tile except, List<Tile> sequence = null)
        {
            List<Tile> order = sequence ?? tiles;
            Dictionary<Tile, Point> from = new Dictionary<Tile, Point>();
            Dictionary<Tile, Point> to = new Dictionary<Tile, Point>();
            for (int i = 0; i < order.Count; i++)
            {
                if (order[i] == except) continue;
                from[order[i]] = order[i].Location;
                to[order[i]] = Slot(i);
            }
            bool moving = false;
            foreach (KeyValuePair<Tile, Point> pair in to)
                if (from[pair.Key] != pair.Value) moving = true;
            // When no tile changes position, no animation starts.
            if (!moving) return;

            // Without animation, or while the form is not shown, tiles jump straight to their
            // slots.
            if (!UiAnimation.Allowed || !IsHandleCreated || !Visible)
            {
                foreach (KeyValuePair<Tile, Point> pair in to) pair.Key.Location = pair.Value;
                return;
            }
            glide.Start(GlideMs, delegate(double p)
            {
                foreach (KeyValuePair<Tile, Point> pair in to)
                {
                    // Reload can dispose tiles while an animation is still running, so disposed
                    // ones are skipped.
                    if (pair.Key.IsDisposed) continue;
                    Point f = from[pair.Key], t = pair.Value;
                    // Linear interpolation by progress p: from x 0 to 182 at p = 0.5 places the
                    // tile at 91.
                    pair.Key.Location = new Point((int)Math.Round(f.X + (t.X - f.X) * p), (int)Math.Round(f.Y + (t.Y - f.Y) * p));
                }
            });
        }

        void TilePressed(Tile tile, Point local)
        {
            // Clears any leftover drag so a new press starts from a clean state.
            dragging = null;
            Point start = Cursor.Position;
            bool moved = false;
            // Capturing the mouse keeps move and up events on this tile even when the pointer
            // leaves it.
            tile.Capture = true;
            MouseEventHandler move = null, up = null;
            move = delegate(object s, MouseEventArgs e)
            {
                Point now = tile.PointToScreen(e.Location);
                // Movement under 6 scaled pixels in both directions counts as a click, not a drag.
                if (!moved && Math.Abs(now.X - start.X) < Dpi.Px(6) && Math.Abs(now.Y - start.Y) < Dpi.Px(6)) return;
                if (!moved)
                {
                    moved = true;
                    BeginDrag(tile, local);
                }
                DragTo(scroller.Content.PointToClient(now));
            };
            // Both temporary handlers are removed on release, so each press adds and removes its
            // own pair.
            up = delegate(object s, MouseEventArgs e)
            {
                tile.MouseMove -= move;
                tile.MouseUp -= up;
                tile.Capture = false;
                // Without movement past the threshold the press opens the item in the editor.
                if (moved) EndDrag(); else OpenTile(tile);
            };
            tile.MouseMove += move;
            tile.MouseUp += up;
        }

        /// <summary>
        /// Drag state: the tile under the pointer, the grab offset inside it, its index at the
        /// start, the current target index and the preview order.
        /// </summary>
        Tile dragging;
        Point dragGrab;
        int dragFrom, dragTo;
        readonly List<Tile> dragOrder = new List<Tile>();

        internal void BeginDrag(Tile tile, Point grab)
        {
            dragging = tile;
            dragGrab = grab;
            // From and target start equal, so a release without reordering calls no Move.
            dragFrom = dragTo = tiles.IndexOf(tile);
            dragOrder.Clear();
            dragOrder.AddRange(tiles);
            // Brought to the front so it draws above the tiles it passes over.
            tile.BringToFront();
            tile.Lifted = true;
        }

        internal void DragTo(Point contentPoint)
        {
            if (dragging == null) return;
            // Keeps the grab point under the pointer, so the tile does not jump to its corner.
            dragging.Location = new Point(contentPoint.X - dragGrab.X, contentPoint.Y - dragGrab.Y);

            // Под переносимым снимком — ячейка его центра; соседи уезжают
            Point center = new Point(dragging.Left + Tile.TileWidth / 2, dragging.Top + Tile.TileHeight / 2);
            // The target cell is the one under the tile's center; columns are clamped to the grid.
            // For a 170 by 136 tile with gap 12, a center at (400, 300) gives column 2 and row 2,
            // index 10.
            int col = Math.Max(0, Math.Min(Columns - 1, center.X / (Tile.TileWidth + Gap)));
            int row = Math.Max(0, center.Y / (Tile.TileHeight + Gap));
            // The index is clamped to the last tile, so dropping past the end moves the tile to
            // the last place.
            int target = Math.Max(0, Math.Min(tiles.Count - 1, row * Columns + col));
            if (target == dragTo) return;

            dragTo = target;
            dragOrder.Clear();
            dragOrder.AddRange(tiles);
            dragOrder.Remove(dragging);
            // The preview order is rebuilt from the unchanged tile list each time: remove the
            // dragged tile, then insert it at the target.
            dragOrder.Insert(dragTo, dragging);
            GlideToSlots(dragging, dragOrder);
        }

        internal void EndDrag()
        {
            Tile tile = dragging;
            if (tile == null) return;
            dragging = null;
            tile.Lifted = false;
            int from = dragFrom, to = dragTo;
            if (from != to)
            {
                // The local list and the series are reordered with the same remove-then-insert
                // index meaning, so both stay in step.
                tiles.Remove(tile);
                tiles.Insert(to, tile);
                WindowCapture.App.SeriesManager.Move(from, to);
            }
            // Отпущенная плитка встаёт на своё место
            GlideToSlots(null);
        }

        /// <summary>Открыть снимок по номеру плитки.</summary>
        internal void OpenAt(int index)
        {
            // Indexes outside the list are ignored.
            if (index >= 0 && index < tiles.Count) OpenTile(tiles[index]);
        }

        /// <summary>Открыть снимок в редакторе.</summary>
        void OpenTile(Tile tile)
        {
            // Passes the thumbnail's screen rectangle along, which is empty when no thumbnail is
            // shown; failures are logged and shown as a notification instead of thrown.
            try { WindowCapture.App.SeriesManager.Edit(tile.Id, tile.ThumbOnScreen()); }
            catch (Exception ex)
            {
                WindowCapture.App.PerformanceLogger.Error("серия", "открытие снимка " + tile.Id, ex);
                ToastNotification.Show("Снимок не открылся", "Файлы снимка серии повреждены: " + ex.Message, true);
            }
        }

        internal void Delete(string id)
        {
            // A false result leaves the item in the series and shows a notification; the grid
            // itself is updated only through the Changed event.
            if (!WindowCapture.App.SeriesManager.Remove(id))
                ToastNotification.Show("Снимок не убран", "Файлы снимка заняты другой программой. Снимок остался в серии — попробуйте ещё раз.", true);
        }

        void ClearAll()
        {
            if (tiles.Count == 0) return;
            if (!DarkDialog.Ask(this, "Очистить серию", "Убрать из серии все снимки (" + tiles.Count + ")? "
                + "Вставленные в Word останутся в «Последних снимках».", "Очистить", "Отмена")) return;
            // Clear returns the number of items it could not remove; those stay in the series and
            // are reported.
            int failed = WindowCapture.App.SeriesManager.Clear();
            if (failed > 0) ToastNotification.Show("Серия очищена не вся",
                HistoryForm.Plural(failed, "снимок", "снимка", "снимков") + " убрать не удалось: файлы заняты другой программой. Они остались в серии — попробуйте ещё раз.", true);
        }

        /// <summary>Описать и вставить всю серию по порядку. Возвращает число шагов, взятых в работу.</summary>
        internal int InsertAll()
        {
            // Checks run in order: empty series, an insert already running, service not ready, no
            // open documents; each refusal returns 0 without changing anything.
            if (tiles.Count == 0) return 0;
            if (WindowCapture.App.SeriesManager.Inserting)
            {
                WindowCapture.App.PerformanceLogger.Event("серия", "ОТКАЗ вставки: предыдущая вставка серии ещё идёт");
                Say(this, "Серия снимков", "Серия ещё вставляется. Дождитесь, пока точки у часов остановятся: потом «Описать и вставить всё» вставит только то, чего нет в документе.");
                return 0;
            }
            if (!AiService.IsReady)
            {
                WindowCapture.App.PerformanceLogger.Event("серия", "ОТКАЗ вставки: подписка не готова — {0}", AiService.NotReadyMessage);
                Say(this, "Серия снимков", AiService.NotReadyMessage);
                return 0;
            }

            List<WordDocumentInfo> live;
            using (WindowCapture.App.PerformanceLogger.Time("серия", "опрос открытых документов Word"))
                live = WindowCapture.App.BackgroundInsert.OpenDocuments();
            if (live == null || live.Count == 0)
            {
                string why = WordIntegration.LastConnectError;
                if (string.IsNullOrEmpty(why)) why = "Откройте документ в Word — серия вставляется в уже открытый документ.";
                WindowCapture.App.PerformanceLogger.Event("серия", "ОТКАЗ вставки: нет документов — {0}", why);
                Say(this, "Word недоступен", why);
                return 0;
            }

            // The chosen document is stored back as the selected one so later inserts default to
            // it.
            WordDocumentInfo chosen = EditorForm.ResolveLiveDocument(live, WordIntegration.SelectedDocument, true);
            WordIntegration.SelectedDocument = chosen;

            // План — тот же, что исполняет очередь: два расчёта врали бы разными числами
            WindowCapture.App.SeriesManager.InsertPlan plan = WindowCapture.App.SeriesManager.Plan();
            int left = LicenseInfo.Instance.QuotaLeft;
            // When nothing is left to insert, the whole Done set is offered for insertion again
            // and the count covers those items.
            bool again = plan.Todo.Count == 0;
            int count = again ? plan.Done.Count : plan.Todo.Count;  // кого вставляем
            string costText = "Стоимость: около " + count + " AI-ед. (по одной на снимок; очень большой снимок — две).\n"
                + (left >= 0 ? "Осталось: " + left + " AI-ед." : "Остаток уточнится после первого описания.");
            string text;
            if (again)
            {
                text = "Все " + HistoryForm.Plural(count, "снимок", "снимка", "снимков") + " серии уже вставлены"
                    + (string.IsNullOrEmpty(plan.DoneIn) ? "" : " в «" + plan.DoneIn + "»")
                    + ".\n\nВставить их в «" + chosen.Name + "» ещё раз? В документе появятся повторные рисунки.\n\n"
                    + costText;
                if (!Ask(this, AgainCaption, text))
                {
                    WindowCapture.App.PerformanceLogger.Event("серия", "повторная вставка уже вставленной серии отменена человеком");
                    return 0;
                }
            }
            else
            {
                text = "Вставить " + HistoryForm.Plural(count, "рисунок", "рисунка", "рисунков") + " в «" + chosen.Name + "» по порядку — с описаниями и подписями?";
                if (plan.Done.Count > 0)
                    text += "\n\nУже вставлены раньше: " + plan.Done.Count + " — они не повторятся.";
                text += "\n\n" + costText;
                // With a known quota below the count the user is warned; for example 3 to insert
                // with 2 units left says the first 2 will go in.
                if (left >= 0 && count > left)
                    text += "\n\nЕдиниц может не хватить: вставятся первые " + left + ", остальные останутся в серии — после пополнения вставятся только они.";
                if (!Ask(this, "Описать и вставить всё", text))
                {
                    WindowCapture.App.PerformanceLogger.Event("серия", "вставка серии отменена человеком");
                    return 0;
                }
            }

            string why2;
            // The again flag tells SeriesManager.Insert to include already inserted items; zero
            // taken means nothing was queued, and the reason from why2, or a default line, is
            // shown.
            int taken = WindowCapture.App.SeriesManager.Insert(chosen, again, out why2);
            if (taken == 0)
            {
                Say(this, "Серия снимков", why2 ?? "Серия не вставлена.");
                return 0;
            }
            ToastNotification.Show("Серия в работе", "В очереди вставки " + HistoryForm.Plural(taken, "рисунок", "рисунка", "рисунков")
                + ". Точки у часов бегут, пока вставляется последний.", false, 5000);
            // The window closes only after a successful start of the insert.
            Close();
            return taken;
        }

        /// <summary>
        /// Static fields so the confirmation and message dialogs can be replaced; Ask picks the
        /// button label by comparing the caption with AgainCaption.
        /// </summary>
        internal static Func<IWin32Window, string, string, bool> Ask = delegate(IWin32Window owner, string caption, string text)
            { return DarkDialog.Ask(owner, caption, text, caption == AgainCaption ? "Вставить ещё раз" : "Вставить", "Отмена"); };
        internal static Action<IWin32Window, string, string> Say = delegate(IWin32Window owner, string caption, string text)
            { DarkDialog.Say(owner, caption, text); };

        // Миниатюры готовятся в фоновом потоке, чтобы не тормозить окно.
        private void LoadThumbnails(int gen)
        {
            // Only tiles without a thumbnail get a job; when all have one, no thread starts.
            List<Tile> missing = tiles.FindAll(delegate(Tile t) { return t.Thumb == null; });
            if (missing.Count == 0) return;
            Size size = Tile.ThumbSize;
            // Paths are built on the UI thread from the series directory and the item Id, so the
            // worker never touches the tile list.
            List<KeyValuePair<Tile, string>> jobs = missing.ConvertAll(delegate(Tile tile)
                { return new KeyValuePair<Tile, string>(tile, System.IO.Path.Combine(WindowCapture.App.SeriesManager.Dir, tile.Id, "result.png")); });

            Thread worker = new Thread(delegate()
            {
                // Подождать, пока серия освободится
                WindowCapture.App.SeriesManager.WaitIdle(10000);
                // Generation is checked before each file, so a newer Reload or closing ends the
                // loop early.
                foreach (KeyValuePair<Tile, string> job in jobs)
                {
                    if (gen != generation) return;
                    Bitmap thumb = null;
                    // A file that cannot be read is logged and delivered as null, leaving the tile
                    // without a thumbnail.
                    try { thumb = HistoryForm.MakeThumbnail(job.Value, size); }
                    catch (Exception error)
                    { WindowCapture.App.PerformanceLogger.Event("серия", "миниатюра {0} не прочитана: {1}", job.Key.Id, error.Message); }
                    try
                    {
                        // A bitmap made for a stale generation or a form without a handle is
                        // disposed here, because no one else will receive it.
                        if (gen != generation || IsDisposed || !IsHandleCreated)
                        {
                            if (thumb != null) thumb.Dispose();
                            return;
                        }
                        BeginInvoke(new Action(delegate
                        {
                            // Runs on the UI thread; if the form or tile is gone by then, this
                            // callback still owns the bitmap and disposes it.
                            if (IsDisposed || job.Key.IsDisposed)
                            {
                                if (thumb != null) thumb.Dispose();
                                return;
                            }
                            if (thumb != null)
                            {
                                Bitmap old;
                                // Прежняя миниатюра этого снимка больше не нужна
                                if (thumbs.TryGetValue(job.Key.Id, out old)) old.Dispose();
                                // The new bitmap enters the cache, which owns it from here on.
                                thumbs[job.Key.Id] = thumb;
                            }
                            job.Key.SetThumb(thumb);
                        }));
                    }
                    catch (InvalidOperationException) { if (thumb != null) thumb.Dispose(); return; }
                }
            });
            worker.IsBackground = true;
            worker.Name = "Миниатюры серии";
            worker.Start();
        }

        /// <summary>
        /// Drops the cached and shown thumbnail for one item and renders it again; the generation
        /// is not raised, so a worker already running keeps going too.
        /// </summary>
        internal void RefreshThumb(string id)
        {
            Bitmap old;
            if (thumbs.TryGetValue(id, out old)) { old.Dispose(); thumbs.Remove(id); }
            foreach (Tile tile in tiles)
                if (tile.Id == id) tile.SetThumb(null);
            LoadThumbnails(generation);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window from anywhere in it, because the key is handled before the
            // focused control sees it.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                glide.Dispose();
                // Disposes every cached bitmap, including those of tiles already removed, since
                // the cache is their only owner.
                foreach (Bitmap thumb in thumbs.Values) thumb.Dispose();
                thumbs.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
