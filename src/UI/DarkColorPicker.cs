/*
 * Shows a borderless dialog window for choosing a colour with alpha, using a saturation/brightness
 * square, a hue strip, an alpha strip, four 0–255 numeric inputs and a hex code box. After an OK
 * result the chosen colour is read from SelectedColor. The colour is held both as SelectedColor
 * and as the HSB triple plus currentAlpha. Every input path funnels into UpdateAllFromColor, which
 * derives HSB from RGB, or UpdateAllFromHSB, which keeps HSB as set. Both end in
 * SyncColorControls, which rewrites the inputs under the updatingControls guard and then repaints
 * the four drawn panels. The square's bitmap is cached per hue, while the hue strip's bitmap is
 * built once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI {
    public class DarkColorPicker : Form {
        private static readonly Color DarkBg = Theme.Panel;
        private static readonly Color DarkPanel = Theme.Field;
        private static readonly Color DarkControl = Theme.Hover;
        private static readonly Color TextColor = Theme.Text;
        private static readonly Color DimText = Theme.Muted;

        private Panel colorSquare, hueSlider, alphaSlider, previewPanel;
        private DarkNumeric nudR, nudG, nudB, nudA;
        private TextBox txtHex;
        private Label hexHint;
        private Bitmap colorSquareBmp, hueSliderBmp;

        /// <summary>
        /// Working HSB state: hue in degrees 0–360, saturation and brightness in 0–1. It drives the
        /// square, both strips and their markers.
        /// </summary>
        private float currentHue = 0f, currentSat = 1f, currentBri = 1f;
        private int currentAlpha = 255;
        /// <summary>
        /// Hue the cached square bitmap was drawn for. It starts as NaN, which equals nothing, so
        /// the first GenerateColorSquareBitmap call always draws.
        /// </summary>
        private float squareHue = float.NaN;
        /// <summary>
        /// Each flag is set on MouseDown in its panel and cleared on MouseUp there, so MouseMove
        /// only updates the colour while a button is held.
        /// </summary>
        private bool draggingSquare, draggingHue, draggingAlpha;
        /// <summary>
        /// updatingControls stops programmatic writes to the inputs from re-entering the update
        /// path through their change events. closing makes the Apply and Cancel handlers run at
        /// most once.
        /// </summary>
        private bool updatingControls = false, closing = false;

        public Color SelectedColor { get; private set; }

        public DarkColorPicker(Color initialColor) {
            AppIcon.Apply(this);
            // SelectedColor and the HSB state must be set before InitializeComponents. The numeric
            // inputs take their initial values from SelectedColor, and the square bitmap built at
            // the end of setup is drawn for currentHue.
            SelectedColor = initialColor;
            currentAlpha = initialColor.A;
            ColorToHSB(initialColor, out currentHue, out currentSat, out currentBri);
            InitializeComponents();
            // The hex box reads as a measured value, so apply the data font to it.
            AppFonts.ApplyAccent(this);
            // Assigned after ApplyAccent so the monospaced font is the last one set on the hex
            // box.
            txtHex.Font = AppFonts.Mono(9F);
            // Runs one full sync with the hex rewrite so every input, marker and preview agrees
            // with the initial colour.
            UpdateAllFromColor(initialColor, true);
        }

        private void InitializeComponents() {
            Text = "Цвет";
            Size = Dpi.Px(new Size(464, 372));
            // With no system frame, moving the window is handled by the drag handlers below, and
            // the border is painted by the Paint handler.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = DarkBg;
            DoubleBuffered = true;
            Draw.ClipWindow(this, Theme.RadiusPx);
            Paint += (s, e) => Draw.DrawRounded(e.Graphics, Theme.Border, Dpi.Line,
                new Rectangle(0, 0, Width, Height), Theme.RadiusPx);

            Label lblTitle = new SmoothLabel();
            lblTitle.Text = "Цвет";
            lblTitle.Location = Dpi.Px(new Point(16, 12));
            lblTitle.AutoSize = true;
            lblTitle.ForeColor = TextColor;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Font = AppFonts.AccentPx(12F);
            Controls.Add(lblTitle);

            bool dragging = false;
            Point dragStart = Point.Empty;
            // Dragging the form background moves the window by how far the cursor travelled from
            // its press point, in form client coordinates.
            MouseDown += (s, e) => { dragging = true; dragStart = e.Location; };
            MouseMove += (s, e) => {
                if (dragging) Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            MouseUp += (s, e) => dragging = false;
            // Label coordinates are offset by the label's position, so the press point and moves
            // are measured in the same form coordinates the background drag uses.
            lblTitle.MouseDown += (s, e) => { dragging = true; dragStart = new Point(e.X + lblTitle.Left, e.Y + lblTitle.Top); };
            lblTitle.MouseMove += (s, e) => {
                if (dragging) Location = new Point(Location.X + e.X + lblTitle.Left - dragStart.X,
                                                   Location.Y + e.Y + lblTitle.Top - dragStart.Y);
            };
            lblTitle.MouseUp += (s, e) => dragging = false;

            colorSquare = new DoubleBufferedPanel();
            colorSquare.Bounds = Dpi.Px(new Rectangle(16, 44, 220, 220));
            colorSquare.BackColor = DarkControl;
            colorSquare.Cursor = Cursors.Cross;
            colorSquare.MouseDown += ColorSquare_MouseDown;
            colorSquare.MouseMove += ColorSquare_MouseMove;
            colorSquare.MouseUp += (s, e) => draggingSquare = false;
            colorSquare.Paint += ColorSquare_Paint;
            Controls.Add(colorSquare);

            hueSlider = new DoubleBufferedPanel();
            hueSlider.Bounds = Dpi.Px(new Rectangle(248, 44, 18, 220));
            hueSlider.BackColor = DarkControl;
            hueSlider.Cursor = Cursors.Hand;
            hueSlider.MouseDown += HueSlider_MouseDown;
            hueSlider.MouseMove += HueSlider_MouseMove;
            hueSlider.MouseUp += (s, e) => draggingHue = false;
            hueSlider.Paint += HueSlider_Paint;
            Controls.Add(hueSlider);

            alphaSlider = new DoubleBufferedPanel();
            alphaSlider.Bounds = Dpi.Px(new Rectangle(278, 44, 18, 220));
            alphaSlider.BackColor = DarkControl;
            alphaSlider.Cursor = Cursors.Hand;
            alphaSlider.MouseDown += AlphaSlider_MouseDown;
            alphaSlider.MouseMove += AlphaSlider_MouseMove;
            alphaSlider.MouseUp += (s, e) => draggingAlpha = false;
            alphaSlider.Paint += AlphaSlider_Paint;
            Controls.Add(alphaSlider);

            int previewX = 312, previewW = 136;
            previewPanel = new DoubleBufferedPanel();
            previewPanel.Bounds = Dpi.Px(new Rectangle(previewX, 44, previewW, 48));
            previewPanel.Paint += PreviewPanel_Paint;
            Controls.Add(previewPanel);

            int y = 108;
            AddLabel("R", previewX, y);
            nudR = AddNumericInput(previewX + 32, y, 0, 255, SelectedColor.R);
            // ValueChanged also fires when SyncColorControls writes the value, so the guard skips
            // those writes and only user edits rebuild the colour.
            nudR.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };

            y += 30;
            AddLabel("G", previewX, y);
            nudG = AddNumericInput(previewX + 32, y, 0, 255, SelectedColor.G);
            nudG.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };

            y += 30;
            AddLabel("B", previewX, y);
            nudB = AddNumericInput(previewX + 32, y, 0, 255, SelectedColor.B);
            nudB.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };

            y += 30;
            AddLabel("A", previewX, y);
            nudA = AddNumericInput(previewX + 32, y, 0, 255, SelectedColor.A);
            // Keeps the current RGB and replaces only alpha, then re-derives HSB and rewrites the
            // hex code with the new alpha byte.
            nudA.ValueChanged += (s, e) => {
                if (!updatingControls) UpdateAllFromColor(Color.FromArgb(nudA.Value, SelectedColor), true);
            };

            y += 34;
            AddLabel("Код", previewX, y);
            txtHex = new TextBox();
            txtHex.Bounds = Dpi.Px(new Rectangle(previewX + 32, y, previewW - 32, 24));
            txtHex.BackColor = DarkControl;
            txtHex.ForeColor = TextColor;
            txtHex.BorderStyle = BorderStyle.FixedSingle;
            txtHex.Font = AppFonts.Mono(9F);
            // Outside legacy DPI, centre the box vertically in its 24px row.
            if (!Dpi.Legacy) txtHex.Top = Dpi.Px(y) + (Dpi.Px(24) - txtHex.Height) / 2;
            txtHex.Text = ColorToHex(SelectedColor);
            txtHex.TextChanged += TxtHex_TextChanged;
            // "#" plus eight hex digits.
            txtHex.MaxLength = 9;
            // Select the whole code on focus and on a double click.
            bool selectHex = false;
            // A press counts as a repeat when it comes within the system double-click time and
            // less than 8 scaled units from the previous press. Two or more presses in a row mark
            // the next mouse-up to select all.
            int hexClicks = 0;
            DateTime hexClickTime = DateTime.MinValue;
            Point hexClickPoint = Point.Empty;
            // Focusing the box also sets the flag, so the click that gave focus selects the whole
            // code on its mouse-up instead of leaving a caret.
            txtHex.Enter += (s, e) => { selectHex = true; txtHex.SelectAll(); };
            txtHex.MouseDown += (s, e) => {
                int slop = Dpi.Px(8);
                bool repeat = (DateTime.UtcNow - hexClickTime).TotalMilliseconds <= SystemInformation.DoubleClickTime
                              && Math.Abs(e.X - hexClickPoint.X) < slop && Math.Abs(e.Y - hexClickPoint.Y) < slop;
                hexClicks = repeat ? hexClicks + 1 : 1;
                hexClickTime = DateTime.UtcNow;
                hexClickPoint = e.Location;
                if (hexClicks >= 2) selectHex = true;
            };
            txtHex.MouseUp += (s, e) => {
                if (selectHex || e.Clicks >= 2) {
                    selectHex = false;
                    // Posted rather than run at once, so the select-all happens after the current
                    // mouse message is done and the box has placed its caret. It is skipped if the
                    // box has been disposed or lost focus.
                    txtHex.BeginInvoke(new Action(() => {
                        if (!txtHex.IsDisposed && txtHex.Focused) txtHex.SelectAll();
                    }));
                }
            };
            Controls.Add(txtHex);

            hexHint = new SmoothLabel {
                Text = "Код: #RRGGBB или #AARRGGBB", ForeColor = DimText,
                Font = AppFonts.UiPx(11F),
                Bounds = Dpi.Px(new Rectangle(16, 289, 432, 22))
            };
            Controls.Add(hexHint);

            Button btnApply = CreateButton("Выбрать", 252, 320, 92, 30, true);
            // Apply re-parses the hex text, so a typed code wins over the other inputs. Invalid
            // text shows the error hint, refocuses the box and keeps the dialog open.
            btnApply.Click += (s, e) => {
                if (closing) return;
                Color c;
                if (!TryHex(txtHex.Text, out c)) {
                    hexHint.Text = "Нужны 6 или 8 цифр: 0–9, A–F";
                    hexHint.ForeColor = Theme.Danger;
                    txtHex.Focus(); txtHex.SelectAll();
                    return;
                }
                // Rewrites every input from the parsed colour before closing, so SelectedColor
                // matches the accepted code.
                UpdateAllFromColor(c, true);
                closing = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnApply);

            Button btnCancel = CreateButton("Отмена", 356, 320, 92, 30, false);
            btnCancel.Click += (s, e) => {
                if (closing) return;
                closing = true;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(btnCancel);

            // Enter triggers Apply and Escape triggers Cancel through the form's standard accept
            // and cancel buttons.
            AcceptButton = btnApply;
            CancelButton = btnCancel;

            // Both bitmaps are sized from their panels, so they are built only after the panels
            // get their bounds. The square also needs currentHue, which the constructor has
            // already set.
            GenerateHueSliderBitmap();
            GenerateColorSquareBitmap();
        }

        private Label AddLabel(string text, int x, int y) {
            Label lbl = new SmoothLabel();
            lbl.Text = text;
            // Drops the label 3 units below the row's top, measured against the input beside it.
            lbl.Location = Dpi.Px(new Point(x, y + 3));
            lbl.AutoSize = true;
            lbl.ForeColor = TextColor;
            lbl.Font = AppFonts.Accent(9F);
            Controls.Add(lbl);
            return lbl;
        }

        private DarkNumeric AddNumericInput(int x, int y, int min, int max, int value) {
            DarkNumeric nud = new DarkNumeric();
            nud.Bounds = Dpi.Px(new Rectangle(x, y, 104, 24));
            // Set while ValueChanged has no subscribers yet, so the initial values do not trigger
            // an update.
            nud.Minimum = min; nud.Maximum = max; nud.Value = value;
            Controls.Add(nud);
            return nud;
        }

        private Button CreateButton(string text, int x, int y, int w, int h, bool primary) {
            Button btn = new Button();
            btn.Text = text;
            btn.Bounds = Dpi.Px(new Rectangle(x, y, w, h));
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            // The action row uses the accent family.
            var font = AppFonts.AccentPx(11F, primary ? FontStyle.Bold : FontStyle.Regular);
            btn.Font = font;
            btn.Cursor = Cursors.Hand;
            btn.UseVisualStyleBackColor = false;
            // The system hover and press colours are set to the background because the Paint
            // handler below draws the whole face itself.
            btn.BackColor = DarkBg;
            btn.FlatAppearance.MouseOverBackColor = DarkBg;
            btn.FlatAppearance.MouseDownBackColor = DarkBg;
            // The hover tint eases in, the press deepens the fill.
            bool pressed = false;
            var glow = new HoverGlow(btn);
            btn.MouseDown += (s, e) => { pressed = true; btn.Invalidate(); };
            btn.MouseUp += (s, e) => { pressed = false; btn.Invalidate(); };
            btn.Paint += (s, pe) => {
                Button b = (Button)s;
                Graphics g = pe.Graphics;
                // The primary button tints toward AccentDeep by half the glow value and jumps
                // fully to it while pressed. The secondary button mixes from ButtonFill to
                // ButtonHover by the glow and uses Hover while pressed.
                Color fill = primary
                    ? (pressed ? Theme.AccentDeep
                       : Theme.Mix(Theme.AccentButton, Theme.AccentDeep, glow.Value * 0.5f))
                    : (pressed ? Theme.Hover : Theme.Mix(Theme.ButtonFill, Theme.ButtonHover, glow.Value));
                // Fills with the parent's background first, so the corners outside the rounded
                // path match what is behind the button.
                using (SolidBrush bg = new SolidBrush(b.Parent != null ? b.Parent.BackColor : DarkBg)) {
                    g.FillRectangle(bg, b.ClientRectangle);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is one pixel smaller than the button so its right and bottom edges fall
                // inside the client area.
                using (GraphicsPath path = Draw.RoundedRect(new Rectangle(0, 0, b.Width - 1, b.Height - 1), Theme.RadiusPx)) {
                    using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                    using (Pen pen = new Pen(primary ? Theme.AccentEdge : Theme.ButtonEdge, Dpi.Line))
                        g.DrawPath(pen, path);
                }
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush tb = new SolidBrush(primary ? Theme.OnAccent : Theme.Text))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    g.DrawString(b.Text, b.Font, tb, b.ClientRectangle, sf);
                }
            };
            return btn;
        }

        /// <summary>
        /// Each row y is drawn at full saturation and brightness with hue y·360/height. For
        /// example, row 110 of 220 gets hue 180, which is cyan.
        /// </summary>
        private void GenerateHueSliderBitmap() {
            hueSliderBmp = new Bitmap(hueSlider.Width, hueSlider.Height);
            using (Graphics g = Graphics.FromImage(hueSliderBmp)) {
                for (int y = 0; y < hueSliderBmp.Height; y++) {
                    float hue = (float)y * 360 / hueSliderBmp.Height;
                    Color c = HSBToColor(hue, 1, 1);
                    using (Pen p = new Pen(c)) g.DrawLine(p, 0, y, hueSliderBmp.Width, y);
                }
            }
        }

        /// <summary>
        /// The square shows saturation rising from 0 at the left edge and brightness falling from 1
        /// at the top, for the current hue only. It returns early when the cached bitmap already
        /// matches both the hue and the panel size. It reallocates only when the size changes.
        /// </summary>
        private unsafe void GenerateColorSquareBitmap() {
            if (colorSquareBmp != null && squareHue == currentHue &&
                colorSquareBmp.Width == colorSquare.Width && colorSquareBmp.Height == colorSquare.Height) return;

            if (colorSquareBmp == null || colorSquareBmp.Width != colorSquare.Width ||
                colorSquareBmp.Height != colorSquare.Height) {
                if (colorSquareBmp != null) colorSquareBmp.Dispose();
                colorSquareBmp = new Bitmap(colorSquare.Width, colorSquare.Height, PixelFormat.Format32bppPArgb);
            }
            squareHue = currentHue;

            // Inline HSB computation, avoiding per-pixel Color struct creation.
            float h6   = currentHue / 60f;
            // hSec is the 60° sector of the hue, and hRem is how far into that sector the hue
            // lies. A hue of 360 gives sector 6 % 6 = 0 with remainder 0, the same as hue 0.
            int   hSec = (int)Math.Floor(h6) % 6;
            float hRem = h6 - (float)Math.Floor(h6);
            int width = colorSquareBmp.Width;
            // Per-column factors so that bri·s1v = p, bri·s2v = q and bri·s3v = t of the HSB
            // formula, with saturation fx = x/width. Only the brightness multiply is left for the
            // inner loop.
            float[] s1v = new float[width], s2v = new float[width], s3v = new float[width];
            for (int x = 0; x < width; x++) {
                float fx = (float)x / width;
                s1v[x] = 1f - fx;
                s2v[x] = 1f - fx * hRem;
                s3v[x] = 1f - fx * (1f - hRem);
            }

            var bmpData = colorSquareBmp.LockBits(
                new Rectangle(0, 0, colorSquareBmp.Width, colorSquareBmp.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try {
                for (int y = 0; y < colorSquareBmp.Height; y++) {
                    // Rows are addressed through Stride, since a locked row can be longer than
                    // width·4 bytes.
                    byte* row = (byte*)bmpData.Scan0 + y * bmpData.Stride;
                    // Brightness runs from 1 on the top row down to 1/height on the last row, so
                    // pure black is never reached in the bitmap.
                    float bri = 1f - (float)y / colorSquareBmp.Height;
                    byte brByte = RoundByte(bri * 255f);
                    // Column 0 has saturation 0, so it is plain grey at that brightness. The inner
                    // loop therefore starts at column 1. Bytes are stored blue, green, red, alpha.
                    row[0] = brByte; row[1] = brByte; row[2] = brByte; row[3] = 255;
                    for (int x = 1; x < width; x++) {
                        float s1 = bri * s1v[x], s2 = bri * s2v[x], s3 = bri * s3v[x];
                        float ri, gi, bi;
                        // The sector mapping matches HSBToColor, so a pixel under the marker
                        // matches the colour the square reports for that point.
                        switch (hSec) {
                            case 0:  ri = bri; gi = s3;  bi = s1;  break;
                            case 1:  ri = s2;  gi = bri; bi = s1;  break;
                            case 2:  ri = s1;  gi = bri; bi = s3;  break;
                            case 3:  ri = s1;  gi = s2;  bi = bri; break;
                            case 4:  ri = s3;  gi = s1;  bi = bri; break;
                            default: ri = bri; gi = s1;  bi = s2;  break;
                        }
                        byte* px = row + (x * 4);
                        px[0] = RoundByte(bi * 255f);
                        px[1] = RoundByte(gi * 255f);
                        px[2] = RoundByte(ri * 255f);
                        // Alpha is always 255, so premultiplied storage leaves the colour bytes
                        // unchanged.
                        px[3] = 255;
                    }
                }
            } finally { colorSquareBmp.UnlockBits(bmpData); }
        }

        // Round half to even, clamped.
        private static byte RoundByte(float value) {
            // It uses the same midpoint rule as Math.Round's default, which HSBToColor uses. For
            // example, 127.5 becomes 128 and 126.5 becomes 126. Values at or beyond 0 and 255
            // clamp.
            if (value <= 0f) return 0;
            if (value >= 255f) return 255;
            int v = (int)value;
            float frac = value - v;
            if (frac > 0.5f || (frac == 0.5f && (v & 1) == 1)) v++;
            return (byte)v;
        }

        private void ColorSquare_Paint(object sender, PaintEventArgs e) {
            if (colorSquareBmp != null) e.Graphics.DrawImage(colorSquareBmp, 0, 0);
            // The marker position is the inverse of UpdateFromSquare. Saturation 0.5 and
            // brightness 0.75 on a 220-wide square place it at (110, 55).
            int cx = (int)(currentSat * colorSquare.Width), cy = (int)((1 - currentBri) * colorSquare.Height);
            int outer = Dpi.Px(6), inner = Dpi.Px(5);
            using (Pen whitePen = new Pen(Color.White, Dpi.PxF(2f)))
                e.Graphics.DrawEllipse(whitePen, cx - outer, cy - outer, outer * 2, outer * 2);
            using (Pen blackPen = new Pen(Color.Black, Dpi.Line))
                e.Graphics.DrawEllipse(blackPen, cx - inner, cy - inner, inner * 2, inner * 2);
            SettingsDialog.DrawFrame(e.Graphics, Theme.Border, colorSquare.Width, colorSquare.Height, Dpi.Line);
        }

        private void HueSlider_Paint(object sender, PaintEventArgs e) {
            if (hueSliderBmp != null) e.Graphics.DrawImage(hueSliderBmp, 0, 0);
            // This maps hue back to the strip row used when the hue was picked. Hue 360 lands on
            // the bottom edge.
            int mid = (int)((currentHue / 360f) * hueSlider.Height);
            DrawSliderMark(e.Graphics, hueSlider.Width, mid);
            SettingsDialog.DrawFrame(e.Graphics, Theme.Border, hueSlider.Width, hueSlider.Height, Dpi.Line);
        }

        private static void DrawSliderMark(Graphics g, int width, int cy) {
            int h = Dpi.Px(2);
            // The mark is a white box about 4 units tall centred on row cy, across the full strip
            // width.
            using (Pen p = new Pen(Color.White, Dpi.PxF(2f))) g.DrawRectangle(p, 0, cy - h, width - 1, h * 2);
        }

        /// <summary>
        /// A checkerboard sits under rows of the current opaque HSB colour, with alpha falling from
        /// 255 at the top toward 0 at the bottom. Lower rows therefore show more of the checks.
        /// </summary>
        private void AlphaSlider_Paint(object sender, PaintEventArgs e) {
            int cell = Dpi.Px(5);
            for (int x = 0; x < alphaSlider.Width; x += cell) {
                for (int y = 0; y < alphaSlider.Height; y += cell) {
                    using (SolidBrush b = new SolidBrush(((x / cell + y / cell) % 2 == 0) ? Color.White : Color.LightGray))
                        e.Graphics.FillRectangle(b, x, y, cell, cell);
                }
            }
            Color baseColor = HSBToColor(currentHue, currentSat, currentBri);
            for (int y = 0; y < alphaSlider.Height; y++) {
                int alpha = 255 - (y * 255 / alphaSlider.Height);
                Color c = Color.FromArgb(alpha, baseColor);
                using (Pen p = new Pen(c)) e.Graphics.DrawLine(p, 0, y, alphaSlider.Width, y);
            }
            // Inverse of UpdateFromAlphaSlider in integer maths. For example, alpha 128 on a
            // 220-high strip gives (127·220)/255 = 109.
            int cy = ((255 - currentAlpha) * alphaSlider.Height) / 255;
            DrawSliderMark(e.Graphics, alphaSlider.Width, cy);
            SettingsDialog.DrawFrame(e.Graphics, Theme.Border, alphaSlider.Width, alphaSlider.Height, Dpi.Line);
        }

        private void PreviewPanel_Paint(object sender, PaintEventArgs e) {
            int cell = Dpi.Px(8);
            for (int x = 0; x < previewPanel.Width; x += cell) {
                for (int y = 0; y < previewPanel.Height; y += cell) {
                    using (SolidBrush b = new SolidBrush(((x / cell + y / cell) % 2 == 0) ? Color.White : Color.LightGray))
                        e.Graphics.FillRectangle(b, x, y, cell, cell);
                }
            }
            // SelectedColor is painted over a checkerboard so its alpha shows as partial
            // see-through.
            using (SolidBrush b = new SolidBrush(SelectedColor))
                e.Graphics.FillRectangle(b, 0, 0, previewPanel.Width, previewPanel.Height);
            SettingsDialog.DrawFrame(e.Graphics, Theme.Border, previewPanel.Width, previewPanel.Height, Dpi.Line);
        }

        private void ColorSquare_MouseDown(object sender, MouseEventArgs e) { draggingSquare = true; UpdateFromSquare(e.Location); }
        private void ColorSquare_MouseMove(object sender, MouseEventArgs e) { if (draggingSquare) UpdateFromSquare(e.Location); }
        private void UpdateFromSquare(Point pt) {
            // Points outside the panel while dragging are clamped, so saturation and brightness
            // stay in 0–1. On a 220-unit square, x = 110 gives saturation 0.5 and y = 55 gives
            // brightness 0.75.
            currentSat = Math.Max(0, Math.Min(1, (float)pt.X / colorSquare.Width));
            currentBri = Math.Max(0, Math.Min(1, 1 - (float)pt.Y / colorSquare.Height));
            UpdateAllFromHSB();
        }

        private void HueSlider_MouseDown(object sender, MouseEventArgs e) { draggingHue = true; UpdateFromHueSlider(e.Location); }
        private void HueSlider_MouseMove(object sender, MouseEventArgs e) { if (draggingHue) UpdateFromHueSlider(e.Location); }
        private void UpdateFromHueSlider(Point pt) {
            // Row y maps to y/height·360, clamped to 0–360. The square is redrawn for the new hue
            // before the colour is rebuilt.
            currentHue = Math.Max(0, Math.Min(360, (float)pt.Y / hueSlider.Height * 360));
            GenerateColorSquareBitmap();
            UpdateAllFromHSB();
        }

        private void AlphaSlider_MouseDown(object sender, MouseEventArgs e) { draggingAlpha = true; UpdateFromAlphaSlider(e.Location); }
        private void AlphaSlider_MouseMove(object sender, MouseEventArgs e) { if (draggingAlpha) UpdateFromAlphaSlider(e.Location); }
        private void UpdateFromAlphaSlider(Point pt) {
            // Integer maths: y = 110 on a 220-high strip gives 255 − 127 = 128. Dragging above or
            // below the strip clamps to 255 or 0.
            currentAlpha = Math.Max(0, Math.Min(255, 255 - (pt.Y * 255 / alphaSlider.Height)));
            UpdateAllFromColor(Color.FromArgb(currentAlpha, SelectedColor), true);
        }

        private void UpdateFromRGB() {
            // Keeps the current alpha and takes red, green and blue from the three inputs.
            Color c = Color.FromArgb(currentAlpha, nudR.Value, nudG.Value, nudB.Value);
            UpdateAllFromColor(c, true);
        }

        private void TxtHex_TextChanged(object sender, EventArgs e) {
            if (updatingControls) return;
            Color c;
            bool valid = TryHex(txtHex.Text, out c);
            txtHex.ForeColor = valid ? TextColor : Theme.Danger;
            // Passes false so a valid code being typed is not rewritten under the caret. Invalid
            // text only turns the box red and leaves the colour unchanged.
            if (valid) UpdateAllFromColor(c, false);
        }

        internal static bool TryHex(string value, out Color color) {
            color = Color.Empty;
            // Null becomes empty and surrounding spaces are ignored. The leading "#" is optional.
            string s = (value ?? "").Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            // One regex is the contract: 6 digits adds an opaque byte, 8 ARGB.
            if (!Regex.IsMatch(s, @"\A(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\z")) return false;
            uint rgba;
            // Six digits get an "FF" prefix, making them opaque. The parsed 32-bit value is read
            // as AARRGGBB, so "#80FF0000" gives red at alpha 128.
            if (!uint.TryParse(s.Length == 6 ? "FF" + s : s, System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture, out rgba)) return false;
            color = Color.FromArgb((int)rgba);
            return true;
        }

        /// <summary>
        /// RGB is the source of truth here, and HSB is re-derived from it. The square is
        /// regenerated in case the hue changed.
        /// </summary>
        private void UpdateAllFromColor(Color color, bool rewriteHex) {
            SelectedColor = color;
            currentAlpha = color.A;
            ColorToHSB(color, out currentHue, out currentSat, out currentBri);
            GenerateColorSquareBitmap();
            SyncColorControls(rewriteHex);
        }

        /// <summary>
        /// HSB is the source of truth here and is not re-derived from RGB. Dragging to grey or
        /// black therefore keeps the chosen hue and saturation instead of resetting them.
        /// </summary>
        private void UpdateAllFromHSB() {
            Color base_ = HSBToColor(currentHue, currentSat, currentBri);
            SelectedColor = Color.FromArgb(currentAlpha, base_);
            SyncColorControls(true);
        }

        private void SyncColorControls(bool rewriteHex) {
            // Writing the inputs and the hex text raises their change events. The flag makes those
            // handlers return without feeding the values back into an update.
            updatingControls = true;
            nudR.Value = SelectedColor.R; nudG.Value = SelectedColor.G; nudB.Value = SelectedColor.B;
            nudA.Value = currentAlpha;
            if (rewriteHex) {
                txtHex.Text = ColorToHex(SelectedColor);
                txtHex.ForeColor = TextColor;
            }
            // Any accepted change restores the default hint, clearing the error Apply may have
            // shown.
            if (hexHint != null) { hexHint.Text = "Код: #RRGGBB или #AARRGGBB"; hexHint.ForeColor = DimText; }
            updatingControls = false;
            UpdatePreview();
        }

        private void UpdatePreview() {
            colorSquare.Invalidate(); hueSlider.Invalidate();
            alphaSlider.Invalidate(); previewPanel.Invalidate();
        }

        // ---- pure colour math ----

        private static void ColorToHSB(Color color, out float hue, out float sat, out float bri) {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));
            bri = max / 255f;
            // Saturation is (max − min)/max, and black is taken as saturation 0. Grey, where max
            // equals min, gets hue 0.
            sat = max == 0 ? 0 : (float)(max - min) / max;
            if (max == min) { hue = 0; }
            else {
                float delta = max - min;
                // Adding 6 lifts negative values when red is largest and blue exceeds green. (255,
                // 0, 128) gives (0 − 128)/255 + 6 ≈ 5.5, which is about 330°.
                if (max == color.R) hue = (color.G - color.B) / delta + (color.G < color.B ? 6 : 0);
                else if (max == color.G) hue = (color.B - color.R) / delta + 2;
                else hue = (color.R - color.G) / delta + 4;
                hue *= 60;
            }
        }

        private static Color HSBToColor(float hue, float sat, float bri) {
            // Zero saturation returns grey at the rounded brightness, whatever the hue. The result
            // is always opaque.
            if (sat == 0) { int v = (int)Math.Round(bri * 255); return Color.FromArgb(v, v, v); }
            float h = hue / 60;
            int i = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h);
            // Example: hue 30 with saturation 1 and brightness 1 gives h = 0.5, sector 0, p = 0
            // and q = t = 0.5. That yields (255, 128, 0), since Math.Round(127.5) rounds to the
            // even 128.
            float p = bri * (1 - sat), q = bri * (1 - sat * f), t = bri * (1 - sat * (1 - f));
            float r, g, b;
            switch (i) {
                case 0: r = bri; g = t; b = p; break;
                case 1: r = q; g = bri; b = p; break;
                case 2: r = p; g = bri; b = t; break;
                case 3: r = p; g = q; b = bri; break;
                case 4: r = t; g = p; b = bri; break;
                default: r = bri; g = p; b = q; break;
            }
            return Color.FromArgb((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        private static string ColorToHex(Color c) {
            // Opaque colours print as #RRGGBB and others as #AARRGGBB, the two forms TryHex
            // accepts.
            return c.A == 255 ? string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B)
                              : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        protected override void Dispose(bool disposing) {
            // Frees the two cached bitmaps owned by this form.
            if (disposing) { if (colorSquareBmp != null) colorSquareBmp.Dispose(); if (hueSliderBmp != null) hueSliderBmp.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
