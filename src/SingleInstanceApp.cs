/*
 * Starts the application as a single instance, with two special launch modes that do their work
 * and exit without showing the app. A named mutex decides which process runs; a later launch sets
 * a named event instead, and the running instance answers by resetting its overlay to the mouse
 * tool. The running instance shows a modal activation dialog, starts the overlay controller only
 * once the license cache is valid, and then checks the license on two timers, reopening the
 * activation window when the cache is no longer valid. StartupState holds what these handlers
 * share, and Run's finally block tears it down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Resources;
using IxsaZo;
using Application = System.Windows.Application;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using MessageBox = System.Windows.MessageBox;

namespace AddOns;

public sealed class SingleInstanceApp : Application
{
    [STAThread]
    public static void Main(string[] arguments)
    {
        // Helper mode: a marker argument plus a parent process id hands off to
        // SystemCursorHalo.ReleaseOnProcessExit and returns without starting the app. A
        // non-numeric id falls through to a normal start.
        if (arguments.Length == 2 && arguments[0] == StringTable.GetString6() &&
            int.TryParse(arguments[1], out int parent))
        {
            SystemCursorHalo.ReleaseOnProcessExit(parent);
            return;
        }
        try { Run(arguments); }
        catch (Exception exception)
        {
            AppStorage.LogError(exception);
            MessageBox.Show(StringTable.GetString7() + exception.Message + StringTable.GetString8() +
                Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString9(), StringTable.GetString10()),
                StringTable.GetString11(), MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.ExitCode = 1;
        }
    }

    private static void Run(string[] arguments)
    {
        StartupState state = new();
        state.isBackground = false;
        AppStorage.Initialize(state.isBackground &&
            (arguments.Contains(StringTable.GetString12()) || arguments.Contains(StringTable.GetString13())));

        // Package mode loads the default package and verifies further ones depending on the other
        // arguments. It records success or the failure message in a file under the data folder and
        // returns before taking the mutex. A failure sets exit code 2.
        if (arguments.Contains(StringTable.GetString14()))
        {
            try
            {
                SignedPackageLoader.LoadDefault();
                if (arguments.Contains(StringTable.GetString15()) || arguments.Contains(StringTable.GetString16()))
                {
                    SignedPackageLoader.VerifyAndLoad(StringTable.GetString17());
                }
                if (arguments.Contains(StringTable.GetString15()) || arguments.Contains(StringTable.GetString18()))
                {
                    SignedPackageLoader.VerifyAndLoad(StringTable.GetString19());
                }
                File.WriteAllText(Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString9(), StringTable.GetString20()),
                    StringTable.GetString21());
            }
            catch (Exception exception)
            {
                File.WriteAllText(Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString9(), StringTable.GetString20()),
                    StringTable.GetString22() + exception.Message);
                Environment.ExitCode = 2;
            }
            return;
        }

        SignedPackageLoader.LoadDefault();
        using var mutex = new Mutex(false, state.isBackground ? StringTable.GetString24() : StringTable.GetString23());
        using EventWaitHandle signal = state.signal =
            new EventWaitHandle(false, EventResetMode.AutoReset, StringTable.GetString25());
        bool owned;
        // WaitOne(0) tests ownership without blocking. An AbandonedMutexException means the
        // previous holder exited without releasing the mutex, and the wait still grants ownership,
        // so it counts as owned.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            // A second instance sets the auto-reset event, which wakes the running instance's
            // OnSignaled once, and then exits.
            if (!state.isBackground) state.signal.Set();
            return;
        }

        AppStorage.LogInfo(StringTable.GetString26() + Environment.ProcessId + StringTable.GetString27() +
            string.Join(StringTable.GetString28(), arguments));
        // Explicit shutdown keeps the app alive when the activation dialog closes before any other
        // window exists; only Shutdown calls end it.
        state.application = new SingleInstanceApp { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        state.application.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(StringTable.GetString29()) });
        state.application.DispatcherUnhandledException += state.OnDispatcherException;
        state.application.Startup += state.OnStartup;

        try { state.application.Run(); }
        finally
        {
            // The null-conditional calls cover a startup that never created the timers, license or
            // wait. The mutex is released on the same thread that acquired it.
            state.recheckTimer?.Stop();
            state.sessionTimer?.Stop();
            state.license?.Dispose();
            state.activationWait?.Unregister(null);
            mutex.ReleaseMutex();
            AppStorage.LogInfo(StringTable.GetString30());
        }
    }

    /// <summary>
    /// Shares the license, controller, activation window and timers between the startup, timer,
    /// signal and exception handlers.
    /// </summary>
    private sealed class StartupState
    {
        public LicenseClient license;
        public OverlayController controller;
        public ActivationWindow activationWindow;
        public SingleInstanceApp application;
        public bool isBackground;
        public DispatcherTimer recheckTimer;
        public DispatcherTimer sessionTimer;
        public bool isRechecking;
        public RegisteredWaitHandle activationWait;
        public EventWaitHandle signal;

        internal void ShowActivation()
        {
            // The guard makes this a no-op when startup has not finished, the license is valid or
            // a window is already open. That lets the 250 ms timer call it freely while at most
            // one window exists.
            if (license == null || controller == null || license.IsCacheValid || activationWindow != null)
            {
                return;
            }
            controller.HideOverlay();
            activationWindow = new ActivationWindow(license, controller.Quit);
            // When the window raises Activated, the overlay returns and the field is cleared,
            // letting a later check open a new window.
            activationWindow.Activated += CloseActivation;
            activationWindow.Show();
        }

        internal void CloseActivation()
        {
            controller.ShowOverlay();
            activationWindow = null;
        }

        internal void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppStorage.LogError(e.Exception);
            // Marking the exception handled keeps the dispatcher running. Before the controller
            // exists there is nothing to recover, so the app shuts down with code 1.
            e.Handled = true;
            if (controller != null)
            {
                controller.ChangeTool(Tool.Mouse);
                controller.ActivateOverlays();
                controller.ReportStatus(StringTable.GetString527() + e.Exception.Message);
                return;
            }
            application.Shutdown(1);
        }

        internal async void OnStartup(object sender, StartupEventArgs e)
        {
            await Task.CompletedTask;
            try
            {
                if (!isBackground)
                {
                    license = new LicenseClient();
                    // The modal dialog blocks until it is dismissed; if the license cache is still
                    // not valid afterwards, the app shuts down before the overlay starts.
                    new ActivationWindow(license, null).ShowDialog();
                    if (!license.IsCacheValid)
                    {
                        application.Shutdown();
                        return;
                    }
                }
                controller = new OverlayController();
                application.Exit += OnExit;
                controller.Start();
                if (license != null)
                {
                    controller.BusyAction = ActivateWindow;
                    recheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    recheckTimer.Tick += OnRecheckTick;
                    recheckTimer.Start();
                    sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                    sessionTimer.Tick += OnSessionTick;
                    sessionTimer.Start();
                }
                // The infinite timeout and repeating registration make every Set from a later
                // launch invoke OnSignaled on a thread-pool thread.
                activationWait = ThreadPool.RegisterWaitForSingleObject(signal, OnSignaled, null, -1, false);
                AppStorage.LogInfo(StringTable.GetString675());
            }
            catch (Exception exception)
            {
                AppStorage.LogError(exception);
                AppStorage.LogInfo(StringTable.GetString7() + exception.Message);
                application.Shutdown(1);
            }
        }

        internal void OnExit(object sender, ExitEventArgs e)
        {
            controller.Dispose();
        }

        internal void ActivateWindow()
        {
            ShowActivation();
            activationWindow?.Activate();
        }

        internal void OnRecheckTick(object sender, EventArgs e)
        {
            ShowActivation();
        }

        internal async void OnSessionTick(object sender, EventArgs e)
        {
            // isRechecking stops overlapping refreshes, since the timer keeps ticking while
            // RefreshAsync is awaited. The finally block clears it even if the refresh throws.
            if (isRechecking || activationWindow != null)
            {
                return;
            }
            isRechecking = true;
            try
            {
                await license.RefreshAsync();
                ShowActivation();
            }
            finally
            {
                isRechecking = false;
            }
        }

        internal void OnSignaled(object state, bool timedOut)
        {
            // Moves the work to the UI thread, since OnSignaled runs on a thread-pool thread and
            // the controller's windows belong to the dispatcher.
            application.Dispatcher.BeginInvoke(new Action(ResetView));
        }

        internal void ResetView()
        {
            controller.ChangeTool(Tool.Mouse);
            controller.ActivateOverlays();
        }
    }
}
