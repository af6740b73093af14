/*
 * Runs one self-diagnostic pass selected by a stage string and reports timings and findings
 * through PerformanceLogger events. Run locks settings, sends the integration logs into OutDir,
 * and for most stages first captures the virtual desktop and times edge detection on it. It then
 * runs the stage's own check and, for many stages, finishes by snapshotting the settings dialog
 * and the editor to PNG files in OutDir. The captured bitmap is shared by the detector and overlay
 * measurements and is disposed by Run. The static geometryChecks flag, set only by the dpi stage,
 * adds text and geometry checks to the settings snapshots.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.UI;
using WindowCapture.Detection;
using WindowCapture.Helpers;
using WindowCapture.Models;

 namespace WindowCapture.App {
 	public static partial class Diagnostics {
 		static int uxFails;
 		static int layoutFails;
 		static int probeSerial;
 		/// <summary>
 		/// Set only by the "dpi" stage and never cleared here; when true, ShootSettings also runs
 		/// CheckText and CheckGeometry on every tab.
 		/// </summary>
 		static bool geometryChecks;
 		public static string OutDir {
 			// The getter runs on every access, so WINDOWCAPTURE_DIAG_DIR overrides the default at
 			// the moment each path is built; without it files go to
 			// LocalApplicationData\WindowCapture\diag.
 			get { string e=Environment.GetEnvironmentVariable("WINDOWCAPTURE_DIAG_DIR"); if(!string.IsNullOrEmpty(e)) return e; return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WindowCapture","diag"); }
 		}
 		public static void Run(string stage) {
 			Settings.Locked=true;
 			// A failed directory creation is swallowed here; later saves into OutDir then fail
 			// inside their own try blocks and are logged there instead of stopping the run.
 			try { Directory.CreateDirectory(OutDir); } catch {}
 			WindowCapture.Integration.WordIntegration.LogPath=Path.Combine(OutDir,"word_log.txt");
 			WindowCapture.Integration.ServerBackend.LogPath=Path.Combine(OutDir,"server.log");
 			PerformanceLogger.Verbose=true;
 			// Only the exact value "1" turns deferred Direct2D off on capture arrival; any other
 			// value leaves the current setting alone.
 			if(Environment.GetEnvironmentVariable("WC_NO_DEFER")=="1") UI.CaptureArrival.DeferDirect2DEnabled=false;
 			PerformanceLogger.Event("диаг","=== начало самодиагностики, этап: {0} ===",stage);
 			PerformanceLogger.Event("диаг","картинки будут здесь: {0}",OutDir);
 			PerformanceLogger.Event("диаг","журналы Word и сервера этого прогона: {0}",OutDir);
 			Bitmap frozen=null;
 			try {
 				// Stages on this list skip the desktop capture, while any other string, including
 				// "speed", "overlay" and unknown names, captures and times the detector first. A
 				// null stage passes every != test, then throws at StartsWith inside the try, so it
 				// ends with ExitCode 1.
 				if(stage!="ui" && stage!="dpi" && stage!="journey" && stage!="perf" && stage!="ux" && stage!="layout" && stage!="maximize" && stage!="toast" && stage!="sectionguard" && stage!="maxrec" && !stage.StartsWith("flash") && !stage.StartsWith("openrec")) {
 					frozen=MeasureCapture();
 					MeasureDetector(frozen);
 				}
 				if(stage=="journey") { JourneyDiagnostics.Run(); }
 				if(stage=="update") { CheckUpdateLogic(); }
 				if(stage=="regression") { CheckClientRegressions(); }
 				if(stage=="insertspeed") { CheckInsertSpeed(); }
 				if(stage=="detailab") { CompareDetailDescriptions(); }
 				if(stage=="openspeed") { MeasureEditorOpening(); }
 				if(stage=="maximize") { CheckMaximizeAnimation(); }
 				if(stage=="maxrec") { RecordMaximizePicture(); }
 				if(stage=="toast") { CheckToast(); }
 				if(stage=="sectionguard") { CheckSectionGuard(); }
 				if(stage=="arrows") { ShootArrows(); }
 				if(stage=="blur") { ShootBlur(); }
 				if(stage=="word") { ProbeWord(); }
 				if(stage=="docx") { ReadDocxProbe(); }
 				if(stage=="ux") { CheckUx(); }
 				if(stage=="layout") { CheckInsertLayout(); }
 				if(stage=="twoeditors") { CheckTwoEditors(); }
 				if(stage=="d2dswitch") { CheckEditorSwitch(); }
 				if(stage=="combo") { CheckComboCapture(); }
 				if(stage=="flash") { RecordOpenFlash(); }
 				if(stage=="flash-live") { RecordLiveCapture(); }
 				if(stage.StartsWith("openrec")) { OpenRecorder.Run(stage); }
 				if(stage=="perf") { MeasureEditorFrames(); MeasureFlight(); }
 				if(stage=="zoom") { ShootZoom(); }
 				if(stage=="windows") { ShootAllWindows(); }
 				if(stage=="dpi") { geometryChecks=true; PerformanceLogger.Event("диаг","масштаб окон {0:0.##}, системный DPI {1}, шрифты {2}",Helpers.Dpi.UiScale,Helpers.Dpi.SystemDpi,Helpers.Dpi.Legacy?"в пунктах":"в пикселях"); ShootAllWindows(); }
 				if(stage=="overlay") { if(frozen==null) frozen=MeasureCapture(); MeasureOverlay(frozen); }
 				if(stage!="speed" && stage!="overlay" && stage!="journey" && stage!="perf" && stage!="ux" && stage!="layout" && stage!="maximize" && stage!="toast" && stage!="sectionguard" && stage!="maxrec" && !stage.StartsWith("flash") && !stage.StartsWith("openrec")) { ReportFonts(); ShootSettings(); ShootEditor(); if(stage=="dpi") ReportDpi(); }
 			} catch(Exception ex) {
 				// Any exception skips the remaining steps of the stage; the finally block still
 				// releases the captured bitmap.
 				Environment.ExitCode=1;
 				PerformanceLogger.Error("диаг","самодиагностика",ex);
 			} finally { if(frozen!=null) frozen.Dispose(); }
 			PerformanceLogger.Event("диаг","=== конец самодиагностики ===");
 		}
 		/// <summary>
 		/// Repeats allocation, CopyFromScreen and a throwaway clone three times, so later rounds
 		/// show warm timings. Only the last bitmap survives and the caller owns it. The size line
 		/// assumes 4 bytes per pixel: 3840x1080 gives 4,147,200 pixels and 16,200 KB.
 		/// </summary>
 		static Bitmap MeasureCapture() {
 			Rectangle full=WindowCapture.Helpers.ScreenGeometry.BeginCapture();
 			long pixels=(long)full.Width*full.Height;
 			PerformanceLogger.Event("диаг","виртуальный стол {0}x{1} = {2:N0} пикс, снимок весит {3:N0} КБ",full.Width,full.Height,pixels,pixels*4/1024);
 			Bitmap last=null;
 			for(int i=0;i<3;i++) {
 				if(last!=null) { last.Dispose(); last=null; }
 				Stopwatch sw=Stopwatch.StartNew();
 				last=new Bitmap(full.Width,full.Height);
 				sw.Stop();
 				PerformanceLogger.Event("диаг","  выделение снимка:      {0,7:F1} мс",sw.Elapsed.TotalMilliseconds);
 				sw.Restart();
 				using(Graphics g=Graphics.FromImage(last)) g.CopyFromScreen(full.Location,Point.Empty,full.Size);
 				sw.Stop();
 				PerformanceLogger.Event("диаг","  CopyFromScreen:        {0,7:F1} мс",sw.Elapsed.TotalMilliseconds);
 				sw.Restart();
 				// The clone is disposed at once; only the cost of copying is measured.
 				using(Bitmap clone=(Bitmap)last.Clone()) { }
 				sw.Stop();
 				PerformanceLogger.Event("диаг","  клон для подложки:     {0,7:F1} мс",sw.Elapsed.TotalMilliseconds);
 			}
 			return last;
 		}
 		static void MeasureDetector(Bitmap frozen) {
 			if(frozen==null) return;
 			Screen primary=Screen.PrimaryScreen;
 			// The detector sees only the part of the capture covered by the primary screen,
 			// clipped to the bitmap, so an offset primary screen yields a smaller area.
 			Rectangle s=Rectangle.Intersect(WindowCapture.Helpers.ScreenGeometry.ToCapture(primary.Bounds),new Rectangle(0,0,frozen.Width,frozen.Height));
 			// Areas under 10 pixels on either side are too small to measure, so nothing is logged.
 			if(s.Width<10 || s.Height<10) return;
 			PerformanceLogger.Event("диаг","детектор работает по области {0}x{1} = {2:N0} пикс",s.Width,s.Height,(long)s.Width*s.Height);
 			using(Bitmap pixels=new Bitmap(s.Width,s.Height,PixelFormat.Format32bppArgb)) {
 				using(Graphics g=Graphics.FromImage(pixels)) g.DrawImage(frozen,new Rectangle(0,0,s.Width,s.Height),s,GraphicsUnit.Pixel);
 				Detector det=new Detector();
 				det.SetScreen(pixels);
 				Stopwatch sw=Stopwatch.StartNew();
 				// The first call's time is logged apart because it includes building the edge map;
 				// the later calls reuse it.
 				using(GraphicsPath first=det.Detect(new Point(s.Width/2,s.Height/2),0)) { }
 				sw.Stop();
 				PerformanceLogger.Event("диаг","  первый поиск (с картой границ): {0,7:F1} мс",sw.Elapsed.TotalMilliseconds);
 				double total=0,worst=0; int count=0;
 				// Seed 1 makes the 20 probe points identical between runs on the same screen size,
 				// so timings stay comparable.
 				Random rnd=new Random(1);
 				for(int i=0;i<20;i++) {
 					Point p=new Point(rnd.Next(s.Width),rnd.Next(s.Height));
 					sw.Restart();
 					using(GraphicsPath path=det.Detect(p,0)) { }
 					sw.Stop();
 					double ms=sw.Elapsed.TotalMilliseconds;
 					total+=ms; count++;
 					if(ms>worst) worst=ms;
 				}
 				PerformanceLogger.Event("диаг","  повторный поиск: среднее {0,7:F1} мс, худшее {1,7:F1} мс  (для плавности нужно < 16)",total/Math.Max(1,count),worst);
 				sw.Restart();
 				// Times ten allocations of a bool grid the size of the area and reports the mean.
 				// The KB figure counts one byte per bool: 1920x1080 gives 2,073,600 bytes, about
 				// 2,025 KB.
 				for(int i=0;i<10;i++) {
 					bool[,] alloc=new bool[s.Width,s.Height];
 					GC.KeepAlive(alloc);
 				}
 				sw.Stop();
 				PerformanceLogger.Event("диаг","  из них только выделение bool[{0},{1}]: {2,7:F1} мс за вызов ({3:N0} КБ каждый раз)",s.Width,s.Height,sw.Elapsed.TotalMilliseconds/10.0,(long)s.Width*s.Height/1024);
 				// The detector's screen is cleared before the using block disposes pixels.
 				det.SetScreen(null);
 			}
 		}
 		/// <summary>
 		/// Renders the overlay with a fixed 900x560 hole at (300,250) and compares painting the
 		/// full frame six times with painting the hole inflated by 20 pixels forty times. The
 		/// overlay gets its own clone, so Run still owns and disposes frozen.
 		/// </summary>
 		static void MeasureOverlay(Bitmap frozen) {
 			if(frozen==null) return;
 			try {
 				using(FrozenOverlay overlay=new FrozenOverlay()) {
 					overlay.PrepareOffscreen((Bitmap)frozen.Clone());
 					GraphicsPath path=new GraphicsPath();
 					Rectangle hole=new Rectangle(300,250,900,560);
 					path.AddRectangle(hole);
 					overlay.SetRegion(path,0);
 					Application.DoEvents();
 					PerformanceLogger.Event("диаг","подложка {0}x{1}",overlay.Width,overlay.Height);
 					Time("  кадр целиком (как было)",overlay,new Rectangle(0,0,overlay.Width,overlay.Height),6);
 					Time("  кусок вокруг выделения (как стало)",overlay,Rectangle.Inflate(hole,20,20),40);
 					try {
 						using(Bitmap shot=new Bitmap(overlay.Width,overlay.Height)) {
 							overlay.DrawToBitmap(shot,new Rectangle(0,0,overlay.Width,overlay.Height));
 							// The saved image is scaled to 1400 pixels wide with proportional
 							// height in integer math; a 3840x2160 overlay becomes 1400x787.
 							int width=1400, height=Math.Max(1,overlay.Height*width/Math.Max(1,overlay.Width));
 							using(Bitmap small=new Bitmap(width,height)) {
 								using(Graphics g=Graphics.FromImage(small)) {
 									g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
 									g.DrawImage(shot,0,0,width,height);
 								}
 								small.Save(Path.Combine(OutDir,"overlay.png"),ImageFormat.Png);
 							}
 							PerformanceLogger.Event("диаг","снято: overlay.png (уменьшено с {0}x{1})",overlay.Width,overlay.Height);
 						}
 					} catch(Exception e) { PerformanceLogger.Error("диаг","снимок подложки",e); }
 				}
 			} catch(Exception ex) { PerformanceLogger.Error("диаг","замер подложки",ex); }
 		}
 		/// <summary>
 		/// Calls the control's OnPaint directly through reflection with a clip of rect, once
 		/// untimed to warm up and then times it times over, reusing the same PaintEventArgs. An
 		/// empty rect returns without logging anything.
 		/// </summary>
 		static void Time(string what,System.Windows.Forms.Control c,Rectangle rect,int times) {
 			try {
 				if(rect.Width<=0 || rect.Height<=0) return;
 				using(Bitmap bmp=new Bitmap(rect.Width,rect.Height))
 				using(Graphics g=Graphics.FromImage(bmp)) {
 					// The control paints only the rectangle, as when that part is invalidated; the
 					// shift puts that part of the control on the bitmap.
 					g.TranslateTransform(-rect.X,-rect.Y);
 					// OnPaint is protected, so it is found on Control with NonPublic; Invoke still
 					// dispatches to the control's override.
 					System.Reflection.MethodInfo paint=typeof(Control).GetMethod("OnPaint",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
 					object[] args={new PaintEventArgs(g,rect)};
 					paint.Invoke(c,args);
 					Stopwatch sw=Stopwatch.StartNew();
 					for(int i=0;i<times;i++) paint.Invoke(c,args);
 					sw.Stop();
 					PerformanceLogger.Event("диаг","{0}: {1,7:F2} мс на кадр ({2:N0} пикс)",what,sw.Elapsed.TotalMilliseconds/times,(long)rect.Width*rect.Height);
 				}
 			} catch(Exception ex) { PerformanceLogger.Error("диаг","замер "+what,ex); }
 		}
 		static void ShootSettings() {
 			try {
 				Stopwatch sw=Stopwatch.StartNew();
 				using(SettingsDialog dialog=new SettingsDialog()) {
 					sw.Stop();
 					PerformanceLogger.Event("диаг","SettingsDialog построен за {0,7:F1} мс, размер {1}x{2}",sw.Elapsed.TotalMilliseconds,dialog.Width,dialog.Height);
 					// The dialog is placed far off-screen so it can be shown and painted without
 					// appearing on the desktop; DoEvents, the sleep and DoEvents again give it
 					// time to lay out and paint.
 					dialog.StartPosition=FormStartPosition.Manual;
 					dialog.Location=new Point(-32000,-32000);
 					dialog.Show();
 					Application.DoEvents();
 					Thread.Sleep(300);
 					Application.DoEvents();
 					for(int i=0;i<dialog.TabNames.Length;i++) {
 						dialog.ShowTab(i);
 						Pump(250);
 						// Tab names are lower-cased with spaces turned into dashes, so tab index 1
 						// named "Hot Keys" is saved as settings-2-hot-keys.png.
 						string name=dialog.TabNames[i].ToLowerInvariant().Replace(" ","-");
 						Save(dialog,"settings-"+(i+1)+"-"+name+".png");
 						ListBounds(dialog,"настройки: "+dialog.TabNames[i]);
 						if(geometryChecks) { CheckText(dialog,"настройки: "+dialog.TabNames[i]); CheckGeometry(dialog,"настройки: "+dialog.TabNames[i]); }
 					}
 					// The dialog is returned to the first tab for the summary settings.png and the
 					// font report.
 					dialog.ShowTab(0);
 					Pump(200);
 					Save(dialog,"settings.png");
 					DescribeFonts(dialog,"SettingsDialog");
 					dialog.Hide();
 				}
 			} catch(Exception ex) { PerformanceLogger.Error("диаг","снимок настроек",ex); }
 		}
 		/// <summary>
 		/// Draws a 960x600 test picture with a white left half and a dark right half, each with its
 		/// own 40-pixel grid, a filled ellipse, a filled rectangle and text in both shades. The
 		/// file is rewritten on every call, and null is returned when drawing or saving fails.
 		/// </summary>
 		static string EnsureDiagnosticImage() {
 			string path=Path.Combine(OutDir,"diagnostic-source.png");
 			try {
 				using(Bitmap image=new Bitmap(960,600,PixelFormat.Format32bppArgb))
 				using(Graphics g=Graphics.FromImage(image)) {
 					g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
 					g.Clear(Color.White);
 					using(SolidBrush right=new SolidBrush(Color.FromArgb(28,31,37))) g.FillRectangle(right,480,0,480,600);
 					using(Pen pale=new Pen(Color.FromArgb(224,228,235)))
 					using(Pen soft=new Pen(Color.FromArgb(52,57,67))) {
 						for(int x=0;x<960;x+=40) g.DrawLine(x<480 ? pale : soft,x,0,x,600);
 						for(int y=0;y<600;y+=40) { g.DrawLine(pale,0,y,480,y); g.DrawLine(soft,480,y,960,y); }
 					}
 					using(SolidBrush accent=new SolidBrush(Theme.Accent))
 					using(SolidBrush subject=new SolidBrush(Color.FromArgb(240,200,40))) {
 						g.FillEllipse(accent,90,120,260,180);
 						g.FillRectangle(subject,610,145,240,150);
 					}
 					using(Font bold=AppFonts.UiDevicePx(29.333334f,FontStyle.Bold))
 					using(Font text=AppFonts.UiDevicePx(16)) {
 						g.DrawString("ПРОВЕРКА РЕДАКТОРА",bold,Brushes.Black,42,36);
 						g.DrawString("масштаб · размытие · пометки · обрезка",text,Brushes.DimGray,44,78);
 						g.DrawString("ТЁМНЫЙ ФОН",bold,Brushes.White,548,36);
 						using(SolidBrush light=new SolidBrush(Color.FromArgb(175,185,198))) g.DrawString("тонкие линии должны оставаться читаемыми",text,light,550,78);
 					}
 					image.Save(path,ImageFormat.Png);
 				}
 				PerformanceLogger.Event("диаг","подготовлен пробный снимок: {0}",path);
 				return path;
 			} catch(Exception ex) { PerformanceLogger.Error("диаг","подготовка пробного снимка",ex); return null; }
 		}
 		static void ShootEditor() {
 			// Direct2D is turned off before the editor is built, because the log line states that
 			// a Direct2D frame would capture as black.
 			WindowCapture.Effects.D2DRenderer.ForceDisabled=true;
 			PerformanceLogger.Event("диаг","Direct2D отключён на время снимка — иначе кадр выйдет чёрным");
 			string diagnosticImage=EnsureDiagnosticImage();
 			if(string.IsNullOrEmpty(diagnosticImage) || !File.Exists(diagnosticImage)) { PerformanceLogger.Event("диаг","нет картинки для редактора: {0}",diagnosticImage); return;
 			}
 			try {
 				Stopwatch sw=Stopwatch.StartNew();
 				using(EditorForm editor=new EditorForm(diagnosticImage)) {
 					sw.Stop();
 					PerformanceLogger.Event("диаг","EditorForm построен за {0,7:F1} мс",sw.Elapsed.TotalMilliseconds);
 					editor.StartPosition=FormStartPosition.Manual;
 					editor.Location=new Point(-32000,-32000);
 					editor.Show();
 					Application.DoEvents();
 					Thread.Sleep(400);
 					Application.DoEvents();
 					AnnotationCanvas canvas=FindCanvas(editor);
 					if(canvas!=null) {
 						// A curved arrow with control points pulled apart is added so the snapshot
 						// shows curve rendering, not just a straight line.
 						ArrowAnnotation arrow=new ArrowAnnotation(new Point(120,420),new Point(700,150));
 						arrow.Control1=new PointF(240f,120f); arrow.Control2=new PointF(560f,460f); arrow.HasCurve=true;
 						arrow.Color=Color.OrangeRed; arrow.Width=4;
 						canvas.Arrows.Add(arrow);
 						canvas.Invalidate();
 						Application.DoEvents();
 						Thread.Sleep(200);
 						Application.DoEvents();
 						PerformanceLogger.Event("диаг","в холст добавлена стрелка с разведёнными точками управления");
 					} else PerformanceLogger.Event("диаг","холст в редакторе не найден");
 					Save(editor,"editor.png");
 					CheckGeometry(editor,"editor");
 					DescribeFonts(editor,"EditorForm");
 					Size normal=editor.Size;
 					// Each size goes through Dpi.Px, so the medium and compact shots match the
 					// current scale; the original size is restored before the insert panel is
 					// examined.
 					editor.Size=Dpi.Px(new Size(760,420)); editor.PerformLayout(); Pump(180);
 					Save(editor,"editor-medium.png");
 					editor.Size=Dpi.Px(new Size(480,300)); editor.PerformLayout(); Pump(180);
 					Save(editor,"editor-compact.png");
 					editor.Size=normal; editor.PerformLayout(); Pump(180);
 					InsertPanel panel=FindPanel(editor);
 					if(panel!=null) {
 						editor.ExportToWord(false);
 						// The window is moved back off-screen after ExportToWord, so the insert
 						// panel snapshot is again taken without showing it on the desktop.
 						editor.Location=new Point(-32000,-32000);
 						editor.PerformLayout();
 						Application.DoEvents();
 						Thread.Sleep(400);
 						Application.DoEvents();
 						Save(editor,"insertpanel.png");
 						CheckText(panel,"insertpanel");
 						CheckGeometry(editor,"insertpanel");
 						editor.Size=Dpi.Px(new Size(480,300));
 						editor.PerformLayout();
 						Pump(200);
 						Save(editor,"insertpanel-compact.png");
 						PerformanceLogger.Event("диаг","панель в компактном окне: холст {0}, панель {1}",canvas!=null?canvas.ClientSize.ToString():"нет",panel.ClientSize);
 						DescribeFonts(panel,"InsertPanel");
 						ListControls(panel,"InsertPanel");
 					} else PerformanceLogger.Event("диаг","панель вставки не найдена");
 					editor.Hide();
 					editor.Dispose();
 					WindowCapture.Effects.D2DRenderer.ForceDisabled=false;
 				}
 			} catch(Exception ex) { PerformanceLogger.Error("диаг","снимок редактора",ex); }
 		}
 		static void CheckUpdateLogic() {
 			string clientVersion=typeof(Updater).Assembly.GetName().Version.ToString();
 			string[,] cases={
 				{"2.2","2.1","да"},{"2.1","2.2","нет"},{"2.1","2.1","нет"},
 				{"2.10","2.9","да"},{"2.9","2.10","нет"},{"3.0","2.99","да"},
 				{"2.2.1","2.2","да"},{"2.2","2.2.1","нет"},
 				{"3.63","3.63.0.0","нет"},{"3.63.0.0","3.63","нет"},{"3.64","3.63.0.0","да"},
 				{clientVersion,WindowCapture.Integration.ServerBackend.AppVersion,"нет"},{"","2.1","нет"}};
 			int wrong=0;
 			for(int i=0;i<cases.GetLength(0);i++) {
 				bool newer=Updater.IsNewer(cases[i,0],cases[i,1]);
 				string want=cases[i,2];
 				bool ok=(newer?"да":"нет")==want;
 				if(!ok) wrong++;
 				PerformanceLogger.Event("диаг","  {0} новее {1}? {2} (ждали {3}) {4}",cases[i,0]==""?"(пусто)":cases[i,0],cases[i,1],newer?"да":"нет",want,ok?"":"  <- ОШИБКА");
 			}
 			PerformanceLogger.Event("диаг","сравнение версий: {0}",wrong==0?"все случаи верны":(wrong+" ошибок"));
 			if(wrong!=0) throw new InvalidOperationException("Update version regression");
 			// The server backend must report exactly the version of the loaded assembly, or the
 			// run fails.
 			if(WindowCapture.Integration.ServerBackend.AppVersion!=typeof(Updater).Assembly.GetName().Version.ToString()) throw new InvalidOperationException("Client version must match the loaded assembly");
 			string why;
 			bool ok1=Updater.CanSelfUpdate(out why);
 			PerformanceLogger.Event("диаг","цель самообновления: {0}",Updater.UpdateTargetPath);
 			PerformanceLogger.Event("диаг","самообновление в этой папке: {0}{1}",ok1?"доступно":"недоступно",ok1||string.IsNullOrEmpty(why)?"":" ("+why+")");
 			PerformanceLogger.Event("диаг","наша версия: {0}",WindowCapture.Integration.ServerBackend.AppVersion);
 			PerformanceLogger.Event("диаг","спрашиваю сервер о версии…");
 			ManualResetEvent done=new ManualResetEvent(false);
 			// The callback only signals the event; WaitOne's result is ignored, so after 20
 			// seconds without an answer Pending is logged as it stands.
 			Updater.CheckAsync(delegate(Updater.Info info){ done.Set(); });
 			done.WaitOne(20000);
 			PerformanceLogger.Event("диаг","готово к установке: {0}", Updater.Pending==null ? "нет (мы уже свежие)" : Updater.Pending.Version);
 		}
 	}
 }
