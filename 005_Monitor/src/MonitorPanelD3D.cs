/*
 * Draws the monitor's lines through a native Direct3D renderer shared by all panels, with each
 * panel addressed by its own chartID. The rendered surface is shown as a D3DImage background, and
 * OnRender draws an overlay on top. A 75 ms dispatcher timer syncs the set of lines, drains every
 * line's pending points into the renderer and autoscrolls the X axis. On the composition Rendering
 * event, at most every 75 ms, the panel pushes colours and axis limits, points the D3DImage at the
 * renderer's back buffer, renders and marks the whole image dirty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Monitor {
  class MonitorPanelD3D : Panel, IRenderer
  {
    /// <summary>
    /// Marshal.ThrowExceptionForHR throws the exception matching a failure HRESULT and returns
    /// normally for success codes.
    /// </summary>
    public static class HRESULT {
      [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
      public static void Check(int hr) { Marshal.ThrowExceptionForHR(hr); }
    }
    private D3DImage d3dImage;
    private Size canvasSize;
    private System.Windows.Threading.DispatcherTimer dataTimer;
    private System.Windows.Threading.DispatcherTimer statsTimer;
    private Monitor monitor;
    private MonitorPanelOverlay overlay;
    private TimeSpan lastRender;

    /// <summary>
    /// Each panel takes the next number from a static counter, in construction order.
    /// </summary>
    private int chartID = chartCount++;
    /// <summary>
    /// Starting at construction time means canvasSize stays 0 by 0 for the first 500 ms.
    /// </summary>
    private long lastResize = Environment.TickCount;

    /// <summary>
    /// Loaded once and shared by every panel; an initialization failure sets it back to null, after
    /// which every panel's timer, render and query methods return early.
    /// </summary>
    private static ID3DImageSurface dxRenderer = null;
    private static int chartCount = 0;
    /// <summary>
    /// Zero means no size has been set; lines added later are given the stored size.
    /// </summary>
    private uint pointBufferSize = 0;
    private Dictionary<int, Line> currentLines;
    private bool linesChanged = false;
    private Stopwatch sw = new Stopwatch();
    private bool printStats = false;

    public MonitorPanelD3D(Monitor monitor) {
      Focusable = true;
      this.monitor = monitor;
      SizeChanged += new SizeChangedEventHandler(MonitorPanelD3D_SizeChanged);

      // Only the first panel loads the library; a null result makes the constructor throw
      // FileNotFoundException.
      if (dxRenderer == null) {
        dxRenderer = RendererDLLLoader.LoadDll();
      }

      if (dxRenderer == null) {
        throw new FileNotFoundException();
      }

      d3dImage = new D3DImage();
      Background = new ImageBrush(d3dImage);
      currentLines = new Dictionary<int,Line>();

      // A zero handle means Direct3D setup failed; the user is told, and the constructor returns
      // before the render handler and timer are attached.
      if (dxRenderer.Initialize(chartID) == IntPtr.Zero) {
        MessageBox.Show(Application.Current.MainWindow,
          "Failed to initialize monitoring control." + Environment.NewLine +
          "Monitoring requires Direct3D acceleration."
          , Application.Current.MainWindow.Title, MessageBoxButton.OK);
        dxRenderer = null;
        return;
      }

      // Attached here and again on Loaded; the Loaded handler removes it first, so it is not
      // attached twice.
      System.Windows.Media.CompositionTarget.Rendering += new EventHandler(CompositionTarget_Rendering);

      dataTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
      dataTimer.Tick += new EventHandler(dataTimer_Tick);
      dataTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
      dataTimer.Start();
      // Runs only while the panel is shown, so a removed panel is not kept alive.
      Loaded += delegate(Object s, RoutedEventArgs e) { System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering; System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering; dataTimer.Start(); };
      Unloaded += delegate(Object s, RoutedEventArgs e) { System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering; dataTimer.Stop(); };
    }

    private void MonitorPanelD3D_SizeChanged(object sender, SizeChangedEventArgs e) {
      lastResize = Environment.TickCount;
    }

    /// <summary>
    /// Lines are synced first so the renderer knows every ID before points for it arrive. lastX
    /// ends as the X of the last pending point of the last line that had any, or 0 if none did.
    /// </summary>
    private void dataTimer_Tick(object sender, EventArgs e) {
      if (dxRenderer == null) return;
      UpdateLineChanges();

      float lastX = 0;
      foreach (Line line in monitor.Lines) {
        List<System.Windows.Point> pts = line.GetBufferLocked();
        for (int i = 0; i < pts.Count; i++) {
          lastX = (float)pts[i].X;
          dxRenderer.AppendPoint(chartID, (uint)line.LineID, lastX, (float)pts[i].Y);
        }
        line.ReleaseBuffer();
      }
      //Autoscroll when the last X point added is greater than the current max (latest point) on screen
      if (monitor.EnableAutoscroll) {
        // Keeps the visible width and moves the right edge to the newest X: axis 0 to 10 and lastX
        // 12 give 2 to 12.
        if (lastX > monitor.XAxis.Max) {
          double diff = monitor.XAxis.Max - monitor.XAxis.Min;
          monitor.XAxis.Max = lastX;
          monitor.XAxis.Min = monitor.XAxis.Max - diff;
        }
      }
    }

    private void statsTimer_Tick(object sender, EventArgs e) {
      printStats = true;
    }

    private void CompositionTarget_Rendering(object sender, EventArgs e) {
      if (dxRenderer == null) return;
      // The cast holds because WPF passes RenderingEventArgs with this event.
      RenderingEventArgs renderArgs = (RenderingEventArgs)e;

      //Render at most once every 75ms.
      if ((renderArgs.RenderingTime.TotalMilliseconds) < (lastRender.TotalMilliseconds + 75)) {
        return;
      }

      System.Threading.Monitor.Enter(this);
      if (printStats) sw.Start();
      // During continuous resizing the earlier canvas size is kept until 500 ms pass without a
      // size change.
      if (Environment.TickCount > (lastResize + 500)) {
        canvasSize = new Size(ActualWidth, ActualHeight);
      }

      IntPtr backBuffer;
      // An unavailable front buffer, as after a lost device, skips the frame; the RenderingTime
      // comparison stops a second render for the same frame.
      if (d3dImage.IsFrontBufferAvailable && lastRender != (renderArgs.RenderingTime)) {
        backBuffer = IntPtr.Zero;
        dxRenderer.SetBackgroundColor(chartID, monitor.BackgroundColor.R, monitor.BackgroundColor.G, monitor.BackgroundColor.B);
        backBuffer = dxRenderer.GetBackBuffer(chartID, (int)canvasSize.Width, (int)canvasSize.Height);
        // A zero back buffer leaves lastRender unchanged, so the next Rendering event tries again
        // without waiting 75 ms.
        if (backBuffer != IntPtr.Zero) {
          // D3DImage requires SetBackBuffer and AddDirtyRect to run between Lock and Unlock.
          d3dImage.Lock();

          if (linesChanged) {
            UpdateLineChanges();
            linesChanged = false;
          }

          UpdateLineData();

          d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer);

          dxRenderer.Render(chartID);

          d3dImage.AddDirtyRect(new Int32Rect(0, 0, d3dImage.PixelWidth, d3dImage.PixelHeight));

          d3dImage.Unlock();
          //We're done rendering, save this render
          lastRender = (renderArgs.RenderingTime);
        }
      }
      System.Threading.Monitor.Exit(this);
      return;
    }

    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
      return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnRender(DrawingContext dc) {
      base.OnRender(dc);

      overlay.Draw(dc);
    }

    /// <summary>
    /// Reconciles the renderer with monitor.Lines by LineID: new lines are added and given the
    /// stored buffer size, and lines no longer present are removed.
    /// </summary>
    private void UpdateLineChanges() {
      if (dxRenderer == null) return;
      //Add the necessary lines
      foreach (Line line in monitor.Lines) {
        if (!currentLines.ContainsKey(line.LineID)) {
          dxRenderer.AddLine(chartID, (uint)line.LineID);
          currentLines.Add(line.LineID, line);
          if (pointBufferSize != 0) {
            dxRenderer.SetBufferSize(chartID, pointBufferSize);
          }
        }
      }
      //Remove the necessary lines
      List<int> remove_lines = new List<int>();
      foreach (Line line in currentLines.Values) {
        if (!monitor.Lines.Contains(line)) {
          dxRenderer.RemoveLine(chartID, (uint)line.LineID);
          remove_lines.Add(line.LineID);
        }
      }
      for (int i = 0; i < remove_lines.Count; i++) {
        currentLines.Remove(remove_lines[i]);
      }
    }

    private void UpdateLineData() {
      if (dxRenderer == null) return;

      foreach (Line line in monitor.Lines) {
        if (line.IsDataClearRequested()) {
          dxRenderer.ClearData(chartID, (uint)line.LineID);
          line.DataClearDone();
        }

        // Packs the colour as ARGB: A 255, R 0, G 128, B 255 gives 0xFF0080FF.
        uint color = (uint)((line.Color.A << 24) | (line.Color.R << 16) | (line.Color.G << 8) | (line.Color.B));
        // Visibility, vertical limits and colour are resent for every line on each render, so
        // changes take effect on the next frame without extra notification.
        dxRenderer.SetLineProperties(chartID, (uint)line.LineID, line.Visible
          , (float)line.Axis.Min, (float)line.Axis.Max
          , color);
      }
      dxRenderer.SetChartProperties(chartID, (float)(monitor.XAxis.Min), (float)(monitor.XAxis.Max));
    }

    #region IRenderer Members
    public FrameworkElement GetFrameworkElement() {
      return this;
    }
    public void SetMonitor(Monitor monitor) {
      this.monitor = monitor;
    }
    public void SetOverlay(MonitorPanelOverlay mpo) {
      this.overlay = mpo;
    }
    public void LinesChanged() {
      linesChanged = true;
    }
    public double GetValueAt(Line line, double position) {
      // -1 is returned when no renderer is available.
      if (dxRenderer == null) return -1;
      return dxRenderer.GetValueAt(chartID, (uint)line.LineID, (float)(position));
    }
    public void Invalidate() {
      InvalidateVisual();
    }
    public List<Point> GetLineData(Line line) {
      if (dxRenderer == null) return new List<Point>();
      List<Point> buffer = new List<Point>();
      // The renderer fills the list passed by reference.
      dxRenderer.GetLineData(chartID, (uint)line.LineID, ref buffer);
      return buffer;
    }
    public void SetBufferSize(long points) {
      if (dxRenderer == null) return;
      // Kept for lines added later; values above uint.MaxValue wrap in the unchecked cast.
      pointBufferSize = (uint)points;
      dxRenderer.SetBufferSize(chartID, (uint)points);
    }
    #endregion
  }
}
