using System;
using System.Windows;

using Newtonsoft.Json;

using NLog;

using DorlaTor.Core;
using DorlaTor.Core.Storage;
using DorlaTor.WindowLayout;

namespace MainWindowPlacement
{
    /// <summary>
    /// Remembers the main window position between launches, together with the work area it
    /// was on. The stored position is read once, on first use; a read that fails is tried
    /// again on later use until it has failed three times in a row.
    /// </summary>
    internal class MainWindowPlacementTracker
    {
        /// <summary>
        /// Upper bound applied to the stored missing-area count when it is read back, so a file
        /// value of 7 becomes 3 and a negative one becomes 0.
        /// </summary>
        private const int MaximumLaunchesStoredAreaMissing = 3;

        private static readonly Logger _logger;

        /// <summary>
        /// Guards the recorded placement and the flags below.
        /// </summary>
        private readonly object _stateLock;

        /// <summary>
        /// Serializes the write-back of the position. Acquired before <see cref="_stateLock"/>.
        /// </summary>
        private readonly object _persistLock;

        private readonly IStorage<MainWindowLayout> _storage;

        /// <summary>
        /// The fields from here down to _launchCounted are read and written only under _stateLock.
        /// </summary>
        private Point _position;

        private Rect _workArea;

        private int _launchesStoredAreaMissing;

        /// <summary>
        /// True once a position exists, either read from storage or recorded through SetPlacement;
        /// nothing is persisted while it is false.
        /// </summary>
        private bool _hasPlacement;

        private bool _storedRead;

        private bool _isDirty;

        /// <summary>
        /// Set when reads were given up on; from then on PersistPlacement refuses to write, so an
        /// unread stored position is not overwritten.
        /// </summary>
        private bool _storedReadFailed;

        /// <summary>
        /// Makes UpdateMissingAreaLaunches count at most once per tracker instance, so repeated
        /// calls in one launch do not inflate the count.
        /// </summary>
        private bool _launchCounted;

        /// <summary>
        /// How many successive read attempts have failed; reset whenever one succeeds.
        /// </summary>
        private int _failedReadAttempts;

        static MainWindowPlacementTracker()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }

        internal MainWindowPlacementTracker(IStorage<MainWindowLayout> storage = null)
        {
            _stateLock = new object();
            _persistLock = new object();
            _storage = storage ?? FileStorage<MainWindowLayout>.ForDirectory(
                DorlaTorProcess.GetAppDataDirectory());
        }

        internal bool TryGetPlacement(out Point position, out Rect workArea, out int launchesStoredAreaMissing)
        {
            // The read happens outside _stateLock, so callers may see defaults while a failed read
            // is still being retried.
            readFromSettinsIfNeeded();

            lock (_stateLock)
            {
                position = _position;
                workArea = _workArea;
                launchesStoredAreaMissing = _launchesStoredAreaMissing;
                return _hasPlacement;
            }
        }

        /// <summary>
        /// Once per launch, counts a launch whose stored work area was missing, or resets the
        /// count when it was found; returns the count.
        /// </summary>
        internal int UpdateMissingAreaLaunches(bool storedAreaFound)
        {
            readFromSettinsIfNeeded();

            lock (_stateLock)
            {
                // Without a placement there is nothing to count against, and the flag stays unset
                // so a later call after a placement appears can still count.
                if (!_hasPlacement || _launchCounted)
                {
                    return _launchesStoredAreaMissing;
                }

                _launchCounted = true;

                // A stored count of 2 with the area missing becomes 3; a found area resets it to
                // 0. The increment is not capped here, only on the next read.
                int count = storedAreaFound ? 0 : _launchesStoredAreaMissing + 1;

                if (count != _launchesStoredAreaMissing)
                {
                    _launchesStoredAreaMissing = count;
                    _isDirty = true;
                }

                return _launchesStoredAreaMissing;
            }
        }

        /// <summary>
        /// Records a position and its work area.
        /// </summary>
        internal void SetPlacement(Point position, Rect workArea)
        {
            readFromSettinsIfNeeded();

            lock (_stateLock)
            {
                // Skipping the identical case keeps _isDirty false so PersistPlacement does no
                // needless write; a nonzero missing count still forces a write to reset it.
                if (_hasPlacement && _position == position && _workArea == workArea && _launchesStoredAreaMissing == 0)
                {
                    return;
                }

                _position = position;
                _workArea = workArea;
                _launchesStoredAreaMissing = 0;
                _hasPlacement = true;
                _isDirty = true;
            }
        }

        /// <summary>
        /// A usable stored placement: all of it finite, and the work area non-negative in each
        /// dimension.
        /// </summary>
        private static bool workAreaUsable(MainWindowLayout stored)
        {
            // Callers must have checked HasValue on every field first, since .Value throws on a
            // null.
            return double.IsFinite(stored.Left.Value)
                && double.IsFinite(stored.Top.Value)
                && double.IsFinite(stored.WorkAreaLeft.Value)
                && double.IsFinite(stored.WorkAreaTop.Value)
                && double.IsFinite(stored.WorkAreaWidth.Value)
                && double.IsFinite(stored.WorkAreaHeight.Value)
                && stored.WorkAreaWidth.Value >= 0d
                && stored.WorkAreaHeight.Value >= 0d;
        }

        /// <summary>
        /// Counts a failed read attempt, and reports whether the read should now be given up on.
        /// </summary>
        private bool countFailedRead()
        {
            lock (_stateLock)
            {
                // Returns true on the third consecutive failure; a successful Load resets the
                // count in tryReadStoredPlacement.
                return ++_failedReadAttempts >= 3;
            }
        }

