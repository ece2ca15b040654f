using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Monitor {
  /// <summary>
  /// Y axis of one line, drawn in the line's colour beside the chart. Like HorizontalAxis for X, the
  /// wheel zooms around the centre and dragging pans.
  /// </summary>
  public class VerticalAxis : FrameworkElement {

    private Double min;
    private Double max;
    private Color backgroundColor = Colors.White;

    public double Min {
      get { return min; }
      set {
        min = value;
        // Autoscale may set the limits from the thread that appends data, so the redraw is left to
        // the timer on the UI thread.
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

    public Color BackgroundColor {
      get { return backgroundColor; }
      set { backgroundColor = value; limitsChanged = true; }
    }

    internal event AxisValuesChangedHandler AxisValuesChanged;

    private Boolean limitsChanged = false;
    private Boolean mouseDragging = false;

    private Point previousPos = new Point(0, 0);

    public VerticalAxis() {
      this.MinWidth = 50;
      Max = 100;
      Min = 0;

      MouseWheel += new MouseWheelEventHandler(VerticalAxis_MouseWheel);
      MouseMove += new MouseEventHandler(VerticalAxis_MouseMove);
      MouseDown += delegate(Object s, MouseButtonEventArgs e) { mouseDragging = true; CaptureMouse(); };
      MouseUp += delegate(Object s, MouseButtonEventArgs e) { mouseDragging = false; ReleaseMouseCapture(); };
      LostMouseCapture += delegate(Object s, MouseEventArgs e) { mouseDragging = false; };

      DispatcherTimer timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(250);
      timer.Tick += new EventHandler(timer_Tick);
      // Runs only while the axis is shown, so the axis of a removed line is not kept alive.
      Loaded += delegate(Object s, RoutedEventArgs e) { timer.Start(); };
      Unloaded += delegate(Object s, RoutedEventArgs e) { timer.Stop(); };
    }

    private void timer_Tick(Object sender, EventArgs e) {
      if (limitsChanged) {
        InvalidateVisual();
        limitsChanged = false;
      }
    }

    private void VerticalAxis_MouseWheel(Object sender, MouseWheelEventArgs e) {
      // One step of 1.25 per notch (delta 120): a scroll down zooms in, a scroll up zooms out, and
      // the centre of the range stays where it is.
      double prevDiff = this.Max - this.Min;
      double diff = prevDiff * Math.Pow(1.25, e.Delta / 120);
      this.Max = this.Min + (prevDiff + diff) / 2;
      this.Min = this.Min + (prevDiff - diff) / 2;
      InvalidateVisual();
    }

    private void VerticalAxis_MouseMove(Object sender, MouseEventArgs e) {
      Cursor = Cursors.Hand;
      Point pos = e.GetPosition(this);
      if (mouseDragging) {
        // Y grows downwards: dragging down by the full height shifts the range up by its own span.
        double shift = (pos.Y - previousPos.Y) / this.RenderSize.Height * (Max - Min);
        Max = Max + shift;
        Min = Min + shift;
        InvalidateVisual();
      }
      previousPos = pos;
    }

    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
      return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnRender(DrawingContext drawingContext) {
      Size s = RenderSize;
      base.OnRender(drawingContext);
      drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, s.Width, s.Height)));
      drawingContext.DrawRectangle(new SolidColorBrush(BackgroundColor), null, new Rect(0, 0, s.Width, s.Height));

      // Each label gets its own height plus a 20px gap, and the labels run from Min at the bottom
      // to Max at the top.
      int textFits = (int)(s.Height / (Label(Max).Height + 20));
      for (int i = 0; i <= textFits && textFits > 0; i++) {
        FormattedText ft = Label(Min + (Max - Min) * i / textFits);
        ft.TextAlignment = TextAlignment.Center;
        drawingContext.DrawText(ft, new Point(s.Width / 2, s.Height - s.Height * i / textFits - ft.Height / 2));
      }
      drawingContext.Pop();
    }

    private FormattedText Label(double value) {
      return new FormattedText(value.ToString("0.00"), System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight, new Typeface("Courier"), 12, Brushes.Black);
    }
  }
}
