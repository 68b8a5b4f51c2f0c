/*
 * Drives a small status bar window that changes shape between idle, recording, processing,
 * post-processing, success and error looks. Callers use Show, which runs on the UI thread, stops
 * the previous state's timers and animations, reveals one content container and animates the
 * window toward the size GetTargetSize returns for the state. Success and Error arm a timer that
 * calls Show(Idle) again, and a 180-second timer forces a reset if a result state never ends.
 * Placement depends on an anchor point tied to a dock edge. The edge and anchor are loaded lazily
 * through host callbacks, replaced after a drag or a right-click menu choice, and re-applied on
 * every size change so the bar grows away from its edge.
 */
#nullable enable

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace VALBEREL.Views
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Native style accessors. They are called only in OnSourceInitialized, to add one extended
        /// style flag to the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Interval is rewritten before every Start: 1.5 s for Success and 2 s for Error. The
        /// 2-second value set in the constructor only holds until the first of those.
        /// </summary>
        private readonly DispatcherTimer _returnToIdleTimer;
        /// <summary>
        /// Show starts this timer for Processing, PostProcessing, Success and Error, and every Show
        /// call stops it. It only fires if no state change follows within 180 s.
        /// </summary>
        private readonly DispatcherTimer _fallbackIdleTimer;
        /// <summary>
        /// Kept so StopProcessingAnimation can stop the same controllable storyboard that
        /// StartProcessingAnimation began.
        /// </summary>
        private Storyboard? _spinnerAnimation;
        /// <summary>
        /// Written only in Show and ForceIdleState on the UI thread. UpdateAudioLevel reads it on
        /// the caller's thread before marshalling.
        /// </summary>
        private OverlayState _currentState = OverlayState.Idle;
        private readonly Rectangle[] _waveBars;
        /// <summary>
        /// One smoothed level per bar, in the same order as _waveBars. InitializeWaveform resets
        /// them to zero and UpdateAudioLevel moves them toward a target.
        /// </summary>
        private readonly float[] _barLevels = new float[10];
        private readonly Random _random = new();
        /// <summary>
        /// MinValue means no success has been recorded yet, so an Error is never suppressed before
        /// the first Success or MarkSuccess.
        /// </summary>
        private DateTime _lastSuccessTime = DateTime.MinValue;
        private readonly object _stateLock = new();
        /// <summary>
        /// Incremented under _stateLock on each Show call. It only tags log lines, so the entries
        /// of one transition can be matched up.
        /// </summary>
        private int _stateChangeId = 0;
        /// <summary>
        /// Used to log the gap between transitions and to warn when a different state arrives less
        /// than 50 ms after the previous one.
        /// </summary>
        private DateTime _lastStateChange = DateTime.MinValue;
        /// <summary>
        /// Applied to every bar by InitializeWaveform. Show sets it to white for Recording and to
        /// purple for CommandRecording before that call.
        /// </summary>
        private Color _currentBarColor = WhiteBarColor;
        /// <summary>
        /// Always one of "bottom", "top", "left" or "right" after NormalizeDockEdge. Left and right
        /// turn the bar vertical.
        /// </summary>
        private string _dockEdge = "bottom";

        /// <summary>
        /// Null means CurrentAnchor computes a default point for the edge. The point's meaning
        /// depends on the edge: bottom-centre of the window for "bottom", top-centre for "top",
        /// left-middle for "left" and right-middle for "right".
        /// </summary>
        private (double X, double Y)? _anchor;
        /// <summary>
        /// Makes EnsureAnchorLoaded call the load callbacks once. The constructor sets it back to
        /// false because the callbacks are assigned after construction.
        /// </summary>
        private bool _anchorLoaded;
        /// <summary>
        /// Pointer position relative to the window at the moment of the press. It stays fixed for
        /// the whole drag.
        /// </summary>
        private Point _dragStart;
        private bool _dragging;
        /// <summary>
        /// Becomes true once the pointer passes the system drag threshold. This separates a plain
        /// click from a move.
        /// </summary>
        private bool _dragMoved;

        /// <summary>
        /// Sizes are length along the bar by thickness across it. GetTargetSize swaps them for
        /// vertical edges, so Idle is 40x8 at the bottom and 8x40 on the left.
        /// </summary>
        private const double IdleWidth = 40;
        private const double IdleHeight = 8;
        private const double RecordingWidth = 73;
        private const double ProcessingWidth = 98;
        /// <summary>
        /// PostProcessing length is the label text width plus 50, clamped to 120..300. A 40-wide
        /// text gives 120, 200 gives 250, and 280 gives 300.
        /// </summary>
        private const double PostProcessingMinWidth = 120;
        private const double PostProcessingMaxWidth = 300;
        private const double PostProcessingChromeWidth = 50;
        private const double ActiveHeight = 30;
        /// <summary>
        /// Seconds used for both the width and the height animation in AnimateSize.
        /// </summary>
        private const double AnimationDuration = 0.2;

        /// <summary>
        /// Changed only through SetSticky. When true, ApplyBorderBrush uses the pulsing accent
        /// border instead of the grey default.
        /// </summary>
        private bool _isSticky;
        private static readonly Color WhiteBarColor = Color.FromRgb(255, 255, 255);
        private static readonly Color PurpleBarColor = Color.FromRgb(167, 139, 250);
        private static readonly Color StickyBorderColor = Color.FromRgb(56, 189, 248);
        private static readonly Color DefaultBorderColor = Color.FromRgb(77, 77, 77);

        /// <summary>
        /// Resolved once when the type is first used. Every Log call appends to this same path.
        /// </summary>
        private static readonly string LogFilePath = VALBEREL.Services.SettingsService.GetLogFilePath("VALBEREL_debug.log");

        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended style that keeps the window from becoming the foreground window when it is
        /// clicked, so the window that had focus keeps it.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        // Отступ мини-бара от края рабочей области
        private const double EdgeMargin = 16;

        /// <summary>
        /// Checked on each transition to Idle, in both Show and ForceIdleState. Only a true result
        /// collapses the window; null or false shows the idle bar.
        /// </summary>
        public Func<bool>? ShouldHideWhenIdle { get; set; }

        private static void Log(string message)
        {
            // Every exception from formatting or appending is swallowed, so a logging failure
            // never interrupts a UI code path.
            try
            {
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] OVERLAY: {message}\n";
                VALBEREL.Services.SettingsService.AppendLog(LogFilePath, logMessage);
            }
            catch { }
        }

        /// <summary>
        /// The native handle exists from this point. The style is OR-ed in, so the other extended
        /// bits are kept.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);
        }

        public OverlayWindow()
        {
            InitializeComponent();

            // Array order fixes each bar's index in UpdateAudioLevel, where bars 4 and 5 get the
            // largest share of the level.
            _waveBars = new Rectangle[] { WaveBar1, WaveBar2, WaveBar3, WaveBar4, WaveBar5,
                                          WaveBar6, WaveBar7, WaveBar8, WaveBar9, WaveBar10 };

            _returnToIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _returnToIdleTimer.Tick += (s, e) =>
            {
                Log($"Timer tick: returning from {_currentState} to Idle");
                // Stopping first makes each Start produce exactly one tick.
                _returnToIdleTimer.Stop();
                Show(OverlayState.Idle);
            };

            // Fallback: if overlay stays in result state too long, force simple reset
            _fallbackIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(180) };
            _fallbackIdleTimer.Tick += (s, e) =>
            {
                _fallbackIdleTimer.Stop();
                // If the timer fires during Recording or CommandRecording, nothing is reset, so a
                // long recording is left alone.
                if (_currentState != OverlayState.Idle && _currentState != OverlayState.Recording && _currentState != OverlayState.CommandRecording)
                {
                    Log($"FALLBACK: Forcing return from {_currentState} to Idle (stuck for 180s)");
                    ForceIdleState();
                }
            };

            Log("OverlayWindow initialized");
            // Every size step, including each frame of AnimateSize, re-applies the anchor so the
            // bar stays pinned to its edge.
            SizeChanged += OnSizeChanged;

            // Initial state: Idle (small)
            Width = IdleWidth;
            Height = IdleHeight;
            PositionWindow();
            _anchorLoaded = false; // колбэки Load… задаются после конструктора: сохранённые край и место читаются при первом Show
            UpdateBorderStyle(false);
            Opacity = 1;
            Visibility = Visibility.Visible;
            IdleContainer.Visibility = Visibility.Visible;
        }

        /// <summary>Колбэк загрузки сохранённой позиции мини-бара.</summary>
        public Func<(double X, double Y)?>? LoadCustomAnchor { get; set; }

        /// <summary>Колбэк сохранения новой позиции.</summary>
        public Action<(double X, double Y)?>? SaveCustomAnchor { get; set; }
        public Func<string>? LoadDockEdge { get; set; }
        /// <summary>
        /// Paired with LoadDockEdge. DockMenuItem_Click is the only caller and passes an already
        /// normalised edge.
        /// </summary>
        public Action<string>? SaveDockEdge { get; set; }
        private bool IsVertical => _dockEdge == "left" || _dockEdge == "right";

        /// <summary>
        /// Case-insensitive. For example "Left" becomes "left", while null, empty or "center"
        /// become "bottom".
        /// </summary>
        private static string NormalizeDockEdge(string? edge) => edge?.ToLowerInvariant() switch
        {
            "top" => "top",
            "left" => "left",
            "right" => "right",
            _ => "bottom"
        };

        /// <summary>Ленивая загрузка: при первом позиционировании или Show грузим сохранённые край и позицию через колбэки.</summary>
        private void EnsureAnchorLoaded()
        {
            if (_anchorLoaded) return;
            // The flag is set before the callbacks run, so they are invoked at most once, even
            // when they return nothing usable.
            _anchorLoaded = true;

            _dockEdge = NormalizeDockEdge(LoadDockEdge?.Invoke());
            // The panels are rearranged for the loaded edge before any size or position is
            // computed from it.
            ApplyOrientationLayout();

            var loaded = LoadCustomAnchor?.Invoke();
            // IsAnchorOnScreen keeps points at least 8 units inside the virtual screen, which
            // spans all monitors. For a virtual screen with left -1920 and width 3840, X must lie
            // in -1912..1912. A rejected point leaves _anchor null and is not overwritten in
            // storage.
            if (loaded.HasValue && IsAnchorOnScreen(loaded.Value))
            {
                _anchor = loaded;
                return;
            }

            if (loaded.HasValue)
                Log($"Сохранённое место мини-бара ({loaded.Value.X:F0};{loaded.Value.Y:F0}) вне экранов — ставим по умолчанию");
        }

        /// <summary>Текущий якорь: сохранённый или точка по умолчанию у выбранного края рабочей области.</summary>
        private (double X, double Y) CurrentAnchor()
        {
            EnsureAnchorLoaded();
            if (_anchor.HasValue) return _anchor.Value;

            // Default anchors sit 16 units inside the work area at the middle of the chosen edge.
            // For a 1920x1040 work area at the origin, "bottom" gives (960, 1024).
            var w = SystemParameters.WorkArea;
            return _dockEdge switch
            {
                "top" => (w.Left + w.Width / 2, w.Top + EdgeMargin),
                "left" => (w.Left + EdgeMargin, w.Top + w.Height / 2),
                "right" => (w.Right - EdgeMargin, w.Top + w.Height / 2),
                _ => (w.Left + w.Width / 2, w.Bottom - EdgeMargin)
            };
        }

        // Проверка, что точка лежит в пределах виртуального экрана.
        private static bool IsAnchorOnScreen((double X, double Y) a) =>
            a.X >= SystemParameters.VirtualScreenLeft + 8 &&
            a.X <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 8 &&
            a.Y >= SystemParameters.VirtualScreenTop + 8 &&
            a.Y <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 8;

        /// <summary>
        /// Same as ApplyAnchor, and also triggers the lazy load through CurrentAnchor.
        /// </summary>
        private void PositionWindow()
        {
            ApplyAnchor();
        }

        /// <summary>Ставит окно так, чтобы его текущий якорь совпадал с рабочим якорем.</summary>
        private void ApplyAnchor()
        {
            var (anchorX, anchorY) = CurrentAnchor();
            // ActualWidth is zero before the first layout, so the requested Width is used until
            // then.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            switch (_dockEdge)
            {
                case "top":
                    Left = anchorX - width / 2;
                    Top = anchorY;
                    break;
                case "left":
                    Left = anchorX;
                    Top = anchorY - height / 2;
                    break;
                case "right":
                    Left = anchorX - width;
                    Top = anchorY - height / 2;
                    break;
                // For "bottom" with anchor (960, 1024) and a 40x8 window, this gives Left 940 and
                // Top 1016. A taller window therefore extends upward, centred on the anchor.
                default:
                    Left = anchorX - width / 2;
                    Top = anchorY - height;
                    break;
            }
        }

        /// <summary>Вычисляет якорь на текущем краю по текущим границам окна.</summary>
        private (double X, double Y) ComputeAnchorFromCurrentBounds()
        {
            // Inverse of ApplyAnchor for the same edge, so re-applying the result leaves the
            // window where it is. For "bottom" with Left 500, Top 300 and a 40x8 window, the
            // result is (520, 308).
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            return _dockEdge switch
            {
                "top" => (Left + width / 2, Top),
                "left" => (Left, Top + height / 2),
                "right" => (Left + width, Top + height / 2),
                _ => (Left + width / 2, Top + height)
            };
        }

        /// <summary>Раскладка под край: горизонтальный мини-бар (низ/верх) или вертикальная «дорожка» (левый/правый край).</summary>
        private void ApplyOrientationLayout()
        {
            // Called on each Show, on each edge change and by InitializeWaveform. Bar margins move
            // onto the stacking axis, and every bar is reset to 2x2.
            bool vertical = IsVertical;

            WaveformContainer.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            Thickness barMargin = vertical ? new Thickness(0, 1, 0, 1) : new Thickness(1, 0, 1, 0);
            foreach (var bar in _waveBars)
            {
                bar.Margin = barMargin;
                bar.Width = 2;
                bar.Height = 2;
            }

            ProcessingDots.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            ProcessingDots.Margin = vertical ? new Thickness(0, 1, 0, -1) : new Thickness(1, 0, -1, 0);
            foreach (var child in ProcessingDots.Children)
            {
                if (child is Rectangle dot)
                    dot.Margin = barMargin;
            }

            // Dots and spinner share a grid. Vertically the dots sit above the spinner, each
            // spanning both columns; horizontally they sit side by side in one row.
            if (vertical)
            {
                ProcessingContainer.Margin = new Thickness(0, -2, 0, 0);
                Grid.SetRow(ProcessingDots, 0);
                Grid.SetColumn(ProcessingDots, 0);
                Grid.SetColumnSpan(ProcessingDots, 2);
                Grid.SetRow(SpinnerCanvas, 1);
                Grid.SetColumn(SpinnerCanvas, 0);
                Grid.SetColumnSpan(SpinnerCanvas, 2);
            }
            else
            {
                ProcessingContainer.Margin = new Thickness(-2, 0, 0, 0);
                Grid.SetRow(ProcessingDots, 0);
                Grid.SetColumn(ProcessingDots, 0);
                Grid.SetColumnSpan(ProcessingDots, 1);
                Grid.SetRow(SpinnerCanvas, 0);
                Grid.SetColumn(SpinnerCanvas, 1);
                Grid.SetColumnSpan(SpinnerCanvas, 1);
            }
        }

        /// <summary>Целевые размеры (длина вдоль дорожки и ширина поперёк) для состояния.</summary>
        private (double Length, double Thickness) GetTargetSize(OverlayState state)
        {
            // The edge must be loaded first because IsVertical decides both the PostProcessing
            // measuring and the final swap.
            EnsureAnchorLoaded();
            (double length, double thickness) = state switch
            {
                OverlayState.Idle => (IdleWidth, IdleHeight),
                OverlayState.Recording or OverlayState.CommandRecording => (RecordingWidth, ActiveHeight),
                OverlayState.Processing => (ProcessingWidth, ActiveHeight),
                OverlayState.PostProcessing => (IsVertical ? ProcessingWidth : MeasurePostProcessingWidth(), ActiveHeight),
                _ => (RecordingWidth, ActiveHeight)
            };
            // Swap for vertical edges. For example, Processing (98, 30) becomes Width 30 and
            // Height 98. Success and Error fall to the default case and use the recording size.
            return IsVertical ? (thickness, length) : (length, thickness);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // While dragging, re-applying the stored anchor would pull the window back to its old
            // place. The clip still follows every size change.
            if (!_dragging)
                ApplyAnchor();
            UpdateClip();
        }

        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closes the dock menu first. Capturing on MainBorder keeps move and release events
            // arriving when the pointer leaves the small window.
            if (DockMenuPopup.IsOpen) DockMenuPopup.IsOpen = false;
            _dragStart = e.GetPosition(this);
            _dragging = true;
            _dragMoved = false;
            MainBorder.CaptureMouse();
        }

        private void Overlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || e.LeftButton != MouseButtonState.Pressed) return;

            // Positions are relative to the window, which moves with the pointer. Each delta is
            // therefore the movement since the last shift, measured against a fixed _dragStart.
            var current = e.GetPosition(this);
            double dx = current.X - _dragStart.X;
            double dy = current.Y - _dragStart.Y;
            // The threshold applies only until the first real move. After that every delta moves
            // the window.
            if (!_dragMoved && Math.Abs(dx) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(dy) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _dragMoved = true;
            Left += dx;
            Top += dy;
        }

        private void Overlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            MainBorder.ReleaseMouseCapture();

            if (!_dragMoved) return; // чистый клик никуда не переносит

            // Запоминаем якорь на текущем краю по месту, где отпустили.
            _anchor = ComputeAnchorFromCurrentBounds();
            // The anchor is computed for the edge in effect, so dropping a bottom-docked bar near
            // the left border keeps it horizontal. Only the position changes.
            SaveCustomAnchor?.Invoke(_anchor);
            Log($"Мини-бар перенесён (ориентация {_dockEdge}): X={_anchor.Value.X:F0}, Y={_anchor.Value.Y:F0}");
        }

        private void Overlay_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnsureAnchorLoaded();
            // Exactly one check mark, the one for the current edge, is shown. Hidden rather than
            // Collapsed keeps the menu's layout the same.
            CheckBottom.Visibility = _dockEdge == "bottom" ? Visibility.Visible : Visibility.Hidden;
            CheckTop.Visibility = _dockEdge == "top" ? Visibility.Visible : Visibility.Hidden;
            CheckLeft.Visibility = _dockEdge == "left" ? Visibility.Visible : Visibility.Hidden;
            CheckRight.Visibility = _dockEdge == "right" ? Visibility.Visible : Visibility.Hidden;
            // Setting IsOpen to false first forces a fresh open even when the popup is already
            // showing. Handled stops the event from routing further.
            DockMenuPopup.IsOpen = false;
            DockMenuPopup.IsOpen = true;
            e.Handled = true;
        }

        private void DockMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            DockMenuPopup.IsOpen = false;
            e.Handled = true;

            // Menu items carry the edge name in Tag. A sender without a string Tag only closes the
            // menu.
            if (sender is not FrameworkElement { Tag: string edge }) return;

            _dockEdge = NormalizeDockEdge(edge);
            _anchor = null;
            SaveDockEdge?.Invoke(_dockEdge);
            // The custom anchor is cleared and saved as null, so the bar moves to the default
            // point of the new edge.
            SaveCustomAnchor?.Invoke(null);

            ApplyOrientationLayout();
            // Running size animations would override the direct Width and Height assignments
            // below, so they are cleared first. The new size is applied at once, without
            // animation.
            StopAllAnimations();

            var (length, thickness) = GetTargetSize(_currentState);
            Width = length;
            Height = thickness;
            UpdateBorderStyle(_currentState != OverlayState.Idle);
            ApplyAnchor();
            Log("Мини-бар примагничен вдоль границы: " + _dockEdge);
        }

        private void UpdateClip()
        {
            // Skipped until the border has a size. The clip matches the top-left corner radius so
            // content does not draw past the rounded corners.
            if (MainBorder.ActualWidth > 0 && MainBorder.ActualHeight > 0)
            {
                double radius = MainBorder.CornerRadius.TopLeft;
                MainBorder.Clip = new RectangleGeometry(
                    new Rect(0, 0, MainBorder.ActualWidth, MainBorder.ActualHeight),
                    radius, radius);
            }
        }

        public void Show(OverlayState state, string? detail = null)
        {
            var requestedAt = DateTime.Now;

            // Invoke blocks the calling thread until the state is applied. A return inside the
            // lambda only ends the lambda, not Show.
            Dispatcher.Invoke(() =>
            {
                var renderDelay = DateTime.Now - requestedAt;
                if (renderDelay.TotalMilliseconds >= 200)
                    Log($"SLOW: показ состояния {state} ждал UI-поток {renderDelay.TotalMilliseconds:F0} мс " +
                        $"(запрошен в {requestedAt:HH:mm:ss.fff})");

                // Increment state change counter
                int currentChangeId = 0;
                OverlayState oldState = _currentState;
                var timeSinceLastChange = DateTime.Now - _lastStateChange;

                lock (_stateLock)
                {
                    _stateChangeId++;
                    currentChangeId = _stateChangeId;
                }

                Log($"[#{currentChangeId}] State change: {oldState} -> {state} (after {timeSinceLastChange.TotalMilliseconds:F0}ms){(detail != null ? " detail=" + detail : "")}");

                // SUPER DEFENSIVE: Block Error state if Success was shown recently
                if (state == OverlayState.Error)
                {
                    var timeSinceSuccess = DateTime.Now - _lastSuccessTime;
                    // A suppressed Error changes nothing: no timers stop and the state stays. With
                    // a success at 10.0 s, an Error at 12.5 s is dropped and one at 13.1 s is
                    // shown.
                    if (timeSinceSuccess.TotalSeconds < 3)
                    {
                        Log($"[#{currentChangeId}] BLOCKED: Error suppressed (success was {(DateTime.Now - _lastSuccessTime).TotalMilliseconds:F0}ms ago)");
                        return; // Do NOT show error - success already shown
                    }
                }

                // Prevent very fast state changes (suspicious)
                if (timeSinceLastChange.TotalMilliseconds < 50 && oldState != state)
                {
                    // Only logged. The change still goes ahead.
                    Log($"[#{currentChangeId}] WARNING: Very fast state change! Possible race condition");
                }

                // Everything from the previous state is stopped before the new one is written, so
                // a pending return-to-idle tick cannot land on the new state.
                _returnToIdleTimer.Stop();
                _fallbackIdleTimer.Stop();
                StopAllAnimations();
                _currentState = state;
                _lastStateChange = DateTime.Now;

                // Мини-бар в режиме «не показывать в простое» — спрятать окно целиком.
                if (state == OverlayState.Idle)
                {
                    // A hidden idle exits before any resize or styling, so the collapsed window
                    // keeps its previous look until the next Show sizes it.
                    if (ShouldHideWhenIdle?.Invoke() == true)
                    {
                        _returnToIdleTimer.Stop();
                        _fallbackIdleTimer.Stop();
                        IdleContainer.Visibility = Visibility.Collapsed;
                        Visibility = Visibility.Collapsed;
                        Log($"[#{currentChangeId}] Idle + HideWhenIdle -> мини-бар скрыт");
                        return;
                    }
                }

                // Start fallback timer for result states (in case main timer fails)
                if (state == OverlayState.Processing || state == OverlayState.PostProcessing ||
                    state == OverlayState.Success || state == OverlayState.Error)
                {
                    _fallbackIdleTimer.Start();
                }

                // Hide all containers
                IdleContainer.Visibility = Visibility.Collapsed;
                WaveformContainer.Visibility = Visibility.Collapsed;
                ProcessingContainer.Visibility = Visibility.Collapsed;
                SuccessContainer.Visibility = Visibility.Collapsed;
                ErrorContainer.Visibility = Visibility.Collapsed;

                // Also resets every bar to 2x2 and re-fits the panels, in case the edge changed
                // while the window was in another state.
                ApplyOrientationLayout();
                var (length, thickness) = GetTargetSize(state);
                // AnimateSize starts from the current size. SizeChanged then re-applies the anchor
                // on every animated step.
                if (!_dragging) ApplyAnchor(); // место могло только что загрузиться, а размер — не измениться
                bool isActiveState = state != OverlayState.Idle;

                // Active -> idle: the idle style is applied only after the size animation finishes.
                AnimateSize(length, thickness, applyIdleStyleAfter: !isActiveState);
                // Active styling goes on before the growth, so the rounded corners and padding are
                // visible while the bar expands.
                if (isActiveState)
                    UpdateBorderStyle(true);

                try
                {
                    switch (state)
                    {
                        case OverlayState.Idle:
                            IdleContainer.Visibility = Visibility.Visible;
                            Log($"[#{currentChangeId}] Applied Idle state");
                            break;

                        case OverlayState.Recording:
                            _currentBarColor = WhiteBarColor;
                            WaveformContainer.Visibility = Visibility.Visible;
                            InitializeWaveform();
                            Log($"[#{currentChangeId}] Applied Recording state (white bars)");
                            break;

                        case OverlayState.CommandRecording:
                            _currentBarColor = PurpleBarColor;
                            WaveformContainer.Visibility = Visibility.Visible;
                            InitializeWaveform();
                            Log($"[#{currentChangeId}] Applied CommandRecording state (purple bars)");
                            break;

                        case OverlayState.Processing:
                            ProcessingLabel.Visibility = Visibility.Collapsed;
                            ProcessingDots.Visibility = Visibility.Visible;
                            ProcessingContainer.Visibility = Visibility.Visible;
                            StartProcessingAnimation();
                            Log($"[#{currentChangeId}] Applied Processing state (spinner started)");
                            break;

                        case OverlayState.PostProcessing:
                            // A vertical bar has no room for the text label, so the dots stand in
                            // for it.
                            ProcessingDots.Visibility = IsVertical ? Visibility.Visible : Visibility.Collapsed;
                            ProcessingLabel.Visibility = IsVertical ? Visibility.Collapsed : Visibility.Visible;
                            ProcessingContainer.Visibility = Visibility.Visible;
                            StartProcessingAnimation();
                            Log($"[#{currentChangeId}] Applied PostProcessing state (spinner + label)");
                            break;

                        case OverlayState.Success:
                            SuccessContainer.Visibility = Visibility.Visible;
                            PlaySuccessAnimation();
                            // This timestamp drives the 3-second Error suppression at the start of
                            // Show.
                            _lastSuccessTime = DateTime.Now; // Remember when success was shown
                            _returnToIdleTimer.Interval = TimeSpan.FromSeconds(1.5);
                            _returnToIdleTimer.Start();
                            Log($"[#{currentChangeId}] Applied Success state (timer: 1.5s)");
                            break;

                        case OverlayState.Error:
                            ErrorContainer.Visibility = Visibility.Visible;
                            PlayShakeAnimation();
                            _returnToIdleTimer.Interval = TimeSpan.FromSeconds(2);
                            _returnToIdleTimer.Start();
                            Log($"[#{currentChangeId}] Applied Error state (timer: 2s)");
                            break;
                    }

                    // Needed because an earlier hidden idle may have collapsed the window.
                    Visibility = Visibility.Visible;
                    Opacity = 1;
                    Log($"[#{currentChangeId}] State {state} applied successfully. Window visible.");
                }
                catch (Exception ex)
                {
                    Log($"[#{currentChangeId}] EXCEPTION applying state {state}: {ex.Message}\n{ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// В горизонтали ширина окна PostProcessing подбирается по тексту подписи
        /// в пределах минимальной и максимальной ширины.
        /// </summary>
        private double MeasurePostProcessingWidth()
        {
            try
            {
                string text = ProcessingLabel.Text;
                // An empty label gives the minimum of 120.
                if (string.IsNullOrEmpty(text)) return PostProcessingMinWidth;

                var typeface = new Typeface(ProcessingLabel.FontFamily, ProcessingLabel.FontStyle, ProcessingLabel.FontWeight, ProcessingLabel.FontStretch);
                // The text is measured with the label's own font settings and the window's DPI
                // scale, so the result matches the rendered width.
                var formatted = new FormattedText(text,
                    System.Globalization.CultureInfo.CurrentUICulture, ProcessingLabel.FlowDirection,
                    typeface, ProcessingLabel.FontSize, Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);

                return Math.Clamp(formatted.Width + PostProcessingChromeWidth, PostProcessingMinWidth, PostProcessingMaxWidth);
            }
            catch (Exception ex)
            {
                Log("MeasurePostProcessingWidth failed (" + ex.Message + "), fallback to ProcessingWidth");
                // On failure the method returns 98, which is below the 120 minimum used on
                // success.
                return ProcessingWidth;
            }
        }

        private void AnimateSize(double targetWidth, double targetHeight, bool applyIdleStyleAfter = false)
        {
            try
            {
                var duration = TimeSpan.FromSeconds(AnimationDuration);
                var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };

                Log($"AnimateSize: {Width:F0}x{Height:F0} -> {targetWidth:F0}x{targetHeight:F0} (idle style after: {applyIdleStyleAfter})");

                // Only To is set, so each animation starts from the property's current value.
                var widthAnim = new DoubleAnimation
                {
                    To = targetWidth,
                    Duration = duration,
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                };
                // With FillBehavior.Stop, the property drops back to its base value when the
                // animation ends. Removing the animation and writing the target keeps the final
                // size and lets later direct assignments take effect.
                widthAnim.Completed += (s, e) =>
                {
                    BeginAnimation(WidthProperty, null);
                    Width = targetWidth;
                };

                var heightAnim = new DoubleAnimation
                {
                    To = targetHeight,
                    Duration = duration,
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                };
                heightAnim.Completed += (s, e) =>
                {
                    BeginAnimation(HeightProperty, null);
                    Height = targetHeight;
                    Log($"AnimateSize completed: actual={Width:F0}x{Height:F0}, target={targetWidth:F0}x{targetHeight:F0}");

                    // Only the height handler applies the idle style. Both animations share one
                    // duration, so it runs when the shape has finished shrinking.
                    if (applyIdleStyleAfter)
                    {
                        Log("AnimateSize completed -> applying Idle style");
                        UpdateBorderStyle(false);
                    }
                };

                BeginAnimation(WidthProperty, widthAnim);
                BeginAnimation(HeightProperty, heightAnim);
            }
            catch (Exception ex)
            {
                Log($"AnimateSize EXCEPTION: {ex.Message}");
            }
        }

        public void SetSticky(bool sticky)
        {
            try
            {
                // Repeating the current value is a no-op, so the border pulse is not restarted.
                if (_isSticky == sticky) return;
                _isSticky = sticky;
                ApplyBorderBrush();
                Log($"Sticky = {sticky}");
            }
            catch (Exception ex)
            {
                Log($"SetSticky EXCEPTION: {ex.Message}");
            }
        }

        private void ApplyBorderBrush()
        {
            if (_isSticky)
            {
                // A new brush is created on each call. The pulse runs on that brush, so replacing
                // it with the grey brush ends the pulse.
                var brush = new SolidColorBrush(StickyBorderColor);
                MainBorder.BorderBrush = brush;
                // Border opacity goes from 1 to 0.25 over 700 ms, reverses and repeats until the
                // brush is replaced.
                var pulse = new DoubleAnimation(1.0, 0.25, TimeSpan.FromMilliseconds(700))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                brush.BeginAnimation(System.Windows.Media.Brush.OpacityProperty, pulse);
            }
            else
            {
                MainBorder.BorderBrush = new SolidColorBrush(DefaultBorderColor);
            }
        }

        private void UpdateBorderStyle(bool isActiveState)
        {
            MainBorder.Background = Brushes.Black;
            // The sticky border survives every style switch because it is re-applied here.
            ApplyBorderBrush();
            MainBorder.BorderThickness = new Thickness(1);

            if (isActiveState)
            {
                MainBorder.CornerRadius = new CornerRadius(15);
                // Padding goes on the ends of the length axis: left and right when horizontal, top
                // and bottom when vertical.
                MainBorder.Padding = IsVertical ? new Thickness(0, 12, 0, 12) : new Thickness(12, 0, 12, 0);
                MainBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.4,
                    Color = Colors.Black
                };
            }
            else
            {
                MainBorder.CornerRadius = new CornerRadius(4);
                MainBorder.Padding = new Thickness(0);
                MainBorder.Effect = null;
            }

            // The clip is refreshed here because the corner radius just changed.
            UpdateClip();
        }

        private void InitializeWaveform()
        {
            ApplyOrientationLayout();
            // One brush instance is shared by all ten bars.
            var barBrush = new SolidColorBrush(_currentBarColor);
            for (int i = 0; i < 10; i++)
            {
                _barLevels[i] = 0;
                _waveBars[i].Width = 2;
                _waveBars[i].Height = 2;
                _waveBars[i].Fill = barBrush;
            }
        }

        private void StartProcessingAnimation()
        {
            try
            {
                _spinnerAnimation = (Storyboard)FindResource("SpinnerAnimation");
                // Starting it as controllable is what allows Stop(this) in StopProcessingAnimation
                // to end it. A missing resource key throws and is only logged.
                _spinnerAnimation.Begin(this, true);
                Log("Spinner animation started");
            }
            catch (Exception ex)
            {
                Log($"StartProcessingAnimation EXCEPTION: {ex.Message}");
            }
        }

        private void StopProcessingAnimation()
        {
            try
            {
                if (_spinnerAnimation != null)
                {
                    _spinnerAnimation.Stop(this);
                    Log("Spinner animation stopped");
                }
            }
            catch (Exception ex)
            {
                Log($"StopProcessingAnimation EXCEPTION: {ex.Message}");
            }
        }

        private void PlaySuccessAnimation()
        {
            try
            {
                var sb = (Storyboard)FindResource("SuccessAnimation");
                // Not controllable and not stopped by StopAllAnimations, so it runs to its end
                // even after a later state change.
                sb.Begin(this);
                Log("Success animation started");
            }
            catch (Exception ex)
            {
                Log($"PlaySuccessAnimation EXCEPTION: {ex.Message}");
            }
        }

        private void PlayShakeAnimation()
        {
            try
            {
                var sb = (Storyboard)FindResource("ShakeAnimation");
                sb.Begin(this);
                Log("Shake animation started");
            }
            catch (Exception ex)
            {
                Log($"PlayShakeAnimation EXCEPTION: {ex.Message}");
            }
        }

        private void StopAllAnimations()
        {
            Log("Stopping all animations");
            StopProcessingAnimation();
            // Clears only the window size animations. Width and Height fall back to their last
            // local values.
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
        }

        public void HideOverlay()
        {
            Log("HideOverlay called -> switching to Idle");
            // Routing through Show lets the hide-when-idle setting decide whether the window
            // collapses.
            Show(OverlayState.Idle);
        }

        private void ForceIdleState()
        {
            // Runs from the fallback timer tick, which is already on the UI thread, so it calls
            // nothing through the Dispatcher. Unlike Show, it sets the idle size at once and skips
            // the change counter and the Error suppression.
            try
            {
                _returnToIdleTimer.Stop();
                _fallbackIdleTimer.Stop();
                StopAllAnimations();

                // Состояние возвращается в Idle в любом случае, а окно скрывается так же, как в Show.
                if (ShouldHideWhenIdle?.Invoke() == true)
                {
                    // On the hidden path the containers and size are left as they were; the next
                    // Show resets them.
                    _currentState = OverlayState.Idle;
                    _lastStateChange = DateTime.Now;
                    Visibility = Visibility.Collapsed;
                    Log("ForceIdleState: HideWhenIdle -> мини-бар скрыт");
                    return;
                }

                _currentState = OverlayState.Idle;
                _lastStateChange = DateTime.Now;

                // Hide all containers
                IdleContainer.Visibility = Visibility.Collapsed;
                WaveformContainer.Visibility = Visibility.Collapsed;
                ProcessingContainer.Visibility = Visibility.Collapsed;
                SuccessContainer.Visibility = Visibility.Collapsed;
                ErrorContainer.Visibility = Visibility.Collapsed;

                // Force Idle state directly
                ApplyOrientationLayout();
                var (length, thickness) = GetTargetSize(OverlayState.Idle);
                Width = length;
                Height = thickness;
                IdleContainer.Visibility = Visibility.Visible;
                UpdateBorderStyle(false);
                Visibility = Visibility.Visible;
                Opacity = 1;

                Log("ForceIdleState completed - overlay reset to Idle");
            }
            catch (Exception ex)
            {
                Log($"ForceIdleState EXCEPTION: {ex.Message}");
            }
        }

        public OverlayState CurrentState => _currentState;

        public void MarkSuccess()
        {
            // Lets a caller block any Error arriving in the next 3 s without showing the Success
            // state.
            _lastSuccessTime = DateTime.Now;
        }

        public void UpdateAudioLevel(float level)
        {
            // This check runs before marshalling, so level updates outside recording never reach
            // the UI thread.
            if (_currentState != OverlayState.Recording && _currentState != OverlayState.CommandRecording) return;

            Dispatcher.Invoke(() =>
            {
                // The gain of 8 is clamped to 0..1, then the square root lifts quiet input. For
                // example 0.02 becomes 0.16 and then 0.4. Any input of 0.125 or more gives 1.
                level = Math.Max(0, Math.Min(1, level * 8f));
                level = (float)Math.Pow(level, 0.5);

                for (int i = 0; i < 10; i++)
                {
                    // Bars 0 and 9 get 1 - 4.5/5 = 0.1, and bars 4 and 5 get 0.9. The shape factor
                    // 0.4 + 0.6m is then 0.46 at the ends and 0.94 in the middle, with a random
                    // factor of 0.7..1.3 on top.
                    float positionMultiplier = 1f - (Math.Abs(i - 4.5f) / 5f);
                    float randomVariation = 0.7f + (float)_random.NextDouble() * 0.6f;
                    float targetLevel = level * randomVariation * (0.4f + positionMultiplier * 0.6f);

                    // Each call moves the bar 60% of the way to its target. From 0 toward 1 it
                    // reads 0.6, 0.84, then 0.936.
                    _barLevels[i] = _barLevels[i] + (targetLevel - _barLevels[i]) * 0.6f;
                    // Maps the level to 2..20 units. A level of 0.5 gives 11, and the clamp holds
                    // values above 1 at 20.
                    float barSize = 2 + _barLevels[i] * 18;
                    barSize = Math.Max(2, Math.Min(20, barSize));

                    if (IsVertical)
                    {
                        _waveBars[i].Width = barSize; // в вертикали столбики растут в ширину
                        _waveBars[i].Height = 2;
                    }
                    else
                    {
                        _waveBars[i].Width = 2;
                        _waveBars[i].Height = barSize;
                    }
                }
            });
        }
    }
}
