/*
 * Gives a ToolStrip a dark look and sizes it for the DPI under the mouse cursor, using a custom
 * color table and a text renderer. A weak table marks which strips are already styled and stores
 * the last scale used, so Apply runs its setup only once per strip and Scale skips the work when
 * the scale has not changed. Items added later are styled at the stored scale. Submenus are styled
 * by Style, which calls Apply and then Scale on each drop-down, and every drop-down rescales each
 * time it opens.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>Dark, DPI-scaled menu surfaces instead of the default Windows menu look.</summary>
    public static class DarkMenu
    {
        const float FontPx = 11f;
        static readonly Padding MenuPadding = new Padding(2, 6, 2, 6);
        static readonly Padding ItemPadding = new Padding(6, 5, 6, 5);
        /// <summary>
        /// The table holds its keys weakly, so a styled menu is not kept alive by being recorded
        /// here.
        /// </summary>
        static readonly ConditionalWeakTable<ToolStrip, Applied> applied = new ConditionalWeakTable<ToolStrip, Applied>();

        private sealed class Applied
        {
            /// <summary>
            /// Zero means no scale has been applied yet, and CurrentScale treats it as 1.
            /// </summary>
            public float Scale;
        }

        private sealed class Colors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Theme.Field; } }
            public override Color MenuBorder { get { return Theme.ButtonEdge; } }
            public override Color MenuItemBorder { get { return Theme.Hover; } }
            public override Color MenuItemSelected { get { return Theme.Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return Theme.Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return Theme.Hover; } }
            public override Color MenuItemPressedGradientBegin { get { return Theme.Hover; } }
            public override Color MenuItemPressedGradientEnd { get { return Theme.Hover; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Field; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Field; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Field; } }
            public override Color SeparatorDark { get { return Theme.Line; } }
            public override Color SeparatorLight { get { return Theme.Line; } }
        }

        private sealed class Renderer : ToolStripProfessionalRenderer
        {
            public Renderer() : base(new Colors()) { RoundedEdges = false; }

            /// <summary>
            /// Disabled items draw in Theme.Muted2.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                var fore = e.Item.Enabled ? Theme.Text : Theme.Muted2;
                using (var brush = new SolidBrush(fore))
                using (var format = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip)
                {
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                })
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    // The rectangle takes its X and width from the text rectangle but spans the
                    // whole item height, so centered line alignment places the text in the middle
                    // of the item.
                    var bar = new Rectangle(e.TextRectangle.X, 0, e.TextRectangle.Width, e.Item.Height);
                    g.DrawString(e.Text, e.TextFont ?? e.Item.Font, brush, bar, format);
                }
            }
        }

        public static void Apply(ToolStrip menu)
        {
            if (menu == null) return;
            // Returning early keeps a second call from adding the renderer and the event handlers
            // again.
            if (applied.TryGetValue(menu, out _)) return;
            // Starting at 0 makes the next Scale call differ from the stored value, so it applies
            // fonts and padding.
            applied.Add(menu, new Applied { Scale = 0f });
            menu.Renderer = new Renderer();
            menu.BackColor = Theme.Field;
            menu.ForeColor = Theme.Text;
            menu.ShowItemToolTips = true;
            float scale = Dpi.ScaleAt(Cursor.Position);
            Scale(menu, scale);
            menu.ItemAdded += (_, e) => Style(e.Item, CurrentScale(menu));
            // Only drop-downs rescale when they open, at the cursor's position at that moment, so
            // a menu opened on another monitor picks up that monitor's DPI.
            if (menu is ToolStripDropDown dd) dd.Opening += (_, __) => Scale(menu, Dpi.ScaleAt(Cursor.Position));
        }

        private static void Scale(ToolStrip menu, float scale)
        {
            // Strips that Apply never recorded are ignored. Changes under 0.01 are skipped: a
            // stored 1.5 and a new 1.505 do nothing.
            if (!applied.TryGetValue(menu, out var a) || Math.Abs(a.Scale - scale) < 0.01f) return;
            a.Scale = scale;
            // Suspending layout makes the font, padding and per-item changes run as one layout
            // pass, and the finally block resumes layout even if styling throws.
            menu.SuspendLayout();
            try
            {
                menu.Font = AppFonts.AccentDevicePx(FontPx * scale);
                menu.Padding = Dpi.Px(MenuPadding, scale);
                foreach (ToolStripItem item in menu.Items) Style(item, scale);
            }
            finally { menu.ResumeLayout(true); }
            App.PerformanceLogger.Event("меню", "масштаб {0:0.##}: шрифт {1:0.#} px, пунктов {2}",
                scale, FontPx * scale, menu.Items.Count);
        }

        /// <summary>
        /// Returns 1 for a strip that is not recorded or not yet scaled.
        /// </summary>
        private static float CurrentScale(ToolStrip menu)
        {
            return applied.TryGetValue(menu, out var a) && a.Scale > 0 ? a.Scale : 1f;
        }

        private static void Style(ToolStripItem item, float scale)
        {
            if (item == null) return;
            item.ForeColor = Theme.Text;
            item.BackColor = Theme.Field;
            item.Font = AppFonts.AccentDevicePx(FontPx * scale);
            item.Padding = Dpi.Px(ItemPadding, scale);
            item.AutoSize = true;
            item.TextAlign = ContentAlignment.MiddleLeft;
            // Only items that already have drop-down items at this point get their submenu styled.
            // The submenu gets the parent's scale after Apply.
            if (item is ToolStripDropDownItem dd && dd.HasDropDownItems)
            {
                Apply(dd.DropDown);
                Scale(dd.DropDown, scale);
            }
        }
    }
}
