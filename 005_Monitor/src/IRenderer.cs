using System;
using System.Collections.Generic;
using System.Windows;

namespace Monitor {
  /// <summary>
  /// The surface that draws a Monitor's lines; MonitorPanelD3D implements it over the native
  /// renderer.
  /// </summary>
  internal interface IRenderer {
    FrameworkElement GetFrameworkElement();
    void SetMonitor(Monitor monitor);
    void SetOverlay(MonitorPanelOverlay mpo);

    /// <summary>Lines were added to or removed from the monitor.</summary>
    void LinesChanged();

    /// <summary>The line's value at an X position, read from the points the renderer holds.</summary>
    double GetValueAt(Line line, double position);

    /// <summary>Redraws the overlay.</summary>
    void Invalidate();

    /// <summary>The points the renderer holds for the line.</summary>
    List<Point> GetLineData(Line line);

    /// <summary>How many points the renderer keeps per line; older points are dropped.</summary>
    void SetBufferSize(long points);
  }
}
