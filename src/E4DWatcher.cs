/*
 * Watches a directory for newly created files matching a filter and hands each file's full path to
 * a subclass on the WPF application dispatcher. The constructor only stores and logs the settings;
 * nothing is observed until a subclass calls Watch. Subclasses decide how queued paths are
 * imported and can announce a project through OnE4DProjectArrived.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using log4net;
using DentalConfig;
using DentalConfig.Utils;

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
    #region member variables

    private static readonly ILog _log = LogManager.GetLogger("ScanImport04");

    protected string _baseWatchDir;

    protected string _watchFilter;

    protected bool _watchSubdirs;

    private FileSystemWatcher _filewatcher;

    #endregion

    public event EventHandler<E4DProjectArrivedEventArgs> E4DProjectArrived;

    protected abstract void EnqueueProject(string fileName);

    public abstract void ImportE4DProjects();

    protected virtual void OnE4DProjectArrived(string e4dProjectFileName)
    {
      // Copying the delegate to a local first stops a handler that is removed on another thread,
      // between the null check and the call, from causing a null reference.
      EventHandler<E4DProjectArrivedEventArgs> handler = E4DProjectArrived;
      
      if (handler != null)
      {
        handler(this, new E4DProjectArrivedEventArgs(e4dProjectFileName));
      }
    }
    

    internal AE4DSystemWatcher(string baseWatchDir, string watchFilter, bool watchSubdirs)
    {
      _baseWatchDir = baseWatchDir;
      _watchFilter = watchFilter;
      _watchSubdirs = watchSubdirs;
      _log.InfoFormat("ScanImport02 - Setting base watch dir to {0}",
        _baseWatchDir);
      _log.InfoFormat("ScanImport02 - Setting watch filter  to {0}", 
        _watchFilter);
      _log.InfoFormat("ScanImport02 - Setting watch sub dirs to {0}",
        _watchSubdirs);
    }


    protected void Watch()
    {
      // Later calls do nothing once a watcher exists, so the directory and filter cannot change
      // afterwards.
      if (_filewatcher == null)
      {
        _log.Debug("ScanImport02 - creating file watcher instance");
        
        // The cleaned path is written back to the field, so later log messages show it instead of
        // the constructor value.
        _baseWatchDir = FileUtil.FileIOLongPath.RemoveUNCMarker(_baseWatchDir); 
        
        _filewatcher  = new FileSystemWatcher(_baseWatchDir, _watchFilter);

        _filewatcher.Created += new FileSystemEventHandler(
          OnFileInObservedDirectoryCreated);
        
        _filewatcher.IncludeSubdirectories = _watchSubdirs;

        _filewatcher.EnableRaisingEvents = true;

        _log.Info("ScanImport02 file watcher created");
      }
    }
    
    
    private void OnFileInObservedDirectoryCreated(object sender, 
                                                  FileSystemEventArgs e)
    {
      Thread.Sleep(1);

      // Created events arrive on a thread-pool thread, so EnqueueProject is queued onto the
      // application dispatcher and needs Application.Current to be set.
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
        new Action(() => 
        {
          _log.DebugFormat(
            "File '{0}' created in observable directory '{1}'",
            e.FullPath, _baseWatchDir);
          EnqueueProject(e.FullPath);
        }));
    }
  }
}
