/*
 * Keeps windows on a visible screen using the current screen work areas, a remembered position and
 * work area, and the primary work area as a fallback. EnsureOnScreen reads the remembered
 * placement and collects work areas in WPF units. It checks whether the remembered area still
 * matches a connected screen, picks a target, and moves the window between suppression.Acquire and
 * Release. The pure helpers do the geometry: a 2-unit match tolerance, a 48-by-48 visibility test,
 * nearest screen by center and clamping.
 */
#pragma warning disable
using NLog;
using MainWindowPlacement;
using TickTiming;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;

namespace WindowPositioning {
    internal static class WindowPlacement {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Visibility needs an overlap with a single work area at least this wide and this high;
        /// overlaps with two screens are not added together.
        /// </summary>
        private const double MinimumVisiblePixels = 48;
        /// <summary>
        /// Per-field slack in AreNearlyEqual: left, top, width and height may each differ by up to
        /// 2 units.
        /// </summary>
        private const double EnsureOnScreenTolerance = 2;
        private const int AttemptsPerLaunch = 3;
        private const double OriginOffsetPx = 16;
        /// <summary>
        /// Extra leftward shift for a toast when the screen's bounds are taller than its working
        /// area.
        /// </summary>
        private const double LegacyMarginPx = 180;

        /// <summary>
        /// Returns the top-left corner that keeps a window of this size inside workArea. For
        /// example, area 0,0 1920x1040 and size 800x600 turn (1500, -20) into (1120, 0). A window
        /// larger than the area has maxX below Left, so its left or top edge is pinned to the area.
        /// NaN falls back to the area's left or top.
        /// </summary>
        private static Point ClampToWorkArea(Point point, Rect workArea, Size size) {
            var maxX = workArea.Right - size.Width;
            var maxY = workArea.Bottom - size.Height;

            var x = double.IsNaN(point.X) || double.IsNaN(maxX)
                ? workArea.Left
                : Math.Max(workArea.Left, Math.Min(point.X, maxX));
            var y = double.IsNaN(point.Y) || double.IsNaN(maxY)
                ? workArea.Top
                : Math.Max(workArea.Top, Math.Min(point.Y, maxY));

            return new Point(x, y);
        }

        /// <summary>
        /// Compares squared center-to-center distances. Areas with no positive size are skipped,
        /// and that includes Rect.Empty. Fallback is returned when nothing qualifies.
        /// </summary>
        private static Rect FindNearestWorkArea(Rect rect, IReadOnlyList<Rect> workAreas, Rect fallback) {
            var anchorX = rect.Left + rect.Width / 2;
            var anchorY = rect.Top + rect.Height / 2;

            var nearest = fallback;
            var nearestDistance = double.PositiveInfinity;

            foreach (var workArea in workAreas) {
                if (workArea.Width <= 0 || workArea.Height <= 0)
                    continue;

                var dx = workArea.Left + workArea.Width / 2 - anchorX;
                var dy = workArea.Top + workArea.Height / 2 - anchorY;
                var distance = dx * dx + dy * dy;
                // The negated test also skips a NaN distance, and on a tie it keeps the earlier
                // area.
                if (!(distance < nearestDistance))
                    continue;

                nearestDistance = distance;
                nearest = workArea;
            }

            return nearest;
        }

        /// <summary>
        /// WPF reports the width of a window that never received an explicit width as NaN.
        /// </summary>
        internal static double FirstNotNaN(double value, double fallback) =>
            double.IsNaN(value) ? fallback : value;

        /// <summary>
        /// A remembered value wins even when it is NaN; value, with its own NaN fallback, applies
        /// only when nothing is remembered.
        /// </summary>
        internal static double NullableOrFallback(double? remembered, double value, double fallback) {
            if (remembered is not double rememberedValue)
                return FirstNotNaN(value, fallback);
            return rememberedValue;
        }