        /// <summary>
        /// Persists the recorded position, when it has changed, for the next launch.
        /// </summary>
        internal void PersistPlacement()
        {
            // _persistLock keeps two persists from writing concurrently; _stateLock is held only
            // for the snapshot and the dirty check, never across the storage write.
            lock (_persistLock)
            {
                Point position;
                Rect workArea;
                int launchesStoredAreaMissing;

                lock (_stateLock)
                {
                    if (!_isDirty || !_hasPlacement)
                    {
                        return;
                    }

                    if (_storedReadFailed)
                    {
                        _logger.Warn(
                            "Not persisting the main window position: the stored one was never read");

                        return;
                    }

                    position = _position;
                    workArea = _workArea;
                    launchesStoredAreaMissing = _launchesStoredAreaMissing;
                }

                try
                {
                    _storage.Save(new MainWindowLayout
                    {
                        Left = position.X,
                        Top = position.Y,
                        WorkAreaLeft = workArea.Left,
                        WorkAreaTop = workArea.Top,
                        WorkAreaWidth = workArea.Width,
                        WorkAreaHeight = workArea.Height,
                        LaunchesStoredAreaMissing = launchesStoredAreaMissing
                    });

                    // Cleared only if nothing changed during the write; a placement set meanwhile
                    // stays dirty and is written on the next persist.
                    lock (_stateLock)
                    {
                        if (_position == position
                            && _workArea == workArea
                            && _launchesStoredAreaMissing == launchesStoredAreaMissing)
                        {
                            _isDirty = false;
                        }
                    }

                    _logger.Info(
                        $"Main window position stored at ({position.X}, {position.Y}) " +
                        $"on work area {workArea}");
                }
                catch (Exception ex)
                {
                    // A failed save leaves _isDirty set, so the next call tries again.
                    _logger.Warn(ex, "Failed to persist the main window position");
                }
            }
        }

        /// <summary>
        /// Reads the stored placement. Returns false only when the read failed and should be
        /// tried again on a later use.
        /// </summary>
        private bool tryReadStoredPlacement(
            out Point position,
            out Rect workArea,
            out int launchesStoredAreaMissing,
            out bool found,
            out bool failed)
        {
            position = default;
            workArea = default;
            launchesStoredAreaMissing = 0;
            found = false;
            failed = false;

            try
            {
                MainWindowLayout stored = _storage.Load();

                // Any successful Load, even one yielding no usable data, ends the retry streak.
                lock (_stateLock)
                {
                    _failedReadAttempts = 0;
                }

                // A missing or partial record is a normal first-launch case: done, with found left
                // false.
                if (stored == null || !stored.Left.HasValue || !stored.Top.HasValue ||
                    !stored.WorkAreaLeft.HasValue || !stored.WorkAreaTop.HasValue ||
                    !stored.WorkAreaWidth.HasValue || !stored.WorkAreaHeight.HasValue)
                {
                    return true;
                }

                if (!workAreaUsable(stored))
                {
                    _logger.Warn(
                        $"Ignoring unusable stored work area at ({stored.Left}, {stored.Top}), " +
                        $"{stored.WorkAreaWidth}x{stored.WorkAreaHeight}");

                    return true;
                }

                position = new Point(stored.Left.Value, stored.Top.Value);
                workArea = new Rect(
                    stored.WorkAreaLeft.Value,
                    stored.WorkAreaTop.Value,
                    stored.WorkAreaWidth.Value,
                    stored.WorkAreaHeight.Value);

                launchesStoredAreaMissing = Math.Clamp(
                    stored.LaunchesStoredAreaMissing ?? 0,
                    0,
                    MaximumLaunchesStoredAreaMissing);

                found = true;

                return true;
            }
            catch (JsonException ex)
            {
                _logger.Warn(ex, "Ignoring the malformed stored main window position");

                return true;
            }
            catch (Exception ex)
            {
                // Other errors, such as I/O failures, are retried on the next use until three in a
                // row have failed.
                failed = true;

                if (!countFailedRead())
                {
                    _logger.Trace(ex, "Failed to read the stored main window position, will retry");

                    return false;
                }

                _logger.Error(
                    ex,
                    "Gave up reading the stored main window position after 3 " +
                    "attempts; it will not be updated for the rest of this session");

                return true;
            }
        }

        /// <summary>
        /// Reads the stored position until a read has found it or has run out of retries; a
        /// placement recorded in the meantime is kept.
        /// </summary>
        private void readFromSettinsIfNeeded()
        {
            // The read itself runs outside the lock, so two threads may both load; the second
            // check below keeps only the first result.
            lock (_stateLock)
            {
                if (_storedRead)
                {
                    return;
                }
            }

            Point position;
            Rect workArea;
            int launchesStoredAreaMissing;
            bool found, failed;

            bool done = tryReadStoredPlacement(
                out position,
                out workArea,
                out launchesStoredAreaMissing,
                out found,
                out failed);

            lock (_stateLock)
            {
                // A read not yet done leaves _storedRead false so the next public call tries
                // again.
                if (_storedRead || !done)
                {
                    return;
                }

                _storedRead = true;
                _storedReadFailed = failed;

                // A placement recorded while the read was in flight is newer than the stored one
                // and wins.
                if (!_hasPlacement)
                {
                    _position = position;
                    _workArea = workArea;
                    _launchesStoredAreaMissing = launchesStoredAreaMissing;
                    _hasPlacement = found;
                }
            }
        }
    }
}
