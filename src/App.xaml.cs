using System;
using System.Threading;
using System.Windows;
using MediaInfoViewer.Services;
using MediaInfoViewer.ViewModels;

namespace MediaInfoViewer
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole life of the process, so that a second launch sees it taken.
        /// </summary>
        private Mutex _instanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool createdNew;
            _instanceMutex = new Mutex(true, SingleInstanceService.Id, out createdNew);
            // Another instance runs: hand it the paths and quit. When it does not answer in time,
            // this launch goes on as a window of its own.
            if (!createdNew && SingleInstanceService.Forward(SingleInstanceService.EncodePaths(e.Args)))
            {
                Shutdown();
                return;
            }

            var viewModel = new MainViewModel(new MediaInfoService(MediaInfoLocator.Find(AppDomain.CurrentDomain.BaseDirectory)));
            var window = new MainWindow(viewModel);
            MainWindow = window;
            window.Show();
            window.OpenPaths(e.Args);
        }
    }
}