        /// <summary>
        /// A missing overlap gives Rect.Empty, and its negative-infinity size fails the test. A
        /// null list counts as no screens.
        /// </summary>
        internal static bool HasSufficientOverlap(Rect rect, IReadOnlyList<Rect> workAreas) {
            if (workAreas == null)
                return false;

            foreach (var workArea in workAreas) {
                var intersection = Rect.Intersect(workArea, rect);
                if (intersection.Width >= MinimumVisiblePixels
                    && intersection.Height >= MinimumVisiblePixels)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With no usable areas, FindNearestWorkArea returns fallback and the window is clamped
        /// into it.
        /// </summary>
        internal static Point ClampIntoView(Rect rect, IReadOnlyList<Rect> workAreas, Rect fallback) {
            var areas = workAreas ?? Array.Empty<Rect>();
            if (HasSufficientOverlap(rect, areas))
                return rect.Location;

            var nearest = FindNearestWorkArea(rect, areas, fallback);
            return ClampToWorkArea(rect.Location, nearest, rect.Size);
        }

        private static bool IsUsableArea(Rect workArea) => IsFinite(workArea) && workArea.Width > 0 && workArea.Height > 0;

        /// <summary>
        /// Maps one axis from the remembered work area into a new area that starts at screenStart
        /// and has size workSize. The window keeps its gap to the nearer edge. It is centered when
        /// the two gaps differ by 2 units or less, or when the smaller gap exceeds the spare room.
        /// Example: remembered 0..1920, window at 100 width 800, new area at 1920 width 1280. The
        /// gaps are 100 and 1020 and the spare room is 480, so the result is 2020.
        /// </summary>
        private static double RelocateAxis(double promisedStart, double promisedWidth, double workStart,
                double workWidth, double screenStart, double workSize) {
            var leadStart = promisedStart - workStart;
            var leadEnd = workStart + workWidth - (promisedStart + promisedWidth);
            var spareSize = workSize - promisedWidth;
            var smallest = Math.Min(leadStart, leadEnd);

            if (Math.Abs(leadStart - leadEnd) <= 2.0 || smallest > spareSize)
                return screenStart + spareSize / 2;

            // Right-gap example: a window at 1000 width 800 in 0..1920 has leadEnd 120. In an area
            // at 1920 width 1280 it lands at 1920+1280-800-120 = 2280.
            return leadStart <= leadEnd ? screenStart + leadStart : screenStart + workSize - promisedWidth - leadEnd;
        }

        /// <summary>
        /// Re-expresses a window's offsets within the remembered work area in terms of
        /// another work area, and clamps the result to it.
        /// </summary>
        internal static Point TranslateBetweenAreas(Rect windowBounds, Rect remembered, Rect workArea) {
            // Without a finite, non-empty remembered area there are no offsets to carry over, so
            // the window is only clamped.
            if (!IsUsableArea(remembered))
                return ClampToWorkArea(windowBounds.Location, workArea, windowBounds.Size);

            var left = RelocateAxis(windowBounds.Left, windowBounds.Width, remembered.Left,
                remembered.Width, workArea.Left, workArea.Width);
            var top = RelocateAxis(windowBounds.Top, windowBounds.Height, remembered.Top,
                remembered.Height, workArea.Top, workArea.Height);

            // This clamp catches what RelocateAxis leaves outside the area, such as a window
            // larger than the area.
            return ClampToWorkArea(new Point(left, top), workArea, windowBounds.Size);
        }

        /// <summary>
        /// Rect.Empty fails this test because its size is infinite.
        /// </summary>
        internal static bool IsFinite(Rect rect) =>
            !double.IsNaN(rect.Left) && !double.IsNaN(rect.Top) &&
            !double.IsNaN(rect.Width) && !double.IsNaN(rect.Height) &&
            !double.IsInfinity(rect.Left) && !double.IsInfinity(rect.Top) &&
            !double.IsInfinity(rect.Width) && !double.IsInfinity(rect.Height);

        internal static bool MatchesAnyScreen(Rect rect, IReadOnlyList<Rect> workAreas) {
            if (!IsFinite(rect))
                return false;

            foreach (var workArea in workAreas ?? Array.Empty<Rect>()) {
                if (AreNearlyEqual(workArea, rect))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts when nothing was matched, when the work area is still a connected screen, or
        /// once attempt reaches AttemptsPerLaunch.
        /// </summary>
        internal static bool ShouldAcceptPlacement(bool matched, Rect workArea,
                IReadOnlyList<Rect> workAreas, int attempt) =>
            !matched || MatchesAnyScreen(workArea, workAreas) || attempt >= AttemptsPerLaunch;

        internal static bool AreNearlyEqual(Rect a, Rect b) =>
            Math.Abs(a.Left - b.Left) <= EnsureOnScreenTolerance &&
            Math.Abs(a.Top - b.Top) <= EnsureOnScreenTolerance &&
            Math.Abs(a.Width - b.Width) <= EnsureOnScreenTolerance &&
            Math.Abs(a.Height - b.Height) <= EnsureOnScreenTolerance;

        /// <summary>
        /// Checks in this order. First, if the remembered area is still a screen, the remembered
        /// location is clamped into that screen, even if the window is visible elsewhere. Next, the
        /// current position is kept if enough of the window is visible. Next, a usable remembered
        /// area has its offsets translated into the screen nearest the window. Last, the window is
        /// clamped into view.
        /// </summary>
        internal static Point ChooseRepositionTarget(
                Rect windowBounds,
                Rect rememberedBounds,
                Rect remembered,
                IReadOnlyList<Rect> workAreas,
                Rect fallbackArea) {
            var areas = workAreas ?? Array.Empty<Rect>();

            if (MatchesAnyScreen(remembered, areas)) {
                // MatchesAnyScreen just succeeded with the same test, so this loop always returns
                // and reports which area matched.
                foreach (var workArea in areas) {
                    if (AreNearlyEqual(workArea, remembered))
                        return ClampToWorkArea(rememberedBounds.Location, workArea,
                            rememberedBounds.Size);
                }
            }

            if (HasSufficientOverlap(windowBounds, areas))
                return windowBounds.Location;

            if (IsUsableArea(remembered)) {
                var nearest = FindNearestWorkArea(windowBounds, areas, fallbackArea);
                return TranslateBetweenAreas(rememberedBounds, remembered, nearest);
            }

            return ClampIntoView(windowBounds, areas, fallbackArea);
        }

        /// <summary>
        /// Areas that only touch rect have zero intersection area and do not count. Ties keep the
        /// earlier area. With no real overlap the nearest area by center is used, and a null list
        /// returns fallback.
        /// </summary>
        internal static Rect FindLargestOverlappingScreen(Rect rect, IReadOnlyList<Rect> workAreas, Rect fallback) {
            if (workAreas == null)
                return fallback;

            var best = fallback;
            double bestArea = 0;
            foreach (var workArea in workAreas) {
                var intersection = Rect.Intersect(workArea, rect);
                if (intersection.IsEmpty)
                    continue;

                var area = intersection.Width * intersection.Height;
                if (!(area > bestArea))
                    continue;

                bestArea = area;
                best = workArea;
            }

            return bestArea > 0 ? best : FindNearestWorkArea(rect, workAreas, fallback);
        }

        /// <summary>
        /// Picks a corner from how the working area differs from the screen bounds. It uses
        /// top-right when the working area starts lower, bottom-left when it starts further right,
        /// bottom-right shifted left when it is shorter, and bottom-right otherwise. Example:
        /// workArea 0,0 1920x1040 and size 360x100 give right 1544 and bottom 924.
        /// </summary>
        internal static Point ComputeToastPosition(Rect workArea, Rect screenBounds, Rect screenWorkingArea,
            Size size) {
            var right = workArea.Right - size.Width - OriginOffsetPx;
            var bottom = workArea.Bottom - size.Height - OriginOffsetPx;

            Point point;
            if (screenWorkingArea.Top > screenBounds.Top)
                point = new Point(right, workArea.Top + OriginOffsetPx);
            else if (screenWorkingArea.Left > screenBounds.Left)
                point = new Point(workArea.Left + OriginOffsetPx, bottom);
            else if (screenBounds.Height > screenWorkingArea.Height)
                point = new Point(right - LegacyMarginPx, bottom);
            else
                point = new Point(right, bottom);

            // The clamp catches a point pushed outside the area, such as the 180-unit shift on a
            // narrow area.
            return ClampToWorkArea(point, workArea, size);
        }

        /// <summary>
        /// Exceptions after the guards are caught and logged as warnings, so callers do not see
        /// them.
        /// </summary>
        internal static void EnsureOnScreen(Window window, MainWindowPlacementTracker tracker, TickCounter suppression) {
            if (window == null)
                return;

            if (tracker == null || suppression == null) {
                Log.Warn("EnsureOnScreen skipped: layout cache or suppression state not supplied");
                return;
            }

            try {
                // The composition target supplies the device-to-WPF transform needed for the
                // screen areas.
                var target = System.Windows.PresentationSource.FromVisual(window)?.CompositionTarget;
                if (target == null) {
                    Log.Trace("EnsureOnScreen skipped: no presentation source");
                    return;
                }

                var remembered = tracker.TryGetPlacement(out var location, out var workArea, out int attempt);
                // WPF reports NaN for a Left or Top that was never set; with nothing remembered as
                // well, the window is left alone.
                if (!remembered && (double.IsNaN(window.Left) || double.IsNaN(window.Top))) {
                    Log.Trace("EnsureOnScreen skipped: never placed and nothing remembered");
                    return;
                }

                var frame = GetWindowBounds(window);

                var onScreens = GetScreenWorkAreas(target);
                var reliable = remembered && MatchesAnyScreen(workArea, onScreens);

                // The returned count replaces the one from TryGetPlacement and is the one logged.
                attempt = tracker.UpdateMissingAreaLaunches(reliable);

                if (remembered && !reliable)
                    LogUnmatchedWorkArea(suppression, workArea, onScreens, attempt);

                // The remembered location is paired with the current size.
                // SystemParameters.WorkArea, the primary display's work area, is the fallback.
                var position = remembered
                    ? ChooseRepositionTarget(frame, new Rect(location, frame.Size),
                          workArea, onScreens, SystemParameters.WorkArea)
                    : ClampIntoView(frame, onScreens, SystemParameters.WorkArea);

                // Differences under half a unit on both axes are treated as already placed.
                if (Math.Abs(position.X - window.Left) <= 0.5
                    && Math.Abs(position.Y - window.Top) <= 0.5) {
                    Log.Trace($"EnsureOnScreen skipped: already within epsilon at " +
                        $"({window.Left}, {window.Top})");
                    return;
                }

                Log.Info($"Main window moving from ({window.Left}, {window.Top}) " +
                    $"to ({position.X}, {position.Y}), size {frame.Width}x{frame.Height}, " +
                    $"screens {onScreens.Count}, remembered={remembered}");

                // Release sits in finally, so it runs even if setting Left or Top throws.
                suppression.Acquire();
                try {
                    window.Left = position.X;
                    window.Top = position.Y;
                }
                finally {
                    suppression.Release();
                }
            }
            catch (Exception ex) {
                Log.Warn(ex, "Failed to keep the main window on screen");
            }
        }

        /// <summary>
        /// The rectangle a window is placed from. Its measured <c>ActualWidth</c> and
        /// <c>ActualHeight</c> are the fallback for the <c>NaN</c> a window that never
        /// received an explicit size reports as its width and height.
        /// </summary>
        internal static Rect GetWindowBounds(Window window) {
            var width = WindowPlacement.FirstNotNaN(window.Width, window.ActualWidth);
            var height = WindowPlacement.FirstNotNaN(window.Height, window.ActualHeight);
            return new Rect(window.Left, window.Top, width, height);
        }

        /// <summary>
        /// Every screen's working area, in the same coordinate space as the window's
        /// position. <c>Screen.WorkingArea</c> reports device pixels, so it is transformed
        /// back through the presentation source.
        /// </summary>
        internal static List<Rect> GetScreenWorkAreas(CompositionTarget target) {
            var fromDevice = target.TransformFromDevice;
            var workAreas = new List<Rect>();

            foreach (var screen in Screen.AllScreens) {
                var workingArea = screen.WorkingArea;
                // WorkingArea is in device pixels; TransformFromDevice maps it to WPF units, so at
                // 144 DPI a 2880-pixel width becomes 1920.
                workAreas.Add(Rect.Transform(
                    new Rect(workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height),
                    fromDevice));
            }

            return workAreas;
        }

        /// <summary>
        /// Reports a remembered work area that matched nothing.
        /// </summary>
        internal static void LogUnmatchedWorkArea(
                TickCounter suppression,
                Rect workArea,
                List<Rect> onScreens,
                int attempt) {
            // The warning is written only when TryClaim succeeds; otherwise the unmatched area is
            // logged at trace level.
            if (!suppression.TryClaim()) {
                Log.Trace($"Remembered work area {workArea} still unmatched, launch {attempt}");
                return;
            }

            Log.Warn($"Remembered work area {workArea} matches none of " +
                $"{onScreens.Count} connected: {string.Join(", ", onScreens)}. " +
                $"Launch {attempt} of {AttemptsPerLaunch} before it is relearned.");
        }

        /// <summary>
        /// Queues <paramref name="reposition"/> on the window's dispatcher; it runs only
        /// once the window is loaded.
        /// </summary>
        /// <param name="onCompleted">
        /// Invoked after the queued work, whether or not the reposition ran.
        /// </param>
        internal static void QueueReposition(Window window, Action reposition, Action onCompleted = null) {
            try {
                // Only queues the work. If queueing throws, the catch below logs it and
                // onCompleted never runs.
                window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => {
                        try {
                            Log.Trace($"Display settings changed for {window.GetType().Name}, " +
                                $"loaded={window.IsLoaded}, visible={window.IsVisible}");

                            // An unloaded window skips the reposition, but onCompleted still runs
                            // from the finally.
                            if (!window.IsLoaded)
                                return;

                            reposition();
                        }
                        catch (Exception ex) {
                            Log.Warn(ex, "Display-change reposition failed");
                        }
                        finally {
                            // A throwing callback is logged here so it does not escape onto the
                            // dispatcher.
                            try {
                                onCompleted?.Invoke();
                            }
                            catch (Exception ex) {
                                Log.Warn(ex, "Display-change completion callback failed");
                            }
                        }
                    }));
            }
            catch (Exception ex) {
                Log.Warn(ex, "Failed to queue display-change reposition");
            }
        }
    }
}
