/*
 * Hosts the modal update dialog window. It binds to a DialogViewModel, merges that model's theme
 * dictionary and loads its icon when the file exists. It follows the model's upgrade monitor,
 * minimizing the window when an upgrade starts and closing it when the upgrade completes. A theme
 * change reloads the icon by going from a pool thread back to the captured UI dispatcher.
 * ShowDialogWith can keep the window topmost for one second after it first renders, using a timer
 * that is armed before ShowDialog and started from ContentRendered.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.IO;

namespace GaldaBex
{
    public partial class Dialog : Window
    {
        /// <summary>
        /// This is captured when the window is constructed, so it is the UI thread's dispatcher.
        /// UpdateIcon needs it because it runs on a pool thread, and Icon may only be set on the UI
        /// thread.
        /// </summary>
        private System.Windows.Threading.Dispatcher _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        /// <summary>
        /// The timer is created only by ShowDialogWith with a non-empty id. _startTopmostTimer
        /// guards its start, so the timer is never touched while it is null.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _topmostTimer;
        bool _startTopmostTimer;

        internal Dialog(DialogViewModel viewModel)
        {
            DataContext = viewModel;
            this.InitializeComponent();

            this.Resources.MergedDictionaries.Add(
            new ResourceDictionary() { Source = new Uri(viewModel.CompanionThemeXaml, UriKind.Relative) });

            string path = viewModel.IconPath;
            if (File.Exists(path))
                this.Icon = new BitmapImage(new Uri(path));

            viewModel.UpdateWorkerMonitor.UpgradeStarted += Dialog_UpgradeStarted;
            viewModel.UpdateWorkerMonitor.UpgradeCompleted += Dialog_UpgradeCompleted;
            viewModel.ThemeChanged += ViewModel_ThemeChanged;

            _viewModel = viewModel;
        }

        private void ViewModel_ThemeChanged()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateIcon));
        }

        private void UpdateIcon(object stateInfo)
        {
            // Update Icon
            string logoPath = _viewModel.IconPath;
            // IconPath is read on the pool thread, but the file check and the Icon assignment both
            // run inside the UI-thread delegate.
            _uiDispatcher.Invoke(()=> { if (File.Exists(logoPath))
                                            this.Icon = new BitmapImage(new Uri(logoPath));
                                        });
        }

        DialogViewModel _viewModel;
        public bool? ShowDialogWith(string productId)
        {
            // A null or empty id shows a plain modal dialog, with no radio selection change and no
            // topmost period.
            if (!String.IsNullOrEmpty(productId))
            {
                App2RadioButton.IsChecked = (App2ProductInfoPanel.DataContext as ProductInfoPanelViewModel).ProductId == productId;

                // The window stays topmost for one timer interval, counted from ContentRendered.
                // OnTopmostTimerTick then clears Topmost, so the window comes to the front without
                // staying above other windows.
                this.Topmost = true;
                _topmostTimer = new System.Windows.Threading.DispatcherTimer();
                _topmostTimer.Interval = new TimeSpan(0, 0, 1);
                _topmostTimer.Tick += OnTopmostTimerTick;
                _startTopmostTimer = true;
            }
            return ShowDialog();
        }

        void Dialog_UpgradeCompleted(object sender, EventArgs e)
        {
            this.Close();
        }

        void Dialog_UpgradeStarted(object sender, EventArgs e)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }

        
        void HeaderGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void EulaHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            DialogViewModel viewModel = this.DataContext as DialogViewModel;
            viewModel?.OpenEULACommand.Execute(e.Uri);
            // Marking the event handled stops the hyperlink's own navigation from also running.
            e.Handled = true;
        }

        /// <summary>
        /// Yes cancels the update and lets the close go ahead; No sets e.Cancel, so the window
        /// stays open. When AllowUpdate is true the window closes without asking, and that includes
        /// the close from Dialog_UpgradeCompleted.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DialogViewModel viewModel = this.DataContext as DialogViewModel;
            if (viewModel != null && !viewModel.UpdateWorkerMonitor.AllowUpdate)
            {
                if(System.Windows.MessageBox.Show(ResourceUtils.GetResourceString("ConfirmCancelDownload"), viewModel.CompanionAppName, System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    viewModel.UpdateWorkerMonitor.CancelUpdate();
                else
                    e.Cancel = true;
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (_startTopmostTimer)
                _topmostTimer.Start();
        }

        /// <summary>
        /// The timer is one-shot: it is stopped on its first tick before Topmost is released.
        /// </summary>
        void OnTopmostTimerTick(object sender, EventArgs e)
        {
            _topmostTimer.Stop();
            Topmost = false;
        }
    }
}
