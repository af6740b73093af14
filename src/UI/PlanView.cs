/*
 * Builds a scrollable panel that shows an assembly plan and collects its missing details. It
 * stacks the plan's lines, cost, an optional offer to add an assignment, one caption and text box
 * per plan field, a go button and, when plan.Units is positive, a link to proceed without AI.
 * Relayout positions everything top-down and records ContentBottom, while PaintFields draws a card
 * behind each box. Answer runs once: it copies trimmed box texts back into plan.Fields by index
 * and raises Answered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
	internal sealed class PlanView : Panel
	{
		private readonly AssemblyPlan plan;
		private readonly GlassScrollPanel scroll;
		private readonly SmoothLabel heading, list, cost, fieldsHead;
		/// <summary>
		/// captions and inputs are parallel lists: entry i in each was built from plan.Fields[i],
		/// and Relayout and Answer rely on that pairing.
		/// </summary>
		private readonly List<SmoothLabel> captions = new List<SmoothLabel>();
		private readonly List<TextBox> inputs = new List<TextBox>();
		private readonly RoundedActionButton go;
		private readonly LinkButton noAi;
		private readonly SmoothLabel offer;
		private readonly LinkButton addTask;
		/// <summary>
		/// Set by the first Answer call; after that, Answer and the add-task click do nothing, so
		/// Answered fires at most once.
		/// </summary>
		private bool answered;

		/// <summary>
		/// Receives the plan when the user proceeds and null when Answer is called with go false.
		/// </summary>
		internal event Action<AssemblyPlan> Answered;
		/// <summary>
		/// Bottom edge of the last placed control: go, or noAi when plan.Units is positive. It is
		/// refreshed on every Relayout.
		/// </summary>
		internal int ContentBottom { get; private set; }

		/// <summary>
		/// Side margin; Relayout subtracts it twice from the client width, so content is inset by M
		/// on both sides.
		/// </summary>
		private static int M
		{
			get { return Dpi.Px(20); }
		}

		private static int InputH
		{
			get { return Dpi.Px(28); }
		}

		private static int RowGap
		{
			get { return Dpi.Px(4); }
		}

		internal PlanView(AssemblyPlan plan)
		{
			this.plan = plan;
			BackColor = Theme.Panel;

			scroll = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
			Controls.Add(scroll);
			Panel content = scroll.Content;
			content.Paint += PaintFields;

			heading = new SmoothLabel { Text = "", ForeColor = Theme.Text, Font = AppFonts.Ui(9.5f), AutoSize = false };
			list = new SmoothLabel
			{
				ForeColor = Theme.Text,
				Font = AppFonts.Ui(8.5f),
				AutoSize = false,
				Text = "Сделаю: " + string.Join("; ", plan.Lines.ToArray()) + "."
			};
			cost = new SmoothLabel { ForeColor = Theme.Muted, Font = AppFonts.Ui(8.5f), AutoSize = false, Text = plan.Cost ?? "" };
			// Caption over the entries (HIG) — the setbacks between cards say which captions belong to which.
			fieldsHead = new SmoothLabel
			{
				ForeColor = Theme.Muted,
				Font = AppFonts.Ui(8f),
				AutoSize = false,
				Text = ""
			};
			content.Controls.Add(heading);
			content.Controls.Add(list);
			content.Controls.Add(cost);
			content.Controls.Add(fieldsHead);

			// Tab order follows creation order: with three fields the boxes get 0, 1 and 2, go
			// gets 3 and noAi gets 4.
			int tab = 0;
			offer = new SmoothLabel { ForeColor = Theme.Muted, Font = AppFonts.Ui(8.5f), AutoSize = false, Text = plan.OfferAssignment ? plan.OfferText ?? "" : "", Visible = plan.OfferAssignment };
			addTask = new LinkButton("Добавить задание…", true)
			{
				Height = Dpi.Px(24),
				Visible = plan.OfferAssignment,
				AccessibleDescription = "Выбрать файл задания или вставить его текст — цель и задание работы заполнятся из него"
			};
			// Clicking the link also answers at once with AI, so AddAssignment reaches Answered
			// without a second press.
			addTask.Click += delegate
			{
				if (answered)
					return;
				plan.AddAssignment = true;
				Answer(true, true); // the change IS the point — go straight to it, nobody expects a second "Сделать"
			};
			content.Controls.Add(offer);
			content.Controls.Add(addTask);
			foreach (AssemblyField f in plan.Fields)
			{
				SmoothLabel caption = new SmoothLabel { Text = f.Caption, ForeColor = Theme.Muted, Font = AppFonts.Ui(8f), AutoSize = false };
				TextBox box = new TextBox
				{
					BorderStyle = BorderStyle.None,
					BackColor = Theme.Field,
					ForeColor = Theme.Text,
					Font = AppFonts.Ui(10f),
					Text = f.Value ?? "",
					AccessibleName = f.Caption,
					TabIndex = tab++
				};
				if (!string.IsNullOrEmpty(f.Hint))
				{
					box.AccessibleDescription = "Например: " + f.Hint;
					string cue = f.Hint;
					// The cue banner needs a window handle, so it is sent once the handle exists.
					// A wParam of 1 keeps the hint visible while the box has focus, and any
					// failure only loses the hint.
					box.HandleCreated += delegate { try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, cue); } catch { } };
				}
				// Enter is consumed here and moves focus instead of reaching the box.
				box.KeyDown += delegate(object sender, KeyEventArgs e)
				{
					if (e.KeyCode != Keys.Return)
						return;
					e.Handled = true;
					e.SuppressKeyPress = true;
					FocusAfter((TextBox)sender);
				};
				// Invalidating the content repaints the cards so that the focus ring follows the
				// focused box.
				box.GotFocus += delegate { scroll.Content.Invalidate(); };
				box.LostFocus += delegate { scroll.Content.Invalidate(); };
				captions.Add(caption);
				inputs.Add(box);
				content.Controls.Add(caption);
				content.Controls.Add(box);
			}

			go = new RoundedActionButton(true)
			{
				Text = "Сделать",
				Height = Dpi.Px(46),
				Font = AppFonts.Ui(10.5f, FontStyle.Bold),
				AccessibleName = "Сделать",
				TabIndex = tab++,
				AccessibleDescription = plan.Units > 0
					? "Оформить работу, разделы и источники — нейросетью"
					: "Оформить работу"
			};
			go.Click += delegate { Answer(true, true); };
			noAi = new LinkButton("без нейросети", true)
			{
				Height = Dpi.Px(24),
				TabIndex = tab++,
				Visible = plan.Units > 0,
				AccessibleDescription = "Оформить всё, что делается без нейросети: единицы подписки не тратятся"
			};
			noAi.Click += delegate { Answer(true, false); };
			content.Controls.Add(go);
			content.Controls.Add(noAi);

			scroll.HookChildWheelEvents(content);
			// Layout width comes from the scroll panel's client width, so every resize reflows the
			// content.
			scroll.Resize += delegate { Relayout(); };
			Relayout();
		}

		internal void Answer(bool go, bool useAi)
		{
			if (answered)
				return;
			answered = true;
			if (go)
			{
				plan.UseAi = useAi;
				// The loop is bounded by both counts, so a mismatch never indexes past either
				// list.
				for (int i = 0; i < plan.Fields.Count && i < inputs.Count; i++)
					plan.Fields[i].Value = inputs[i].Text.Trim();
			}
			// Copying the delegate into a local before the null check avoids a race with a handler
			// being removed in between.
			Action<AssemblyPlan> done = Answered;
			if (done != null)
				done(go ? plan : null);
		}

		// Enter walks through the fields in order and stops at the first empty one — the data
		// comes in in the order the tool asks, without reaching for the mouse.
		private void FocusAfter(TextBox from)
		{
			// Example: fields A (filled), B (filled), C (empty); Enter in A skips B and focuses C.
			// If no later field is empty, focus goes to the next field, and from the last field it
			// goes to go.
			int i = inputs.IndexOf(from);
			TextBox next = null;
			for (int k = i + 1; k < inputs.Count && next == null; k++)
				if (inputs[k].Text.Trim().Length == 0)
					next = inputs[k];
			if (next == null && i + 1 < inputs.Count)
				next = inputs[i + 1];
			try
			{
				if (next != null)
					next.Focus();
				else
					go.Focus();
			}
			catch
			{
			}
		}

		// The pending work states its first missing detail — they're waiting for it.
		internal void FocusFirst()
		{
			try
			{
				// If every box has text, focus goes to the first box, or to go when the plan has
				// no fields.
				TextBox first = inputs.Find(delegate(TextBox i) { return i.Text.Trim().Length == 0; });
				if (first != null)
					first.Focus();
				else if (inputs.Count > 0)
					inputs[0].Focus();
				else
					go.Focus();
			}
			catch
			{
			}
		}


		internal RoundedActionButton GoButton
		{
			get { return go; }
		}

		internal LinkButton NoAiLink
		{
			get { return noAi; }
		}

		internal LinkButton AddTaskLink
		{
			get { return addTask; }
		}

		internal System.Collections.Generic.IList<TextBox> Inputs
		{
			get { return inputs; }
		}

		private const int EM_SETCUEBANNER = 0x1501;

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

		internal void Relayout()
		{
			if (scroll == null || go == null)
				return;
			// The width never drops below 160 scaled pixels; at 100% scaling a 400-pixel client
			// gives w = 400 - 40 = 360.
			int w = Math.Max(Dpi.Px(160), scroll.ClientSize.Width - M * 2);
			int y = Dpi.Px(12);
			Place(heading, w, ref y, 0);
			Place(list, w, ref y, Dpi.Px(6));
			Place(cost, w, ref y, Dpi.Px(10));
			if (plan.OfferAssignment)
			{
				Place(offer, w, ref y, Dpi.Px(2));
				addTask.SetBounds(M, y, Math.Min(w, addTask.TextWidth), Dpi.Px(24));
				y = addTask.Bottom + Dpi.Px(10);
			}
			Place(fieldsHead, w, ref y, Dpi.Px(4));
			int captionW = Dpi.Px(104);
			for (int i = 0; i < inputs.Count; i++)
			{
				// The caption is capped at the row height and centred in it: for InputH 28 and a
				// 16-pixel text the offset is 6.
				int textH = Math.Min(InputH, captions[i].GetPreferredSize(new Size(captionW, 0)).Height);
				captions[i].SetBounds(M, y + (InputH - textH) / 2, captionW, textH);
				int boxH = Math.Min(InputH - Dpi.Px(4), inputs[i].PreferredHeight);
				int fieldX = M + captionW + Dpi.Px(8);
				// The box is inset 10 pixels inside a card that starts at fieldX and ends at M +
				// w. PaintFields adds those 10 pixels back on each side to draw the card.
				inputs[i].SetBounds(fieldX + Dpi.Px(10), y + (InputH - boxH) / 2, M + w - fieldX - Dpi.Px(20), boxH);
				y += InputH + RowGap;
			}
			// The extra gap before go is added only when there are field rows.
			if (inputs.Count > 0)
				y += Dpi.Px(6);
			go.SetBounds(M, y, w, Dpi.Px(44));
			ContentBottom = go.Bottom;
			if (plan.Units > 0)
			{
				y = go.Bottom + Dpi.Px(8);
				noAi.SetBounds(M + (w - Math.Min(w, noAi.TextWidth)) / 2, y, Math.Min(w, noAi.TextWidth), Dpi.Px(24));
				ContentBottom = noAi.Bottom;
			}
			scroll.SetupScroll();
			scroll.Content.Invalidate();
		}

		// Field cards in the page's fields language: quiet ground, fine border, amber ring on focus.
		private void PaintFields(object sender, PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			foreach (TextBox box in inputs)
			{
				// Since the box top is y + (InputH - box height) / 2, subtracting the same amount
				// puts the card top back at the row's y.
				Rectangle card = new Rectangle(box.Left - Dpi.Px(10), box.Top - (InputH - box.Height) / 2, box.Width + Dpi.Px(20), InputH);
				Draw.Field(e.Graphics, card, Theme.Field, box.Focused ? Theme.Accent : Theme.Border, Dpi.Px(8));
			}
		}

		private static void Place(SmoothLabel label, int width, ref int y, int gap)
		{
			// Empty text gets zero height and does not advance y, so its gap is skipped too. As
			// constructed, heading and fieldsHead take no space.
			int h = string.IsNullOrEmpty(label.Text) ? 0 : label.GetPreferredSize(new Size(width, 0)).Height;
			label.SetBounds(M, y, width, h);
			if (h > 0)
				y += h + gap;
		}
	}
}
