using System;
using System.Collections.Generic;
using System.Windows;

namespace Monitor {
  /// <summary>
  /// The native Direct3D 9 line renderer, loaded by RendererDLLLoader and shared by all charts,
  /// which are told apart by chartId. It keeps the points of each chart's lines.
  /// </summary>
  public interface ID3DImageSurface {

    /// <summary>Sets up the chart; IntPtr.Zero means that Direct3D could not be set up.</summary>
    IntPtr Initialize(int chartId);

    /// <summary>The IDirect3DSurface9 to draw into, of the given size; IntPtr.Zero when there is none.</summary>
    IntPtr GetBackBuffer(int chartId, int width, int height);

    void Render(int chartId);
    void SetBackgroundColor(int chartId, byte r, byte g, byte b);
    void SetChartProperties(int chartId, float xMin, float xMax);
    void AddLine(int chartId, uint lineId);
    void RemoveLine(int chartId, uint lineId);
    void SetLineProperties(int chartId, uint lineId, bool visible, float yMin, float yMax, uint argb);

    /// <summary>Points kept per line of the chart, dropping the oldest first.</summary>
    void SetBufferSize(int chartId, uint points);

    void AppendPoint(int chartId, uint lineId, float x, float y);
    void ClearData(int chartId, uint lineId);

    /// <summary>The line's value at x, from the points it holds.</summary>
    double GetValueAt(int chartId, uint lineId, float x);

    /// <summary>Adds the points held for the line to buffer.</summary>
    void GetLineData(int chartId, uint lineId, ref List<Point> buffer);
  }
}
