/*
 * Hosts the main view and sends every way of opening files through OpenPaths, which picks between
 * loading one file, replacing the second file of a comparison, or comparing a pair. The view model
 * does the work. The window only adds the clipboard, file dialogs, drag and drop, and a native
 * message hook. The hook can only be added once the window has a native handle, and it receives
 * paths that a second launch of the program forwards. The context-menu check box mirrors the
 * registry state that ContextMenuRegistrar reports for the running exe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using MediaInfoViewer.Services;
using MediaInfoViewer.ViewModels;

namespace MediaInfoViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and shared by every handler. It is also the DataContext, so
        /// the bindings and the handlers drive the same state.
        /// </summary>
        private readonly MainViewModel _viewModel;

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The view model raises CopyRequested instead of touching the clipboard itself, so any
            // subscriber, such as the tests, can receive the text.
            _viewModel.CopyRequested += text => Clipboard.SetText(text);
            // The box starts from what the registry holds for this exe path, not from a saved
            // setting.
            ContextMenuBox.IsChecked = ContextMenuRegistrar.IsRegistered(ExePath);
        }

        /// <summary>
        /// The entry assembly's file location is the path that is registered, unregistered and
        /// checked for the context menu.
        /// </summary>
        private static string ExePath => Assembly.GetEntryAssembly().Location;

        /// <summary>
        /// Every way in ends here: the command line, a drop, the open dialog and paths forwarded
        /// by a second launch. One path opens it, or replaces B while comparing; two or more
        /// compare the first two.
        /// </summary>
        public async void OpenPaths(IEnumerable<string> paths)
        {
            // Null and empty entries are dropped first, so an input of only empties does nothing.
            // For example, ["a", "", "b", "c"] becomes a, b, c: a and b are compared and the
            // notice reports 1 ignored file.
            var list = paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (list.Count == 1)
            {
                // These loads are given no cancellation token, so nothing here can stop them once
                // started.
                if (_viewModel.IsCompare) await _viewModel.ReplaceCompareAsync(list[0], CancellationToken.None);
                else await _viewModel.LoadFileAsync(list[0], CancellationToken.None);
            }
            else if (list.Count >= 2)
            {
                await _viewModel.LoadPairAsync(list[0], list[1], CancellationToken.None);
                // With exactly two paths this passes 0, which shows no notice.
                _viewModel.ShowIgnoredNotice(list.Count - 2);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native handle exists only after source initialization, so the hook cannot be
            // added in the constructor.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        /// <summary>
        /// Receives the paths that a second launch forwards as UTF-8 in a COPYDATASTRUCT.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages return with handled left false, so WPF still processes them.
            if ((uint)msg != SingleInstanceService.OpenFileMessage) return IntPtr.Zero;
            var data = (SingleInstanceService.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(SingleInstanceService.COPYDATASTRUCT));
            var bytes = new byte[data.cbData];
            // The bytes are copied into a managed array inside the handler, before decoding, while
            // lParam still points at the sender's data.
            Marshal.Copy(data.lpData, bytes, 0, data.cbData);
            // OpenPaths is async void and returns at its first await, so the sender gets its reply
            // without waiting for the load.
            OpenPaths(SingleInstanceService.DecodePaths(Encoding.UTF8.GetString(bytes)));
            Activate();
            handled = true;
            // A nonzero result tells the sending instance the message was taken.
            return new IntPtr(1);
        }

        /// <summary>
        /// Shows the open dialog; null when it is cancelled.
        /// </summary>
        private string[] PickFiles(bool multiselect, string filter = null)
        {
            var dialog = new OpenFileDialog { Multiselect = multiselect, Filter = filter };
            // ShowDialog returns a nullable bool, so both false and null count as cancelled.
            return dialog.ShowDialog(this) == true ? dialog.FileNames : null;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Drops that carry no file list are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) OpenPaths(paths);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var paths = PickFiles(true);
            if (paths != null) OpenPaths(paths);
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.RetryAsync();
        }

        private async void LocateMediaInfo_Click(object sender, RoutedEventArgs e)
        {
            // The filter shows only files named MediaInfo.exe. Single selection means paths[0] is
            // the only pick.
            var paths = PickFiles(false, "MediaInfo.exe|MediaInfo.exe");
            if (paths == null) return;
            _viewModel.SetMediaInfoPath(paths[0]);
            // The new path is stored before the retry, so the retry runs the last load again with
            // the chosen executable.
            await _viewModel.RetryAsync();
        }

        private async void ReplaceB_Click(object sender, RoutedEventArgs e)
        {
            var paths = PickFiles(false);
            if (paths != null) await _viewModel.ReplaceCompareAsync(paths[0], CancellationToken.None);
        }

        private void ExitCompare_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ExitCompare();
        }

        private void ContextMenuBox_Click(object sender, RoutedEventArgs e)
        {
            // By the time Click runs, IsChecked already holds the new state the user asked for.
            if (ContextMenuBox.IsChecked == true) ContextMenuRegistrar.Register(ExePath);
            else ContextMenuRegistrar.Unregister(ExePath);
            // The box shows what the registry now holds, not only what was clicked.
            ContextMenuBox.IsChecked = ContextMenuRegistrar.IsRegistered(ExePath);
        }
    }
}
