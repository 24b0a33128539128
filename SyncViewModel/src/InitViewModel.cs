/*
 * Builds sync metadata on a background worker for one of three inputs: every group of a server
 * model, a client model, or a single sync group. It publishes the current folder name and a
 * running progress value as bindable properties. Each BindingMetaData overload attaches its own
 * DoWork handler and starts the worker with its argument. That handler creates SyMetaData objects,
 * listens to their creation reports, and leaves its result in the event args. On completion the
 * DoWork handlers are detached and BindingCompleted is raised with the worker's completion args.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SyncModel.Server;
using SyncMetaData;
using SyncModel;
using SyncNetWork;
using System.Windows;
namespace SyncViewModel
{    
    public class InitViewModel:ViewModelBase
    {
        private delegate void TextUp(String str);
        private delegate void ProgressUp(int value);
        private TextUp textUp;
        private ProgressUp progressUp;
        public InitViewModel()
        {
            // The completion handler is attached once for the worker's lifetime, whereas each
            // BindingMetaData call attaches the DoWork handler for its own run.
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            textUp = new TextUp(UpdateInitFolder);
            progressUp = new ProgressUp(UpdateInitProgress);

        }

        private BackgroundWorker bw;

        private String _initFolder = "";
        public String InitFolder
        {
            get { return _initFolder; }
            set
            {
                _initFolder = value;
                OnPropertyChanged("InitFolder");
            }
        }

        private int _initProgress;
        public int InitProgress
        {
            get { return _initProgress; }
            set
            {
                _initProgress = value;
                OnPropertyChanged("InitProgress");
            }
        }
        /// <summary>
        /// Backing delegate for BindingCompleted, changed without locks by the accessors below and
        /// invoked from the worker's completion handler.
        /// </summary>
        private EventHandler<RunWorkerCompletedEventArgs> bindingCompleted;
        public event EventHandler<RunWorkerCompletedEventArgs> BindingCompleted
        {
            add
            {
                EventHandler<RunWorkerCompletedEventArgs> latest = bindingCompleted;
                EventHandler<RunWorkerCompletedEventArgs> expected;
                do
                {
                    expected = latest;
                    EventHandler<RunWorkerCompletedEventArgs> updated = (EventHandler<RunWorkerCompletedEventArgs>)Delegate.Combine(expected, value);
                    // If another thread replaced bindingCompleted after it was read, the exchange fails and
                    // returns the newer delegate. The loop then retries against that value.
                    latest = System.Threading.Interlocked.CompareExchange(ref bindingCompleted,
                        updated,
                        expected);
                } while ((object)latest != (object)expected);
            }
            remove
            {
                // Same retry loop as add but with Delegate.Remove; removing a handler that was
                // never added leaves the list as it was.
                EventHandler<RunWorkerCompletedEventArgs> latest = bindingCompleted;
                EventHandler<RunWorkerCompletedEventArgs> expected;
                do
                {
                    expected = latest;
                    EventHandler<RunWorkerCompletedEventArgs> updated = (EventHandler<RunWorkerCompletedEventArgs>)Delegate.Remove(expected, value);
                    latest = System.Threading.Interlocked.CompareExchange(ref bindingCompleted,
                        updated,
                        expected);
                } while ((object)latest != (object)expected);
            }
        }
        /// <summary>
        /// The worker must be idle: RunWorkerAsync throws InvalidOperationException while a run is
        /// in progress.
        /// </summary>
        public void BindingMetaData(ServerModel model)
        {
             
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerAsync(model);
        }
        public void BindingMetaData(SyncModel.Client.ClientModel model)
        {
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkClient);
            bw.RunWorkerAsync(model);
        }
        public void BindingMetaData(SyncGroup sg)
        {
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkSingleGroup);
            bw.RunWorkerAsync(sg);
        }

        private   void UpdateInitFolder(string  str)
        {
            InitFolder = str;
        }

        private void UpdateInitProgress(int percent)
        {
            InitProgress = percent;
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            
            ServerModel model = e.Argument as ServerModel;
            // Results are keyed by group name, so two groups with the same name make Add throw,
            // and the worker then reports that exception through Error in the completion args.
            Dictionary<string, SyMetaData> dicSMD = new Dictionary<string, SyMetaData>();
            foreach(SyncGroup sg in model.Groups.Values)
            {
                SyMetaData smd = new SyMetaData(sg.GroupName,sg.shortID);
                // Progress is reset for each group because smd_CreateReported adds to the current
                // value rather than replacing it.
                UpdateInitProgress(0);
                UpdateInitFolder(sg.GroupName);
                smd.CreateReported += smd_CreateReported;
                smd.CreateDataSource(sg);
                dicSMD.Add(sg.GroupName, smd);
                // Detached once this group's data source is built, so the metadata object kept in
                // the result no longer holds a reference back to this view model.
                smd.CreateReported -= smd_CreateReported;
            }
            
            e.Result = dicSMD;
        }

        private void bw_DoWorkClient(object sender, DoWorkEventArgs e)
        {

            SyncModel.Client.ClientModel model = e.Argument as SyncModel.Client.ClientModel;
            // The metadata id is read from bytes 12 to 15 of the client's GUID as an Int32 in the
            // machine's byte order; Guid.Parse throws on a malformed client id, which ends the run
            // with an error.
            SyMetaData smd = new SyMetaData(model.GroupName, BitConverter.ToInt32( Guid.Parse ( SyncLauncherLibrary.SettingHelper.GetClientID()).ToByteArray(), 12));
            UpdateInitProgress(0);
            UpdateInitFolder(model.GroupName);
            smd.CreateReported += new EventHandler<ProgressChangedEventArgs>(smd_CreateReported);
            // Only this one model's data source is built, and e.Result holds the SyMetaData itself
            // rather than a dictionary.
            smd.CreateDataSource(model);
            smd.CreateReported -= new EventHandler<ProgressChangedEventArgs>(smd_CreateReported);
            e.Result = smd;
            

        }

        private void bw_DoWorkSingleGroup(object sender, DoWorkEventArgs e)
        {
            SyncGroup sg = e.Argument as SyncGroup;
            SyMetaData smd = new SyMetaData(sg.GroupName,sg.shortID);
            UpdateInitProgress(0);
            UpdateInitFolder(sg.GroupName);
            smd.CreateReported += new EventHandler<ProgressChangedEventArgs>(smd_CreateReported);
            smd.CreateDataSource(sg);
            smd.CreateReported -= new EventHandler<ProgressChangedEventArgs>(smd_CreateReported);
            e.Result = smd;
        }


        /// <summary>
        /// Reports are treated as increments: with InitProgress at 0, reports of 10 and then 25
        /// leave it at 10 and then 35. A UserState that is not a string sets InitFolder to null.
        /// </summary>
        void smd_CreateReported(object sender, ProgressChangedEventArgs e)
        {
            UpdateInitProgress(InitProgress + e.ProgressPercentage);
            UpdateInitFolder(e.UserState as String);

        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The finished run's DoWork handler is detached, so a later BindingMetaData runs only
            // its own.
            bw.DoWork -= new DoWorkEventHandler(bw_DoWork);
            bw.DoWork -= new DoWorkEventHandler(bw_DoWorkClient);
            bw.DoWork -= new DoWorkEventHandler(bw_DoWorkSingleGroup);
            // The completion args are passed through unchanged, so subscribers read Result, Error
            // and Cancelled from them.
            if (bindingCompleted != null)
                bindingCompleted(this, e);
        }
    }

}
