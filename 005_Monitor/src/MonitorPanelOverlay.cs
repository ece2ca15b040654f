using System;
using System.Windows;
using System.Windows.Media;

namespace Monitor {
  /// <summary>
  /// Draws the vertical grid lines, the splitters and the markers over the rendered chart.
  /// </summary>
  internal class MonitorPanelOverlay {

    private Monitor monitor;
    private FrameworkElement surface;
    private Pen gridPen, splitterPen, markerPen;

    public MonitorPanelOverlay(Monitor monitor, FrameworkElement surface) {
      this.monitor = monitor;
      this.surface = surface;
      this.gridPen = new Pen(Brushes.LightGray, 1);
      this.splitterPen = new Pen(Brushes.Black, 1);
      this.markerPen = new Pen(Brushes.Gray, 1);
      this.markerPen.DashStyle = DashStyles.Dash;
    }

    public void Draw(DrawingContext dc) {
      Size s = surface.RenderSize;
      HorizontalAxis xAxis = monitor.XAxis;
      dc.PushClip(new RectangleGeometry(new Rect(0, 0, s.Width, s.Height)));

      // The axis stores its label positions relative to the plot's left edge, which is this
      // surface's left edge.
      foreach (double x in xAxis.GridLinePositions) {
        dc.DrawLine(gridPen, new Point(x, 0), new Point(x, s.Height));
      }

      foreach (AxisSplitter splitter in xAxis.Splitters) {
        double x = (splitter.Position - xAxis.Min) / (xAxis.Max - xAxis.Min) * s.Width;
        dc.DrawLine(splitter.IsMarker ? markerPen : splitterPen, new Point(x, 0), new Point(x, s.Height));
        if (!String.IsNullOrEmpty(splitter.Description)) {
          dc.DrawText(new FormattedText(splitter.Description, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Courier"), 12, Brushes.Black), new Point(x + 2, 2));
        }
      }
      dc.Pop();
    }
  }
}
