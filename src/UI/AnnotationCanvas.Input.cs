/*
 * Turns mouse and keyboard input on the canvas into edits of frames, arrows, numbered markers,
 * texts, bubbles and the crop. Each overridden mouse handler converts the client point to image
 * coordinates and feeds the same Down, MoveTo and Up steps. Those steps share one gesture state:
 * the button, the press point and time, the target under the press, and a restore and changed pair
 * of closures. A press picks a tentative gesture, and moving past a small threshold turns it into
 * a drag through BeginDrag. On release, a drag pushes one undo entry only if something changed;
 * otherwise the release is a click, which is also remembered so that the next press can pair with
 * it as a double click. Typing into a text or bubble is a separate mode held in editing, ended by
 * CommitEdit or CancelEdit, and the Diagnostics methods drive the same steps with image points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// The gestures of the canvas. Left button: a click numbers the spot, a drag on empty ground
    /// draws a frame, a drag on a mark moves it, on a handle reshapes it, on the crop edge crops;
    /// right button: a drag draws an arrow that follows the hand's curve, a click on a text opens
    /// its style panel; double clicks on empty ground start a text (left) or a bubble (right);
    /// Shift+click on a frame blurs inside (left) or around it (right), Shift+double click smears
    /// instead; holding the middle button on a frame turns its dimming off or on, dragging it pans.
    /// Every change is recorded for undo.
    /// </summary>
    public sealed partial class AnnotationCanvas
    {
        /// <summary>
        /// Pending is a press whose meaning waits for a move or a release. Consumed is a press
        /// already handled, so its moves and release do nothing more. The rest name the drag or
        /// click kind that Drag, FinishDrag and ClickAt switch on.
        /// </summary>
        private enum Gesture { None, Consumed, Pending, ShiftClick, NewFrame, NewArrow, Move, FrameHandle, ArrowPoint, BubbleTail, Crop, MiddleHold, Pan }

        /// <summary>A middle press at least this long, without moving, is a hold.</summary>
        private const int HoldMs = 200;

        /// <summary>
        /// Monotonic milliseconds since the canvas was made. Used both for the middle-button hold
        /// test and for double-click timing against the system double-click time.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// None means no gesture is under way. Up always sets it back to None in its finally block,
        /// so a new press can start.
        /// </summary>
        private Gesture gesture;
        /// <summary>
        /// Only the release of this button ends the gesture. Releases of other buttons pressed
        /// meanwhile are ignored by Up.
        /// </summary>
        private MouseButtons gestureButton;
        private Keys gestureKeys;
        /// <summary>
        /// Press point in image coordinates. Drag measures every offset from here, not from the
        /// last move, so a drag is reapplied from the original state each time.
        /// </summary>
        private PointF downAt;
        /// <summary>
        /// Client pixels of the press and of the latest move; Pan scrolls by the difference between
        /// moves, and a lost capture finishes the gesture at lastClient.
        /// </summary>
        private Point downClient, lastClient;
        /// <summary>
        /// Press time on clock; ClickAt compares it with HoldMs to tell a middle hold from a middle
        /// click.
        /// </summary>
        private long downTime;
        /// <summary>
        /// Set once the pointer leaves the 4-pixel threshold; on release it chooses between
        /// finishing a drag and handling a click.
        /// </summary>
        private bool moved;
        /// <summary>
        /// Whatever was under the press: a frame for Shift clicks, a text for right presses, any
        /// mark or frame for left presses. Null means open ground.
        /// </summary>
        private object dragTarget;
        /// <summary>Frame handle index, arrow point index or crop edge flags of the gesture.</summary>
        private int dragHandle;
        /// <summary>Puts a moved or reshaped mark back; becomes the undo entry when the gesture changed something.</summary>
        private Action restore;
        /// <summary>
        /// Compares the mark with the snapshot taken at the start of the drag; FinishDrag records
        /// restore as undo only when this returns true.
        /// </summary>
        private Func<bool> changed;
        /// <summary>
        /// The mark drawn as hovered. ArrowPointAt also offers the control points of the hovered
        /// arrow even when it is straight.
        /// </summary>
        private object hover;
        /// <summary>
        /// Preview of a frame being drawn; Rectangle.Empty when none, reset in Up.
        /// </summary>
        private Rectangle newFrame;
        /// <summary>
        /// Preview arrow refitted on every move from arrowPath, which holds every pointer position
        /// since the press in image coordinates.
        /// </summary>
        private ArrowAnnotation newArrow;
        private List<PointF> arrowPath;

        // The last click, so a second one can become a double click.
        private MouseButtons lastClickButton;
        /// <summary>
        /// -1 means there is no earlier click for the next press to pair with.
        /// </summary>
        private long lastClickTime = -1;
        private Point lastClickClient;
        /// <summary>
        /// What the last click created or changed, its undo entry and the frame's blur before it,
        /// so that a double click can take the first click back.
        /// </summary>
        private object lastClickMade;
        private UndoAction lastClickUndo;
        private BlurState lastClickBlurBefore;

        // The mark being typed.
        private object editing;
        /// <summary>
        /// editText is the text being typed. editBefore is the mark's text when typing began; it is
        /// put back when the typed text ends up empty or is cancelled.
        /// </summary>
        private string editText = "", editBefore = "";
        /// <summary>
        /// True when the mark was made for this edit, so an empty commit or a cancel removes it
        /// along with its creation undo entry.
        /// </summary>
        private bool editNew;
        /// <summary>
        /// Created on first edit and reused; it only repaints every 530 ms while a mark is being
        /// typed.
        /// </summary>
        private Timer caretTimer;
        private TextBlockPopup popup;

        /// <summary>
        /// Hit distance in image units: Dpi.PxF(7) divided by S. Handles, arrow points, bubble
        /// tails and crop edges use it whole; markers and text bounds use half of it.
        /// </summary>
        private float Tolerance { get { return Dpi.PxF(7f) / S; } }

        // ── Mouse ──

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken so that typed keys reach ProcessCmdKey and OnKeyPress. user is true,
            // so glass buttons can take the press.
            if (CanFocus && !Focused) Focus();
            Down(e.Button, ClientToImage(e.Location), e.Location, ModifierKeys, true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // user is true only here, so hover and cursor updates happen for real pointer moves,
            // not for diagnostic ones.
            MoveTo(ClientToImage(e.Location), e.Location, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Up(e.Button, ClientToImage(e.Location), e.Location);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover is cleared only when idle, so a mark being dragged keeps its hover state when
            // the pointer leaves.
            if (hover != null && gesture == Gesture.None) { hover = null; Invalidate(); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Ctrl+wheel zooms about the pointer. Otherwise each event pans a fixed Dpi.Px(60) in
            // the wheel's direction, whatever the delta size: a positive delta pans down, or right
            // with Shift.
            if ((ModifierKeys & Keys.Control) != 0) { editor.ApplyZoom(e.Delta, e.Location); return; }
            int step = Math.Sign(e.Delta) * Dpi.Px(60);
            if ((ModifierKeys & Keys.Shift) != 0) PanBy(step, 0); else PanBy(0, step);
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Up sets gesture back to None, so whichever of this handler and OnMouseUp runs second
            // returns at once and the gesture ends only once.
            base.OnMouseCaptureChanged(e);
            // The press was lost to another window: finish the gesture where it stands.
            if (gesture != Gesture.None && !Capture && (MouseButtons & gestureButton) == 0)
                Up(gestureButton, ClientToImage(lastClient), lastClient);
        }

        private void Down(MouseButtons button, PointF at, Point client, Keys keys, bool user)
        {
            // A press of a second button during a gesture is ignored completely.
            if (gesture != Gesture.None) return;
            // A press on the mark being typed is swallowed so typing goes on. Any other press
            // first commits the typing and then acts as usual.
            if (editing != null)
            {
                if (ReferenceEquals(MarkAt(at), editing)) return;
                CommitEdit();
            }
            // Checked before the click fields change; a true result also clears lastClickTime, so
            // a third click cannot pair again.
            bool twice = IsDoubleClick(button, client);
            gestureButton = button; gestureKeys = keys;
            // Per-gesture state is reset here. restore and changed stay null unless a handle or
            // move sets them.
            downAt = at; downClient = lastClient = client; downTime = clock.ElapsedMilliseconds;
            moved = false; dragTarget = null; restore = null; changed = null;
            // A double click acts on the second press. Consumed then makes the following moves and
            // release do nothing, since ClickAt ignores Consumed.
            if (twice) { DoubleClickAt(button, at, keys); gesture = Gesture.Consumed; return; }
            bool shift = (keys & Keys.Shift) != 0;
            Bitmap img = Image;
            if (button == MouseButtons.Left)
            {
                // Glass buttons take real presses only; diagnostic presses pass user as false and
                // go straight to the canvas.
                if (user && editor.TryClickGlassButton(client)) { gesture = Gesture.Consumed; return; }
                // In AltMode, a press with a detected rectangle adds that rectangle as a frame at
                // once, before any handle or mark is looked at.
                Rectangle found = editor.AltMode ? editor.AutoDetectedRect : Rectangle.Empty;
                if (found.Width > 0 && found.Height > 0)
                {
                    AddFrame(found);
                    gesture = Gesture.Consumed;
                    return;
                }
                // Order of precedence: Shift on a frame blurs, a handle reshapes at once, and
                // anything else waits to see whether it is a click or a drag on BodyAt's result.
                HighlightRect frame = FrameAt(at);
                if (shift && frame != null) { gesture = Gesture.ShiftClick; dragTarget = frame; return; }
                if (StartHandle(at)) return;
                dragTarget = BodyAt(at);
                gesture = Gesture.Pending;
            }
            else if (button == MouseButtons.Right)
            {
                // A right press keeps only a text as target, for the style panel on click. A right
                // drag ignores the target and draws an arrow.
                HighlightRect frame = FrameAt(at);
                if (shift && frame != null) { gesture = Gesture.ShiftClick; dragTarget = frame; return; }
                dragTarget = TextAt(at);
                gesture = Gesture.Pending;
            }
            else if (button == MouseButtons.Middle)
            {
                // A frame takes precedence over a bubble under the same point. Hold or click is
                // decided on release, and a move turns the gesture into Pan.
                dragTarget = (object)FrameAt(at) ?? BubbleAt(at);
                gesture = Gesture.MiddleHold;
            }
            else gesture = Gesture.Consumed;
        }

        private void MoveTo(PointF at, Point client, bool user)
        {
            // With no gesture, a move only updates hover and cursor, and only for real input.
            if (gesture == Gesture.None)
            {
                if (user) Hover(at, client);
                return;
            }
            if (gesture == Gesture.Consumed) return;
            if (!moved)
            {
                // Distances in client pixels, compared squared. With Dpi.Px(4) equal to 4, a move
                // of (2,3) gives 13 < 16 and stays a click, while (3,3) gives 18 and starts a
                // drag.
                int dx = client.X - downClient.X, dy = client.Y - downClient.Y;
                int threshold = Dpi.Px(4);
                if (dx * dx + dy * dy < threshold * threshold) return;
                moved = true;
                // BeginDrag runs once per gesture and may change the gesture kind.
                BeginDrag();
            }
            // lastClient is updated after Drag, so Pan sees the difference from the previous move.
            Drag(at, client);
            lastClient = client;
        }

        private void Up(MouseButtons button, PointF at, Point client)
        {
            // Only the release of the button that started the gesture ends it.
            if (gesture == Gesture.None || button != gestureButton) return;
            Gesture was = gesture;
            try
            {
                // A final Drag at the release point applies the last position even when no move
                // event came there.
                if (moved) { Drag(at, client); FinishDrag(at); }
                else ClickAt(was, at, client);
            }
            finally
            {
                // Done in finally, so a failing click or drag still frees the canvas for the next
                // press and clears every preview.
                gesture = Gesture.None;
                dragTarget = null; restore = null; changed = null;
                newFrame = Rectangle.Empty; newArrow = null; arrowPath = null;
                if (!IsDisposed) Invalidate();
            }
        }

        /// <summary>The button went up where it came down: a click.</summary>
        private void ClickAt(Gesture was, PointF at, Point client)
        {
            // A press on a handle that did not move changes nothing.
            if (was != Gesture.Pending && was != Gesture.ShiftClick && was != Gesture.MiddleHold) return;
            // Kept for DoubleClickAt: what this click made, the undo entry it pushed and the
            // frame's blur before it.
            object made = null;
            UndoAction undo = null;
            BlurState blurBefore = BlurState.None;
            // Shift click toggles. Asking again for the state the frame already has sets it to
            // None; for example, a left Shift click on a BlurInside frame clears it. The top undo
            // entry after SetBlur is remembered so a double click can drop it.
            if (was == Gesture.ShiftClick)
            {
                HighlightRect frame = (HighlightRect)dragTarget;
                blurBefore = frame.CurrentBlurState;
                BlurState want = gestureButton == MouseButtons.Left ? BlurState.BlurInside : BlurState.BlurOutside;
                SetBlur(frame, frame.CurrentBlurState == want ? BlurState.None : want);
                made = frame;
                undo = UndoStack.Count > 0 ? UndoStack[UndoStack.Count - 1] : null;
            }
            else if (was == Gesture.MiddleHold)
            {
                // Held means at least HoldMs (200 ms) between press and release. A held press on a
                // frame toggles dimming, and a short click on a bubble cycles its shape; the other
                // pairings do nothing.
                bool held = clock.ElapsedMilliseconds - downTime >= HoldMs;
                HighlightRect frame = dragTarget as HighlightRect;
                CommentBubble bubble = dragTarget as CommentBubble;
                if (held && frame != null)
                {
                    frame.DimDisabled = !frame.DimDisabled;
                    // Undo toggles the flag once more, which brings back the old value.
                    UndoStack.Add(new UndoAction(delegate { frame.DimDisabled = !frame.DimDisabled; }));
                    PerformanceLogger.Event("редактор", "рамка {0}: затемнение {1}", frame.Id, frame.DimDisabled ? "выключено" : "включено");
                }
                else if (!held && bubble != null)
                {
                    BubbleShape before = bubble.Shape;
                    bubble.CycleShape();
                    UndoStack.Add(new UndoAction(delegate { bubble.Shape = before; }));
                }
                // Returning before the last-click fields are set means a middle click never
                // becomes the first half of a double click.
                return;
            }
            else if (gestureButton == MouseButtons.Left)
            {
                // A click on open ground or inside a frame numbers the spot; a click on another mark leaves it be.
                if (dragTarget == null || dragTarget is HighlightRect)
                {
                    NumberMarker marker = AddMarker(at);
                    // AddMarker has just pushed its entry, so the top of the stack is the marker's
                    // undo; it is kept for a double click to drop.
                    if (marker != null) { made = marker; undo = UndoStack[UndoStack.Count - 1]; }
                }
            }
            else if (gestureButton == MouseButtons.Right)
            {
                TextBlock text = dragTarget as TextBlock;
                // A right click on a text opens its style panel; a right click elsewhere does
                // nothing but is still remembered for pairing.
                if (text != null) OpenStyle(text);
            }
            // Every click except a middle one is remembered, even one that made nothing, so a
            // second press can pair with it.
            lastClickButton = gestureButton;
            lastClickTime = clock.ElapsedMilliseconds;
            lastClickClient = client;
            lastClickMade = made;
            lastClickUndo = undo;
            lastClickBlurBefore = blurBefore;
        }

        private bool IsDoubleClick(MouseButtons button, Point client)
        {
            if (lastClickTime < 0 || button != lastClickButton) return false;
            // Both the distance and the time limits come from the system double-click settings;
            // the time is measured on clock in milliseconds.
            bool near = Math.Abs(client.X - lastClickClient.X) <= SystemInformation.DoubleClickSize.Width
                     && Math.Abs(client.Y - lastClickClient.Y) <= SystemInformation.DoubleClickSize.Height;
            bool soon = clock.ElapsedMilliseconds - lastClickTime <= SystemInformation.DoubleClickTime;
            if (!near || !soon) return false;
            // A third click starts a new pair.
            lastClickTime = -1;
            return true;
        }

        /// <summary>Forgets the last click, so the next one cannot pair with it.</summary>
        private void ResetClickChain()
        {
            // The button and blur fields are left as they are; with the time at -1 they are never
            // read for pairing.
            lastClickTime = -1;
            lastClickMade = null;
            lastClickUndo = null;
        }

        private void DoubleClickAt(MouseButtons button, PointF at, Keys keys)
        {
            bool shift = (keys & Keys.Shift) != 0;
            HighlightRect frame = FrameAt(at);
            // Smearing applies only when the first click was a Shift click on this same frame.
            if (shift && frame != null && ReferenceEquals(lastClickMade, frame))
            {
                // The first click blurred; the pair smears instead, as one undo step.
                DropUndo(lastClickUndo);
                // The blur is set straight back to its state before the first click, and that
                // click's undo entry is dropped, so the smear replaces the first click's blur. For
                // example, None becomes BlurInside after the first click, then back to None, then
                // MotionInside.
                frame.CurrentBlurState = lastClickBlurBefore;
                SetBlur(frame, button == MouseButtons.Left ? BlurState.MotionInside : BlurState.MotionOutside);
                ResetClickChain();
                return;
            }
            if (button == MouseButtons.Left)
            {
                // A double click on an existing text or bubble reopens it for typing, with editNew
                // false.
                TextBlock text = TextAt(at);
                if (text != null) { BeginEdit(text, false); ResetClickChain(); return; }
                CommentBubble bubble = BubbleAt(at);
                if (bubble != null) { BeginEdit(bubble, false); ResetClickChain(); return; }
                // The first click numbered the spot; the pair asks for a text there instead.
                NumberMarker made = lastClickMade as NumberMarker;
                // The marker numbered by the first click is taken away together with its undo
                // entry.
                if (made != null) { Markers.Remove(made); DropUndo(lastClickUndo); }
                // No text is started on an arrow or marker. The repaint shows the marker that may
                // have just been removed.
                if (ArrowAt(at) != null || MarkerAt(at) != null) { ResetClickChain(); Invalidate(); return; }
                if (!OnImage(at)) { ResetClickChain(); return; }
                TakeScale();
                TextBlock block = new TextBlock(Point.Round(at));
                // The spot is the middle of the first line's left edge.
                block.Location = new Point(block.Location.X, block.Location.Y - (int)(block.TextFont.GetHeight(measure) / 2));
                TextBlocks.Add(block);
                // The entry's Item is the block; CommitEdit and CancelEdit find it by reference to
                // drop it if the text ends up empty.
                UndoStack.Add(new UndoAction("text", block));
                BeginEdit(block, true);
            }
            else if (button == MouseButtons.Right)
            {
                CommentBubble bubble = BubbleAt(at);
                if (bubble != null) { BeginEdit(bubble, false); ResetClickChain(); return; }
                if (!OnImage(at)) { ResetClickChain(); return; }
                TakeScale();
                Point tip = Point.Round(at);
                // The tail points at the spot; the bubble stands above it.
                CommentBubble made = new CommentBubble(new Point(tip.X - AnnotationScale.Px(20), tip.Y - AnnotationScale.Px(60)));
                made.TailPoint = tip;
                CommentBubbles.Add(made);
                UndoStack.Add(new UndoAction("bubble", made));
                BeginEdit(made, true);
            }
            // Reached after a new text or bubble starts, so the pair's clicks cannot pair with a
            // third.
            ResetClickChain();
        }

        private void DropUndo(UndoAction action)
        {
            if (action == null) return;
            // The search is by reference from the end, so the latest copy of the entry is removed.
            // A null or missing entry leaves the stack unchanged.
            int i = UndoStack.LastIndexOf(action);
            if (i >= 0) UndoStack.RemoveAt(i);
        }

        // ── Drags ──

        /// <summary>A press on a handle (frame edge, arrow point, bubble tail, crop edge) starts reshaping at once.</summary>
        private bool StartHandle(PointF at)
        {
            // Precedence: frame handles, arrow points, bubble tails, then crop edges. Within each
            // kind the list is scanned from the end, so the last painted wins.
            for (int i = Highlights.Count - 1; i >= 0; i--)
            {
                int handle = FrameHandleAt(Highlights[i].Rect, at);
                if (handle < 0) continue;
                HighlightRect frame = Highlights[i];
                Rectangle before = frame.Rect;
                dragTarget = frame; dragHandle = handle; gesture = Gesture.FrameHandle;
                // restore puts the rectangle back and calls GetEffectLayer for the frame. Drag
                // calls it before every reshape, so each move starts from the original rectangle.
                restore = delegate { frame.Rect = before; GetEffectLayer(frame.Id); };
                changed = () => frame.Rect != before;
                return true;
            }
            for (int i = Arrows.Count - 1; i >= 0; i--)
            {
                int point = ArrowPointAt(Arrows[i], at);
                if (point < 0) continue;
                dragTarget = Arrows[i]; dragHandle = point; gesture = Gesture.ArrowPoint;
                // The arrow's four points and curve flag are kept so that each drag step, and
                // undo, can restore them.
                KeepArrow(Arrows[i]);
                return true;
            }
            for (int i = CommentBubbles.Count - 1; i >= 0; i--)
            {
                CommentBubble bubble = CommentBubbles[i];
                // A tail counts within Tolerance of the pointer; the rest of the bubble is not a
                // handle.
                if (Distance(bubble.TailPoint, at) > Tolerance) continue;
                Point before = bubble.TailPoint;
                dragTarget = bubble; gesture = Gesture.BubbleTail;
                restore = delegate { bubble.TailPoint = before; };
                changed = () => bubble.TailPoint != before;
                return true;
            }
            // The edge flags go into dragHandle; Drag turns them into a frame handle number
            // through CropHandle.
            int edges = CropEdgesAt(at);
            if (edges != 0)
            {
                Rectangle before = editor.CropRect;
                dragHandle = edges; gesture = Gesture.Crop;
                restore = delegate { editor.SetCropRect(before); };
                changed = () => editor.CropRect != before;
                return true;
            }
            return false;
        }

        private void KeepArrow(ArrowAnnotation arrow)
        {
            Point s = arrow.Start, e = arrow.End;
            PointF c1 = arrow.Control1, c2 = arrow.Control2;
            // changed looks only at the points; dragging a control point also moves it, so changes
            // to the curve flag are caught that way.
            bool curve = arrow.HasCurve;
            restore = delegate { arrow.Start = s; arrow.End = e; arrow.Control1 = c1; arrow.Control2 = c2; arrow.HasCurve = curve; };
            changed = () => arrow.Start != s || arrow.End != e || arrow.Control1 != c1 || arrow.Control2 != c2;
        }

        /// <summary>The press has become a drag: decides what it moves.</summary>
        private void BeginDrag()
        {
            switch (gesture)
            {
                case Gesture.Pending:
                    // A right drag draws an arrow only if it began on the picture. The path starts
                    // at the press point, and Drag adds every later point.
                    if (gestureButton == MouseButtons.Right)
                    {
                        gesture = OnImage(downAt) ? Gesture.NewArrow : Gesture.Consumed;
                        arrowPath = new List<PointF> { downAt };
                    }
                    else if (dragTarget == null) gesture = OnImage(downAt) ? Gesture.NewFrame : Gesture.Consumed;
                    else { gesture = Gesture.Move; KeepPlace(dragTarget); }
                    break;
                // Once a middle press moves, it pans, and the hold or click choice no longer
                // applies.
                case Gesture.MiddleHold: gesture = Gesture.Pan; break;
                // A Shift click that moves is dropped: neither blur nor drag.
                case Gesture.ShiftClick: gesture = Gesture.Consumed; break;
            }
            // Any drag breaks the click chain, so the next click cannot pair with one before the
            // drag.
            ResetClickChain();
        }

        /// <summary>Remembers where a mark stood before it is dragged.</summary>
        private void KeepPlace(object mark)
        {
            // One snapshot per kind of mark, each holding only what MoveMark changes: the frame's
            // rectangle, the arrow's points or the location.
            HighlightRect frame = mark as HighlightRect;
            if (frame != null)
            {
                Rectangle before = frame.Rect;
                restore = delegate { frame.Rect = before; GetEffectLayer(frame.Id); };
                changed = () => frame.Rect != before;
                return;
            }
            ArrowAnnotation arrow = mark as ArrowAnnotation;
            if (arrow != null) { KeepArrow(arrow); return; }
            NumberMarker marker = mark as NumberMarker;
            if (marker != null)
            {
                Point before = marker.Location;
                restore = delegate { marker.Location = before; };
                changed = () => marker.Location != before;
                return;
            }
            TextBlock text = mark as TextBlock;
            if (text != null)
            {
                Point before = text.Location;
                restore = delegate { text.Location = before; };
                changed = () => text.Location != before;
                return;
            }
            CommentBubble bubble = mark as CommentBubble;
            if (bubble != null)
            {
                Point before = bubble.Location;
                restore = delegate { bubble.Location = before; };
                changed = () => bubble.Location != before;
            }
        }

        private void Drag(PointF at, Point client)
        {
            // Offset from the press point in image units, rounded. For example, downAt.X 10.4 and
            // at.X 15.6 give 5.2, which becomes 5.
            Size d = new Size((int)Math.Round(at.X - downAt.X), (int)Math.Round(at.Y - downAt.Y));
            switch (gesture)
            {
                case Gesture.NewFrame:
                    // The preview rectangle is clipped to the picture and may be empty when
                    // dragged off it.
                    newFrame = Normalized(downAt, at);
                    break;
                case Gesture.NewArrow:
                    // The whole path is refitted on each move, so the preview follows the hand's
                    // curve as drawn so far.
                    arrowPath.Add(at);
                    TakeScale();
                    newArrow = FitArrow(arrowPath);
                    break;
                case Gesture.Move:
                    MoveMark(dragTarget, d);
                    break;
                case Gesture.FrameHandle:
                    {
                        HighlightRect frame = (HighlightRect)dragTarget;
                        // Restoring first and then applying the total offset keeps rounding from
                        // adding up across moves. The minimum size is 2.
                        restore();
                        frame.Rect = Reshape(frame.Rect, dragHandle, d, 2);
                        GetEffectLayer(frame.Id);
                        break;
                    }
                case Gesture.ArrowPoint:
                    {
                        ArrowAnnotation arrow = (ArrowAnnotation)dragTarget;
                        restore();
                        // Handle 0 is the start and 1 the end; on a curved arrow each carries its
                        // nearer control point along, and on a straight one the control points are
                        // recomputed. Handles 2 and 3 move a control point and make the arrow
                        // curved.
                        if (dragHandle == 0) { arrow.Start += d; if (arrow.HasCurve) arrow.Control1 = Shift(arrow.Control1, d); else arrow.UpdateControlPoints(); }
                        else if (dragHandle == 1) { arrow.End += d; if (arrow.HasCurve) arrow.Control2 = Shift(arrow.Control2, d); else arrow.UpdateControlPoints(); }
                        else if (dragHandle == 2) { arrow.Control1 = Shift(arrow.Control1, d); arrow.HasCurve = true; }
                        else { arrow.Control2 = Shift(arrow.Control2, d); arrow.HasCurve = true; }
                        break;
                    }
                case Gesture.BubbleTail:
                    restore();
                    ((CommentBubble)dragTarget).TailPoint += d;
                    break;
                case Gesture.Crop:
                    {
                        // The crop is reshaped from its start with a minimum of 8, then clipped to
                        // the picture. If the clipped crop is under 8 in either side it is not
                        // set, and the crop stays as restore left it, at its start.
                        restore();
                        Bitmap img = Image;
                        Rectangle crop = Reshape(editor.CropRect, CropHandle(dragHandle), d, 8);
                        if (img != null) crop.Intersect(new Rectangle(0, 0, img.Width, img.Height));
                        if (crop.Width >= 8 && crop.Height >= 8) editor.SetCropRect(crop);
                        break;
                    }
                case Gesture.Pan:
                    // Client-pixel change since the previous move; unlike the other cases it is
                    // incremental.
                    PanBy(client.X - lastClient.X, client.Y - lastClient.Y);
                    break;
            }
            Invalidate();
        }

        private void FinishDrag(PointF at)
        {
            switch (gesture)
            {
                case Gesture.NewFrame:
                    // A drawn frame is kept only if at least 3 by 3 image pixels, so a shaky
                    // click-drag adds nothing.
                    if (newFrame.Width >= 3 && newFrame.Height >= 3) AddFrame(newFrame);
                    break;
                case Gesture.NewArrow:
                    // A drawn arrow is kept only if its ends are at least 3 image pixels apart;
                    // the event is logged with its ends and curve flag.
                    if (newArrow != null && Distance(newArrow.Start, newArrow.End) >= 3)
                    {
                        Arrows.Add(newArrow);
                        UndoStack.Add(new UndoAction("arrow", newArrow));
                        PerformanceLogger.Event("редактор", "стрелка {0} → {1}{2}", newArrow.Start, newArrow.End, newArrow.HasCurve ? " (изогнута)" : "");
                    }
                    break;
                case Gesture.Move:
                case Gesture.FrameHandle:
                case Gesture.ArrowPoint:
                case Gesture.BubbleTail:
                case Gesture.Crop:
                    // One undo entry covers the whole drag, and its action is the snapshot taken
                    // when the drag began. A drag that ended where it started adds nothing.
                    if (restore != null && changed != null && changed()) UndoStack.Add(new UndoAction(restore));
                    break;
            }
        }

        private void MoveMark(object mark, Size d)
        {
            // The mark goes back to its snapshot first, so d, the total offset since the press, is
            // applied once.
            restore();
            HighlightRect frame = mark as HighlightRect;
            if (frame != null)
            {
                Rectangle r = frame.Rect;
                r.Offset(d.Width, d.Height);
                Bitmap img = Image;
                // A frame stays on the picture.
                if (img != null)
                {
                    // For example, on an 800-wide picture a 100-wide frame moved to X 750 is held
                    // at 700, and at X -20 at 0. A frame wider than the picture ends at 0.
                    r.X = Math.Max(0, Math.Min(img.Width - r.Width, r.X));
                    r.Y = Math.Max(0, Math.Min(img.Height - r.Height, r.Y));
                }
                frame.Rect = r;
                GetEffectLayer(frame.Id);
                return;
            }
            ArrowAnnotation arrow = mark as ArrowAnnotation;
            if (arrow != null)
            {
                // An arrow moves its ends and both control points, so its curve keeps its shape.
                arrow.Start += d; arrow.End += d;
                arrow.Control1 = Shift(arrow.Control1, d); arrow.Control2 = Shift(arrow.Control2, d);
                return;
            }
            NumberMarker marker = mark as NumberMarker;
            if (marker != null) { marker.Location += d; return; }
            TextBlock text = mark as TextBlock;
            if (text != null) { text.Location += d; return; }
            CommentBubble bubble = mark as CommentBubble;
            if (bubble != null) bubble.Location += d;
        }

        /// <summary>
        /// A rectangle with the edges of one handle moved by <paramref name="d"/>: handles go round
        /// from the top-left corner (0) clockwise, corners even, edge middles odd. An edge dragged
        /// past the opposite one turns the rectangle over.
        /// </summary>
        private static Rectangle Reshape(Rectangle r, int handle, Size d, int min)
        {
            // Handle to edge mapping: 0, 6 and 7 move the left edge, 2, 3 and 4 the right, 0, 1
            // and 2 the top, and 4, 5 and 6 the bottom.
            int left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
            if (handle == 0 || handle == 6 || handle == 7) left += d.Width;
            if (handle == 2 || handle == 3 || handle == 4) right += d.Width;
            if (handle == 0 || handle == 1 || handle == 2) top += d.Height;
            if (handle == 4 || handle == 5 || handle == 6) bottom += d.Height;
            // Taking min and max flips the rectangle. For example, (10,10,100,50) with handle 4
            // and d (-150,0) has right -40, giving left -40, right 10 and width 50.
            Rectangle result = Rectangle.FromLTRB(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom));
            // A side below min is widened to min from the left or top edge, so the right or bottom
            // edge moves.
            if (result.Width < min) result.Width = min;
            if (result.Height < min) result.Height = min;
            return result;
        }

        /// <summary>Crop edge flags (1 left, 2 top, 4 right, 8 bottom) as the frame handle of the same place.</summary>
        private static int CropHandle(int edges)
        {
            // Corners are tested before single edges. For example, flags 3 (left and top) give 0,
            // 8 gives 5, and 1, or no flags, give 7.
            bool l = (edges & 1) != 0, t = (edges & 2) != 0, r = (edges & 4) != 0, b = (edges & 8) != 0;
            if (l && t) return 0;
            if (r && t) return 2;
            if (r && b) return 4;
            if (l && b) return 6;
            if (t) return 1;
            if (r) return 3;
            if (b) return 5;
            return 7;
        }

        private static PointF Shift(PointF p, Size d) { return new PointF(p.X + d.Width, p.Y + d.Height); }

        private Rectangle Normalized(PointF a, PointF b)
        {
            // Corners are rounded to whole pixels and the rectangle is clipped to the picture, so
            // dragging past the picture's edge stops at the edge.
            Rectangle r = Rectangle.FromLTRB((int)Math.Round(Math.Min(a.X, b.X)), (int)Math.Round(Math.Min(a.Y, b.Y)),
                (int)Math.Round(Math.Max(a.X, b.X)), (int)Math.Round(Math.Max(a.Y, b.Y)));
            Bitmap img = Image;
            if (img != null) r.Intersect(new Rectangle(0, 0, img.Width, img.Height));
            return r;
        }

        /// <summary>
        /// The arrow of a drawn path: straight when the hand kept near the chord, otherwise the
        /// cubic through the path's points at a third and two thirds of its length.
        /// </summary>
        private ArrowAnnotation FitArrow(List<PointF> path)
        {
            PointF s = path[0], e = path[path.Count - 1];
            ArrowAnnotation arrow = new ArrowAnnotation(Point.Round(s), Point.Round(e));
            double chord = Distance(s, e);
            // A path shorter than 1 pixel between its ends, or with under three points, gives a
            // straight arrow.
            if (chord < 1 || path.Count < 3) return arrow;
            double deviation = 0;
            foreach (PointF p in path)
                deviation = Math.Max(deviation, Math.Abs((e.X - s.X) * (s.Y - p.Y) - (s.X - p.X) * (e.Y - s.Y)) / chord);
            // The straightness limit is the larger of 6 image pixels and 8 scaled screen pixels
            // divided by S.
            if (deviation < Math.Max(6.0, Dpi.PxF(8f) / S)) return arrow;
            // Points at a third and two thirds of the drawn length, found by walking the path, not
            // by dividing the chord.
            PointF b1 = AlongPath(path, 1.0 / 3), b2 = AlongPath(path, 2.0 / 3);
            // B(1/3) = b1 and B(2/3) = b2 solved for the two control points.
            float r1x = 27 * b1.X - 8 * s.X - e.X, r1y = 27 * b1.Y - 8 * s.Y - e.Y;
            float r2x = 27 * b2.X - s.X - 8 * e.X, r2y = 27 * b2.Y - s.Y - 8 * e.Y;
            // From 27·B(1/3) = 8s + 12c1 + 6c2 + e and 27·B(2/3) = s + 6c1 + 12c2 + 8e, r1 = 12c1
            // + 6c2 and r2 = 6c1 + 12c2. So 2r1 − r2 = 18c1 and 2r2 − r1 = 18c2.
            arrow.Control1 = new PointF((2 * r1x - r2x) / 18f, (2 * r1y - r2y) / 18f);
            arrow.Control2 = new PointF((2 * r2x - r1x) / 18f, (2 * r2y - r1y) / 18f);
            arrow.HasCurve = true;
            return arrow;
        }

        /// <summary>
        /// Finds the segment where the walked length reaches the share and interpolates in it. For
        /// example, with (0,0), (10,0), (10,20), the total is 30 and share 1/3 wants 10, which is
        /// the end of the first segment: (10,0). Zero-length steps are skipped, and the last point
        /// is the fallback.
        /// </summary>
        private static PointF AlongPath(List<PointF> path, double share)
        {
            double total = 0;
            for (int i = 1; i < path.Count; i++) total += Distance(path[i - 1], path[i]);
            double want = total * share, walked = 0;
            for (int i = 1; i < path.Count; i++)
            {
                double step = Distance(path[i - 1], path[i]);
                if (walked + step >= want && step > 0)
                {
                    float k = (float)((want - walked) / step);
                    return new PointF(path[i - 1].X + (path[i].X - path[i - 1].X) * k, path[i - 1].Y + (path[i].Y - path[i - 1].Y) * k);
                }
                walked += step;
            }
            return path[path.Count - 1];
        }

        /// <summary>Moves the shot inside the viewport (client pixels), as far as it has room to go.</summary>
        private void PanBy(int dx, int dy)
        {
            Bitmap img = Image;
            // Without a picture, or with a zero move, nothing happens.
            if (img == null || (dx == 0 && dy == 0)) return;
            float s = S;
            PointF o = Origin;
            float x = ClampOffset(o.X + dx, ClientSize.Width, img.Width * s);
            float y = ClampOffset(o.Y + dy, ClientSize.Height, img.Height * s);
            // When neither offset moves by 0.01 the call stops, unless the scale field is still
            // near zero; then S and the offsets are stored once.
            if (Math.Abs(x - o.X) < 0.01f && Math.Abs(y - o.Y) < 0.01f && scale > 0.0001f) return;
            // The stored view is updated, ViewportChanged is raised and the canvas repaints.
            scale = s; drawX = x; drawY = y;
            ViewportChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        // ── New marks ──

        private void AddFrame(Rectangle area)
        {
            Bitmap img = Image;
            // The area is clipped to the picture; nothing is added if nothing is left, as with an
            // auto-detected rectangle fully off the picture.
            if (img != null) area.Intersect(new Rectangle(0, 0, img.Width, img.Height));
            if (area.Width <= 0 || area.Height <= 0) return;
            TakeScale();
            HighlightRect frame = new HighlightRect(area);
            Highlights.Add(frame);
            // The entry's Item is the frame, so the frame can be found in the undo stack by
            // reference.
            UndoStack.Add(new UndoAction("highlight", frame));
            PerformanceLogger.Event("редактор", "рамка {0}", area);
            Invalidate();
        }

        private NumberMarker AddMarker(PointF at)
        {
            if (!OnImage(at)) return null;
            TakeScale();
            // The next number is one more than the highest in use, starting at 1. Markers 1, 2 and
            // 5 give 6, so gaps are not filled.
            int number = 1;
            foreach (NumberMarker m in Markers) number = Math.Max(number, m.Number + 1);
            NumberMarker marker = new NumberMarker(Point.Round(at), number);
            Markers.Add(marker);
            UndoStack.Add(new UndoAction("marker", marker));
            Invalidate();
            return marker;
        }

        private bool OnImage(PointF at)
        {
            Bitmap img = Image;
            // Half-open bounds: x may be 0 but must stay below the width.
            return img != null && at.X >= 0 && at.Y >= 0 && at.X < img.Width && at.Y < img.Height;
        }

        // ── Typing ──

        private void BeginEdit(object mark, bool isNew)
        {
            // Only one mark is typed at a time; any other is committed first.
            if (editing != null) CommitEdit();
            editing = mark;
            editNew = isNew;
            TextBlock text = mark as TextBlock;
            CommentBubble bubble = mark as CommentBubble;
            // editBefore may stay null for a mark with null text, while editText becomes empty.
            editBefore = text != null ? text.Text : bubble != null ? bubble.Text : "";
            editText = editBefore ?? "";
            // A text block shows Typed while typing and keeps Text until commit. A bubble's Text
            // changes as keys come, which is why CancelEdit puts the bubble's text back.
            if (text != null) { text.IsEditing = true; text.Typed = editText; }
            if (bubble != null) bubble.IsEditing = true;
            if (caretTimer == null)
            {
                // The timer only repaints; while editing is set, each tick redraws for the caret.
                caretTimer = new Timer { Interval = 530 };
                caretTimer.Tick += delegate { if (editing != null && !IsDisposed) Invalidate(); };
            }
            caretTimer.Start();
            if (CanFocus && !Focused) Focus();
            Invalidate();
        }

        /// <summary>One typed character: a letter, '\n' for a new line, '\b' to take the last one back.</summary>
        private void TypeChar(char c)
        {
            if (editing == null) return;
            // Backspace removes the last character and does nothing on empty text. Enter and CR
            // add a line break. Other control characters return before any update or repaint.
            if (c == '\b') { if (editText.Length > 0) editText = editText.Substring(0, editText.Length - 1); }
            else if (c == '\n' || c == '\r') editText += "\n";
            else if (!char.IsControl(c)) editText += c;
            else return;
            TextBlock text = editing as TextBlock;
            if (text != null) text.Typed = editText;
            CommentBubble bubble = editing as CommentBubble;
            if (bubble != null) bubble.Text = editText;
            Invalidate();
        }

        /// <summary>Keeps what was typed; an empty text takes its mark away.</summary>
        private void CommitEdit()
        {
            // editing is cleared before anything else, so a CommitEdit or CancelEdit reached again
            // during this one returns at once.
            object mark = editing;
            if (mark == null) return;
            editing = null;
            if (caretTimer != null) caretTimer.Stop();
            string text = editText;
            string before = editBefore;
            // Whitespace alone counts as empty.
            bool empty = string.IsNullOrWhiteSpace(text);
            TextBlock block = mark as TextBlock;
            CommentBubble bubble = mark as CommentBubble;
            // An empty result puts the old text back for now; the branches below then remove the
            // mark if needed.
            if (block != null) { block.IsEditing = false; block.Typed = ""; block.Text = empty ? before : text; }
            if (bubble != null) { bubble.IsEditing = false; bubble.Text = empty ? before : text; }
            string type = block != null ? "text" : "bubble";
            if (empty && editNew)
            {
                // A new mark left empty was never there.
                DropUndo(UndoStack.FindLast(a => ReferenceEquals(a.Item, mark)));
                RemoveMark(type, mark);
            }
            else if (empty)
            {
                // An existing text wiped out is removed, and undo brings it back.
                int index = block != null ? TextBlocks.IndexOf(block) : CommentBubbles.IndexOf(bubble);
                if (block != null) TextBlocks.Remove(block); else CommentBubbles.Remove(bubble);
                UndoStack.Add(new UndoAction(delegate
                {
                    if (block != null) TextBlocks.Insert(Math.Min(index, TextBlocks.Count), block);
                    else CommentBubbles.Insert(Math.Min(index, CommentBubbles.Count), bubble);
                }));
            }
            else if (!editNew && text != before)
                UndoStack.Add(new UndoAction(delegate { if (block != null) block.Text = before; else bubble.Text = before; }));
            // Only non-empty results are logged, naming the kind and the text.
            if (!empty) PerformanceLogger.Event("редактор", "{0}: «{1}»", block != null ? "подпись" : "выноска", text);
            Invalidate();
        }

        /// <summary>Drops what was typed: a new mark goes away, an existing one keeps its text.</summary>
        private void CancelEdit()
        {
            object mark = editing;
            if (mark == null) return;
            editing = null;
            if (caretTimer != null) caretTimer.Stop();
            TextBlock block = mark as TextBlock;
            CommentBubble bubble = mark as CommentBubble;
            // The block's Text never changed during typing, so only Typed is cleared; the bubble's
            // live text is set back to editBefore.
            if (block != null) { block.IsEditing = false; block.Typed = ""; }
            if (bubble != null) { bubble.IsEditing = false; bubble.Text = editBefore; }
            // A cancelled new mark is removed along with its creation undo entry, as if never
            // made.
            if (editNew)
            {
                DropUndo(UndoStack.FindLast(a => ReferenceEquals(a.Item, mark)));
                RemoveMark(block != null ? "text" : "bubble", mark);
            }
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // While typing, every key counts as input for the canvas, so arrows and Tab reach it
            // instead of moving focus.
            if (editing != null) return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// While a mark is typed, the keys the editor window also uses (Space, Enter, Escape,
        /// Backspace, Ctrl+Z) are taken here, before the window's own key handling sees them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (editing != null)
            {
                // Enter commits and Shift+Enter breaks the line. Ctrl+Z cancels the whole typing
                // rather than reaching the window's undo. Space is typed only without Ctrl or Alt.
                Keys key = keyData & Keys.KeyCode;
                bool ctrl = (keyData & Keys.Control) != 0, alt = (keyData & Keys.Alt) != 0;
                if (key == Keys.Escape) { CancelEdit(); return true; }
                if (key == Keys.Enter) { if ((keyData & Keys.Shift) != 0) TypeChar('\n'); else CommitEdit(); return true; }
                if (key == Keys.Back) { TypeChar('\b'); return true; }
                if (key == Keys.Space && !ctrl && !alt) { TypeChar(' '); return true; }
                if (key == Keys.Z && ctrl) { CancelEdit(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only printable characters are typed here; Enter, Backspace and Escape arrive through
            // ProcessCmdKey.
            if (editing != null && !char.IsControl(e.KeyChar))
            {
                TypeChar(e.KeyChar);
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // The style panel takes the focus while a text is typed; anything else ends the typing.
            if (editing != null && (popup == null || popup.IsDisposed || !popup.ContainsFocus)) CommitEdit();
        }

        /// <summary>The style panel of a text block (font, size, colours, shadow, depth), undoable as one step.</summary>
        private void OpenStyle(TextBlock block)
        {
            // Only one style panel is open at a time. The snapshot font is cloned so that it
            // survives later changes to block.TextFont.
            if (popup != null && !popup.IsDisposed) popup.Close();
            Font font = block.TextFont != null ? (Font)block.TextFont.Clone() : null;
            Color color = block.TextColor, shadow = block.ShadowColor, side = block.SideColor;
            int offset = block.ShadowOffset, depth = block.Depth3D;
            Point location = block.Location;
            bool recorded = false;
            // The panel opens 8 scaled pixels below the text's bounds, in screen coordinates,
            // owned by the canvas's form.
            Rectangle bounds = ImageToClient(block.GetBounds(measure));
            Point screen = PointToScreen(new Point(bounds.Left, bounds.Bottom + Dpi.Px(8)));
            // The callback runs on each style change. Only the first change pushes an undo entry,
            // so all changes made in one opening undo as one step.
            popup = new TextBlockPopup(block, screen, delegate
            {
                if (!recorded)
                {
                    recorded = true;
                    UndoStack.Add(new UndoAction(delegate
                    {
                        Font now = block.TextFont;
                        // Undo sets a fresh clone of the snapshot font, so undo can run more than
                        // once, and disposes the font it replaces unless that is the same object.
                        block.TextFont = font != null ? (Font)font.Clone() : now;
                        if (now != null && !ReferenceEquals(now, block.TextFont)) now.Dispose();
                        block.TextColor = color; block.ShadowColor = shadow; block.SideColor = side;
                        block.ShadowOffset = offset; block.Depth3D = depth; block.Location = location;
                    }));
                }
                Invalidate();
            });
            // With no change recorded the snapshot clone is disposed on close; once recorded, the
            // undo entry keeps using it.
            popup.FormClosed += delegate { if (!recorded && font != null) font.Dispose(); };
            popup.Show(FindForm());
        }

        // ── Hit tests ──

        private void Hover(PointF at, Point client)
        {
            editor.UpdateGlassButtonsFromCanvas(client);
            // In AltMode the auto-detected rectangle follows the image pixel under the pointer,
            // with coordinates floored.
            if (editor.AltMode) editor.UpdateAutoDetect(new Point((int)Math.Floor(at.X), (int)Math.Floor(at.Y)));
            object under = HoverAt(at);
            // Repaint only when the hovered mark changes, not on every move.
            if (!ReferenceEquals(under, hover)) { hover = under; Invalidate(); }
            Cursor = editor.IsOverGlassButton(client) ? Cursors.Hand : CursorAt(at);
        }

        private object HoverAt(PointF at)
        {
            // Handles take precedence over bodies, matching StartHandle, so a corner of a lower
            // frame is highlighted before a mark body above it.
            for (int i = Highlights.Count - 1; i >= 0; i--) if (FrameHandleAt(Highlights[i].Rect, at) >= 0) return Highlights[i];
            for (int i = Arrows.Count - 1; i >= 0; i--) if (ArrowPointAt(Arrows[i], at) >= 0) return Arrows[i];
            return BodyAt(at);
        }

        private Cursor CursorAt(PointF at)
        {
            // Same order as StartHandle: frame handles, arrow points, bubble tails, crop edges,
            // then bodies. Inside a frame and on open ground the cursor is the cross.
            for (int i = Highlights.Count - 1; i >= 0; i--)
            {
                int handle = FrameHandleAt(Highlights[i].Rect, at);
                if (handle >= 0) return HandleCursor(handle);
            }
            for (int i = Arrows.Count - 1; i >= 0; i--) if (ArrowPointAt(Arrows[i], at) >= 0) return Cursors.Hand;
            foreach (CommentBubble b in CommentBubbles) if (Distance(b.TailPoint, at) <= Tolerance) return Cursors.Hand;
            int edges = CropEdgesAt(at);
            if (edges != 0) return HandleCursor(CropHandle(edges));
            object body = BodyAt(at);
            if (body != null && !(body is HighlightRect)) return Cursors.SizeAll;
            return Cursors.Cross;
        }

        private static Cursor HandleCursor(int handle)
        {
            // Handles 0 and 4 are the top-left and bottom-right corners, and 2 and 6 the other
            // corners. 1 and 5 are the top and bottom middles; 3, 7 and anything else give the
            // left-right cursor.
            switch (handle)
            {
                case 0: case 4: return Cursors.SizeNWSE;
                case 2: case 6: return Cursors.SizeNESW;
                case 1: case 5: return Cursors.SizeNS;
                default: return Cursors.SizeWE;
            }
        }

        /// <summary>The mark under the point, the one painted last first; frames come after every other kind.</summary>
        private object BodyAt(PointF at)
        {
            object hit = MarkAt(at);
            if (hit != null) return hit;
            return FrameAt(at);
        }

        private object MarkAt(PointF at)
        {
            // Bubbles first, then texts, markers and arrows; a frame is only reached through
            // BodyAt when none of these is hit.
            return (object)BubbleAt(at) ?? (object)TextAt(at) ?? (object)MarkerAt(at) ?? ArrowAt(at);
        }

        private HighlightRect FrameAt(PointF at)
        {
            for (int i = Highlights.Count - 1; i >= 0; i--)
                if (Highlights[i].Rect.Contains(Point.Round(at))) return Highlights[i];
            return null;
        }

        private CommentBubble BubbleAt(PointF at)
        {
            for (int i = CommentBubbles.Count - 1; i >= 0; i--)
                if (CommentBubbles[i].TextFont != null && CommentBubbles[i].Contains(Point.Round(at), measure)) return CommentBubbles[i];
            return null;
        }

        private TextBlock TextAt(PointF at)
        {
            for (int i = TextBlocks.Count - 1; i >= 0; i--)
            {
                TextBlock t = TextBlocks[i];
                if (t.TextFont == null) continue;
                Rectangle b = t.GetBounds(measure);
                // While typing, the bounds follow the typed text, so the text can still be hit as
                // it grows. The bounds are widened by half the tolerance on each side.
                if (t.IsEditing && !string.IsNullOrEmpty(t.Typed))
                {
                    SizeF typed = measure.MeasureString(t.Typed, t.TextFont);
                    b = new Rectangle(t.Location, Size.Ceiling(typed));
                }
                if (RectangleF.Inflate(b, Tolerance / 2, Tolerance / 2).Contains(at)) return t;
            }
            return null;
        }

        private NumberMarker MarkerAt(PointF at)
        {
            // Hit radius is half the scaled marker size, at least 4, plus half the tolerance.
            float radius = Math.Max(8, AnnotationScale.Px(Settings.MarkerSize)) / 2f;
            for (int i = Markers.Count - 1; i >= 0; i--)
                if (Distance(Markers[i].Location, at) <= radius + Tolerance / 2) return Markers[i];
            return null;
        }

        private ArrowAnnotation ArrowAt(PointF at)
        {
            for (int i = Arrows.Count - 1; i >= 0; i--)
            {
                ArrowAnnotation a = Arrows[i];
                // The curve is sampled at 25 points (24 segments). Reach is the tolerance plus
                // half the width, at least 1.5; for example, width 4 and tolerance 7 give 9.
                float reach = Tolerance + Math.Max(a.Width, 3f) / 2f;
                PointF prev = a.GetBezierPoint(0);
                for (int k = 1; k <= 24; k++)
                {
                    PointF next = a.GetBezierPoint(k / 24f);
                    if (SegmentDistance(at, prev, next) <= reach) return a;
                    prev = next;
                }
            }
            return null;
        }

        /// <summary>0 start, 1 end, 2 and 3 the control points (only of the arrow under the cursor or a curved one); -1 none.</summary>
        private int ArrowPointAt(ArrowAnnotation a, PointF at)
        {
            float tol = Tolerance;
            // End is tested before start, so when the two overlap a press drags the end.
            if (Distance(a.End, at) <= tol) return 1;
            if (Distance(a.Start, at) <= tol) return 0;
            // Control points count only on curved arrows or the hovered one, so a straight arrow's
            // hidden control points do not block presses.
            if (ReferenceEquals(hover, a) || a.HasCurve)
            {
                if (Distance(a.Control1, at) <= tol) return 2;
                if (Distance(a.Control2, at) <= tol) return 3;
            }
            return -1;
        }

        /// <summary>The eight handles of a frame, clockwise from the top-left corner.</summary>
        private static PointF[] FrameHandles(Rectangle r)
        {
            // Middles use float halves, so an odd width puts them on half pixels.
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            return new[]
            {
                new PointF(r.Left, r.Top), new PointF(cx, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, cy),
                new PointF(r.Right, r.Bottom), new PointF(cx, r.Bottom), new PointF(r.Left, r.Bottom), new PointF(r.Left, cy)
            };
        }

        private int FrameHandleAt(Rectangle r, PointF at)
        {
            PointF[] handles = FrameHandles(r);
            float tol = Tolerance;
            // Corners (even indexes) are tested before edge middles, so on a tiny frame where they
            // overlap the corner wins.
            for (int i = 0; i < handles.Length; i += 2) if (Distance(handles[i], at) <= tol) return i;
            for (int i = 1; i < handles.Length; i += 2) if (Distance(handles[i], at) <= tol) return i;
            return -1;
        }

        /// <summary>Which crop edges lie under the point: 1 left, 2 top, 4 right, 8 bottom; 0 none.</summary>
        private int CropEdgesAt(PointF at)
        {
            Rectangle crop = editor.CropRect;
            if (crop.Width <= 0 || crop.Height <= 0) return 0;
            float tol = Tolerance;
            // An edge counts only within the crop's span widened by the tolerance, so a point far
            // along the edge's line is not a hit.
            bool withinX = at.X >= crop.Left - tol && at.X <= crop.Right + tol;
            bool withinY = at.Y >= crop.Top - tol && at.Y <= crop.Bottom + tol;
            int edges = 0;
            if (withinY && Math.Abs(at.X - crop.Left) <= tol) edges |= 1;
            if (withinX && Math.Abs(at.Y - crop.Top) <= tol) edges |= 2;
            if (withinY && Math.Abs(at.X - crop.Right) <= tol) edges |= 4;
            if (withinX && Math.Abs(at.Y - crop.Bottom) <= tol) edges |= 8;
            // A sliver of a crop smaller than two tolerances keeps its nearest edges only.
            if ((edges & 5) == 5) edges &= Math.Abs(at.X - crop.Left) <= Math.Abs(at.X - crop.Right) ? ~4 : ~1;
            // The same choice for top and bottom, keeping the nearer edge; ties keep the top.
            if ((edges & 10) == 10) edges &= Math.Abs(at.Y - crop.Top) <= Math.Abs(at.Y - crop.Bottom) ? ~8 : ~2;
            return edges;
        }

        /// <summary>A handle (frame, arrow, bubble tail or crop edge) is under this canvas point.</summary>
        public bool HasResizeHandleAt(Point p)
        {
            // Takes a client point; the handles match those StartHandle can start a reshape on.
            if (Image == null) return false;
            PointF at = ClientToImage(p);
            foreach (HighlightRect h in Highlights) if (FrameHandleAt(h.Rect, at) >= 0) return true;
            foreach (ArrowAnnotation a in Arrows) if (ArrowPointAt(a, at) >= 0) return true;
            foreach (CommentBubble b in CommentBubbles) if (Distance(b.TailPoint, at) <= Tolerance) return true;
            return CropEdgesAt(at) != 0;
        }

        private static double Distance(PointF a, PointF b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double SegmentDistance(PointF p, PointF a, PointF b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double len = vx * vx + vy * vy;
            // The projection is clamped to 0..1 so the nearest point stays on the segment; a
            // zero-length segment measures to a.
            double t = len <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len));
            return Distance(p, new PointF((float)(a.X + vx * t), (float)(a.Y + vy * t)));
        }

        // ── Diagnostics: the same gestures with points in image coordinates ──

        internal void DiagnosticsClick(MouseButtons button, Point at)
        {
            // The chain is reset so an earlier click cannot pair. user is false, so glass buttons
            // and hover are skipped.
            ResetClickChain();
            Down(button, at, ImageToClient(at), Keys.None, false);
            Up(button, at, ImageToClient(at));
        }

        /// <summary>A double click at the point, then the text typed and Enter.</summary>
        internal void DiagnosticsDoubleClickAndEnter(MouseButtons button, Point at, string text)
        {
            // The chain is reset only before the first pair, so the second press pairs as a double
            // click. If no typing started, for example on an arrow, it stops there.
            ResetClickChain();
            Point client = ImageToClient(at);
            Down(button, at, client, Keys.None, false);
            Up(button, at, client);
            Down(button, at, client, Keys.None, false);
            Up(button, at, client);
            if (editing == null) return;
            // Each character goes through TypeChar, so '\n' breaks lines and control characters
            // other than line breaks and '\b' are skipped.
            foreach (char c in text ?? "") TypeChar(c);
            CommitEdit();
        }

        /// <summary>Press at <paramref name="from"/>, a hand's worth of moves, release at <paramref name="to"/>.</summary>
        internal void DiagnosticsDrag(MouseButtons button, Point from, Point to)
        {
            ResetClickChain();
            Down(button, from, ImageToClient(from), Keys.None, false);
            // Twelve moves along the straight line from from to to. Every path point lies on the
            // chord, so a right drag gives a straight arrow.
            const int steps = 12;
            for (int i = 1; i <= steps; i++)
            {
                PointF p = new PointF(from.X + (to.X - from.X) * i / (float)steps, from.Y + (to.Y - from.Y) * i / (float)steps);
                MoveTo(p, ImageToClient(p), false);
            }
            Up(button, to, ImageToClient(to));
        }

        internal void DiagnosticsMouseDown(MouseButtons button, Point at)
        {
            // Only the press; the gesture stays open until DiagnosticsMouseUp. For the middle
            // button, the time between the two calls decides hold or click.
            ResetClickChain();
            Down(button, at, ImageToClient(at), Keys.None, false);
        }

        internal void DiagnosticsMouseUp(MouseButtons button, Point at)
        {
            // No chain reset here, so the release can be remembered as a click for a later
            // pairing.
            Up(button, at, ImageToClient(at));
        }
    }
}
