using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace VALBEREL.Views;

public partial class CommandResultWindow : Window
{
    private readonly DispatcherTimer _autoHideTimer;
    private string _resultText = "";
    private const double BottomMargin = 60;

    public CommandResultWindow()
    {
        InitializeComponent();

        _autoHideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _autoHideTimer.Tick += (s, e) =>
        {
            _autoHideTimer.Stop();
            HideWithAnimation();
        };

        KeyDown += OnKeyDown;
        Deactivated += OnDeactivated;
        Loaded += OnLoaded;
        ((Storyboard)FindResource("FadeOut")).Completed += (s, e) => Hide();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PositionWindow();
    }

    private void PositionWindow()
    {
        var workArea = SystemParameters.WorkArea;
        Left = (workArea.Width - ActualWidth) / 2 + workArea.Left;
        Top = workArea.Bottom - ActualHeight - BottomMargin;
    }

    public void ShowResult(string text)
    {
        _resultText = text;
        ResultText.Text = text;

        Show();
        Activate();

        // Запускаем анимацию появления
        var fadeIn = (Storyboard)FindResource("FadeIn");
        fadeIn.Begin(this);

        // Позиционируем после обновления текста
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            PositionWindow();
        });

        // Автоскрытие через 10 секунд
        _autoHideTimer.Stop();
        _autoHideTimer.Start();
    }

    private void HideWithAnimation()
    {
        var fadeOut = (Storyboard)FindResource("FadeOut");
        fadeOut.Begin(this);
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var copied = VALBEREL.Services.ClipboardCopyService.TryCopyText(_resultText);
            
            // Временно меняем текст кнопки: успех или буфер занят другой программой
            CopyButton.Content = copied ? "Copied!" : "Not copied";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                CopyButton.Content = "Copy";
            };
            timer.Start();
        }
        catch (Exception)
        {
        }

        // Сбрасываем таймер автоскрытия при копировании
        _autoHideTimer.Stop();
        _autoHideTimer.Start();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape - скрыть окно
        if (e.Key == Key.Escape)
        {
            HideWithAnimation();
            e.Handled = true;
        }
        // Ctrl+C - скопировать
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            CopyButton_Click(sender, e);
            e.Handled = true;
        }
    }

    private void OnDeactivated(object sender, EventArgs e)
    {
        // Скрываем окно с анимацией, когда теряет фокус
        HideWithAnimation();
    }
}
