/*
 * Hosts the player page in a WebView2 that is set up once the window loads and kept to one host.
 * After a failed load it tries again on a backoff timer. Navigation results reach
 * OnNavigationCompleted, which either clears the failure count and the offline overlay or shows
 * the overlay and starts the retry timer. Clicks on the page and on the offline overlay feed one
 * ClickGesture, which opens the settings overlay.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CalriNor.Services;
using Microsoft.Web.WebView2.Core;

namespace CalriNor;

/// <summary>The full-screen player: the player's page in a WebView2, kept to
/// its site, loaded again while offline, with a hidden settings gesture.</summary>
public partial class MainWindow : Window
{
    readonly DispatcherTimer _retryTimer = new();
    readonly ClickGesture _gesture = new();
    int _failures;

    public MainWindow()
    {
        InitializeComponent();
        // LoadPlayer stops the timer before navigating, so each failure schedules exactly one
        // retry.
        _retryTimer.Tick += (_, _) => LoadPlayer();
        Offline.MouseLeftButtonDown += (_, _) => Clicked();
        Loaded += async (_, _) =>
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppConfig.DataDir, "WebView2"));
            await Browser.EnsureCoreWebView2Async(env);
            var core = Browser.CoreWebView2;
            core.NavigationStarting += (_, e) =>
            {
                if (PlayerRules.IsAllowed(e.Uri)) return;
                e.Cancel = true;
                DiagLog.Log($"Blocked navigation to {e.Uri}");
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.NavigationCompleted += OnNavigationCompleted;
            core.WebMessageReceived += (_, _) => Clicked();
            // The capture-phase listener lets page clicks reach the gesture even if the page stops
            // their propagation; each click posts a message handled by WebMessageReceived above.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('click', () => chrome.webview.postMessage('click'), true)");
            LoadPlayer();
        };
    }

    /// <summary>Restores the window if minimised and brings it to the front.</summary>
    public void ActivateFromSecondInstance()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
        Activate();
        // Setting Topmost and then clearing it raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }

    void LoadPlayer()
    {
        _retryTimer.Stop();
        // Before the core is ready, the null-conditional call makes this do nothing.
        Browser.CoreWebView2?.Navigate(AppConfig.PlayerUrl);
    }

    void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            _failures = 0;
            Show(Offline, false);
            return;
        }
        // Cancelled navigations neither count as failures nor schedule a retry.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        int delay = PlayerRules.RetryDelayMs(++_failures);
        DiagLog.Log($"Load failed ({e.WebErrorStatus}), retry {_failures} in {delay} ms");
        // Integer division shows whole seconds, so 3000 ms reads as 3 s.
        OfflineText.Text = $"The player is offline. Trying again in {delay / 1000} s.\nSupport: {AppConfig.SupportText}";
        Show(Offline, true);
        _retryTimer.Interval = TimeSpan.FromMilliseconds(delay);
        _retryTimer.Start();
    }

    void Clicked()
    {
        if (_gesture.Click(Environment.TickCount64)) Show(Settings, true);
    }

    /// <summary>Shows or hides an overlay; the browser hides while one shows,
    /// as WPF content cannot draw over it.</summary>
    void Show(UIElement overlay, bool visible)
    {
        overlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the browser's layout space while an overlay covers
        // it.
        Browser.Visibility = Offline.Visibility == Visibility.Visible || Settings.Visibility == Visibility.Visible
            ? Visibility.Hidden : Visibility.Visible;
    }

    void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Resetting the count restarts the backoff at its base delay.
        _failures = 0;
        Show(Settings, false);
        LoadPlayer();
    }

    void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
