/*
 * Holds one plotted series. Appended points collect in a buffer that a renderer drains under a
 * lock, while the line tracks its X extent and Y extremes; with Autoscale on, it stretches its
 * vertical axis to fit new values. The drain must call GetBufferLocked and then ReleaseBuffer on
 * the same thread, since the pair enters and exits the buffer's monitor and ReleaseBuffer empties
 * it. ClearData only raises a flag, which the renderer reads with IsDataClearRequested and
 * acknowledges with DataClearDone.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Threading;

namespace Monitor {
  public class Line {
 
    public int LineID {get; private set;}

    /// <summary>
    /// Holds only points not yet drained, since ReleaseBuffer empties it after each drain.
    /// </summary>
    private List<Point> samplebuffer;

    private VerticalAxis axis;
    public bool Autoscale {get; set;}
    /// <summary>
    /// NaN until the first point and again after ClearData; the append methods test for this.
    /// </summary>
    public double SmallestX { get; private set; }
    public double LargestX { get; private set; }
    public String PrintSymbol {get; set;}
    private bool clearData = false;

    internal event LineAxisValuesChangedHandler LineMinMaxLimitsChanged;
    internal event ScrollbarUpdateHandler ScrollbarUpdate;

    /// <summary>
    /// Moves the AxisValuesChanged subscription from the old axis to the new one and copies the
    /// line colour to it. Appending with Autoscale on reads Axis, so an axis must be set before
    /// data arrives.
    /// </summary>
    public VerticalAxis Axis {
      get { return axis; }
      set {
        if (axis != null) axis.AxisValuesChanged -= axis_AxisValuesChanged;
        axis = value; axis.BackgroundColor = Color;
        axis.AxisValuesChanged += new AxisValuesChangedHandler(axis_AxisValuesChanged);
      }
    }

    private Color color = Colors.Pink;
    public Color Color {
      get { return color; }
      set { color = value; if (Axis != null) Axis.BackgroundColor = value; }
    }

    private bool visible = true;
    public bool Visible {
      get { return visible; }
      set {
        visible = value;
        if (Axis != null) {
          if (visible) Axis.Visibility = Visibility.Visible;
          else Axis.Visibility = Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// IDs follow construction order across all lines.
    /// </summary>
    private static int nextLineID = 0; //static to increment automatically for each instance.
    private int count = 0;

    public Line() {
      LineID = nextLineID++;
      samplebuffer = new List<Point>();
      Autoscale = true;
      SmallestX = Double.NaN;
      LargestX = Double.NaN;
    }

    /// <summary>Appends a set of data to the buffer in one call. Can be more efficient than multiple calls
    /// to AppendData() but will raise the scrollbar update only once at the end instead of after each point.</summary>
    public void AppendMultiplePoints(IList<Point> points) {
      // The whole batch is added under one lock, so a drain sees either none or all of it.
      System.Threading.Monitor.Enter(samplebuffer);
      try {
        foreach (Point p in points) {
          count++;
          samplebuffer.Add(p);
          if (Autoscale) {
            double diff = Axis.Max - Axis.Min;
            // Autoscale stretches past the new extreme by 5% of the current range: axis 0 to 100
            // and y 120 give Max 125.
            if (p.Y > Axis.Max) Axis.Max = p.Y + diff * 0.05;
            if (p.Y < Axis.Min) Axis.Min = p.Y - diff * 0.05;
          }
          if (!smallestValue.HasValue || p.Y < smallestValue.Value)
            smallestValue = p.Y;
          if (!largestValue.HasValue || p.Y > largestValue.Value)
            largestValue = p.Y;
          if (Double.IsNaN(LargestX) || LargestX < p.X)
            LargestX = p.X;
          if (Double.IsNaN(SmallestX) || SmallestX > p.X)
            SmallestX = p.X;
        }
      } finally {
        System.Threading.Monitor.Exit(samplebuffer);
      }
      // Raised once per call, even when the batch extended nothing or was empty.
      if (ScrollbarUpdate != null) ScrollbarUpdate();
    }

    /// <summary>Appends a data point to the end of the buffer.</summary>
    public void AppendData(double x, double y) {
      count++;

      // Only the Add is locked; the statistics below are updated outside the lock.
      System.Threading.Monitor.Enter(samplebuffer);
      samplebuffer.Add(new Point(x, y));
      System.Threading.Monitor.Exit(samplebuffer);

      if (Autoscale) {
        double diff = Axis.Max - Axis.Min;
        if (y > Axis.Max) Axis.Max = y + diff * 0.05;
        if (y < Axis.Min) Axis.Min = y - diff * 0.05;
      }

      if (!smallestValue.HasValue || y < smallestValue.Value) smallestValue = y;
      if (!largestValue.HasValue || y > largestValue.Value) largestValue = y;

      // The scrollbar update fires only when the point extends the largest X.
      if (Double.IsNaN(LargestX) || LargestX < x) {
        LargestX = x;
        if (ScrollbarUpdate != null) ScrollbarUpdate();
      }
      if (Double.IsNaN(SmallestX) || SmallestX > x) SmallestX = x;
    }

    /// <summary>Clears all data from the buffer.</summary>
    public void ClearData() {
      // The renderer's stored points are cleared later, when it sees this flag; the extremes reset
      // here at once.
      clearData = true;
      smallestValue = null;
      largestValue = null;
      SmallestX = Double.NaN;
      LargestX = Double.NaN;
    }

    private double? largestValue = null;
    private double? smallestValue = null;

    /// <summary>Autoscales the vertical axis to contain all data currently in the buffer.</summary>
    public void ScaleToFit() {
      // The margin is 5% of the current axis range, not of the data range. Example: data from 10
      // to 50 on an axis of 0 to 100 gives Min 5 and Max 55. Does nothing before the first point
      // or after ClearData.
      if (smallestValue.HasValue && largestValue.HasValue) {
        double diff = Axis.Max - Axis.Min;
        Axis.Min = smallestValue.Value - diff * 0.05;
        Axis.Max = largestValue.Value + diff * 0.05;
      }
    }

    internal bool IsDataClearRequested() {
      return clearData;
    }

    internal void DataClearDone() {
      clearData = false;
    }

    /// <summary>
    /// Returns with the monitor held; the caller must call ReleaseBuffer afterwards on the same
    /// thread, or appends on other threads block.
    /// </summary>
    internal List<Point> GetBufferLocked() {
      System.Threading.Monitor.Enter(samplebuffer);
      return samplebuffer;
    }

    /// <summary>
    /// Clearing happens while the lock is still held, so no point can be appended between the read
    /// and the clear.
    /// </summary>
    internal void ReleaseBuffer() {
      samplebuffer.Clear(); //This includes just drawn samples
      System.Threading.Monitor.Exit(samplebuffer);
    }

    private void axis_AxisValuesChanged(double min, double max) {
      if (LineMinMaxLimitsChanged != null) LineMinMaxLimitsChanged(this, min, max);
    }
  }
}
