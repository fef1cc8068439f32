/*
 * Draws a preview of a wobble path: a point advancing along X at Speed while sine oscillations in
 * X and Y are added, and the lagging path a tracking filter would produce from it. OnRender turns
 * the Mode into frequency, phase and amplitude pairs and passes them to DrawCustom. DrawCustom
 * samples the path, runs both axes through PT6 low-pass filters with time constant TrackingError,
 * and writes the results back into the Resulting* properties. It then draws the raw and filtered
 * curves, colouring the filtered one by whether the amplitude kept is high enough, and adds a
 * scale bar. Every input property triggers a redraw, so each change recomputes all of this.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.SPICE3.Utils.SignalProcessing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using GlmSharp;
using System;
using System.Globalization;

namespace OBNELIN.Marker.GUI.Plugin.Controls
{
    /// <summary>
    /// Canvas whose drawing is done entirely in OnRender; children and layout logic of Canvas are
    /// not used by the code here.
    /// </summary>
    class WobbleCanvas : Canvas, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects how the generic X/Y inputs are mapped to per-axis frequency, phase and
        /// amplitude; None draws nothing.
        /// </summary>
        public WobbleMode Mode
        {
            get => (WobbleMode)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register(nameof(Mode), typeof(WobbleMode), typeof(WobbleCanvas), new PropertyMetadata(WobbleMode.None, OnPropertyChanged));

        public double AmplitudeX
        {
            get => (double)GetValue(AmplitudeXProperty);
            set => SetValue(AmplitudeXProperty, value);
        }
        public static readonly DependencyProperty AmplitudeXProperty =
            DependencyProperty.Register(nameof(AmplitudeX), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(1d, OnPropertyChanged));

        public double AmplitudeY
        {
            get => (double)GetValue(AmplitudeYProperty);
            set => SetValue(AmplitudeYProperty, value);
        }
        public static readonly DependencyProperty AmplitudeYProperty =
            DependencyProperty.Register(nameof(AmplitudeY), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(1d, OnPropertyChanged));

        public double FrequencyX
        {
            get => (double)GetValue(FrequencyXProperty);
            set => SetValue(FrequencyXProperty, value);
        }
        public static readonly DependencyProperty FrequencyXProperty =
            DependencyProperty.Register(nameof(FrequencyX), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0.003d, OnPropertyChanged));

        public double FrequencyY
        {
            get => (double)GetValue(FrequencyYProperty);
            set => SetValue(FrequencyYProperty, value);
        }
        public static readonly DependencyProperty FrequencyYProperty =
            DependencyProperty.Register(nameof(FrequencyY), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0.001d, OnPropertyChanged));

        /// <summary>
        /// Used directly as the sine phase argument only in Custom mode and, for the Y axis, in Gap
        /// mode; other modes use fixed phases.
        /// </summary>
        public double PhaseX
        {
            get => (double)GetValue(PhaseXProperty);
            set => SetValue(PhaseXProperty, value);
        }
        public static readonly DependencyProperty PhaseXProperty =
            DependencyProperty.Register(nameof(PhaseX), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0d, OnPropertyChanged));

        public double PhaseY
        {
            get => (double)GetValue(PhaseYProperty);
            set => SetValue(PhaseYProperty, value);
        }
        public static readonly DependencyProperty PhaseYProperty =
            DependencyProperty.Register(nameof(PhaseY), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(90d, OnPropertyChanged));

        public double Speed
        {
            get => (double)GetValue(SpeedProperty);
            set => SetValue(SpeedProperty, value);
        }
        public static readonly DependencyProperty SpeedProperty =
            DependencyProperty.Register(nameof(Speed), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(1d, OnPropertyChanged));

        /// <summary>
        /// Time constant of both PT6 filters, in the same time unit as the sample spacing; filtered
        /// curves are only drawn when it is at least 1.
        /// </summary>
        public double TrackingError
        {
            get => (double)GetValue(TrackingErrorProperty);
            set => SetValue(TrackingErrorProperty, value);
        }
        public static readonly DependencyProperty TrackingErrorProperty =
            DependencyProperty.Register(nameof(TrackingError), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0d, OnPropertyChanged));

        /// <summary>
        /// Amplitude the tracking side is expected to reach on X; divided by AmplitudeX to get the
        /// factor that drives the good/bad colouring.
        /// </summary>
        public double ResultingAmplitudeX
        {
            get => (double)GetValue(ResultingAmplitudeXProperty);
            set => SetValue(ResultingAmplitudeXProperty, value);
        }
        public static readonly DependencyProperty ResultingAmplitudeXProperty =
            DependencyProperty.Register(nameof(ResultingAmplitudeX), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0d, OnPropertyChanged));

        public double ResultingAmplitudeY
        {
            get => (double)GetValue(ResultingAmplitudeYProperty);
            set => SetValue(ResultingAmplitudeYProperty, value);
        }
        public static readonly DependencyProperty ResultingAmplitudeYProperty =
            DependencyProperty.Register(nameof(ResultingAmplitudeY), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0d, OnPropertyChanged));

        /// <summary>
        /// Written by DrawCustom during rendering; registered without the redraw callback, so
        /// setting it inside OnRender does not invalidate the visual again.
        /// </summary>
        public double ResultingAmplitudeFactor
        {
            get => (double)GetValue(ResultingAmplitudeFactorProperty);
            set => SetValue(ResultingAmplitudeFactorProperty, value);
        }
        public static readonly DependencyProperty ResultingAmplitudeFactorProperty =
            DependencyProperty.Register(nameof(ResultingAmplitudeFactor), typeof(double), typeof(WobbleCanvas), new PropertyMetadata(1d));

        /// <summary>
        /// True when the smaller resulting/commanded amplitude ratio exceeds 0.7 in absolute value;
        /// selects green or red filtered pens.
        /// </summary>
        public bool ResultingAmplitudeOK
        {
            get => (bool)GetValue(ResultingAmplitudeOKProperty);
            set => SetValue(ResultingAmplitudeOKProperty, value);
        }
        public static readonly DependencyProperty ResultingAmplitudeOKProperty =
            DependencyProperty.Register(nameof(ResultingAmplitudeOK), typeof(bool), typeof(WobbleCanvas), new PropertyMetadata(true));

        public string ResultingSpeedToolTip
        {
            get => (string)GetValue(ResultingSpeedToolTipProperty);
            set => SetValue(ResultingSpeedToolTipProperty, value);
        }
        public static readonly DependencyProperty ResultingSpeedToolTipProperty =
            DependencyProperty.Register(nameof(ResultingSpeedToolTip), typeof(string), typeof(WobbleCanvas), new PropertyMetadata(""));

        /// <summary>
        /// Mean of the minimum and maximum filtered path speed over the last sampled period, or 0
        /// when too few samples exist.
        /// </summary>
        public double ResultingSpeed
        {
            get => (double)GetValue(ResultingSpeedProperty);
            set => SetValue(ResultingSpeedProperty, value);
        }
        public static readonly DependencyProperty ResultingSpeedProperty =
            DependencyProperty.Register("ResultingSpeedProperty", typeof(double), typeof(WobbleCanvas), new PropertyMetadata(0d));

        /// <summary>
        /// Raised manually for ResultingSpeed after each computation, in addition to the dependency
        /// property notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Main path pens: the darker variants draw the first period after time zero, the Loop2
        /// variants everything after it.
        /// </summary>
        private readonly Pen _pen;
        private readonly Pen _penLoop2;
        private readonly Pen _penFilteredGood;
        private readonly Pen _penLoop2FilteredGood;
        private readonly Pen _penFilteredBad;
        private readonly Pen _penLoop2FilteredBad;
        private readonly Pen _legendPen;
        private readonly Brush _legendBoxBrush;
        /// <summary>
        /// Lower bound for a usable pixels-per-unit scale; candidates at or below it, such as the X
        /// candidate when frequency.x is 0 in Gap mode, are discarded.
        /// </summary>
        private const double _delta = 1e-09;

        /// <summary>
        /// Pens and brushes are created once and frozen so they cannot be modified afterwards and
        /// can be reused for every render.
        /// </summary>
        public WobbleCanvas()
        {
            _pen = new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 1.5);
            _pen.Freeze();

            _penLoop2 = new Pen(new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)), 1.5);
            _penLoop2.Freeze();

            _penFilteredGood = new Pen(new SolidColorBrush(Color.FromArgb(255, 0, 150, 0)), 1.5);
            _penFilteredGood.Freeze();

            _penLoop2FilteredGood = new Pen(new SolidColorBrush(Color.FromArgb(255, 70, 180, 70)), 1.5);
            _penLoop2FilteredGood.Freeze();

            _penFilteredBad = new Pen(new SolidColorBrush(Color.FromArgb(255, 200, 0, 0)), 1.5);
            _penFilteredBad.Freeze();

            _penLoop2FilteredBad = new Pen(new SolidColorBrush(Color.FromArgb(255, 220, 70, 70)), 1.5);
            _penLoop2FilteredBad.Freeze();

            _legendPen = new Pen(Brushes.Black, 0.5);
            _legendPen.Freeze();

            _legendBoxBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
            _legendBoxBrush.Freeze();

            // Snaps drawing to device pixels so the thin 0.5 and 1.5 wide lines stay sharp.
            UseLayoutRounding = true;
        }

        /// <summary>
        /// Each case builds (x, y) pairs of frequency, phase, amplitude and resulting amplitude for
        /// DrawCustom. The fixed phases are in radians because DrawCustom feeds them straight into
        /// Math.Sin.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            switch (Mode)
            {
                // Returns before base.OnRender, so the canvas background is not rendered in this
                // mode; the default branch behaves the same.
                case WobbleMode.None:
                    return;
                // Both axes share FrequencyX with a quarter-period offset; the Y amplitude reuses
                // AmplitudeX as its absolute value, so one amplitude drives the whole circle.
                case WobbleMode.Circle:
                    DrawCustom(dc, new dvec2(FrequencyX, FrequencyX), new dvec2(0, Math.PI / 2), new dvec2(AmplitudeX, Math.Abs(AmplitudeX)), new dvec2(ResultingAmplitudeX, Math.Abs(ResultingAmplitudeX)));
                    break;
                // Y runs at twice the X frequency, giving a figure-eight-like loop when combined
                // with forward motion.
                case WobbleMode.LinePhase:
                    DrawCustom(dc, new dvec2(FrequencyX, 2 * FrequencyX), new dvec2(Math.PI / 2, 0), new dvec2(AmplitudeX, AmplitudeY), new dvec2(ResultingAmplitudeX, ResultingAmplitudeY));
                    break;
                // X runs at twice the Y frequency with a half-period phase on X.
                case WobbleMode.LinePhase2X:
                    DrawCustom(dc, new dvec2(2 * FrequencyX, FrequencyX), new dvec2(Math.PI, 0), new dvec2(AmplitudeX, AmplitudeY), new dvec2(ResultingAmplitudeX, ResultingAmplitudeY));
                    break;
                case WobbleMode.Custom:
                    DrawCustom(dc, new dvec2(FrequencyX, FrequencyY), new dvec2(PhaseX, PhaseY), new dvec2(AmplitudeX, AmplitudeY), new dvec2(ResultingAmplitudeX, ResultingAmplitudeY));
                    break;
                // The X components are all zero, so only Y oscillates; the zero/zero ratio on X
                // becomes NaN and is ignored by DrawCustom.
                case WobbleMode.Gap:
                    DrawCustom(dc, new dvec2(0, FrequencyX), new dvec2(0, PhaseX), new dvec2(0, AmplitudeX), new dvec2(0, ResultingAmplitudeX));
                    break;
                // Like Circle, but with independent X and Y amplitudes, which gives an ellipse.
                case WobbleMode.Circle2:
                    DrawCustom(dc, new dvec2(FrequencyX, FrequencyX), new dvec2(0, Math.PI / 2), new dvec2(AmplitudeX, AmplitudeY), new dvec2(ResultingAmplitudeX, ResultingAmplitudeY));
                    break;
                default:
                    return;
            }
            base.OnRender(dc);
        }

        /// <summary>
        /// Shared callback of the input properties; casting guards against being called for another
        /// DependencyObject type.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as WobbleCanvas)?.InvalidateVisual();

        /// <summary>
        /// Samples the path, filters it, updates the Resulting* outputs and draws. It returns early
        /// without drawing when the amplitude ratio is undefined, no usable scale exists or too few
        /// samples were produced.
        /// </summary>
        private void DrawCustom(DrawingContext dc, dvec2 frequency, dvec2 phase, dvec2 amplitude, dvec2 resultingAmplitude)
        {
            var width = ActualWidth;
            var height = ActualHeight;

            // Component-wise ratio; an axis with amplitude and resulting amplitude both 0 yields
            // NaN, so drawing is skipped only when both axes are like that.
            dvec2 ratio = resultingAmplitude / amplitude;
            if (ratio.All(double.IsNaN))
                return;

            // The worse axis decides; e.g. amplitude (1, 1) and resulting (0.8, 0.5) give ratio
            // (0.8, 0.5), factor 0.5, so ResultingAmplitudeOK becomes false and red pens are used.
            ResultingAmplitudeFactor = ratio.Where(x => !double.IsNaN(x)).Min();
            ResultingAmplitudeOK = Math.Abs(ResultingAmplitudeFactor) > 0.7;

            var factor = 0.6;
            // X candidate fits two periods of forward travel (2·Speed/frequency.x) into the width;
            // Y candidate makes the resulting Y amplitude fill 60% of half the height. Example:
            // width 400, Speed 1, frequency.x 0.003 gives 0.6; height 200, resulting Y amplitude 1
            // gives 60.
            var minScales = new dvec2(Math.Abs(width / Speed * frequency.x / 2), Math.Abs(height / 2 / resultingAmplitude.y * factor));

            List<double> validScales = minScales.Where(i => i > _delta).ToList();
            if (validScales.Count == 0)
                return;

            // Taking the smallest remaining candidate keeps both constraints satisfied; in the
            // example above the scale is 0.6.
            var scale = validScales.Min();

            // Vertical centre line expressed in model units, since every point is multiplied by
            // scale only when drawn.
            var middle = height / scale / 2.0 + 1;

            var maxFrequency = Math.Max(Math.Abs(frequency.x), Math.Abs(frequency.y));

            // 40 samples per period of the faster axis; e.g. maxFrequency 0.003 gives timeRes of
            // about 8.33 time units.
            var resolution = 40;
            var timeRes = 1 / (resolution * maxFrequency);
            // Two periods of the faster axis are sampled at negative time so the filters settle
            // before time zero, where drawing starts.
            var loopEdgeInSteps = 2 * resolution;

            var collection = new List<Point>();
            var collectionReference = new List<double>();
            // Sampling stops once the raw X passes 50 pixels beyond the right edge, or after 10000
            // samples at most.
            var maxX = (width + 50) / scale;
            for (int i = -loopEdgeInSteps; i < 10000; i++)
            {
                var time = i * timeRes;
                // Forward travel plus the X oscillation.
                var x = time * Speed + (amplitude.x * Math.Sin(2 * Math.PI * frequency.x * time + phase.x));
                // Subtracted from the centre because screen Y grows downward, so a positive sine
                // moves the point up.
                var y = middle - (amplitude.y * Math.Sin(2 * Math.PI * frequency.y * time + phase.y));
                collection.Add(new Point(x, y));
                collectionReference.Add(time * Speed);
                if (x > maxX)
                    break;
            }

            // At least the warm-up samples plus two more are needed for the speed and drawing
            // steps that follow.
            if (collection.Count < loopEdgeInSteps + 2)
                return;

            var sampleFreq = 1 / timeRes;

            var pt61 = new PT6 { SampleFrequency = sampleFreq, Tau = TrackingError };
            var pt62 = new PT6 { SampleFrequency = sampleFreq, Tau = TrackingError };
            // Each filter starts at the first sample and receives only the rest, so filtered index
            // k corresponds to raw index k + 1.
            pt61.Reset(collection[0].X);
            pt62.Reset(collection[0].Y);

            var collectionFilteredX = pt61.Filter(collection.Select(item => item.X).Skip(1)).ToArray();
            var collectionFilteredY = pt62.Filter(collection.Select(item => item.Y).Skip(1)).ToArray();

            // Needs more than two periods of filtered samples so that the last 40 steps, one
            // period, can be measured.
            if (collectionFilteredX.Length > 2 * resolution)
            {
                var singleSpeeds = new double[resolution];
                for (int i = 0; i < resolution; i++)
                {
                    // Walks backwards from the last filtered sample; index - 1 stays valid because
                    // the length exceeds 80.
                    var index = collectionFilteredX.Length - i - 1;
                    var deltaX = (collectionFilteredX[index] - collectionFilteredX[index - 1]);
                    var deltaY = (collectionFilteredY[index] - collectionFilteredY[index - 1]);
                    singleSpeeds[i] = deltaX * deltaX + deltaY * deltaY;
                }

                // Squared step lengths are compared first and the root taken only for the
                // extremes, then divided by the sample spacing to give distance per time unit.
                var minSpeed = Math.Sqrt(singleSpeeds.Min()) / timeRes;
                var maxSpeed = Math.Sqrt(singleSpeeds.Max()) / timeRes;
                ResultingSpeedToolTip = $"{GUIResources.ResultingTrajectorySpeed}: {minSpeed:f3} - {maxSpeed:f3} m/s.";
                ResultingSpeed = (minSpeed + maxSpeed) / 2.0;
            }
            else
            {
                ResultingSpeedToolTip = "";
                ResultingSpeed = 0;
            }
            // Notifies INotifyPropertyChanged listeners of the new speed in addition to the
            // dependency property.
            RaisePropertyChanged(nameof(ResultingSpeed));
            Pen filteredPen = ResultingAmplitudeOK ? _penFilteredGood : _penFilteredBad;
            Pen loop2FilteredPen = ResultingAmplitudeOK ? _penLoop2FilteredGood : _penLoop2FilteredBad;

            // Number of samples covered by the filter time constant; the filtered curve is read
            // this many samples ahead to line it up with the raw curve.
            var steps = (int)(TrackingError / timeRes);
            // Left origin for both curves: the smallest filtered X after warm-up and shift, moved
            // 20 pixels left. The Math.Min clamp keeps at least one element so Min does not run on
            // an empty sequence.
            var minX = collectionFilteredX.Skip(Math.Min(loopEdgeInSteps + steps, collectionFilteredX.Length - 1)).Min() - 20.0 / scale;

            var collectionFiltered = new Point[collectionFilteredX.Length];
            for (int i = 0; i < collectionFilteredX.Length; i++)
                collectionFiltered[i] = new Point(collectionFilteredX[i], collectionFilteredY[i]);

            Point? jitterPoint = null;
            Point? filteredPoint = null;

            // Starts at the sample for time zero, skipping the warm-up; the first period uses the
            // darker pens, later periods the Loop2 pens.
            for (var i = loopEdgeInSteps; i < collection.Count; i++)
            {
                var newPoint = collection[i];
                var scaledPoint = new Point((newPoint.X - minX) * scale, newPoint.Y * scale);
                if (jitterPoint != null)
                {
                    var jitterPen = i < resolution + loopEdgeInSteps ? _pen : _penLoop2;
                    dc.DrawLine(jitterPen, jitterPoint.Value, scaledPoint);
                }
                jitterPoint = scaledPoint;

                // Draws the filtered curve only for TrackingError of at least 1; the bounds check
                // keeps i - 1 + steps inside the filtered array.
                if (!(TrackingError < 1) && i != 0 && i + steps < collectionFiltered.Length)
                {
                    // The - 1 undoes the one-sample offset from skipping the first sample before
                    // filtering; + steps compensates the filter lag.
                    newPoint = collectionFiltered[i - 1 + steps];
                    scaledPoint = new Point((newPoint.X - minX) * scale, newPoint.Y * scale);
                    if (filteredPoint != null)
                    {
                        var penFiltered = i < resolution + loopEdgeInSteps ? filteredPen : loop2FilteredPen;
                        dc.DrawLine(penFiltered, filteredPoint.Value, scaledPoint);
                    }
                    filteredPoint = scaledPoint;
                }
            }

            // Bar length in pixels equals the Y amplitude; dividing by scale again gives back
            // amplitude.y itself as the labelled value.
            var legendPixels = amplitude.y * scale;
            var legendMicrons = legendPixels / scale;
            // Values of 1000 or more are shown as mm with up to three decimals, e.g. 1500 becomes
            // "1.5 mm"; smaller ones as whole µm.
            var legendText = legendMicrons >= 1000 ? $"{legendMicrons / 1000.0:0.###} mm" : $"{legendMicrons:0} µm";
            var formattedText = new FormattedText(
                legendText,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                10,
                Brushes.Black,
                null,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Text width is truncated to whole pixels and padded by 4.5 pixels; the bar sits
            // directly left of the text.
            var textWidth = (int)formattedText.Width + 4.5;
            var boxWidth = textWidth + legendPixels + 3;
            // Semi-transparent 13-pixel-high box in the bottom-right corner behind the bar and
            // label.
            dc.DrawRectangle(_legendBoxBrush, null, new Rect(width - boxWidth, height - 11, boxWidth, 13));
            dc.DrawLine(_legendPen, new Point(width - textWidth - legendPixels, height - 2.5), new Point(width - textWidth - legendPixels, height - 8.5));
            dc.DrawLine(_legendPen, new Point(width - textWidth, height - 2.5), new Point(width - textWidth - legendPixels, height - 2.5));
            dc.DrawLine(_legendPen, new Point(width - textWidth, height - 2.5), new Point(width - textWidth, height - 8.5));
            dc.DrawText(formattedText, new Point(width - textWidth + 2, height - 11));
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed; DrawCustom passes the
        /// name explicitly.
        /// </summary>
        void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
