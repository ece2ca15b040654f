// Stand-in for the native Direct3D 9 renderer behind Monitor.ID3DImageSurface, which cannot be had
// or run here. It draws nothing: GetBackBuffer answers IntPtr.Zero, as there is no Direct3D surface,
// so MonitorPanelD3D skips its render step. It keeps each chart's lines and their points, so that
// GetValueAt and GetLineData answer from the points it was given.
using System;
using System.Collections.Generic;
using System.Windows;
using Monitor;

namespace Renderer {
  public class RendererStandIn : ID3DImageSurface {

    // The points of each line (by line ID) of each chart (by chart ID), and each chart's buffer size.
    private Dictionary<int, Dictionary<uint, List<Point>>> charts = new Dictionary<int, Dictionary<uint, List<Point>>>();
    private Dictionary<int, uint> bufferSizes = new Dictionary<int, uint>();

    public IntPtr Initialize(int chartId) {
      charts[chartId] = new Dictionary<uint, List<Point>>();
      // The handle is the number of charts kept, which is not zero once this one is in.
      return new IntPtr(charts.Count);
    }

    public IntPtr GetBackBuffer(int chartId, int width, int height) {
      return IntPtr.Zero;
    }

    // Drawing calls: nothing is drawn, so there is nothing to keep.
    public void Render(int chartId) { }
    public void SetBackgroundColor(int chartId, byte r, byte g, byte b) { }
    public void SetChartProperties(int chartId, float xMin, float xMax) { }
    public void SetLineProperties(int chartId, uint lineId, bool visible, float yMin, float yMax, uint argb) { }

    public void AddLine(int chartId, uint lineId) {
      charts[chartId][lineId] = new List<Point>();
    }

    public void RemoveLine(int chartId, uint lineId) {
      charts[chartId].Remove(lineId);
    }

    public void SetBufferSize(int chartId, uint points) {
      bufferSizes[chartId] = points;
      foreach (List<Point> line in charts[chartId].Values) Trim(line, points);
    }

    public void AppendPoint(int chartId, uint lineId, float x, float y) {
      List<Point> line = charts[chartId][lineId];
      line.Add(new Point(x, y));
      uint size;
      if (bufferSizes.TryGetValue(chartId, out size)) Trim(line, size);
    }

    public void ClearData(int chartId, uint lineId) {
      charts[chartId][lineId].Clear();
    }

    /// <summary>
    /// Interpolates between the nearest points on either side of x; NaN outside the points held or
    /// for a line the chart does not have.
    /// </summary>
    public double GetValueAt(int chartId, uint lineId, float x) {
      Point? before = null, after = null;
      foreach (Point p in Points(chartId, lineId)) {
        if (p.X <= x && (!before.HasValue || p.X > before.Value.X)) before = p;
        if (p.X >= x && (!after.HasValue || p.X < after.Value.X)) after = p;
      }
      if (!before.HasValue || !after.HasValue) return Double.NaN;
      if (after.Value.X == before.Value.X) return before.Value.Y;
      return before.Value.Y + (after.Value.Y - before.Value.Y) * (x - before.Value.X) / (after.Value.X - before.Value.X);
    }

    public void GetLineData(int chartId, uint lineId, ref List<Point> buffer) {
      buffer.AddRange(Points(chartId, lineId));
    }

    private IEnumerable<Point> Points(int chartId, uint lineId) {
      Dictionary<uint, List<Point>> chart;
      List<Point> line;
      if (charts.TryGetValue(chartId, out chart) && chart.TryGetValue(lineId, out line)) return line;
      return new List<Point>();
    }

    /// <summary>Drops the oldest points past the buffer size; 0 keeps them all.</summary>
    private static void Trim(List<Point> line, uint size) {
      if (size > 0 && line.Count > size) line.RemoveRange(0, line.Count - (int)size);
    }
  }
}
