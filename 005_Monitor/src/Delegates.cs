namespace Monitor {
  /// <summary>Raised by an axis when its Min or Max is set.</summary>
  internal delegate void AxisValuesChangedHandler(double min, double max);

  /// <summary>Raised by a line when the limits of its vertical axis change.</summary>
  internal delegate void LineAxisValuesChangedHandler(Line line, double min, double max);

  /// <summary>Raised by a line when its X range grows, so the chart's scrollbar follows it.</summary>
  internal delegate void ScrollbarUpdateHandler();
}
