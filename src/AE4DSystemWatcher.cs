/*
 * Watches a directory, optionally with its subdirectories, for newly created files that match a
 * filter, and passes each file's full path to a subclass. Subclasses store the settings through
 * the constructor and call Watch to start the single FileSystemWatcher. Each creation is moved
 * onto the WPF dispatcher before EnqueueProject runs. Subscribers learn of projects through
 * E4DProjectArrived, raised by OnE4DProjectArrived.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DentalConfig.Utils.FileUtil;
using log4net;
using Action = System.Action;

namespace SylaNex.E4D
{
	public class E4DProjectArrivedEventArgs : EventArgs
	{
		public readonly string ProjectFileName;
		public E4DProjectArrivedEventArgs(string projectFileName)
		{
			ProjectFileName = projectFileName;
		}
	}
	public abstract class AE4DSystemWatcher
	{
		private static readonly ILog _log = LogManager.GetLogger(@"ScanImport04"); 

		protected string _baseWatchDir;
		protected string _watchFilter;
		protected bool _watchSubdirs;
		private FileSystemWatcher _filewatcher;

		public event EventHandler<E4DProjectArrivedEventArgs> E4DProjectArrived;
		
		protected virtual void OnE4DProjectArrived(string e4dProjectFileName)
		{
			// The delegate is copied to a local before the null check, so a subscriber removed on
			// another thread between the check and the call cannot lead to a null invocation.
			var handler = this.E4DProjectArrived;
			if (handler != null)
				handler(this, new E4DProjectArrivedEventArgs(e4dProjectFileName));
		}

		internal AE4DSystemWatcher(string baseWatchDir, string watchFilter, bool watchSubdirs)
		{
			_baseWatchDir = baseWatchDir;
			_watchFilter = watchFilter;
			_watchSubdirs = watchSubdirs;
			_log.InfoFormat(@"ScanImport02 - Setting base watch dir to {0}", _baseWatchDir);
			_log.InfoFormat(@"ScanImport02 - Setting watch filter  to {0}", _watchFilter);
			_log.InfoFormat(@"ScanImport02 - Setting watch sub dirs to {0}", _watchSubdirs);
		}
		


		protected void Watch()
		{
			// A second call keeps the existing watcher, so no extra Created handler is attached.
			if (_filewatcher == null)
			{
				_log.Debug(@"ScanImport02 - creating file watcher instance");
				// The value returned by RemoveUNCMarker replaces the field, so later log lines
				// show the changed path.
				_baseWatchDir = FileIOLongPath.RemoveUNCMarker(_baseWatchDir);
				_filewatcher = new FileSystemWatcher(_baseWatchDir, _watchFilter);
				_filewatcher.Created += OnFileInObservedDirectoryCreated;
				_filewatcher.IncludeSubdirectories = _watchSubdirs;
				// Events start only once this is set, after the handler and the subdirectory
				// setting are in place.
				_filewatcher.EnableRaisingEvents = true;
				_log.Info(@"ScanImport02 file watcher created");
			}
		}

		private void OnFileInObservedDirectoryCreated(object sender, FileSystemEventArgs e)
		{
			// give starting program a little time --> avoid IO exceptions
			System.Threading.Thread.Sleep(1);
			// FileSystemWatcher raises Created on a worker thread. BeginInvoke queues the work on
			// the UI dispatcher without blocking that thread.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
				() =>
				{
					_log.DebugFormat(@"File '{0}' created in observable directory '{1}'", e.FullPath, _baseWatchDir);
					EnqueueProject(e.FullPath);
				}
				));
		}

		/// <summary>
		/// Called on the dispatcher thread with the full path of each created file.
		/// </summary>
		protected abstract void EnqueueProject(string fileName);

		public abstract void ImportE4DProjects();
	}
}
