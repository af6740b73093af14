/*
 * Collects a series of screen captures as steps on disk, each in its own folder under Dir with
 * source.png, result.png, shape.json and meta.json, plus an order.txt that lists step ids in
 * series order. Add copies the selected pixels at once and queues the file writing; SaveEdit
 * queues its saves the same way. A single writer thread drains that queue under gate, so these
 * writes run one at a time in the order they were queued. Remove, Clear and Insert first wait, up
 * to a timeout, for the queue to go idle. Insert hands result images to BackgroundInsert, and each
 * completion callback stamps the step's meta with the document name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.UI;

namespace WindowCapture.App
{
    /// <summary>
    /// Серия снимков: пока она собирается (<see cref="Start"/>), снимок не открывает редактор, а
    /// становится следующим шагом серии. Шаги лежат папками в <see cref="Dir"/> (исходник, контур,
    /// готовая картинка, сведения), их порядок — в order.txt. Серия вставляется в Word по порядку
    /// через фоновую очередь вставки: каждое описание пишется, когда предыдущие шаги уже в
    /// документе, и знает их.
    /// </summary>
    public static class SeriesManager
    {
        /// <summary>
        /// Root folder of the series; every Item path is built from its current value on each
        /// access.
        /// </summary>
        internal static string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowCapture", "series");

        /// <summary>Серия изменилась: шаг добавлен, убран, переставлен, исправлен или вставлен. Может прийти из фонового потока.</summary>
        public static Action Changed;

        /// <summary>Снимки идут в серию, а не в редактор.</summary>
        public static bool Collecting { get; private set; }

        /// <summary>
        /// Guards the writes queue, the writer field and every read-modify-write of order.txt.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// FIFO of pending disk work, run in order by Write.
        /// </summary>
        private static readonly Queue<Action> writes = new Queue<Action>();
        /// <summary>
        /// Starts signalled; Enqueue resets it and Write sets it again once it finds the queue
        /// empty, both under gate.
        /// </summary>
        private static readonly ManualResetEvent idle = new ManualResetEvent(true);
        /// <summary>
        /// Non-null while a thread is draining the queue; Enqueue starts a new one only when this
        /// is null.
        /// </summary>
        private static Thread writer;
        /// <summary>
        /// Pictures handed to BackgroundInsert whose completion callback has not yet run; changed
        /// only through Interlocked.
        /// </summary>
        private static int inserting;
        /// <summary>Steps taken but not yet written: they count in the number of the next one.</summary>
        private static int pendingAdds;

        /// <summary>Сведения шага (meta.json).</summary>
        [DataContract]
        public sealed class ItemMeta
        {
            /// <summary>В редакторе на шаге оставлены пометки.</summary>
            [DataMember] public bool Edited;
            /// <summary>Имя документа, куда шаг уже вставлен; пусто — ещё не вставлен.</summary>
            [DataMember] public string Inserted;
            /// <summary>
            /// Capture time, written by Add in the round-trip "o" format.
            /// </summary>
            [DataMember] public string Captured;
        }

        /// <summary>Один шаг серии.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Folder name under Dir and the line that stands for the step in order.txt.
            /// </summary>
            public string Id;
            public ItemMeta Meta;
            public string Folder { get { return Path.Combine(Dir, Id); } }
            public string ResultPath { get { return Path.Combine(Folder, "result.png"); } }
            public string SourcePath { get { return Path.Combine(Folder, "source.png"); } }
        }

        /// <summary>Что вставит «Описать и вставить всё»: ещё не вставленные шаги и уже вставленные.</summary>
        public sealed class InsertPlan
        {
            /// <summary>
            /// Both lists keep series order, as Plan fills them by walking the items in turn.
            /// </summary>
            public List<Item> Todo = new List<Item>();
            public List<Item> Done = new List<Item>();
            /// <summary>Документ, куда вставлены уже вставленные шаги (последний из них).</summary>
            public string DoneIn;
        }

        /// <summary>
        /// JSON form of a GraphicsPath: PathPoints holds x,y pairs, so it is twice as long as
        /// PathTypes, and FillMode keeps the enum name.
        /// </summary>
        [DataContract]
        private sealed class ShapeFile
        {
            [DataMember] public float[] PathPoints;
            [DataMember] public int[] PathTypes;
            [DataMember] public string FillMode;
        }

        /// <summary>Идёт вставка серии в Word.</summary>
        public static bool Inserting { get { return Volatile.Read(ref inserting) > 0; } }

        // ------------------------------------------------------------ сбор

        /// <summary>Начать (продолжить) сбор: следующие снимки становятся шагами серии.</summary>
        public static void Start()
        {
            // Existing steps are kept, so starting again continues the same series; the count
            // logged covers written steps only.
            Collecting = true;
            PerformanceLogger.Event("серия", "сбор начат, шагов {0}", Items().Count);
            ToastNotification.Show("Серия снимков",
                "Снимайте шаги как обычно (" + Settings.ActivationKeyName + ") — редактор не откроется, снимки встанут в серию. "
                + KeyBindings.GetKeyName(KeyBindings.SeriesFinish) + " — закончить.", false, 6000);
            RaiseChanged();
        }

        /// <summary>Закончить сбор и вернуться к окну серии.</summary>
        public static void Finish()
        {
            Collecting = false;
            PerformanceLogger.Event("серия", "сбор закончен, шагов {0}", Items().Count);
            // The series window opens here because collecting ended; RaiseChanged then refreshes
            // listeners.
            SeriesForm.ShowWindow();
            RaiseChanged();
        }

        /// <summary>
        /// Новый шаг из выбранной области замороженного экрана. Часть под контуром копируется
        /// сразу, так что вызывающий может освободить оба; файлы пишутся в фоне.
        /// </summary>
        public static void Add(Bitmap screen, GraphicsPath selection)
        {
            // Bounds are rounded outward so no partly covered pixel is lost, e.g. left 10.4 and
            // right 20.6 give 10 and 21, a width of 11.
            RectangleF sb = selection.GetBounds();
            Rectangle sel = Rectangle.FromLTRB((int)Math.Floor(sb.Left), (int)Math.Floor(sb.Top), (int)Math.Ceiling(sb.Right), (int)Math.Ceiling(sb.Bottom));
            // A selection that lies wholly off the screen leaves an empty rectangle; then no step
            // is added and no toast is shown.
            sel.Intersect(new Rectangle(Point.Empty, screen.Size));
            if (sel.Width <= 0 || sel.Height <= 0) return;
            // The clone lets the caller dispose the original; shifting by -sel.X,-sel.Y puts the
            // outline in the cut-out's own coordinates, so a point at x=100 with sel.X=100 lands
            // at 0.
            var shape = (GraphicsPath)selection.Clone();
            using (var shift = new Matrix()) { shift.Translate(-sel.X, -sel.Y); shape.Transform(shift); }
            // ARGB keeps the alpha channel, so the area outside the clip can stay transparent.
            var source = new Bitmap(sel.Width, sel.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(source))
            {
                g.Clear(Color.Transparent);
                // SourceCopy writes the screen pixels as they are instead of blending them onto
                // the cleared background.
                g.CompositingMode = CompositingMode.SourceCopy;
                // Outside a non-rectangular outline (round window corners, joined regions) the
                // picture stays transparent, as in the editor.
                g.SetClip(shape);
                g.DrawImage(screen, new Rectangle(0, 0, sel.Width, sel.Height), sel, GraphicsUnit.Pixel);
            }
            string id = SnapshotHistory.NewId();
            // Number shown to the user: written steps plus those still queued, this one included;
            // with 3 written and one already pending, pendingAdds becomes 2 and the toast says
            // step 5.
            int number = Items().Count + Interlocked.Increment(ref pendingAdds);
            Enqueue(delegate
            {
                try
                {
                    // result.png starts as a copy of source.png, so an unedited step already has a
                    // picture to show and insert.
                    string folder = Path.Combine(Dir, id);
                    Directory.CreateDirectory(folder);
                    source.Save(Path.Combine(folder, "source.png"), ImageFormat.Png);
                    source.Save(Path.Combine(folder, "result.png"), ImageFormat.Png);
                    WriteShape(Path.Combine(folder, "shape.json"), shape);
                    WriteMeta(id, new ItemMeta { Captured = DateTime.Now.ToString("o") });
                    // The id joins order.txt only after all files exist, so Items never lists a
                    // half-written step; the lock matters because Move, Remove and Clear rewrite
                    // the same file.
                    lock (gate)
                    {
                        List<string> order = ReadOrder();
                        order.Add(id);
                        WriteOrder(order);
                    }
                    PerformanceLogger.Event("серия", "шаг {0} записан: {1}x{2}", id, source.Width, source.Height);
                }
                catch (Exception ex) { PerformanceLogger.Error("серия", "запись шага", ex); }
                finally { source.Dispose(); shape.Dispose(); Interlocked.Decrement(ref pendingAdds); }
                // Runs on the writer thread, so handlers of Changed see it off the UI thread.
                RaiseChanged();
            });
            // The toast goes through UiThread.Post, leaving the file writing in the queue.
            UiThread.Post(() => ToastNotification.Show("Шаг " + number + " в серии",
                "Следующий — той же клавишей. " + KeyBindings.GetKeyName(KeyBindings.SeriesFinish) + " — закончить серию.", false, 2500));
        }

        // ------------------------------------------------------------ чтение

        /// <summary>Шаги в порядке серии.</summary>
        public static List<Item> Items()
        {
            // Any failure is logged and yields whatever was collected so far, possibly an empty
            // list.
            var result = new List<Item>();
            try
            {
                if (!Directory.Exists(Dir)) return result;
                List<string> order;
                // Only order.txt is read under the lock; the folder checks below run outside it.
                lock (gate) order = ReadOrder();
                foreach (string id in order)
                {
                    string folder = Path.Combine(Dir, id);
                    // Ids whose folder or result.png is missing are skipped, so leftovers in
                    // order.txt do not show up as steps.
                    if (!Directory.Exists(folder) || !File.Exists(Path.Combine(folder, "result.png"))) continue;
                    result.Add(new Item { Id = id, Meta = ReadMeta(id) });
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("серия", "список шагов", ex); }
            return result;
        }

        /// <summary>
        /// Callers hold gate. Lines are trimmed, blanks dropped and repeats kept once at their
        /// first place: "a", " b ", "a", "" give a, b.
        /// </summary>
        private static List<string> ReadOrder()
        {
            string path = Path.Combine(Dir, "order.txt");
            var order = new List<string>();
            if (!File.Exists(path)) return order;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string id = line.Trim();
                if (id.Length > 0 && !order.Contains(id)) order.Add(id);
            }
            return order;
        }

        private static void WriteOrder(List<string> order)
        {
            // Dir is created first, since the order may be written before any step folder exists.
            Directory.CreateDirectory(Dir);
            // Ids are joined with "\n" and written as UTF-8 without a byte-order mark.
            AtomicFile.WriteText(Path.Combine(Dir, "order.txt"), string.Join("\n", order.ToArray()), new UTF8Encoding(false), false);
        }

        private static ItemMeta ReadMeta(string id)
        {
            try
            {
                string path = Path.Combine(Dir, id, "meta.json");
                // A step without meta.json gets defaults: Edited false and Inserted empty, so it
                // counts as not yet inserted.
                if (!File.Exists(path)) return new ItemMeta();
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                    return (ItemMeta)new DataContractJsonSerializer(typeof(ItemMeta)).ReadObject(stream) ?? new ItemMeta();
            }
            catch (Exception ex)
            {
                // Unreadable meta is logged as an event, not an error, and the step is still
                // listed with default meta.
                PerformanceLogger.Event("серия", "сведения шага {0} не прочитаны: {1}", id, ex.Message);
                return new ItemMeta();
            }
        }

        private static void WriteMeta(string id, ItemMeta meta)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ItemMeta)).WriteObject(stream, meta);
                // The JSON is serialized to memory and then written as UTF-8 text without a
                // byte-order mark.
                AtomicFile.WriteText(Path.Combine(Dir, id, "meta.json"), Encoding.UTF8.GetString(stream.ToArray()), new UTF8Encoding(false), false);
            }
        }

        private static void WriteShape(string path, GraphicsPath shape)
        {
            PointF[] points = shape.PathPoints;
            byte[] types = shape.PathTypes;
            // Points are flattened into x,y pairs, e.g. (1,2),(3,4) become [1,2,3,4]; the byte
            // types are widened to int.
            var file = new ShapeFile { PathPoints = new float[points.Length * 2], PathTypes = new int[types.Length], FillMode = shape.FillMode.ToString() };
            for (int i = 0; i < points.Length; i++) { file.PathPoints[i * 2] = points[i].X; file.PathPoints[i * 2 + 1] = points[i].Y; }
            for (int i = 0; i < types.Length; i++) file.PathTypes[i] = types[i];
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ShapeFile)).WriteObject(stream, file);
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private static GraphicsPath ReadShape(string path, Size size)
        {
            var shape = new GraphicsPath();
            try
            {
                ShapeFile file;
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                    file = (ShapeFile)new DataContractJsonSerializer(typeof(ShapeFile)).ReadObject(stream);
                // Only a consistent file is used: at least one point, and exactly two coordinates
                // per type entry.
                if (file != null && file.PathTypes != null && file.PathPoints != null && file.PathTypes.Length > 0
                    && file.PathPoints.Length == file.PathTypes.Length * 2)
                {
                    var points = new PointF[file.PathTypes.Length];
                    var types = new byte[file.PathTypes.Length];
                    for (int i = 0; i < points.Length; i++) { points[i] = new PointF(file.PathPoints[i * 2], file.PathPoints[i * 2 + 1]); types[i] = (byte)file.PathTypes[i]; }
                    // The placeholder path is freed because a new one is built from the stored
                    // points.
                    shape.Dispose();
                    // A missing or unknown fill mode name falls back to Alternate through
                    // SnapshotMarks.Parse.
                    return new GraphicsPath(points, types, SnapshotMarks.Parse(file.FillMode, FillMode.Alternate));
                }
            }
            catch (Exception ex) { PerformanceLogger.Event("серия", "контур шага не прочитан ({0}) — беру весь снимок", ex.Message); }
            // On a broken or missing file the outline becomes the whole image, e.g. 0,0,300,200
            // for a 300×200 source.
            shape.AddRectangle(new Rectangle(Point.Empty, size));
            return shape;
        }

        // ------------------------------------------------------------ правка

        /// <summary>
        /// Открывает шаг в редакторе; картинка вылетает из плитки <paramref name="from"/> (экран).
        /// Когда редактор закрывается, его итог становится картинкой шага.
        /// </summary>
        public static void Edit(string id, Rectangle from)
        {
            // The lookup goes through Items, so a step not in order.txt or without result.png
            // counts as absent and throws.
            Item item = Items().Find(i => i.Id == id);
            if (item == null) throw new FileNotFoundException("Шага " + id + " нет в серии.");
            EditorForm editor;
            // The editor starts from source.png and the stored outline, not from result.png.
            using (Bitmap source = SnapshotHistory.ReadPng(item.SourcePath))
            using (GraphicsPath shape = ReadShape(Path.Combine(item.Folder, "shape.json"), source.Size))
                editor = new EditorForm(source, shape);
            editor.SeriesId = id;
            // The result is taken while the canvas is still there, right after the window closed.
            editor.FormClosed += delegate { SaveEdit(id, editor); };
            PerformanceLogger.Event("серия", "шаг {0} открыт в редакторе", id);
            // With an empty tile rectangle there is no arrival animation and the editor just
            // shows.
            if (from.Width > 0 && from.Height > 0) CaptureArrival.Open(editor, ScreenGeometry.ToCapture(from));
            else editor.Show();
        }

        private static void SaveEdit(string id, EditorForm editor)
        {
            Bitmap result = null;
            try
            {
                result = editor.ResultImage();
                // A null result leaves the step's files unchanged.
                if (result == null) return;
                bool edited = editor.HasMarks;
                Bitmap copy = result;
                // Ownership moves to copy, and clearing result keeps the outer finally from
                // disposing the bitmap the queued delegate still needs.
                result = null;
                Enqueue(delegate
                {
                    try
                    {
                        string folder = Path.Combine(Dir, id);
                        // A step removed while its save was queued is not recreated; copy is still
                        // freed in finally.
                        if (!Directory.Exists(folder)) return;
                        // The picture is saved to a temporary file first and then copied over
                        // result.png.
                        string temp = Path.Combine(folder, "result.tmp.png");
                        copy.Save(temp, ImageFormat.Png);
                        File.Copy(temp, Path.Combine(folder, "result.png"), true);
                        File.Delete(temp);
                        ItemMeta meta = ReadMeta(id);
                        // Edited mirrors the editor's marks at close, so saving without marks
                        // clears an earlier flag.
                        meta.Edited = edited;
                        WriteMeta(id, meta);
                        PerformanceLogger.Event("серия", "шаг {0} сохранён из редактора{1}", id, edited ? ", с пометками" : "");
                    }
                    catch (Exception ex) { PerformanceLogger.Error("серия", "сохранение шага " + id, ex); }
                    finally { copy.Dispose(); }
                    RaiseChanged();
                });
            }
            catch (Exception ex) { PerformanceLogger.Error("серия", "итог редактора для шага " + id, ex); }
            finally { if (result != null) result.Dispose(); }
        }

        /// <summary>Убирает шаг. false — файлы заняты, шаг остался.</summary>
        public static bool Remove(string id)
        {
            // After 5 seconds removal goes ahead even if queued writes remain.
            WaitIdle(5000);
            // order.txt changes only once the folder is gone; otherwise the step stays listed and
            // false is returned.
            bool ok = RemoveFolder(id);
            if (ok)
                lock (gate)
                {
                    List<string> order = ReadOrder();
                    if (order.Remove(id)) WriteOrder(order);
                }
            PerformanceLogger.Event("серия", ok ? "шаг {0} убран" : "шаг {0} убрать не удалось", id);
            RaiseChanged();
            return ok;
        }

        /// <summary>Убирает все шаги; возвращает, сколько убрать не удалось.</summary>
        public static int Clear()
        {
            // Steps whose folders resist removal stay in order.txt, and their count is returned.
            WaitIdle(5000);
            int failed = 0;
            lock (gate)
            {
                List<string> order = ReadOrder();
                // The ids are copied because order is changed inside the loop.
                foreach (string id in order.ToArray())
                {
                    if (RemoveFolder(id)) order.Remove(id);
                    else failed++;
                }
                // A failure to rewrite order.txt is logged but not added to the failed count.
                try { WriteOrder(order); } catch (Exception ex) { PerformanceLogger.Error("серия", "порядок шагов", ex); }
            }
            PerformanceLogger.Event("серия", "серия очищена, не убрано {0}", failed);
            RaiseChanged();
            return failed;
        }

        private static bool RemoveFolder(string id)
        {
            string folder = Path.Combine(Dir, id);
            try
            {
                // A folder that is already gone counts as removed.
                if (!Directory.Exists(folder)) return true;
                // The folder leaves the series by its rename; a failed delete of the renamed one
                // only leaves litter, never a half-removed step.
                string doomed = Path.Combine(Dir, ".del-" + Guid.NewGuid().ToString("N"));
                Directory.Move(folder, doomed);
                try { Directory.Delete(doomed, true); } catch (Exception ex) { PerformanceLogger.Event("серия", "папка {0} не удалена: {1}", doomed, ex.Message); }
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("серия", "удаление шага " + id, ex);
                // After an error the step counts as removed only if its folder has disappeared
                // anyway.
                return !Directory.Exists(folder);
            }
        }

        /// <summary>Переставляет шаг с места <paramref name="from"/> на место <paramref name="to"/> (номера по <see cref="Items"/>).</summary>
        public static void Move(int from, int to)
        {
            List<Item> items = Items();
            // Positions follow Items, which leaves out unlisted or unfinished steps; out-of-range
            // or equal positions do nothing.
            if (from < 0 || from >= items.Count || to < 0 || to >= items.Count || from == to) return;
            var ids = items.ConvertAll(i => i.Id);
            string moved = ids[from];
            ids.RemoveAt(from);
            // With ids a, b, c, Move(0, 2) removes a to give b, c and inserts it at 2, giving b,
            // c, a.
            ids.Insert(to, moved);
            lock (gate)
            {
                // Steps still being written stay after the visible ones, in their order.
                foreach (string id in ReadOrder()) if (!ids.Contains(id)) ids.Add(id);
                WriteOrder(ids);
            }
            PerformanceLogger.Event("серия", "шаг {0}: место {1} → {2}", moved, from + 1, to + 1);
            RaiseChanged();
        }

        // ------------------------------------------------------------ вставка

        public static InsertPlan Plan(List<Item> items = null)
        {
            var plan = new InsertPlan();
            // Without a list, the current Items are used.
            foreach (Item item in items ?? Items())
            {
                if (item.Meta != null && !string.IsNullOrEmpty(item.Meta.Inserted))
                {
                    plan.Done.Add(item);
                    // DoneIn ends as the document of the last inserted step in series order: after
                    // steps inserted into A and then B, it is B.
                    plan.DoneIn = item.Meta.Inserted;
                }
                else plan.Todo.Add(item);
            }
            return plan;
        }

        /// <summary>
        /// Ставит шаги в очередь вставки по порядку: ещё не вставленные или, с
        /// <paramref name="again"/>, уже вставленные заново. Возвращает число взятых; 0 — и
        /// причина в <paramref name="why"/>.
        /// </summary>
        public static int Insert(WordDocumentInfo chosen, bool again, out string why)
        {
            why = null;
            if (chosen == null) { why = "Документ Word не выбран."; return 0; }
            // Waiting up to 10 seconds lets queued editor saves reach result.png before the
            // pictures are read.
            WaitIdle(10000);
            InsertPlan plan = Plan();
            // With again, the already inserted steps are sent once more; otherwise only those
            // never inserted are.
            List<Item> list = again ? plan.Done : plan.Todo;
            if (list.Count == 0) { why = "В серии нет снимков для вставки."; return 0; }
            int taken = 0;
            string docName = chosen.Name;
            foreach (Item item in list)
            {
                Bitmap picture;
                // A picture that cannot be read is logged and skipped, and does not count as
                // taken.
                try { picture = SnapshotHistory.ReadPng(item.ResultPath); }
                catch (Exception ex) { PerformanceLogger.Error("серия", "картинка шага " + item.Id, ex); continue; }
                string id = item.Id;
                // The counter rises before the picture is queued, so the decrement in Inserted
                // always has a matching increment.
                Interlocked.Increment(ref inserting);
                taken++;
                BackgroundInsert.Enqueue(picture, null, chosen, item.Meta != null && item.Meta.Edited, null, true, null,
                    "autoformat:" + id, ok => Inserted(id, ok, docName));
            }
            // Every listed step was skipped because its file could not be read.
            if (taken == 0) why = "Файлы снимков серии не прочитались — они могли быть удалены.";
            PerformanceLogger.Event("серия", "в очередь вставки в «{0}»: {1} из {2}{3}", docName, taken, list.Count, again ? " (повторно)" : "");
            RaiseChanged();
            return taken;
        }

        /// <summary>Итог одной вставки (нить Word): вставленный шаг помечается документом.</summary>
        private static void Inserted(string id, bool ok, string docName)
        {
            if (ok)
            {
                try
                {
                    // A step removed during insertion is not recreated by writing its meta.
                    if (Directory.Exists(Path.Combine(Dir, id)))
                    {
                        ItemMeta meta = ReadMeta(id);
                        meta.Inserted = docName;
                        WriteMeta(id, meta);
                    }
                }
                catch (Exception ex) { PerformanceLogger.Error("серия", "отметка вставки шага " + id, ex); }
            }
            // The last outstanding callback recomputes the plan and warns when some steps are
            // still not inserted.
            if (Interlocked.Decrement(ref inserting) == 0)
            {
                InsertPlan plan = Plan();
                PerformanceLogger.Event("серия", "вставка закончена: в Word {0}, осталось {1}", plan.Done.Count, plan.Todo.Count);
                if (plan.Todo.Count > 0)
                    UiThread.Post(() => ToastNotification.Show("Серия вставлена не вся",
                        "Не вставлено: " + HistoryForm.Plural(plan.Todo.Count, "снимок", "снимка", "снимков")
                        + ". Они остались в серии — «Описать и вставить всё» вставит только их.", true));
            }
            RaiseChanged();
        }

        // ------------------------------------------------------------ фон

        private static void Enqueue(Action work)
        {
            lock (gate)
            {
                writes.Enqueue(work);
                // Resetting under the same lock the writer uses to set the event keeps WaitIdle
                // from seeing idle while work is queued.
                idle.Reset();
                if (writer != null) return;
                // A foreground thread keeps the process alive until the queue is drained, so
                // queued steps are written even while the app exits.
                writer = new Thread(Write) { IsBackground = false, Name = "Серия снимков", Priority = ThreadPriority.BelowNormal };
                writer.Start();
            }
        }

        private static void Write()
        {
            for (;;)
            {
                Action next;
                lock (gate)
                {
                    // The writer clears itself and signals idle inside the lock, so a later
                    // Enqueue starts a fresh thread rather than losing its work.
                    if (writes.Count == 0) { writer = null; idle.Set(); return; }
                    next = writes.Dequeue();
                }
                // Work runs outside the lock so Enqueue and order.txt readers are not blocked
                // during disk writes; a failure is logged and the loop goes on.
                try { next(); }
                catch (Exception ex) { PerformanceLogger.Error("серия", "запись", ex); }
            }
        }

        /// <summary>Ждёт, пока записи серии закончатся, но не дольше <paramref name="timeoutMs"/>.</summary>
        public static void WaitIdle(int timeoutMs)
        {
            // The timeout result is ignored; callers go on even if writes are still pending.
            idle.WaitOne(timeoutMs);
        }

        private static void RaiseChanged()
        {
            // The delegate is copied first so an unsubscribe between the null check and the call
            // cannot leave it null; handler errors are logged instead of reaching the caller,
            // which may be the writer thread.
            Action handlers = Changed;
            if (handlers == null) return;
            try { handlers(); }
            catch (Exception ex) { PerformanceLogger.Error("серия", "оповещение об изменении", ex); }
        }
    }
}
