/*
 * Turns a task document, a pasted text or a clipboard image into a step plan, lets the user edit
 * it, and closes with OK once the user confirms it. The caller can then use Plan. Input goes
 * through Begin, which reads the source on a pool thread, and then through Analyze, which sends it
 * to AiService. If the reply is still current, Analyze loads it with LoadPlan. The requestVersion
 * counter ties each reply to the request that started it. OnUi drops or marshals callbacks so
 * stale replies never touch the controls, and KeepLate stores late plans in history instead. A
 * simple page with a history list, a drop zone and a summary sits over the detailed editor, and
 * LoadPlan and RefreshSimple refresh both together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI {
    public sealed class AssignmentForm : Form, IWindowShot {
        /// <summary>
        /// Returns null when the form is hidden, partly transparent or minimized, because a screen
        /// copy would not show the form then. Otherwise it copies the screen area under the form's
        /// bounds into a new bitmap that it hands to the caller.
        /// </summary>
        public Bitmap ShotForReveal() {
            if (!Visible || Opacity < 0.99 || WindowState == FormWindowState.Minimized) return null;
            Bitmap bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            // If the copy throws, the bitmap is disposed before the exception is rethrown, so the
            // error path does not keep the GDI object alive.
            try { using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size); }
            catch { bmp.Dispose(); throw; }
            return bmp;
        }

        private ListBox steps;
        private TextBox workTitle, stepTitle, instruction, evidence, source;
        private CheckBox screenshot;
        private Label status;
        private Button import, paste, start;
        /// <summary>
        /// Index in Plan.Steps whose values are in the editor fields right now. -1 means none,
        /// which makes SaveStep do nothing. LoadPlan resets it before rebuilding the list, so an
        /// old index never writes editor text into a step that has moved or been removed.
        /// </summary>
        private int editing = -1;
        /// <summary>
        /// Every Begin call increments this. A worker or AI callback that carries an older number
        /// is dropped in OnUi or handed to KeepLate.
        /// </summary>
        private int requestVersion;
        /// <summary>
        /// analyzing blocks Confirm while a new task is being parsed. switching stops SelectStep
        /// while LoadPlan refills the list. justParsed marks a plan that came straight from
        /// analysis, so RefreshSimple offers a fresh start instead of resuming a saved match.
        /// </summary>
        private bool analyzing, switching, justParsed;

        // Упрощённая страница для адресата без знания конструктора; подробная страница
        // собрана под ней и показывается, когда упрощённая скрыта.
        private Panel simplePage, rightPage;
        private ContentTransition historyTransition;
        /// <summary>
        /// changingHistory is true while a history pick loads its plan, so RefreshSimple shows the
        /// result without the rise and drop-zone animations. previousHistoryIndex decides the slide
        /// direction of the next pick.
        /// </summary>
        private bool changingHistory;
        private int previousHistoryIndex = -1;
        private DropZone drop;
        private SmoothLabel simpleSummary;
        private Button simpleStart, simpleDetails, simplePaste, simpleRestart;
        private ListBox history;

        // Кнопка «план подробно» скрывается выключателем.
        internal static readonly bool DetailsAvailable = false;

        public AssignmentPlan Plan { get; private set; }

        /// <summary>
        /// Builds the detailed editor in a six-row grid: toolbar, notice, work title, step list
        /// with editor, status and bottom buttons. It then loads Plan into the editor and lays the
        /// simple page over it with BuildSimple. plan may be null, which leaves both pages empty.
        /// </summary>
        public AssignmentForm(AssignmentPlan plan) {
            AppIcon.Apply(this);
            Plan = plan;
            Text = "Работа по заданию — пробный режим — Autoformat";
            AutoScaleMode = AutoScaleMode.None;
            Font = AppFonts.AccentPx(12);
            Shown += delegate { AppFonts.ApplyAccent(this); };
            DarkTitleBar.Apply(this, "Работа по заданию — пробный режим", true);
            BackColor = Theme.Panel; ForeColor = Theme.Text;
            Size = Dpi.Px(new Size(1080, 690));
            MinimumSize = Dpi.Px(new Size(660, 550));
            ScreenGeometry.FitToWorkArea(this); StartPosition = FormStartPosition.CenterParent;
            TableLayoutPanel root = new TableLayoutPanel(){Dock=DockStyle.Fill,Padding=Dpi.Px(new Padding(18)),ColumnCount=1,RowCount=6};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(40))); root.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(57)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(35))); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(70))); root.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(42)));
            Controls.Add(root);
            FlowLayoutPanel top = new FlowLayoutPanel(){Dock=DockStyle.Fill,WrapContents=false};
            import=AssignmentUi.Button("Загрузить файл",delegate{ImportFile();},Dpi.Px(160),false); top.Controls.Add(import);
            paste=AssignmentUi.Button("Вставить текст или снимок",delegate{PasteTask();},Dpi.Px(240),false); top.Controls.Add(paste);
            Button resume=AssignmentUi.Button("Вернуться к подсказке",delegate{
                // The resume button closes with Cancel before resuming, so the caller does not
                // treat this as a confirmed new plan. It is enabled only when
                // AssignmentManager.Progress is set.
                DialogResult=DialogResult.Cancel;Close();AssignmentManager.Resume();},Dpi.Px(200),false);
            resume.Enabled=AssignmentManager.Progress!=null;top.Controls.Add(resume);
            root.Controls.Add(top,0,0);
            root.Controls.Add(AssignmentUi.Label("Задание (DOCX, PDF, картинка или вставленный текст) передаётся AI-сервису для разбора. Не загружайте личные и конфиденциальные данные. Исходный файл не меняется.",Theme.Muted),0,1);
            workTitle=AssignmentUi.Text(false,200); workTitle.Dock=DockStyle.Fill; workTitle.AccessibleName="Название работы"; root.Controls.Add(workTitle,0,2);
            TableLayoutPanel columns=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));
            root.Controls.Add(columns,0,3);
            TableLayoutPanel left=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=2}; left.RowStyles.Add(new RowStyle(SizeType.Percent,100));left.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(84)));
            // ListBox rejects an ItemHeight above 255, so the scaled height is capped there on
            // high DPI.
            steps=new ListBox(){Dock=DockStyle.Fill,BackColor=Theme.Field,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=Math.Min(255, Dpi.Px(38)),AccessibleName="Этапы задания"};
            steps.DrawItem+=delegate(object sender,DrawItemEventArgs e){
                // Index -1 is passed when the list has nothing to draw and is skipped. Each item
                // is drawn as its 1-based number, a dot and the step's string form.
                if(e.Index<0)return;bool selected=(e.State&DrawItemState.Selected)!=0;
                using(SolidBrush back=new SolidBrush(selected?Theme.Hover:Theme.Field))e.Graphics.FillRectangle(back,e.Bounds);
                e.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;
                using(SolidBrush text=new SolidBrush(selected?Theme.Accent:Theme.Text)){
                    // Элемент рисуется строкой на всю ширину: без обрезки длинный текст
                    // вылезал за правый край своей строки, на соседний этап.
                    using(StringFormat f=new StringFormat{LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})
                        e.Graphics.DrawString((e.Index+1)+". "+steps.Items[e.Index],Font,text,new RectangleF(e.Bounds.X+Dpi.Px(6),e.Bounds.Y,e.Bounds.Width-Dpi.Px(10),e.Bounds.Height),f);}
                e.DrawFocusRectangle();};
            // SelectStep saves the step that was being edited before it shows the newly selected
            // one.
            steps.SelectedIndexChanged+=delegate{SelectStep();};left.Controls.Add(steps,0,0);
            FlowLayoutPanel move=new FlowLayoutPanel(){Dock=DockStyle.Fill,WrapContents=true};
            move.Controls.Add(AssignmentUi.Button("Выше",delegate{Reorder(-1);},Dpi.Px(64),false));
            move.Controls.Add(AssignmentUi.Button("Ниже",delegate{Reorder(1);},Dpi.Px(64),false));
            move.Controls.Add(AssignmentUi.Button("Убрать",delegate{RemoveStep();},Dpi.Px(76),false));
            move.Controls.Add(AssignmentUi.Button("Добавить этап",delegate{AddStep();},Dpi.Px(170),false));
            left.Controls.Add(move,0,1);columns.Controls.Add(left,0,0);
            // Правая колонка прокручивается колесом и ограничена доступной высотой: одна высота строк больше не обрезает последние поля на высоком DPI.
            var rightScroll=new GlassScrollPanel(){Dock=DockStyle.Fill,Ground=Theme.Panel};
            // The right column has a minimum height of 345 scaled pixels and grows to the scroll
            // panel's client height; below that height the panel scrolls. Scrolling is set up and
            // wheel hooks are added once the handle exists, so the wheel also scrolls when the
            // pointer is over a child text box.
            var right=new TableLayoutPanel(){Dock=DockStyle.Top,Height=Dpi.Px(345),ColumnCount=1,RowCount=9,Padding=Dpi.Px(new Padding(10,0,0,0))};rightScroll.Content.Controls.Add(right);rightScroll.Resize+=delegate{right.Height=Math.Max(Dpi.Px(345),rightScroll.ClientSize.Height);rightScroll.SetupScroll();};rightScroll.HandleCreated+=delegate{rightScroll.SetupScroll();rightScroll.HookChildWheelEvents(rightScroll.Content);};
            // The nine rows are label and field pairs for the step title, the instruction (50 % of
            // the free height), the expected result (35 %) and the source (15 %), then the
            // screenshot check box.
            int[] rows={22,32,22}; foreach(int height in rows)right.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(height)));
            right.RowStyles.Add(new RowStyle(SizeType.Percent,50));right.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(22)));
            right.RowStyles.Add(new RowStyle(SizeType.Percent,35));right.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(22)));
            right.RowStyles.Add(new RowStyle(SizeType.Percent,15));right.RowStyles.Add(new RowStyle(SizeType.Absolute,Dpi.Px(30)));
            stepTitle=AssignmentUi.Text(false,150);instruction=AssignmentUi.Text(true,6000);evidence=AssignmentUi.Text(true,700);source=AssignmentUi.Text(true,350);screenshot=new DarkCheckBox{Text="Нужен снимок результата",Dock=DockStyle.Fill,ForeColor=Theme.Text};
            right.Controls.Add(AssignmentUi.Label("Название этапа",Theme.Muted),0,0);right.Controls.Add(stepTitle,0,1);right.Controls.Add(AssignmentUi.Label("Что выполнить",Theme.Muted),0,2);right.Controls.Add(instruction,0,3);right.Controls.Add(AssignmentUi.Label("Ожидаемый результат",Theme.Muted),0,4);right.Controls.Add(evidence,0,5);right.Controls.Add(AssignmentUi.Label("Основание в задании",Theme.Muted),0,6);right.Controls.Add(source,0,7);right.Controls.Add(screenshot,0,8);columns.Controls.Add(rightScroll,1,0);
            status=AssignmentUi.Label("Загрузите файл задания или вставьте его текст либо снимок. Затем проверьте порядок этапов, ожидаемые результаты и замечания модели.",Theme.Muted); status.AutoEllipsis=false; root.Controls.Add(status,0,4);
            FlowLayoutPanel bottom=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            // With right-to-left flow the first-added start button sits at the far right and
            // Cancel sits to its left. Cancel only closes the form, which leaves a modal dialog
            // with DialogResult.Cancel.
            start=AssignmentUi.Button("Подтвердить план и начать",delegate{Confirm();},Dpi.Px(260),true);bottom.Controls.Add(start);bottom.Controls.Add(AssignmentUi.Button("Отмена",delegate{Close();},Dpi.Px(100),false));root.Controls.Add(bottom,0,5);
            // Диалог открывается на экране курсора. После размещения по центру владельца его низ может выходить за рабочую область меньшего соседнего монитора.
            Shown+=delegate{
                // If the form overlaps the work area of the active screen, it is fitted into that
                // area. Otherwise only its size is clamped to the area's width and height, and its
                // position stays unchanged.
                Rectangle work=ScreenGeometry.ActiveWorkingArea;
                if(work.IntersectsWith(Bounds))ScreenGeometry.FitToWorkArea(this,work);
                else Size=new Size(Math.Min(Width,work.Width),Math.Min(Height,work.Height));
            };
            // Sets a DWM window attribute to 1 once a handle exists. Any exception is ignored, so
            // the window still opens with its default frame.
            HandleCreated+=delegate(object param0,EventArgs param1){try{int dark=1; WinApi.DwmSetWindowAttribute(Handle,20,ref dark,4);}catch{}};
            // LoadPlan runs before the simple page exists, so its RefreshSimple call returns
            // early. BuildSimple calls RefreshSimple again after the simple controls are created.
            LoadPlan();BuildSimple();
        }

        // Страница для адресата без знания конструктора: упрощённая страница
        // покрывает всё поле целиком.
        private void BuildSimple() {
            // simplePage fills the form. The history list sits on its left, and rightPage holds
            // the drop zone, summary and buttons on its right. Only rightPage slides when another
            // history entry is picked.
            simplePage=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Panel};
            rightPage=new Panel{BackColor=Theme.Panel};simplePage.Controls.Add(rightPage);
            historyTransition=new ContentTransition(rightPage){Vertical=true};
            history=new HistoryList{BackColor=Theme.Field,ForeColor=Theme.Text,BorderStyle=BorderStyle.None,IntegralHeight=false,ItemHeight=Math.Min(255, Dpi.Px(66)),DrawMode=DrawMode.OwnerDrawFixed,AccessibleName="История заданий"};
            Label brand=AssignmentUi.Label("Мои задания",Theme.Muted);brand.Dock=DockStyle.None;
            brand.Bounds=Dpi.Px(new Rectangle(20,20,208,28));simplePage.Controls.Add(brand);
            // Item 0 is a plain string placeholder for a new task, and each later item is a saved
            // AssignmentProgress. The draw and selection handlers tell them apart with an as cast.
            history.Items.Add("+ Новое задание");
            foreach(AssignmentProgress saved in AssignmentManager.History())history.Items.Add(saved);
            history.DrawItem+=delegate(object sender,DrawItemEventArgs e){
                if(e.Index<0)return;
                e.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                bool selected=(e.State&DrawItemState.Selected)!=0;
                using(SolidBrush back=new SolidBrush(selected?Theme.Hover:Theme.Field))e.Graphics.FillRectangle(back,e.Bounds);
                AssignmentProgress saved=history.Items[e.Index] as AssignmentProgress;
                string title=saved==null?"+ Новое задание":saved.Plan.Title;
                // Example: a saved progress with Current 2 and 5 steps shows step 3 of 5. When
                // Current equals or passes the step count, the entry shows as completed.
                string status=saved==null?"Файл или текст":(saved.Current>=saved.Plan.Steps.Count?"Завершено":"Этап "+(saved.Current+1)+" из "+saved.Plan.Steps.Count);
                using(SolidBrush text=new SolidBrush(selected?Theme.Accent:Theme.Text))using(StringFormat f=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})e.Graphics.DrawString(title,Font,text,new RectangleF(e.Bounds.X+Dpi.Px(12),e.Bounds.Y+Dpi.Px(10),e.Bounds.Width-Dpi.Px(24),Dpi.Px(23)),f);
                using(SolidBrush muted=new SolidBrush(Theme.Muted))using(StringFormat f=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})e.Graphics.DrawString(status,Font,muted,new RectangleF(e.Bounds.X+Dpi.Px(12),e.Bounds.Y+Dpi.Px(35),e.Bounds.Width-Dpi.Px(24),Dpi.Px(23)),f);
                e.DrawFocusRectangle();};
            history.SelectedIndexChanged+=delegate{
                if(history.SelectedIndex<0)return;
                // Пока идёт разбор, выбор другого задания не меняет страницу.
                if(drop!=null&&!string.IsNullOrEmpty(drop.Busy))return;
                AssignmentProgress saved=history.SelectedItem as AssignmentProgress;
                // direction is 1 when the new index is at or below the previous one and -1
                // otherwise. The first pick compares against -1, so it always counts as forward.
                int direction=history.SelectedIndex>=previousHistoryIndex?1:-1;previousHistoryIndex=history.SelectedIndex;
                historyTransition.Change(delegate{
                    changingHistory=true;
                    // Picking the placeholder clears Plan, and picking a saved entry loads the
                    // Copy of its plan. Both clear justParsed so RefreshSimple can offer to
                    // resume, and both reset the drop zone before LoadPlan fills both pages.
                    // finally keeps changingHistory from staying set if loading throws.
                    try{Plan=saved==null?null:saved.Plan.Copy();justParsed=false;drop.Reset();LoadPlan();}
                    finally{changingHistory=false;}},direction);
            };
            simplePage.Controls.Add(history);
            // The 1×1 size only holds until LayoutSimple sets the real bounds.
            drop=new DropZone();drop.SetBounds(Dpi.Px(40),Dpi.Px(30),1,1);drop.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            drop.FilesDropped+=delegate(string path){
                PerformanceLogger.Event("задание","файл перетащен: {0}",System.IO.Path.GetExtension(path));
                // Only the file extension goes to the log, not the path.
                Begin("Читаю задание…",delegate{return AssignmentSource.Read(path);});};
            drop.OpenRequested+=delegate{ImportFile();};rightPage.Controls.Add(drop);
            simpleSummary=new SmoothLabel{Font=AppFonts.AccentPx(13),ForeColor=Theme.Muted,AutoSize=false,BackColor=Color.Transparent,
                Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
            rightPage.Controls.Add(simpleSummary);
            simpleStart=AssignmentUi.Button("Начать работу по заданию",delegate{Confirm();},Dpi.Px(280),true);
            simpleStart.Visible=false;simpleStart.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            rightPage.Controls.Add(simpleStart);
            // Дословный план нужен только тому, кто правит его; адресат им не пользуется.
            simpleDetails=AssignmentUi.Button("Показать план подробно",delegate{ShowDetails(true);},Dpi.Px(230),false);
            // With the flag off, the details button is neither shown nor added to the page.
            // LayoutSimple still positions it, and its width is then left out of the offsets.
            simpleDetails.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;simpleDetails.Visible=DetailsAvailable;
            if(DetailsAvailable)rightPage.Controls.Add(simpleDetails);
            Button pasteHere=simplePaste=AssignmentUi.Button("Вставить текст или снимок",delegate{PasteTask();},Dpi.Px(240),false);
            pasteHere.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
            rightPage.Controls.Add(pasteHere);
            simpleRestart=AssignmentUi.Button("Пройти заново",delegate{Restart();},Dpi.Px(180),false);
            simpleRestart.Visible=false;rightPage.Controls.Add(simpleRestart);
            // pasteHere is the same button as simplePaste. It is passed in so LayoutSimple can
            // place it on every resize.
            simplePage.Resize+=delegate{LayoutSimple(pasteHere);};
            Controls.Add(simplePage);simplePage.BringToFront();LayoutSimple(pasteHere);
            // ShowDetails(false) hides the detailed editor behind the simple page before the first
            // summary is drawn.
            ShowDetails(false);RefreshSimple();
            // Работа может быть уже в истории. Тогда выбирается её сохранённая запись.
            if(Plan!=null)for(int i=1;i<history.Items.Count;i++)
                if(AssignmentManager.SamePlan(((AssignmentProgress)history.Items[i]).Plan,Plan)){history.SelectedIndex=i;break;}
        }

        /// <summary>
        /// Places every simple-page control from the page's client size. The list column is 200
        /// scaled pixels wide below a page width of 920 and 252 otherwise. When fewer than 580
        /// pixels remain, the footer takes two rows (108 instead of 62) and the start button moves
        /// 42 pixels lower. Example: at width 700, 700−200=500 is under 580, so the footer wraps;
        /// at 900 it stays on one row. The minimum of 120 keeps sizes positive in a tiny window.
        /// </summary>
        private void LayoutSimple(Control pasteHere) {
            // Resize can fire before BuildSimple has created the controls.
            if(simplePage==null)return;
            int width=simplePage.ClientSize.Width,height=simplePage.ClientSize.Height;
            int listWidth=width<Dpi.Px(920)?Dpi.Px(200):Dpi.Px(252);
            bool wrapped=width-listWidth<Dpi.Px(580);
            int footer=height-Dpi.Px(wrapped?108:62);
            int least=Dpi.Px(120),margin=Dpi.Px(30);
            history.SetBounds(Dpi.Px(20),Dpi.Px(54),listWidth-Dpi.Px(44),Math.Max(least,height-Dpi.Px(78)));
            rightPage.SetBounds(listWidth,0,Math.Max(least,width-listWidth),height);
            drop.SetBounds(0,margin,Math.Max(least,width-listWidth-margin),Math.Max(least,footer-Dpi.Px(90)));
            simpleSummary.SetBounds(0,footer-Dpi.Px(52),Math.Max(least,width-listWidth-margin),Dpi.Px(46));
            simpleStart.Location=new Point(rightPage.Width-margin-simpleStart.Width,footer+(wrapped?Dpi.Px(42):0));
            simpleDetails.Location=new Point(0,footer);
            int detailsDx=DetailsAvailable?simpleDetails.Width+Dpi.Px(10):0;
            // The paste and restart buttons share one position. RefreshSimple shows paste only
            // while no plan with steps is loaded and restart only when one is, so at most one is
            // visible.
            if(pasteHere!=null)pasteHere.Location=new Point(detailsDx,footer);
            if(simpleRestart!=null)simpleRestart.Location=new Point(detailsDx,footer);
        }

        /// <summary>
        /// true shows the detailed editor and hides the simple page; false does the reverse.
        /// </summary>
        private void ShowDetails(bool details) {
            if(simplePage==null)return;
            simplePage.Visible=!details;
            // Главная панель дизайнера (Dock=Top на всё окно) накрывала бы упрощённую страницу.
            foreach(Control c in Controls)if(c!=simplePage&&(!(c is Panel)||c.Dock!=DockStyle.Top))c.Visible=details;
            if(!details)simplePage.BringToFront();
        }

        // Подъём новой видимой кнопки, если анимация появления окон включена.
        private void RiseIn(Control c) {
            // Slides c up from 12 scaled pixels below its place over 200 ms on a 15 ms timer,
            // eased by a cubic Bézier curve. The last tick snaps Top to its starting value and
            // disposes the timer.
            if(c==null||!WindowReveal.Enabled)return;
            int home=c.Top,lift=Dpi.Px(12);
            Stopwatch clock=Stopwatch.StartNew();Timer timer=new Timer{Interval=15};
            timer.Tick+=delegate {
                double t=Math.Min(1,clock.Elapsed.TotalMilliseconds/200d);
                double e=SettingsDialog.CubicBezier(0.33,0,0.2,1,t);
                c.Top=home+(int)Math.Round(lift*(1-e));
                if(t>=1){c.Top=home;timer.Stop();timer.Dispose();}};
            c.Top=home+lift;timer.Start();
        }

        /// <summary>
        /// The start button stays visible when an earlier plan is still loaded, so a failed new
        /// parse does not remove the plan already on screen.
        /// </summary>
        private void FailSimple(string why) {
            status.Text=why;if(drop!=null)drop.Fail(why);
            if(simpleStart!=null)simpleStart.Visible=Plan!=null&&Plan.Steps.Count>0;
            if(simpleSummary!=null)simpleSummary.Text="";
            PerformanceLogger.Event("задание","разбор не удался: {0}",why);
        }

        /// <summary>
        /// Keeps the simple page's buttons and summary in step with Plan and with any saved history
        /// entry that matches it.
        /// </summary>
        private void RefreshSimple() {
            if(simplePage==null||simpleSummary==null)return;
            bool ready=Plan!=null&&Plan.Steps.Count>0;
            paste.Visible=!ready;if(simplePaste!=null)simplePaste.Visible=!ready;
            if(simpleRestart!=null)simpleRestart.Visible=ready&&AssignmentManager.FindSaved(Plan)!=null;
            if(Plan==null||Plan.Steps.Count==0){simpleSummary.Text="";simpleStart.Visible=false;return;}
            string mark=Plan.Warnings!=null&&Plan.Warnings.Count>0?"  ·  замечаний: "+Plan.Warnings.Count:"";
            AssignmentProgress existing=AssignmentManager.FindSaved(Plan);
            // resume needs a saved match that is not finished and a plan that was not just parsed.
            // Example: a saved entry at Current 2 of 5 offers continuing from step 3, and Current
            // 5 of 5 offers opening the completed task. A fresh parse always offers starting work.
            bool resume=!justParsed&&existing!=null&&existing.Current<existing.Plan.Steps.Count&&existing!=null;
            simpleStart.Text=resume?"Продолжить с этапа "+(existing.Current+1)
                :(existing!=null&&!justParsed)?"Открыть завершённое задание":"Начать работу по заданию";
            simpleSummary.Text="Разобрано: «"+(string.IsNullOrEmpty(Plan.Title)?"без названия":Plan.Title)+"», этапов "+Plan.Steps.Count+mark
                +(resume?".\nЗадание в работе: этап "+(existing.Current+1)+" из "+Plan.Steps.Count+"."
                :(DetailsAvailable?".\nМожно начинать — план всегда видно в подсказке, а поправить его можно подробно."
                :".\nМожно начинать — этапы будут видны в подсказке у края экрана."));
            // The rise runs only when the button was hidden and the change did not come from a
            // history pick. For a history pick, drop.Succeed also skips its animation.
            if(!simpleStart.Visible&&!changingHistory)RiseIn(simpleStart);
            simpleStart.Visible=true;drop.Succeed(Plan.Steps.Count,!changingHistory);
        }

        // Повтор задания с первого этапа после подтверждения.
        private void Restart() {
            // Nothing changes unless a plan is loaded and the user confirms the reset.
            if(Plan==null||!DarkDialog.Ask(this,"Пройти задание заново",
                "Отметки этапов этой работы будут сброшены. Другие задания и документ Word не изменятся.","Начать заново","Отмена"))return;
            AssignmentManager.Restart(Plan);
            // Closes with OK after AssignmentManager.Restart, the same result Confirm gives.
            DialogResult=DialogResult.OK;Close();
        }

        private void LoadPlan() {
            // switching keeps SelectStep from running while the list is cleared and refilled.
            // editing is reset to -1 first, so the later selection of item 0 does not save editor
            // text into a step that may have moved.
            switching=true;editing=-1;steps.Items.Clear();workTitle.Text=Plan==null?"":Plan.Title;
            if(Plan!=null)foreach(AssignmentStep step in Plan.Steps)steps.Items.Add(step);
            // Selecting item 0 after switching is cleared loads the first step into the editor
            // through SelectStep.
            start.Enabled=Plan!=null&&Plan.Steps.Count>0;switching=false;if(steps.Items.Count>0)steps.SelectedIndex=0;RefreshSimple();
            // When the plan has warnings, the status lists all of them joined by semicolons.
            // Otherwise it asks the user to check the plan against the source.
            if(Plan!=null)status.Text=Plan.Warnings!=null&&Plan.Warnings.Count>0?"Проверьте замечания: "+string.Join("; ",Plan.Warnings.ToArray()):"Проверьте план по исходному заданию. Поля справа можно исправить; переходы между этапами подтверждаете вы.";
        }

        /// <summary>
        /// Writes the trimmed editor values back into the step at editing. Does nothing when no
        /// step is being edited or the index no longer fits the list. Invalidate redraws the list
        /// so a changed title shows.
        /// </summary>
        private void SaveStep() {
            if(Plan==null||editing<0||editing>=Plan.Steps.Count)return;AssignmentStep step=Plan.Steps[editing];
            step.Title=stepTitle.Text.Trim();step.Instruction=instruction.Text.Trim();step.Evidence=evidence.Text.Trim();
            step.Source=source.Text.Trim();step.ScreenshotRequired=screenshot.Checked;steps.Invalidate();
        }
        private void SelectStep() {
            // Saves the previous step before switching, so edits survive moving between steps.
            if(switching)return;SaveStep();editing=steps.SelectedIndex;if(editing<0)return;
            AssignmentStep step=Plan.Steps[editing];stepTitle.Text=step.Title;
            instruction.Text=AssignmentPlan.ForTextBox(step.Instruction);
            evidence.Text=step.Evidence;
            source.Text=AssignmentPlan.ForTextBox(step.Source);
            screenshot.Checked=step.ScreenshotRequired;
        }
        private void Reorder(int delta) {
            // Example: steps A, B, C with C selected (editing 2) and delta -1 give from 2, to 1
            // and the order A, C, B, with C still selected. Moves past either end are ignored. The
            // work title is copied into Plan first because LoadPlan refills the title box from
            // Plan.Title.
            SaveStep();int from=editing,to=from+delta;if(Plan==null||from<0||to<0||to>=Plan.Steps.Count)return;
            AssignmentStep moved=Plan.Steps[from];Plan.Steps.RemoveAt(from);Plan.Steps.Insert(to,moved);Plan.Title=workTitle.Text;LoadPlan();steps.SelectedIndex=to;
        }
        private void RemoveStep() {
            // The last remaining step cannot be removed, so a loaded plan keeps at least one step.
            // After a removal LoadPlan selects the first step.
            SaveStep();if(Plan==null||editing<0||Plan.Steps.Count<=1)return;Plan.Steps.RemoveAt(editing);Plan.Title=workTitle.Text;LoadPlan();
        }
        private void AddStep() {
            // With no plan yet, a new plan with empty step and warning lists is created so steps
            // can be added by hand.
            SaveStep();if(Plan==null)Plan=new AssignmentPlan{Title="Моё задание",Steps=new List<AssignmentStep>(),Warnings=new List<string>()};
            // A work is capped at 120 steps; the status and a dialog both show the limit.
            if(Plan.Steps.Count>=120){status.Text="Не больше 120 этапов в одной работе.";DarkDialog.Say(this,"Задание не разобрано",status.Text,null);return;}
            // A blank title box keeps the existing plan title.
            if(!string.IsNullOrWhiteSpace(workTitle.Text))Plan.Title=workTitle.Text;
            Plan.Steps.Add(new AssignmentStep{Title="Новый этап",Instruction="",Evidence="",Source="Добавлено вручную"});
            LoadPlan();steps.SelectedIndex=Plan.Steps.Count-1;instruction.Focus();
        }
        private void Confirm() {
            // While a new task is being parsed, the plan on screen is still the previous one, so
            // starting is refused.
            if(analyzing){
                PerformanceLogger.Event("задание","«Начать» отклонено: идёт разбор нового задания, на экране план прошлого");
                status.Text="Идёт разбор нового задания — дождитесь его плана.";return;}
            if(Plan==null)return;SaveStep();Plan.Title=workTitle.Text.Trim();
            // Validate returns an error text or null. When it returns an error, the form stays
            // open and shows that text.
            string error=Plan.Validate();if(error!=null){status.Text=error;return;}
            // Warnings must be accepted in a dialog, and declining returns to the editor.
            if(Plan.Warnings.Count>0&&!DarkDialog.Ask(this,"Проверьте ограничения плана",string.Join("\n\n",Plan.Warnings.ToArray())+"\n\nЗамечания проверены, начать с этим планом?","Начать","Вернуться к плану"))return;
            DialogResult=DialogResult.OK;Close();
        }

        private void ImportFile(){
            using(OpenFileDialog dialog=new OpenFileDialog{Filter="Задание|*.docx;*.pdf;*.png;*.jpg;*.jpeg;*.bmp|Документы|*.docx;*.pdf|Картинки|*.png;*.jpg;*.jpeg;*.bmp",Title="Выберите задание для разбора"}){
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                string path=dialog.FileName;PerformanceLogger.Event("задание","разбор файла {0}",System.IO.Path.GetExtension(path));
                Begin("Читаю задание…",delegate{return AssignmentSource.Read(path);});}
        }

        /// <summary>
        /// An image on the clipboard takes precedence over text. If the clipboard cannot be read,
        /// the exception is logged and the text dialog opens empty.
        /// </summary>
        private void PasteTask() {
            // Вставленный снимок не хранится на диске: он уходит прямо в разбор и освобождается после него.
            Image clip=null;string text="";
            try{
                if(Clipboard.ContainsImage())clip=Clipboard.GetImage();
                else if(Clipboard.ContainsText())text=Clipboard.GetText();
            }catch(Exception ex){PerformanceLogger.Event("задание","буфер обмена недоступен: {0}",ex.Message);}
            if(clip!=null){
                PerformanceLogger.Event("задание","разбор снимка из буфера {0}x{1}",clip.Width,clip.Height);
                // The image is disposed on the worker thread as soon as FromImage returns or
                // throws.
                Begin("Читаю снимок задания…",delegate{using(clip)return AssignmentSource.FromImage(clip);});
                return;
            }
            // The dialog opens prefilled with any clipboard text, and cancelling it starts
            // nothing.
            using(AssignmentTextDialog dialog=new AssignmentTextDialog(text)){
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;string value=dialog.Value;
                PerformanceLogger.Event("задание","разбор вставленного текста, {0} симв.",value.Length);
                Begin("Читаю текст задания…",delegate{return AssignmentSource.FromText(value);});}
        }

        /// <summary>
        /// Each call takes a new version number, disables the inputs, marks the drop zone busy and
        /// runs read on a pool thread. A successful read continues in Analyze on the UI thread. A
        /// failed read re-enables the controls and shows the exception message through FailSimple.
        /// OnUi skips either path if a newer Begin has run or the form is gone.
        /// </summary>
        private void Begin(string message,Func<AssignmentSource> read) {
            int version=++requestVersion;
            import.Enabled=paste.Enabled=start.Enabled=history.Enabled=false;
            if(simpleStart!=null)simpleStart.Enabled=false;if(simpleRestart!=null)simpleRestart.Enabled=false;
            analyzing=true;
            status.Text=message;
            // Reset clears any earlier outcome before Busy switches the zone to the progress
            // strip.
            drop.Reset();drop.Busy=message;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate{
                try{AssignmentSource input=read();OnUi(version,delegate{Analyze(input,version,false);});}
                catch(Exception ex){PerformanceLogger.Event("задание","задание не прочитано: {0}",ex.Message);OnUi(version,delegate{
                    // Start is enabled again only if a previous plan is still loaded.
                    drop.Busy=null;history.Enabled=true;import.Enabled=paste.Enabled=true;start.Enabled=Plan!=null;
                    EndAnalysis();FailSimple(ex.Message);});}});
        }

        /// <summary>
        /// AiService reports back through the callback, which may run off the UI thread. A callback
        /// for a disposed form or an outdated version goes to KeepLate, so a usable plan is still
        /// stored in history.
        /// </summary>
        private void Analyze(AssignmentSource input,int version,bool takeover) {
            status.Text="Составляю план. После разбора проверьте его по исходному заданию…";
            drop.Busy="Составляю план…";
            AiService.AssignmentAsync(input,delegate(AiService.AiResult result){
                if(IsDisposed||version!=requestVersion){KeepLate(result,IsDisposed?"окно закрыто":"начат другой разбор");return;}
                OnUi(version,delegate{
                    // If the subscription is busy elsewhere and the user agrees to take it over,
                    // the request repeats with takeover true under the same version, and the
                    // controls stay disabled. Otherwise the result is handled as it came.
                    if(result.IsBusyElsewhere&&result.CanTakeover&&DarkDialog.Ask(this,"Подписка занята",result.TakeoverPrompt(),"Перенести сюда","Отмена")){Analyze(input,version,true);return;}
                    drop.Busy=null;history.Enabled=true;import.Enabled=paste.Enabled=true;start.Enabled=Plan!=null;
                    EndAnalysis();
                    string error=result.Assignment==null?"Модель не вернула план.":result.Assignment.Validate();
                    // A failed call or a plan that fails Validate goes to FailSimple, which gets
                    // the service message when there is one and the validation error otherwise.
                    if(!result.Ok||error!=null){FailSimple(result.Message!=null?result.Message:error);return;}
                    PerformanceLogger.Event("задание","план составлен: этапов {0}, замечаний {1}",result.Assignment.Steps.Count,result.Assignment.Warnings.Count);
                    // justParsed makes RefreshSimple offer a fresh start even when a matching plan
                    // is already saved.
                    Plan=result.Assignment;justParsed=true;LoadPlan();
                });
            },takeover);
        }

        /// <summary>
        /// Does not re-enable import, paste, start or history; callers do that before calling it.
        /// </summary>
        private void EndAnalysis() {
            analyzing=false;
            if(simpleStart!=null)simpleStart.Enabled=true;
            if(simpleRestart!=null)simpleRestart.Enabled=true;
        }

        // План, пришедший после закрытия окна или начала другого разбора, не должен
        // пропадать: годный план сохраняется в историю заданий.
        private static void KeepLate(AiService.AiResult result,string why){
            // error stays null only for an Ok result with a plan that passes Validate. Only then
            // is the plan handed to AssignmentManager.Keep, whose return value picks the log
            // wording.
            string error=result==null||!result.Ok?(result==null?"нет ответа":result.Message)
                :result.Assignment==null?"модель не вернула план":result.Assignment.Validate();
            if(error!=null){PerformanceLogger.Event("задание","ответ разбора отброшен ({0}): {1}",why,error);return;}
            bool kept=AssignmentManager.Keep(result.Assignment);
            PerformanceLogger.Event("задание","ответ разбора пришёл поздно ({0}): «{1}», этапов {2} — {3}",why,result.Assignment.Title,result.Assignment.Steps.Count,kept?"сохранён в историю заданий":"не сохранён");
        }

        /// <summary>
        /// Runs action only if the form is alive, its handle exists and version is still the
        /// latest. From another thread it posts itself with BeginInvoke, so these checks run again
        /// on the UI thread just before action. An InvalidOperationException from BeginInvoke is
        /// ignored.
        /// </summary>
        private void OnUi(int version,Action action) {
            if(IsDisposed||!IsHandleCreated||version!=requestVersion){
                PerformanceLogger.Event("задание","ответ окну не показан: {0}",IsDisposed||!IsHandleCreated?"окно закрыто":"начат другой разбор");
                return;
            }
            if(InvokeRequired){
                try{BeginInvoke((Action)delegate {OnUi(version,action);});}
                catch(InvalidOperationException){}
                return;
            }
            action();
        }

        // Зона перетаскивания файла и полоса разбора, нарисованная вручную.
        private sealed class DropZone : Panel {
            public event Action<string> FilesDropped;
            public event Action OpenRequested;
            /// <summary>
            /// Succeed sets Done, and Fail and Reset clear it. Together with failure it decides
            /// whether OnPaint draws an outcome.
            /// </summary>
            public bool Done;
            private string busy;
            /// <summary>
            /// phase drives the progress strip and grows by 0.033 per 33 ms tick. reveal goes from
            /// 0 to 1 in steps of 0.06, about 17 ticks, for the outcome animation.
            /// </summary>
            private double phase;
            private readonly Timer beat = new Timer { Interval = 33 };
            private int found;
            private string failure;
            private double reveal;
            private bool over;
            private readonly Button open;

            /// <summary>
            /// A non-empty text means work is running: the open button hides, phase restarts at 0
            /// and the timer runs. Null or empty stops the timer. Setting the same value returns
            /// early, so the strip does not restart.
            /// </summary>
            public string Busy {
                get { return busy; }
                set {
                    if (busy == value) return;
                    busy = value;
                    bool work = !string.IsNullOrEmpty(busy);
                    open.Visible = !work;
                    if (work) { phase = 0; beat.Start(); } else beat.Stop();
                    Invalidate();
                }
            }

            /// <summary>
            /// With animate false, reveal starts at 1 and the timer stops, so the finished outcome
            /// appears at once.
            /// </summary>
            public void Succeed(int steps, bool animate = true) {
                found = steps; failure = null; Done = true;
                reveal = animate ? 0 : 1;
                open.Visible = false;
                if (animate) beat.Start(); else beat.Stop();
                Invalidate();
            }

            /// <summary>
            /// An empty reason becomes a generic text. A failure always animates, and the open
            /// button stays visible, placed below the reason.
            /// </summary>
            public void Fail(string why) {
                failure = string.IsNullOrEmpty(why) ? "Причина не известна." : why;
                Done = false; found = 0; reveal = 0;
                open.Visible = true;
                PlaceOpen();
                beat.Start();
                Invalidate();
            }

            /// <summary>
            /// Returns to the prompt. The open button shows only when no work is running.
            /// </summary>
            public void Reset() {
                failure = null; Done = false; found = 0; reveal = 0;
                open.Visible = string.IsNullOrEmpty(busy);
                PlaceOpen();
                Invalidate();
            }

            private void PlaceOpen() {
                // Под многострочным итогом об ошибке кнопка опускается ниже,
                // чтобы не закрывать текст причины.
                open.Location = new Point((Width - open.Width) / 2, Height / 2
                    + Dpi.Px(failure != null ? 92 : 18));
            }

            public DropZone() {
                // Double buffering and ResizeRedraw let the animated zone repaint without flicker
                // and redraw fully after a size change.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.ResizeRedraw, true);
                BackColor=Theme.Panel;
                AllowDrop=true;
                open=AssignmentUi.Button("Открыть файл задания…",delegate {
                    if(OpenRequested!=null)OpenRequested();},Dpi.Px(260),true);
                Controls.Add(open);
                beat.Tick+=delegate {
                    phase+=0.033;
                    // The timer stops only after the outcome is fully revealed and no work is
                    // running. While Busy is set it keeps ticking for the strip.
                    if(Done||failure!=null){reveal=Math.Min(1,reveal+0.06);if(reveal>=1 && string.IsNullOrEmpty(busy))beat.Stop();}Invalidate();};
                Resize+=delegate{PlaceOpen();};
                DragEnter+=delegate(object sender,DragEventArgs e) {
                    // Only file-list drags get the copy effect. Any other data keeps the default
                    // of no effect, so it cannot be dropped.
                    if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                    e.Effect = DragDropEffects.Copy; over = true; Invalidate();
                };
                DragLeave+=delegate { over = false; Invalidate(); };
                DragDrop+=delegate(object sender,DragEventArgs e) {
                    over = false; Invalidate();
                    try {
                        string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                        // Only the first path is passed on. Exceptions from reading the drop data
                        // are logged instead of leaving the event.
                        if (files != null && files.Length > 0 && FilesDropped != null) FilesDropped(files[0]);
                    } catch (Exception err) { PerformanceLogger.Error("задание", "перетаскивание файла", err); }
                };
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush back = new SolidBrush(Theme.Panel)) g.FillRectangle(back, ClientRectangle);
                Rectangle zone = new Rectangle(0, 0, Width - 1, Height - 1);
                using (System.Drawing.Drawing2D.GraphicsPath path = Draw.RoundedRect(zone, Theme.RadiusPx)) {
                    using (SolidBrush fill = new SolidBrush(over ? Theme.Hover : Theme.Field)) g.FillPath(fill, path);
                    using (Pen line = new Pen(over ? Theme.Accent : Theme.Line, Dpi.PxF(over ? 2.0f : 1.4f))) {
                        line.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        g.DrawPath(line, path);
                    }
                }
                bool work = !string.IsNullOrEmpty(busy);
                // Once work has ended, a success or failure outcome replaces the prompt. While
                // Busy is set, the title and hint show the busy text and the strip is drawn below.
                if (!work && (Done || failure != null)) { DrawOutcome(g); return; }

                string title = work ? busy : "Перетащите сюда файл задания";
                string hint = work ? "Это занимает от нескольких секунд до минуты"
                    : "DOCX, PDF или снимок экрана. Файл не меняется, разбирается его копия.";
                using (Font h = AppFonts.AccentPx(17))
                using (SolidBrush color = new SolidBrush(Theme.Text))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(title, h, color, new RectangleF(Dpi.Px(20), Height / 2 - Dpi.Px(52), Width - Dpi.Px(40), Dpi.Px(30)), format);
                using (Font h = AppFonts.UiPx(12))
                using (SolidBrush color = new SolidBrush(Theme.Muted))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(hint, h, color, new RectangleF(Dpi.Px(20), Height / 2 - Dpi.Px(20), Width - Dpi.Px(40), Dpi.Px(34)), format);
                if (!work) return;

                // Ширина полосы ограничена и сверху, и снизу, чтобы широкое окно не растягивало её до краёв.
                int barWidth = Math.Min(Dpi.Px(260), Math.Max(Dpi.Px(120), Width - Dpi.Px(120)));
                // barWidth is Width minus 120 clamped to 120–260 scaled pixels; a 300-pixel zone
                // gives 180.
                Rectangle strip = new Rectangle((Width - barWidth) / 2,
                    Height / 2 + Dpi.Px(26), barWidth, Dpi.Px(5));
                using (System.Drawing.Drawing2D.GraphicsPath rail = Draw.RoundedRect(strip, Dpi.Px(3)))
                using (SolidBrush back = new SolidBrush(Theme.Line)) g.FillPath(back, rail);
                // raw cycles through 0 to 2, and values above 1 are mirrored, so shift goes 0→1→0.
                // Then smoothstep 3s²−2s³ slows it at both ends. phase grows by about 1 per
                // second, so one back-and-forth takes about 2/0.62 ≈ 3.2 s. Example: phase 1 gives
                // raw 0.62 and shift ≈ 0.68.
                double raw = phase * 0.62 % 2;
                double shift = raw <= 1 ? raw : 2 - raw;
                shift = shift * shift * (3 - 2 * shift);
                // The moving block is a third of the bar but never narrower than 48 scaled pixels.
                int block = Math.Max(Dpi.Px(48), barWidth / 3);
                Rectangle leader = new Rectangle(strip.X + (int)((barWidth - block) * shift), strip.Y, block, strip.Height);
                using (System.Drawing.Drawing2D.GraphicsPath rail = Draw.RoundedRect(leader, Dpi.Px(3)))
                using (SolidBrush mark = new SolidBrush(Theme.Accent)) g.FillPath(mark, rail);
            }

            private void DrawOutcome(Graphics g) {
                // revealT is reveal clamped to 0–1 and eased; every part of the outcome is timed
                // from it.
                double revealT = SettingsDialog.CubicBezier(0.33, 0, 0.2, 1, Math.Max(0, Math.Min(1, reveal)));
                bool failed = failure != null;
                Color accent = failed ? Theme.Danger : Theme.Accent;
                float scale = Dpi.PxF(1f);
                float centerX = Width / 2f;
                // Success puts the mark higher to leave room for the count and note below it.
                // Failure leaves room for several lines of reason.
                float centerY = Height / 2f - (failed ? 70 : 86) * scale;
                float ring = 26f * scale;
                RectangleF bounds = new RectangleF(centerX - ring, centerY - ring, ring * 2, ring * 2);
                using (Pen track = new Pen(Color.FromArgb(70, Theme.Line), 3f * scale))
                    g.DrawEllipse(track, bounds);
                using (Pen stroke = new Pen(accent, 3f * scale) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) {
                    // Сначала рисуется кольцо, затем внутри него проявляется итог.
                    float sweep = (float)(360 * Math.Min(1, revealT / 0.75));
                    // sweep reaches 360 at revealT 0.75 and is 180 at 0.375. Tiny sweeps are
                    // skipped.
                    if (sweep > 1) g.DrawArc(stroke, bounds, -90, sweep);
                    // The inner mark starts at revealT 0.55 and is complete at 1.
                    double markT = Math.Max(0, (revealT - 0.55) / 0.45);
                    if (markT > 0) {
                        if (failed) {
                            // Без системного значка ошибки: знак — короткий штрих с точкой,
                            // так же просто, как галочка рядом.
                            g.DrawLine(stroke, centerX, centerY - 11 * scale, centerX,
                                centerY - 11 * scale + (float)(15 * scale * Math.Min(1, markT / 0.7)));
                            // The bar is fully drawn at markT 0.7, and the dot appears after 0.8.
                            if (markT > 0.8) using (SolidBrush dot = new SolidBrush(accent))
                                g.FillEllipse(dot, centerX - 2.2f * scale, centerY + 8 * scale, 4.4f * scale, 4.4f * scale);
                        } else {
                            PointF a = new PointF(centerX - 11 * scale, centerY + 1 * scale);
                            PointF b = new PointF(centerX - 3.5f * scale, centerY + 9 * scale);
                            PointF c = new PointF(centerX + 12 * scale, centerY - 8 * scale);
                            // The tick is drawn along a path of length 32 in which the first leg
                            // counts as 11. Example: markT 0.5 gives length 16, past the first
                            // leg, so the second leg reaches t = (16−11)/21 ≈ 0.24 of the way from
                            // b to c.
                            double first = 11, second = 32.0, length = second * Math.Min(1, markT);
                            if (length <= first) g.DrawLine(stroke, a, new PointF(a.X + (b.X - a.X) * (float)(length / first), a.Y + (b.Y - a.Y) * (float)(length / first)));
                            else {
                                double t = (length - first) / (second - first);
                                g.DrawLines(stroke, new[] { a, b, new PointF(b.X + (c.X - b.X) * (float)t, b.Y + (c.Y - b.Y) * (float)t) });
                            }
                        }
                    }
                }

                // Text alpha reaches 255 at revealT 0.6. drop starts the text 10 scaled pixels low
                // and shrinks to 0 as the reveal ends.
                int appear = (int)(255 * Math.Min(1, revealT / 0.6));
                float drop = (float)((1 - revealT) * 10 * scale);
                int x = Dpi.Px(20), width = Width - Dpi.Px(40);
                using (Font headline = AppFonts.AccentPx(20))
                using (SolidBrush color = new SolidBrush(Color.FromArgb(appear, Theme.Text)))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(failed ? "Задание не разобрано" : "Задание разобрано", headline, color,
                        new RectangleF(x, centerY + 34 * scale + drop, width, Dpi.Px(30)), format);
                if (!failed) {
                    // The count rolls up from 0 and reaches found at revealT 0.9. Example: 7 steps
                    // at revealT 0.45 give 7×0.5=3.5, which Math.Round makes 4.
                    int shown = (int)Math.Round(found * Math.Min(1, revealT / 0.9));
                    using (Font count = AppFonts.AccentPx(44, FontStyle.Bold))
                    using (SolidBrush color = new SolidBrush(Color.FromArgb(appear, Theme.Accent)))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString(shown.ToString(), count, color, new RectangleF(x, centerY + 72 * scale + drop, width, Dpi.Px(56)), format);
                    using (Font note = AppFonts.UiPx(13))
                    using (SolidBrush color = new SolidBrush(Color.FromArgb(appear, Theme.Muted)))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString(StepsWord(found) + " — их видно в подсказке у края экрана", note, color, new RectangleF(x, centerY + 132 * scale + drop, width, Dpi.Px(24)), format);
                } else
                    using (Font note = AppFonts.UiPx(13))
                    using (SolidBrush color = new SolidBrush(Color.FromArgb(appear, Theme.Muted)))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center }) {
                        // Причина об ошибке бывает длинной, поэтому под неё отведено
                        // несколько строк.
                        g.DrawString(failure + "\nПопробуйте другой файл или вставьте текст задания.", note, color,
                            new RectangleF(Dpi.Px(30), centerY + 72 * scale + drop, Width - Dpi.Px(60), Dpi.Px(90)), format);
                    }
            }

            /// <summary>
            /// Chooses the Russian plural form of the step word for n. Last two digits 11–14 always
            /// take the genitive plural. Otherwise a last digit of 1 takes the singular and 2–4 the
            /// paucal form. Examples: 1 and 21 → этап, 3 and 24 → этапа, 12 and 25 → этапов.
            /// </summary>
            private static string StepsWord(int n) {
                int tail = n % 10, head = n % 100;
                if (head >= 11 && head <= 14) return "этапов";
                if (tail == 1) return "этап";
                if (tail >= 2 && tail <= 4) return "этапа";
                return "этапов";
            }

            /// <summary>
            /// The animation timer is disposed together with the panel.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing && beat != null) beat.Dispose(); base.Dispose(disposing); }
        }
    }
}
