using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalleZa;
using LiveChartsCore.Painting;

namespace aldaRio {
    /// <summary>
    /// Owns the chart series and time axis; every change to the point collection is made while
    /// holding Sync.
    /// </summary>
    public class DataPlottingViewModel
    {
        private readonly DateTimeAxis _customAxis;
        public ObservableCollection<ISeries> Series { get; set; }
        public Axis[] XAxes { get; set; }
        public Axis[] YAxes { get; set; } = { new Axis() };
        public bool IsReading { get; set; } = false;

        private readonly Random _random = new();
        private ObservableCollection<DateTimePoint> _values = new();
        private int _maxPoints = 250;
        private int _lineThickness;
        public object Sync { get; } = new();

        public DataPlottingViewModel() {
            SetUpSeries();
            _customAxis = new DateTimeAxis(TimeSpan.FromSeconds(1), Formatter) {
                CustomSeparators = GetSeparators(),
                AnimationsSpeed = TimeSpan.FromMilliseconds(0),
                SeparatorsPaint = new SolidColorPaint(SKColors.White.WithAlpha(100))
            };
            XAxes = new Axis[] { _customAxis };
        }

        private void SetUpSeries() {
            Series = new ObservableCollection<ISeries> {
                new LineSeries<DateTimePoint> {
                    Values = _values,
                    Fill = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    LineSmoothness = 0,
                    EasingFunction = null,
                    AnimationsSpeed = new TimeSpan(0, 0, 0, 0, 250)
                }
            };
        }

        /// <summary>
        /// Runs until IsReading is false; the flag is checked only between passes, so stopping
        /// takes effect after the current delay.
        /// </summary>
        public async Task ReadData(ChannelReader<StreamingDataPacket> cr) {
            while (IsReading) {
                await Task.Delay(100);
                // Lock to ensure "_values" is not being modified by another thread.
                lock (Sync) {
                    // Attempt to read from the channel.
                    if (!cr.TryRead(out StreamingDataPacket packet)){
                        // Continuing releases the lock and waits another 100 ms, so at most one
                        // packet is taken per 100 ms: about 10 points a second, making the
                        // 250-point window roughly 25 seconds.
                        continue;
                    }

                    ICollection<ObservablePoint> measuredValues = Series[0].Values as ICollection<ObservablePoint>;
                    // The axis counts seconds back from now, so a point is placed at the time it
                    // arrives; the device time in deltatime is on another clock.
                    var timestamp = DateTime.Now;

                    // The page writes every value as a float, a bool as 0 or 1; use the
                    // InvariantCulture ToDouble method
                    double converted = 0;
                    // Check if it's a numeric type to use standard conversion
                    if (packet.value is IConvertible convertible) {
                        // Values that are not IConvertible are plotted as 0; the invariant
                        // culture makes string values parse the same in every locale.
                        converted = convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    _values.Add(new DateTimePoint(timestamp, converted));

                    // Remove old values if the count exceeds the window (250 unless set).
                    while (_values.Count > _maxPoints) _values.RemoveAt(0);

                    // Update the separators on the custom axis.
                    _customAxis.CustomSeparators = GetSeparators();

                    packet = default;
                } // Unlock
            }

        }

        /// <summary>
        /// Fixes the Y axis between min and max; a null limit is left to the chart.
        /// </summary>
        public void SwitchYAxisScale(double? min, double? max) {
            YAxes[0].MinLimit = min;
            YAxes[0].MaxLimit = max;
        }

        /// <summary>
        /// Sets how many points the X axis shows.
        /// </summary>
        public void SwitchXAxisScale(double points) {
            _maxPoints = (int)points;
        }

        public int LineThickness {
            get => _lineThickness;
            set {
                _lineThickness = value;
                ((LineSeries<DateTimePoint>)Series[0]).Stroke = new SolidColorPaint(SKColors.DodgerBlue, value);
            }
        }

        public void ClearSeries() {
            // Lock to ensure "_values" is not being modified by another thread.
            lock (Sync) {
                // Swapping in a new collection and rebinding the series under Sync keeps the
                // reading loop from adding to the old collection after the chart has switched.
                _values = new ObservableCollection<DateTimePoint>();
                Series[0].Values = _values;
            }
        }

        /// <summary>
        /// Determines the separations of the X axis.
        /// </summary>
        private static double[] GetSeparators() {
            // Separators sit at 10 s ago, 5 s ago and now, in ticks; they are rebuilt after each
            // new point so the grid follows the clock.
            var now = DateTime.Now;

            return new double[]
            {
                now.AddSeconds(-10).Ticks,
                now.AddSeconds(-5).Ticks,
                now.Ticks
            };
        }

        /// <summary>
        /// Rounds to whole seconds, so a point 4.6 s old shows "5s ago", and anything under 1 s
        /// shows "now".
        /// </summary>
        private static string Formatter(DateTime date) {
            var secsAgo = (DateTime.Now - date).TotalSeconds;

            return secsAgo < 1
                ? "now"
                : $"{secsAgo:N0}s ago";
        }
    }
}
