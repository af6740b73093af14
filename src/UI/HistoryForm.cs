/*
 * Window listing the entries of SnapshotHistory in the order its List call returns them, each with
 * a thumbnail, time, size and mark count. Reload rebuilds the list and keeps the selection by id.
 * It drops cached thumbnails whose ids are gone and starts a background worker for the missing
 * ones. The worker posts each bitmap back to the UI thread. A volatile generation counter makes
 * workers from an earlier Reload, or from before close, stop. History changes arrive on another
 * thread and are posted to Reload. The buttons, list keys and double-click act on the selected
 * entry through open, copy and delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// «Последние снимки»: история окончательных снимков этого ПК (<see cref="SnapshotHistory"/>)
    /// новыми первыми. Снимок можно открыть в редакторе со всеми прежними пометками заново,
    /// скопировать готовую картинку или убрать из истории.
    /// </summary>
    public sealed class HistoryForm : Form
    {
        private static int Pad { get { return Dpi.Px(20); } }
        /// <summary>
        /// Computed on each access, so it follows the current Dpi scale. It sets the item height,
        /// the thumbnail box in DrawEntry and the start rectangle in OpenSelected.
        /// </summary>
        private static Size ThumbSize { get { return Dpi.Px(new Size(120, 76)); } }

        private readonly HistoryList list;
        private readonly SmoothLabel summary;
        private readonly SmoothLabel empty;
        private readonly RoundedActionButton openButton, copyButton, deleteButton;
        /// <summary>
        /// Cache of thumbnails by entry id, owned by the form. It is read and written only on the
        /// UI thread, because the worker stores through BeginInvoke. Entries are disposed when
        /// Reload finds their id gone, and all of them in Dispose.
        /// </summary>
        private readonly Dictionary<string, Bitmap> thumbs = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Kept in a field so the same delegate can be unsubscribed on close.
        /// </summary>
        private readonly Action changed;
        /// <summary>
        /// Parallel to list.Items: row i shows entries[i], which Selected and DrawEntry rely on.
        /// </summary>
        private List<SnapshotHistory.Entry> entries = new List<SnapshotHistory.Entry>();
        /// <summary>Bumped by Reload and on close; a thumbnail worker of an older value stops.</summary>
        private volatile int generation;

        public HistoryForm()
        {
            AppIcon.Apply(this);
            Text = "Autoformat — последние снимки";
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.UiPx(12);
            KeyPreview = true;
            ClientSize = Dpi.Px(new Size(560, 600));
            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            // Centred in the active working area, then pulled inside it if it overflows.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            ScreenGeometry.FitToWorkArea(this);
            DarkTitleBar.Apply(this, "Последние снимки", false);

            int top = DarkTitleBar.Height + Dpi.Px(12);
            summary = new SmoothLabel
            {
                Font = AppFonts.UiPx(12), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(Pad, top), Size = new Size(ClientSize.Width - Pad * 2, Dpi.Px(22))
            };
            Controls.Add(summary);

            int buttonH = Dpi.Px(38);
            // Buttons sit 16 px above the bottom and are placed right to left: open, then copy,
            // then delete, 10 px apart.
            int buttonsTop = ClientSize.Height - Dpi.Px(16) - buttonH;
            openButton = new RoundedActionButton(true) { Text = "Открыть в редакторе" };
            int openW = NewWorkForm.ButtonWidth(openButton, Dpi.Px(170));
            openButton.SetBounds(ClientSize.Width - Pad - openW, buttonsTop, openW, buttonH);
            openButton.Click += (s, e) => OpenSelected();
            copyButton = new RoundedActionButton(false) { Text = "Копировать" };
            int copyW = NewWorkForm.ButtonWidth(copyButton, Dpi.Px(110));
            copyButton.SetBounds(openButton.Left - Dpi.Px(10) - copyW, buttonsTop, copyW, buttonH);
            copyButton.Click += (s, e) => CopySelected();
            deleteButton = new RoundedActionButton(false) { Text = "Убрать" };
            int deleteW = NewWorkForm.ButtonWidth(deleteButton, Dpi.Px(96));
            deleteButton.SetBounds(copyButton.Left - Dpi.Px(10) - deleteW, buttonsTop, deleteW, buttonH);
            deleteButton.Click += (s, e) => DeleteSelected();
            Controls.Add(openButton); Controls.Add(copyButton); Controls.Add(deleteButton);

            int listTop = summary.Bottom + Dpi.Px(8);
            list = new HistoryList
            {
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Math.Min(255, ThumbSize.Height + Dpi.Px(12)),
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field, ForeColor = Theme.Text,
                IntegralHeight = false,
                AccessibleName = "Последние снимки"
            };
            // The list fills the space between the summary and the buttons, leaving a 12 px gap
            // above the buttons.
            list.SetBounds(Pad, listTop, ClientSize.Width - Pad * 2, buttonsTop - Dpi.Px(12) - listTop);
            list.DrawItem += DrawEntry;
            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            list.DoubleClick += (s, e) => OpenSelected();
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { OpenSelected(); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.C) { CopySelected(); e.Handled = true; }
            };
            Controls.Add(list);

            empty = new SmoothLabel
            {
                Text = "Снимков пока нет.\n\nЗдесь появляется каждый снимок, закрытый в редакторе, — последние "
                     + SnapshotHistory.MaxEntries + ".",
                Font = AppFonts.UiPx(13), ForeColor = Theme.Muted, BackColor = Theme.Field,
                TextAlign = ContentAlignment.MiddleCenter, Visible = false
            };
            // Overlays the list with the same bounds; Reload shows it only when there are no
            // entries.
            empty.Bounds = list.Bounds;
            Controls.Add(empty);
            empty.BringToFront();

            // The history writes on its own thread, so its Changed is marshalled here.
            changed = delegate
            {
                // The handle check and the catch cover a form that is closing or has no handle
                // yet, so a late event is dropped.
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Reload)); } catch (InvalidOperationException) { }
            };
            SnapshotHistory.Changed += changed;
            // Bumping generation makes a running worker stop at its next check.
            FormClosed += (s, e) => { SnapshotHistory.Changed -= changed; generation++; };
            Reload();
        }

        /// <summary>Одно окно истории: открытое поднимается вперёд.</summary>
        internal static void ShowWindow()
        {
            // If a history window is already open, it is raised instead of a second one being
            // made.
            if (Dialogs.RaiseOpen<HistoryForm>()) return;
            new HistoryForm().Show();
        }

        /// <summary>
        /// Уменьшенная копия картинки из файла, вписанная в <paramref name="size"/> с сохранением
        /// пропорций; файл читается целиком и не остаётся занятым.
        /// </summary>
        public static Bitmap MakeThumbnail(string value, Size size)
        {
            using (Bitmap full = SnapshotHistory.ReadPng(value))
            {
                // k never exceeds 1, so small images are not enlarged. A 1920×1080 image into
                // 120×76 gives min(0.0625, 0.0704) = 0.0625, so 120×68.
                double k = Math.Min(1.0, Math.Min(size.Width / (double)Math.Max(1, full.Width), size.Height / (double)Math.Max(1, full.Height)));
                int w = Math.Max(1, (int)Math.Round(full.Width * k)), h = Math.Max(1, (int)Math.Round(full.Height * k));
                var thumb = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.DrawImage(full, new Rectangle(0, 0, w, h));
                }
                return thumb;
            }
        }

        /// <summary>
        /// Число со словом в нужной форме: 1 снимок, 3 снимка, 5 снимков, 21 снимок, 12 снимков.
        /// </summary>
        public static string Plural(int total, string one, string few, string many)
        {
            // Uses the last two digits: 11–14 take the many form; otherwise a last digit of 1
            // takes one, 2–4 take few and the rest take many. So 21 gives one, 22 gives few and
            // 112 gives many.
            int n = Math.Abs(total) % 100, last = n % 10;
            string word = n >= 11 && n <= 14 ? many : last == 1 ? one : last >= 2 && last <= 4 ? few : many;
            return total + " " + word;
        }

        private SnapshotHistory.Entry Selected
        {
            // Null when nothing is selected or the index falls outside entries.
            get { int i = list.SelectedIndex; return i >= 0 && i < entries.Count ? entries[i] : null; }
        }

        /// <summary>Перечитывает историю; выбранный снимок остаётся выбранным, если он ещё есть.</summary>
        internal void Reload()
        {
            // Bumped first, so a worker from the previous Reload stops before this one's worker
            // starts.
            generation++;
            // The id is read before entries is replaced, since Selected indexes the old list.
            string keep = Selected != null ? Selected.Id : null;
            entries = SnapshotHistory.List();
            var ids = new HashSet<string>();
            foreach (var entry in entries) ids.Add(entry.Id);
            // The keys are copied because the dictionary is changed inside the loop.
            foreach (string gone in new List<string>(thumbs.Keys))
                if (!ids.Contains(gone)) { thumbs[gone].Dispose(); thumbs.Remove(gone); }

            list.BeginUpdate();
            list.Items.Clear();
            // The first row is selected by default; the kept id overrides this if it is still
            // present.
            int select = entries.Count > 0 ? 0 : -1;
            for (int i = 0; i < entries.Count; i++)
            {
                list.Items.Add(entries[i].Id);
                if (entries[i].Id == keep) select = i;
            }
            list.EndUpdate();
            list.SelectedIndex = select;
            empty.Visible = entries.Count == 0;
            long bytes = 0;
            foreach (var entry in entries) bytes += entry.Bytes;
            // Sizes are summed in bytes and shown in MiB with at most one decimal, so 5 767 168
            // bytes shows as 5.5.
            summary.Text = entries.Count == 0 ? "" : Plural(entries.Count, "снимок", "снимка", "снимков")
                + " · " + (bytes / (1024 * 1024.0)).ToString("0.#") + " МБ на диске";
            UpdateButtons();
            // Only entries without a cached thumbnail get a job.
            LoadThumbnails(generation);
        }

        private void UpdateButtons()
        {
            bool any = Selected != null;
            openButton.Enabled = copyButton.Enabled = deleteButton.Enabled = any;
        }

        private void DrawEntry(object sender, DrawItemEventArgs e)
        {
            // A row can be painted while the list and entries are out of step, so bad indexes are
            // ignored.
            if (e.Index < 0 || e.Index >= entries.Count) return;
            SnapshotHistory.Entry entry = entries[e.Index];
            Graphics g = e.Graphics;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var back = new SolidBrush(selected ? Theme.Hover : Theme.Field)) g.FillRectangle(back, e.Bounds);
            if (selected)
                using (var bar = new SolidBrush(Theme.Accent))
                    g.FillRectangle(bar, e.Bounds.X, e.Bounds.Y + Dpi.Px(6), Dpi.Px(3), e.Bounds.Height - Dpi.Px(12));

            Rectangle box = new Rectangle(e.Bounds.X + Dpi.Px(12), e.Bounds.Y + Dpi.Px(6), ThumbSize.Width, ThumbSize.Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rounded box is drawn even before the thumbnail arrives; the worker's Invalidate
            // repaints it then.
            Draw.FillRounded(g, Theme.Canvas, box, Theme.RadiusPx);
            Bitmap thumb;
            if (thumbs.TryGetValue(entry.Id, out thumb))
                g.DrawImageUnscaled(thumb, box.X + (box.Width - thumb.Width) / 2, box.Y + (box.Height - thumb.Height) / 2);

            int x = box.Right + Dpi.Px(14), width = e.Bounds.Right - x - Dpi.Px(8);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (Font head = AppFonts.UiPx(13, FontStyle.Bold))
            using (Font small = AppFonts.UiPx(11.5f))
            using (var ink = new SolidBrush(Theme.Text))
            using (var muted = new SolidBrush(Theme.Muted))
            {
                g.DrawString(When(entry.Saved), head, ink, new RectangleF(x, box.Y + Dpi.Px(4), width, Dpi.Px(22)));
                // Result dimensions are preferred when present; a zero width leaves the size out.
                int w = entry.ResultWidth > 0 ? entry.ResultWidth : entry.Width, h = entry.ResultWidth > 0 ? entry.ResultHeight : entry.Height;
                string size = w > 0 ? w + "×" + h : "";
                string marks = entry.Marks > 0 ? Plural(entry.Marks, "пометка", "пометки", "пометок") : "без пометок";
                g.DrawString(size.Length > 0 ? size + " · " + marks : marks, small, muted, new RectangleF(x, box.Y + Dpi.Px(30), width, Dpi.Px(20)));
            }
        }

        private static string When(DateTime saved)
        {
            // A missing save time shows a generic title.
            if (saved == DateTime.MinValue) return "Снимок";
            DateTime today = DateTime.Today;
            if (saved.Date == today) return "Сегодня, " + saved.ToString("HH:mm");
            if (saved.Date == today.AddDays(-1)) return "Вчера, " + saved.ToString("HH:mm");
            // Formatted with the Russian culture regardless of the system culture, so month names
            // match the UI.
            return saved.ToString("d MMMM, HH:mm", new System.Globalization.CultureInfo("ru-RU"));
        }

        /// <summary>Миниатюры готовятся в фоне: история может лежать на медленном диске.</summary>
        private void LoadThumbnails(int gen)
        {
            // Jobs are built on the UI thread, so the worker never reads entries or thumbs.
            var jobs = new List<KeyValuePair<string, string>>();
            foreach (var entry in entries)
                if (!thumbs.ContainsKey(entry.Id)) jobs.Add(new KeyValuePair<string, string>(entry.Id, entry.ResultPath));
            if (jobs.Count == 0) return;
            // Captured here because ThumbSize reads Dpi on each access.
            Size size = ThumbSize;
            var worker = new Thread(delegate ()
            {
                foreach (var job in jobs)
                {
                    // Stops once a newer Reload or closing has bumped generation.
                    if (gen != generation) return;
                    Bitmap thumb = null;
                    try { thumb = MakeThumbnail(job.Value, size); }
                    catch (Exception ex) { PerformanceLogger.Event("история", "миниатюра {0} не прочитана: {1}", job.Key, ex.Message); continue; }
                    try
                    {
                        // A stale or closed form gets nothing posted; the bitmap is disposed and
                        // the worker ends.
                        if (gen != generation || IsDisposed || !IsHandleCreated) { thumb.Dispose(); return; }
                        BeginInvoke(new Action(delegate
                        {
                            // Runs on the UI thread. If the form is gone or this id already has a
                            // bitmap, the new one is disposed, so the cache holds one bitmap per
                            // id.
                            if (IsDisposed || thumbs.ContainsKey(job.Key)) { thumb.Dispose(); return; }
                            thumbs[job.Key] = thumb;
                            list.Invalidate();
                        }));
                    }
                    catch (InvalidOperationException) { thumb.Dispose(); return; }
                }
            });
            // A background thread does not keep the process alive after the last window closes.
            worker.IsBackground = true;
            worker.Name = "Миниатюры истории";
            worker.Start();
        }

        /// <summary>Снимок открывается в редакторе из своего исходника и контура.</summary>
        private void OpenSelected()
        {
            SnapshotHistory.Entry entry = Selected;
            if (entry == null) return;
            // The screen rectangle of the selected row is taken before the editor opens; below it
            // is narrowed to the thumbnail box with DrawEntry's offsets.
            Rectangle from = list.RectangleToScreen(list.GetItemRectangle(list.SelectedIndex));
            try
            {
                EditorForm editor;
                // The record is disposed once the editor has been constructed from its source and
                // shape.
                using (SnapshotHistory.Record record = SnapshotHistory.Load(entry.Id))
                    editor = new EditorForm(record.Source, record.Shape);
                PerformanceLogger.Event("история", "снимок {0} открыт в редакторе", entry.Id);
                CaptureArrival.Open(editor, ScreenGeometry.ToCapture(new Rectangle(from.X + Dpi.Px(12), from.Y + Dpi.Px(6), ThumbSize.Width, ThumbSize.Height)));
            }
            catch (Exception ex)
            {
                // Any failure while loading or opening is logged and shown in a dialog; the window
                // stays open.
                PerformanceLogger.Error("история", "открытие снимка " + entry.Id, ex);
                DarkDialog.Say(this, "Последние снимки", "Снимок не открылся: " + ex.Message, null);
            }
        }

        private void CopySelected()
        {
            SnapshotHistory.Entry entry = Selected;
            if (entry == null) return;
            try
            {
                // The decoded bitmap is disposed after SetImage.
                using (Bitmap result = SnapshotHistory.ReadPng(entry.ResultPath)) Clipboard.SetImage(result);
                ToastNotification.Show("Снимок скопирован", "Картинку можно вставить в документ или сообщение.", false, 3000);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("история", "копирование снимка " + entry.Id, ex);
                ToastNotification.Show("Не удалось скопировать", "Буфер обмена или файл снимка недоступен: " + ex.Message, true);
            }
        }

        private void DeleteSelected()
        {
            SnapshotHistory.Entry entry = Selected;
            if (entry == null) return;
            // Deletion goes ahead only after confirmation.
            if (!DarkDialog.Ask(this, "Последние снимки", "Убрать снимок «" + When(entry.Saved) + "» из истории? Файлы снимка будут удалены.", "Убрать", "Отмена")) return;
            // The list is refreshed through Changed; a failed delete leaves the entry in place.
            if (!SnapshotHistory.Delete(entry.Id))
                ToastNotification.Show("Снимок не убран", "Файлы снимка заняты другой программой. Попробуйте ещё раз.", true);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey runs before the focused control sees the key, so Escape closes from
            // anywhere in the window.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Workers that post after this find IsDisposed set and dispose their bitmaps
                // themselves.
                foreach (Bitmap thumb in thumbs.Values) thumb.Dispose();
                thumbs.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
