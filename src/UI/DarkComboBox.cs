using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Drop-down list in the dark style, a stand-in for a DropDownList ComboBox. The items are a
    /// plain list of strings: after changing <see cref="Items"/> directly, set
    /// <see cref="SelectedIndex"/> (or call <see cref="AddItem"/>, which repaints). A click, Enter,
    /// Space, F4 or Alt+Down opens the list (a mouse list: a click chooses, Esc or a click
    /// elsewhere closes it); Up/Down, Home and End choose without opening it.
    /// </summary>
    public class DarkComboBox : Control
    {
        private const int VisibleRows = 12;

        private readonly List<string> items = new List<string>();
        private int selectedIndex = -1;
        private ToolStripDropDown popup;
        private ItemList openList;
        private bool hover;
        private DateTime closedAt;

        public event EventHandler SelectedIndexChanged;

        public DarkComboBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        protected override Size DefaultSize { get { return Dpi.Px(new Size(160, 26)); } }

        public List<string> Items { get { return items; } }

        /// <summary>Free text may be typed into the box; <see cref="Control.Text"/> then holds it.</summary>
        public bool Editable { get; set; }

        /// <summary>Each item of the open list is drawn in the font it names (font pickers).</summary>
        public bool PreviewItemFonts { get; set; }

        /// <summary>-1 for none. Setting a new index shows its item and raises SelectedIndexChanged.</summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                int v = value >= 0 && value < items.Count ? value : -1;
                if (v >= 0) base.Text = items[v];
                if (v == selectedIndex) { Invalidate(); return; }
                selectedIndex = v;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The selected item, or null when nothing is selected.</summary>
        public string SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null; }
        }

        public void AddItem(string item)
        {
            items.Add(item);
            Invalidate();
        }

        /// <summary>Index of the item equal to <paramref name="item"/>, or -1.</summary>
        public int FindItem(string item)
        {
            return items.IndexOf(item);
        }

        /// <summary>What the box shows: the typed text of an editable box, else the selected item.</summary>
        private string Shown { get { return Editable ? Text : SelectedItem ?? ""; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Color back = BackColor.A == 255 ? BackColor : Parent != null ? Parent.BackColor : Theme.Panel;
            if (back.A < 255) back = Theme.Panel;
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool open = popup != null && popup.Visible;
            Color fill = !Enabled ? Theme.Panel : hover || open ? Theme.Hover : Theme.Field;
            Draw.Field(g, new Rectangle(0, 0, Width - 1, Height - 1), fill, Focused || open ? Theme.Accent : Theme.Border);

            // Chevron on the right, pointing up while the list is open.
            float cx = Width - Dpi.PxF(14), cy = Height / 2f, d = Dpi.PxF(4);
            using (var pen = new Pen(Enabled ? Theme.Muted : Theme.Muted2, Math.Max(1f, Dpi.PxF(1.5f))))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                float s = open ? -1 : 1;
                g.DrawLines(pen, new[] { new PointF(cx - d, cy - s * d / 2), new PointF(cx, cy + s * d / 2), new PointF(cx + d, cy - s * d / 2) });
            }

            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var rect = new RectangleF(Dpi.Px(8), 0, Math.Max(1, Width - Dpi.Px(30)), Height);
            using (var brush = new SolidBrush(Enabled ? ForeColor : Theme.Muted2))
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(Shown, Font, brush, rect, format);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (!Focused) Focus();
            // The click that closed the list (it lands here after the list's auto-close) must
            // not open it again at once.
            if ((DateTime.Now - closedAt).TotalMilliseconds < 200) return;
            ShowList();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // While the list is open the wheel scrolls the list (the box keeps the focus, so the
            // wheel arrives here), not the page around the box.
            if (openList != null)
            {
                openList.Wheel(e.Delta);
                var handled = e as HandledMouseEventArgs;
                if (handled != null) handled.Handled = true;
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.KeyCode == Keys.Down && e.Alt) || e.KeyCode == Keys.F4 || e.KeyCode == Keys.Return
                || (e.KeyCode == Keys.Space && !Editable))
                ShowList();
            else if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(items.Count - 1, selectedIndex + 1);
            else if (e.KeyCode == Keys.Up) { if (selectedIndex > 0) SelectedIndex = selectedIndex - 1; }
            else if (e.KeyCode == Keys.Home) { if (items.Count > 0) SelectedIndex = 0; }
            else if (e.KeyCode == Keys.End) SelectedIndex = items.Count - 1;
            else if (e.KeyCode == Keys.Back && Editable) { if (Text.Length > 0) Text = Text.Substring(0, Text.Length - 1); }
            else return;
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!Editable || char.IsControl(e.KeyChar)) return;
            // Typed text that matches an item selects it; other text stays free text.
            Text = Text + e.KeyChar;
            int found = FindItem(Text);
            if (found >= 0) SelectedIndex = found;
            e.Handled = true;
        }

        /// <summary>Opens the list under the box; the drop-down keeps itself on the screen.</summary>
        private void ShowList()
        {
            if (items.Count == 0 || (popup != null && popup.Visible)) return;
            var list = new ItemList(this);
            int rows = Math.Min(VisibleRows, items.Count);
            list.Size = new Size(Width, rows * list.Row + Dpi.Px(2));
            var host = new ToolStripControlHost(list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size };
            popup = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true, DropShadowEnabled = false, BackColor = Theme.Field };
            popup.Items.Add(host);
            var shown = popup;
            openList = list;
            popup.Closed += (_, __) =>
            {
                closedAt = DateTime.Now;
                if (ReferenceEquals(openList, list)) openList = null;
                Invalidate();
                // Disposed after the closing click is processed, since it may still refer to it.
                BeginInvoke((Action)(() => { shown.Dispose(); list.Dispose(); }));
            };
            list.Reveal(selectedIndex);
            // The list takes no focus: focusing it would activate the drop-down window and
            // deactivate the form (a popup form that hides on Deactivate would close). The
            // drop-down closes itself on Esc and on a click outside.
            popup.Show(this, new Point(0, Height));
            Invalidate();
        }

        private void Choose(int index)
        {
            // Closed as Esc closes it: Mono keeps a drop-down closed by Close() as the keyboard's
            // target, and the next input would reach it after it is disposed.
            var esc = Message.Create(IntPtr.Zero, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Escape, IntPtr.Zero);
            if (popup != null) popup.PreProcessMessage(ref esc);
            SelectedIndex = index;
            Focus();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && popup != null) popup.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>The open list: rows under the pointer light up, the wheel scrolls, a click chooses.</summary>
        private sealed class ItemList : Control
        {
            private readonly DarkComboBox owner;
            private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
            private int top, hot = -1;

            public ItemList(DarkComboBox owner)
            {
                this.owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                SetStyle(ControlStyles.Selectable, false);
                Font = owner.Font;
                BackColor = Theme.Field;
                hot = owner.selectedIndex;
            }

            internal int Row { get { return Math.Max(Dpi.Px(24), Font.Height + Dpi.Px(8)); } }

            private int Rows { get { return Math.Max(1, (Height - Dpi.Px(2)) / Row); } }

            /// <summary>Scrolls so the given row is in view, a chosen one about in the middle.</summary>
            internal void Reveal(int index)
            {
                if (index < 0) return;
                top = Math.Max(0, Math.Min(owner.items.Count - VisibleRows, index - VisibleRows / 2));
            }

            private Font FontFor(string item)
            {
                if (!owner.PreviewItemFonts || string.IsNullOrEmpty(item)) return Font;
                Font f;
                if (fonts.TryGetValue(item, out f)) return f;
                // A family that cannot be built (a broken or vanished font) is shown in the
                // list's own font.
                try { f = new Font(item, Font.Size, FontStyle.Regular, Font.Unit); }
                catch (Exception) { f = null; }
                fonts[item] = f;
                return f ?? Font;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Field);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                int row = Row;
                using (var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                    for (int i = top, y = Dpi.Px(1); i < owner.items.Count && y < Height; i++, y += row)
                    {
                        var r = new Rectangle(0, y, Width, row);
                        if (i == hot) using (var b = new SolidBrush(Theme.Hover)) g.FillRectangle(b, r);
                        using (var b = new SolidBrush(i == owner.selectedIndex ? Theme.Accent : Theme.Text))
                            g.DrawString(owner.items[i], FontFor(owner.items[i]), b,
                                new RectangleF(Dpi.Px(8), y, Width - Dpi.Px(16), row), format);
                    }
                // Scroll position mark on the right edge when not all rows fit.
                int count = owner.items.Count, rows = Rows;
                if (count > rows)
                {
                    int length = Math.Max(Dpi.Px(16), Height * rows / count);
                    int y = (Height - length) * top / Math.Max(1, count - rows);
                    using (var b = new SolidBrush(Theme.Alpha(Theme.Muted, 110)))
                        g.FillRectangle(b, Width - Dpi.Px(4), y, Dpi.Px(3), length);
                }
                using (var pen = new Pen(Theme.Border, Dpi.Line))
                    g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }

            private int IndexAt(int y)
            {
                int i = top + (y - Dpi.Px(1)) / Row;
                return y >= Dpi.Px(1) && i < owner.items.Count ? i : -1;
            }

            /// <summary>Scrolls by three rows per wheel notch.</summary>
            internal void Wheel(int delta)
            {
                int max = Math.Max(0, owner.items.Count - Rows);
                top = Math.Max(0, Math.Min(max, top - delta / 40));
                Invalidate();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int i = IndexAt(e.Y);
                if (i != hot) { hot = i; Invalidate(); }
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                Wheel(e.Delta);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                int i = IndexAt(e.Y);
                if (e.Button == MouseButtons.Left && i >= 0) owner.Choose(i);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) foreach (var f in fonts.Values) if (f != null) f.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
