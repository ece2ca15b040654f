using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Monitor {
  /// <summary>
  /// Chart control: the renderer's surface between the left and right panels of vertical axes, one
  /// axis per line, with the shared time axis and a scrollbar below. The renderer takes the lines'
  /// points on its data timer and scrolls the time axis when EnableAutoscroll is set.
  /// </summary>
  public class Monitor : Grid {

    private List<Line> lines = new List<Line>();
    private StackPanel leftAxisPanel, rightAxisPanel;
    private ScrollBar scrollBar;
    private IRenderer renderer;

    // Set by axis and line changes, which may come from the thread that appends data; the timer
    // applies them on the UI thread.
    private volatile Boolean changed = false;

    public ReadOnlyCollection<Line> Lines { get; private set; }
    public HorizontalAxis XAxis { get; private set; }
    public bool EnableAutoscroll { get; set; }
    public Color BackgroundColor { get; set; }

    /// <summary>
    /// Throws FileNotFoundException when the renderer cannot be loaded.
    /// </summary>
    public Monitor() {
      Lines = lines.AsReadOnly();
      EnableAutoscroll = true;
      BackgroundColor = Colors.White;

      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions[0].Width = GridLength.Auto;
      ColumnDefinitions[2].Width = GridLength.Auto;
      RowDefinitions.Add(new RowDefinition());
      RowDefinitions.Add(new RowDefinition());
      RowDefinitions.Add(new RowDefinition());
      RowDefinitions[1].Height = GridLength.Auto;
      RowDefinitions[2].Height = GridLength.Auto;

      leftAxisPanel = new StackPanel();
      leftAxisPanel.Orientation = Orientation.Horizontal;
      rightAxisPanel = new StackPanel();
      rightAxisPanel.Orientation = Orientation.Horizontal;
      SetColumn(rightAxisPanel, 2);
      Children.Add(leftAxisPanel);
      Children.Add(rightAxisPanel);

      renderer = new MonitorPanelD3D(this);
      renderer.SetOverlay(new MonitorPanelOverlay(this, renderer.GetFrameworkElement()));
      SetColumn(renderer.GetFrameworkElement(), 1);
      Children.Add(renderer.GetFrameworkElement());

      // The time axis runs under the axis panels too; it leaves their widths out of its labels.
      XAxis = new HorizontalAxis(leftAxisPanel, rightAxisPanel);
      XAxis.AxisValuesChanged += delegate(double min, double max) { changed = true; };
      SetRow(XAxis, 1);
      SetColumnSpan(XAxis, 3);
      Children.Add(XAxis);

      scrollBar = new ScrollBar();
      scrollBar.Orientation = Orientation.Horizontal;
      scrollBar.Scroll += new ScrollEventHandler(scrollBar_Scroll);
      SetRow(scrollBar, 2);
      SetColumn(scrollBar, 1);
      Children.Add(scrollBar);

      DispatcherTimer timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(250);
      timer.Tick += new EventHandler(timer_Tick);
      timer.Start();
    }

    #region Lines and splitters
    /// <summary>
    /// Adds a line and puts its vertical axis, a new one if it has none, in the left or right panel.
    /// </summary>
    public void AddLine(Line line, bool rightSide) {
      if (line.Axis == null) line.Axis = new VerticalAxis();
      if (rightSide) rightAxisPanel.Children.Add(line.Axis);
      else leftAxisPanel.Children.Add(line.Axis);
      line.ScrollbarUpdate += new ScrollbarUpdateHandler(line_ScrollbarUpdate);
      line.LineMinMaxLimitsChanged += new LineAxisValuesChangedHandler(line_LineMinMaxLimitsChanged);
      lines.Add(line);
      renderer.LinesChanged();
      changed = true;
    }

    public void RemoveLine(Line line) {
      if (!lines.Remove(line)) return;
      leftAxisPanel.Children.Remove(line.Axis);
      rightAxisPanel.Children.Remove(line.Axis);
      line.ScrollbarUpdate -= new ScrollbarUpdateHandler(line_ScrollbarUpdate);
      line.LineMinMaxLimitsChanged -= new LineAxisValuesChangedHandler(line_LineMinMaxLimitsChanged);
      renderer.LinesChanged();
      changed = true;
    }

    /// <summary>
    /// Adds a splitter at an X position: the time axis labels after it count again from zero and
    /// from the given time. A marker only draws a line with its description.
    /// </summary>
    public AxisSplitter AddAxisSplitter(double position, DateTime time, String description, bool onlyAMarker) {
      XAxis.AddAxisSplitter(position, time, description, onlyAMarker);
      renderer.Invalidate();
      return XAxis.Splitters[XAxis.Splitters.Count - 1];
    }

    public void RemoveAxisSplitter(AxisSplitter splitter) {
      XAxis.Splitters.Remove(splitter);
      XAxis.InvalidateVisual();
      renderer.Invalidate();
    }
    #endregion

    #region Renderer data
    /// <summary>The line's value at an X position, read from the points the renderer holds.</summary>
    public double GetValueAt(Line line, double position) {
      return renderer.GetValueAt(line, position);
    }

    public List<Point> GetLineData(Line line) {
      return renderer.GetLineData(line);
    }

    /// <summary>How many points the renderer keeps per line; older points are dropped.</summary>
    public void SetBufferSize(long points) {
      renderer.SetBufferSize(points);
    }
    #endregion

    private void line_ScrollbarUpdate() {
      changed = true;
    }

    private void line_LineMinMaxLimitsChanged(Line line, double min, double max) {
      changed = true;
    }

    private void timer_Tick(Object sender, EventArgs e) {
      if (changed) {
        changed = false;
        UpdateScrollbar();
        renderer.Invalidate();
      }
    }

    /// <summary>
    /// The scrollbar spans the X range of all lines and of the visible range; its thumb is the
    /// visible range.
    /// </summary>
    private void UpdateScrollbar() {
      double smallest = XAxis.Min, largest = XAxis.Max;
      foreach (Line line in lines) {
        // A line without data has NaN limits, which never compare as smaller or larger.
        if (line.SmallestX < smallest) smallest = line.SmallestX;
        if (line.LargestX > largest) largest = line.LargestX;
      }
      double diff = XAxis.Max - XAxis.Min;
      scrollBar.Minimum = smallest;
      scrollBar.Maximum = largest - diff;
      scrollBar.ViewportSize = diff;
      scrollBar.Value = XAxis.Min;
    }

    private void scrollBar_Scroll(Object sender, ScrollEventArgs e) {
      double diff = XAxis.Max - XAxis.Min;
      XAxis.Min = e.NewValue;
      XAxis.Max = e.NewValue + diff;
    }
  }
}
