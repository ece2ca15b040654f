/*
 * Draws and controls a horizontal value axis. Min and Max set the visible range, and the mouse
 * wheel and drags change it. OnRender lays out as many evenly spaced tick labels as the measured
 * label width allows between the left and right axis panels. Changing a limit raises
 * AxisValuesChanged at once and sets limitsChanged, which a 250 ms DispatcherTimer turns into a
 * re-measure and redraw; the wheel and drag handlers also redraw directly. Splitters added with
 * AddAxisSplitter rebase the labels after them: in time mode each label shows the splitter's time
 * plus the seconds past its position, otherwise the offset number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Monitor {
  public class HorizontalAxis : FrameworkElement {


    private Boolean showTime = false; //If true, the axis will show time of events in timestamp format.
    private Double min;
    private Double max;

    public DateTime OriginTime { get; set; }

    /// <summary>
    /// Kept in insertion order; OffsetAt and DateTimeAt scan every entry for each label, so render
    /// cost grows with the number of splitters.
    /// </summary>
    public List<AxisSplitter> Splitters { get; internal set; }
    /// <summary>
    /// Rebuilt on each OnRender with x positions measured from the left edge of the plot area, so
    /// the first entry, for the label before Min, is negative.
    /// </summary>
    internal List<double> GridLinePositions { get; private set; }

    //Used to store the last measured size of the widest label string for calculations later
    private Size stringSize;


    /// <summary>
    /// Switching modes changes the widest label, so the width is re-measured before redrawing.
    /// </summary>
    public Boolean ShowTime {
      get { return showTime; }
      set {
        showTime = value;
        MeasureStrings();
        InvalidateVisual();
      }
    }

    /// <summary>
    /// No check keeps Min below Max, and the event fires with the new pair on every set, so code
    /// setting both limits raises it twice, the first time with one old limit.
    /// </summary>
    public double Min {
      get { return min; }
      set {
        min = value;
        limitsChanged = true;
        if (AxisValuesChanged != null) AxisValuesChanged(Min, Max);
      }
    }

    public double Max {
      get { return max; }
      set {
        max = value;
        limitsChanged = true;
        if (AxisValuesChanged != null) AxisValuesChanged(Min, Max);
      }
    }

    /// <summary>
    /// Raised synchronously from the Min and Max setters, including during the constructor before
    /// any handler can be attached, hence the null checks.
    /// </summary>
    internal event AxisValuesChangedHandler AxisValuesChanged;

    /// <summary>
    /// Set by the limit setters and cleared by timer_Tick once the label width has been
    /// re-measured.
    /// </summary>
    private Boolean limitsChanged = false;
    private Boolean mouseDragging = false;

    /// <summary>
    /// Updated on every mouse move, dragging or not, so the first drag step is measured from the
    /// last hover position.
    /// </summary>
    private Point previousPos = new Point(0, 0);

    private Pen tickPen;

    private Panel leftAxisPanel, rightAxisPanel;

    /// <summary>
    /// The two panels are only read for their rendered widths in OnRender, where they reserve space
    /// at each end of the axis. Max is assigned before Min, so the first event already reports (0,
    /// 100).
    /// </summary>
    public HorizontalAxis(Panel leftaxispanel, Panel rightaxispanel) {
      leftAxisPanel = leftaxispanel;
      rightAxisPanel = rightaxispanel;
      this.GridLinePositions = new List<double>();
      this.Splitters = new List<AxisSplitter>();
      this.tickPen = new Pen(Brushes.Black, 1);
      this.MinHeight = 25;
      Max = 100;
      Min = 0;
      ShowTime = false;
      this.OriginTime = DateTime.Now;

      MouseWheel += new MouseWheelEventHandler(VerticalAxis_MouseWheel);
      MouseMove += new MouseEventHandler(HorizontalAxis_MouseMove);
      // Capturing the mouse keeps move events arriving while dragging outside the element; losing
      // capture by any means ends the drag.
      MouseDown += delegate(Object s, MouseButtonEventArgs e) { mouseDragging = true; CaptureMouse(); };
      MouseUp += delegate(Object s, MouseButtonEventArgs e) { mouseDragging = false; ReleaseMouseCapture(); };
      LostMouseCapture += delegate(Object s, MouseEventArgs e) { mouseDragging = false; };

      MeasureStrings();

      // Polls limitsChanged every 250 ms, batching any number of limit changes into one re-measure
      // and redraw.
      DispatcherTimer timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(250);
      timer.Tick += new EventHandler(timer_Tick);
      timer.Start();
    }

    /// <summary>
    /// The splitter's offset is its negated position, so OffsetAt later subtracts the splitter
    /// position from values past it; for example a splitter at 30 makes the value 45 label as 15.
    /// </summary>
    internal void AddAxisSplitter(double position, DateTime time, String description, bool onlyAMarker) {
      Splitters.Add(new AxisSplitter(position, -position, time, description, onlyAMarker));
      InvalidateVisual();
    }

    private void timer_Tick(Object sender, EventArgs e) {
      if (limitsChanged) {
        MeasureStrings();
        InvalidateVisual();
        limitsChanged = false;
      }
    }

    /// <summary>
    /// Measures the widest expected label to decide how many labels fit. In number mode the longer
    /// of Min and Max is measured, again whenever the limits change.
    /// </summary>
    private void MeasureStrings() {
      // Both modes use 12-point Courier, matching the labels drawn in OnRender. In time mode the
      // fixed pattern text itself is measured, not a formatted time.
      FormattedText labelText = null;
      if (ShowTime) {
        labelText = new FormattedText("HH:mm:ss.fff", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Courier"), 12, Brushes.Black);
      } else {
        // Example: Min -12.5 and Max 100 give "-12.50" and "100.00", both six characters; on such
        // a tie the Max text is measured.
        string minText = Min.ToString("0.00");
        string maxText = Max.ToString("0.00");
        labelText = new FormattedText(minText.Length > maxText.Length ? minText : maxText, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Courier"), 12, Brushes.Black);
      }
      stringSize = new Size(labelText.Width, labelText.Height);
    }

    /// <summary>
    /// A wheel notch of 120 units becomes 120 / 8 / 15 = 1 tick, and each tick multiplies the range
    /// by 1.25 when scrolling up or divides it by 1.25 when scrolling down. Deltas under 120 give
    /// zero ticks and leave the range unchanged.
    /// </summary>
    public void VerticalAxis_MouseWheel(Object sender, MouseWheelEventArgs e) {

      int absDelta = Math.Abs(e.Delta / 8);

      int mouseTicks = absDelta / 15;
      double scale = 1;
      double unit = 1.25;
      for (int i = 0; i < mouseTicks; i++) {
        if (e.Delta < 0)
          scale /= unit;
        else
          scale *= unit;
      }

      //Scroll point will always be at the center of visible area
      double prevDiff = this.Max - this.Min;
      // Example: Min 0, Max 100 and one upward tick give diff 125, then Max 0 + 225 / 2 = 112.5
      // and Min 0 + (100 - 125) / 2 = -12.5, keeping the centre at 50. Both lines read the
      // unchanged Min, since only Max is reassigned in between.
      double diff = prevDiff * scale;
      this.Max = this.Min + (prevDiff + diff) / 2;
      this.Min = this.Min + (prevDiff - diff) / 2;

      InvalidateVisual();
    }

    /// <summary>
    /// Shift held alone switches the drag to zooming; any other modifier state, including Shift
    /// with Ctrl, pans.
    /// </summary>
    private void HorizontalAxis_MouseMove(Object sender, MouseEventArgs e) {
      Cursor = Cursors.Hand;
      Point pos = e.GetPosition(this);
      if (mouseDragging) {
        if (Keyboard.Modifiers == ModifierKeys.Shift) ShiftDragging(pos, previousPos);
        else Dragging(pos, previousPos);
        InvalidateVisual();
      }
      previousPos = pos;
    }

    /// <summary>
    /// Pans by the mouse movement as a fraction of the rendered width times the range, with both
    /// limits moving opposite to the mouse. Example: width 500, range 0 to 100, a 50 pixel move
    /// right shifts both limits by 10, to -10 and 90.
    /// </summary>
    private void Dragging(Point pos, Point previousPos) {
      double diff = Max - Min;
      Max = Max - ((pos.X - previousPos.X) / this.RenderSize.Width*diff);
      Min = Min - ((pos.X - previousPos.X) / this.RenderSize.Width*diff);
    }

    /// <summary>
    /// Each move step rescales the range about its centre: by 0.9 when moving right, by 1.1 when
    /// moving left or not moving horizontally. It uses the same centre-keeping arithmetic as the
    /// wheel handler.
    /// </summary>
    private void ShiftDragging(Point pos, Point previousPos) {
      double scale = 1;
      if (pos.X > previousPos.X) scale = (0.9);
      else scale = (1.1);
      double prevDiff = this.Max - this.Min;
      double diff = prevDiff * scale;
      this.Max = this.Min + (prevDiff + diff) / 2;
      this.Min = this.Min + (prevDiff - diff) / 2;
    }

    /// <summary>
    /// Every point of the element is reported as a hit.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
      return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnRender(DrawingContext drawingContext) {
      Size s = RenderSize;
      base.OnRender(drawingContext);
      // The clip keeps the labels placed before Min and near the edges from drawing outside the
      // element.
      drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, s.Width, s.Height)));
      drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, s.Width, s.Height));
      GridLinePositions.Clear();

      double leftOffset, rightOffset;
      rightOffset = rightAxisPanel.RenderSize.Width;
      leftOffset = leftAxisPanel.RenderSize.Width;

      // The side panels' widths are removed from the usable label width; if they leave nothing,
      // the width becomes 0 and no labels are drawn.
      if (s.Width - rightOffset-leftOffset > 0) {
        s.Width -= rightOffset;
        s.Width -= leftOffset;
      } else {
        s.Width = 0;
      }

      // Each label gets its measured width plus 20 pixels of spacing. Example: 600 usable pixels
      // and 60-pixel labels give 600 / 80 = 7 intervals, truncated toward zero.
      int textFits = (int)(s.Width / (stringSize.Width + 20));
      if(textFits > 0) {
        //Left and right edges are exactly half string size away to make markings fit nicely
        if (rightOffset < 1) rightOffset = 10+stringSize.Width/2;
        if (leftOffset < 1) leftOffset = 10 + stringSize.Width / 2;

        double span = Math.Abs(Max - Min);
        // The return value is ignored, so the step stays span/textFits and is not rounded.
        RoundOff(span / textFits);
        double step = (s.Width / textFits);

        // Runs textFits + 2 times, from one interval before Min up to Max. Example: Min 0, Max 100
        // and textFits 4 give values -25, 0, 25, 50, 75 and 100 at leftOffset - step through
        // leftOffset + 4 * step.
        for (int i = -1; i < textFits + 1; i++) {
          // Span is the absolute range, so labels always count upward from Min, even when Min
          // exceeds Max.
          double value = (span * ((float)i / (float)textFits)) + Min;
          double pos = leftOffset + (step * (i));
          // The time and offset come from the nearest splitter at or before the raw value, looked
          // up before the value is rebased.
          DateTime t = DateTimeAt(value);
          value = value + OffsetAt(value);
          FormattedText ft = null;
          if (ShowTime) {
            try {
              // In time mode the rebased value counts seconds after the splitter's time or
              // OriginTime. DateTime.AddSeconds throws when the result leaves the DateTime range,
              // and the catch then falls back to the plain number.
              t = t.AddSeconds(value);
              ft = new FormattedText(t.ToString("HH:mm:ss.ff tt", System.Threading.Thread.CurrentThread.CurrentCulture),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier"), 12, Brushes.Black);
            } catch(Exception) {
              ft = new FormattedText(value.ToString("0.00"), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Courier"), 12, Brushes.Black);
            }
          } else {
            ft = new FormattedText(value.ToString("0.00"), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
              new Typeface("Courier"), 12, Brushes.Black);
          }

          ft.TextAlignment = TextAlignment.Center;
          drawingContext.DrawText(ft, new Point(pos, 5));
          drawingContext.DrawLine(tickPen, new Point(pos, 0), new Point(pos, 5));
          GridLinePositions.Add(pos - leftOffset);
        }
      }
      drawingContext.Pop();
    }

    /// <summary>
    /// Rounds to the nearest multiple of 10: 47 gives 50, 44 gives 40, and values below 5 give 0.
    /// </summary>
    private double RoundOff(double value) {
      return (int)(Math.Round(value / 10)) * 10;
    }

    /// <summary>
    /// Picks the non-marker splitter with the greatest position not above pos and returns its
    /// offset, or 0 when none applies. The running best starts at 0, so splitters at negative
    /// positions are never chosen, and on equal positions the later splitter wins. Example:
    /// splitters at 10 and 30 and pos 25 select the one at 10.
    /// </summary>
    private double OffsetAt(double pos) {
      double curClosest = 0;
      int curClosestId = -1;

      //Find the largest offset not that is not larger than the given position
      for (int i = 0; i < Splitters.Count; i++) {
        if (Splitters[i].Position <= pos && Splitters[i].Position >= curClosest && !Splitters[i].IsMarker) {
          curClosest = Splitters[i].Position;
          curClosestId = i;
        }
      }
      if (curClosestId > -1) return Splitters[curClosestId].Offset;
      return 0;
    }

    /// <summary>
    /// Uses the same selection as OffsetAt and returns that splitter's time, or OriginTime when
    /// none applies. OnRender passes both methods the same value, so a label's time and offset come
    /// from the same splitter.
    /// </summary>
    private DateTime DateTimeAt(double pos) {
      double curClosest = 0;
      int curClosestId = -1;
      //Find the largest offset not that is not larger than the given position
      for (int i = 0; i < Splitters.Count; i++) {
        if (Splitters[i].Position <= pos && Splitters[i].Position >= curClosest && !Splitters[i].IsMarker) {
          curClosest = Splitters[i].Position;
          curClosestId = i;
        }
      }
      if (curClosestId > -1) return Splitters[curClosestId].Time;
      return OriginTime;
    }

  }
}
