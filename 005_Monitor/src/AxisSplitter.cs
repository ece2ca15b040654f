using System;

namespace Monitor {
  /// <summary>
  /// A point on the time axis from which the labels count again, from Offset and Time. A marker
  /// only draws a line with its description.
  /// </summary>
  public class AxisSplitter {

    public double Position { get; private set; }
    public double Offset { get; private set; }
    public DateTime Time { get; private set; }
    public String Description { get; private set; }
    public bool IsMarker { get; private set; }

    internal AxisSplitter(double position, double offset, DateTime time, String description, bool isMarker) {
      Position = position;
      Offset = offset;
      Time = time;
      Description = description;
      IsMarker = isMarker;
    }
  }
}
