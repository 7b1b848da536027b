/*
 * Shows a list of processes that MediaControl reports as attachable, attaches to the one the user
 * selects, and exposes that process's render settings and compositor statistics as properties
 * bound to the window's controls. The window is its own DataContext, so each checkbox and
 * statistics label reads and writes these properties through data binding. A 100 ms dispatcher
 * timer raises change notifications for the statistics so their bindings re-read live values.
 * Selecting a process detaches the previous one before attaching the new one. Each change of
 * selection or process list then re-enables the checkboxes and re-raises notifications so they
 * show the newly attached process's state.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;

using MS.Internal;

namespace Perforator
{
    /// <summary>
    /// Main dialog for Perforator
    /// </summary>
    public partial class PerforatorMain: Window, INotifyPropertyChanged
    {
        #region Member Variables
        /// <summary>
        /// The process this window is attached to, or null. It is attached and detached only in
        /// ProcessList_SelectionChanged, which keeps at most one ProcessItem attached at a time.
        /// </summary>
        private ProcessItem   _currentSelectedProcess;
        /// <summary>
        /// Drives the periodic refresh of the compositor statistics. It is created in
        /// OnInitialized.
        /// </summary>
        private DispatcherTimer _updateTimer;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.  Initializes the window's components.
        /// </summary>
        public PerforatorMain()
        {
            InitializeComponent();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Overriden on event handler for when the window is initialized
        /// </summary>
        protected override void OnInitialized(EventArgs args)
        {
            // Set the bindings for the checkboxes
            DataContext = this;

            // Normal priority keeps the ticks on the UI thread, so handlers can raise
            // PropertyChanged for bound properties without marshalling.
            _updateTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // 100 milliseconds, so the statistics labels refresh about ten times per second.
            _updateTimer.Interval = new TimeSpan(0,0,0,0,100);
            _updateTimer.Start();
            _updateTimer.Tick += new EventHandler(OnUpdateTimer);

            // The list is filled and the controls are synced once at startup, so the checkboxes
            // start disabled until a process is selected.
            UpdateProcessList();
            UpdateControlState();
        }

        #endregion

        #region Event handlers
        /// <summary>
        /// OnUpdateTimer
        /// </summary>
        private void OnUpdateTimer(object sender, EventArgs e)
        {
            // Update values that usually change in the compositor
            UpdateCompositorOwnedData();
        }

        /// <summary>
        /// Event handler for when the user clicks on the "Refresh" button
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Update the process list
            UpdateProcessList();
            // UpdateProcessList already calls UpdateControlState at its end, so this second call
            // repeats the same enable-and-notify pass.
            UpdateControlState();
        }

        /// <summary>
        /// Event handler for when the user clicks on different processes in the process list
        /// </summary>
        private void ProcessList_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Reselecting the attached item does nothing, which avoids a needless detach and
            // re-attach of the same process.
            if(_currentSelectedProcess == ProcessList.SelectedItem)
            {
                return;
            }

            // Detach from the current attached process (if any), and
            // attach to the newly selected one.
            if(_currentSelectedProcess != null)
            {
                // Detaching before attaching the new selection means two processes are never
                // attached at once.
                _currentSelectedProcess.Detach();
                _currentSelectedProcess = null;
            }

            // SelectedItem can be null when the selection is cleared. In that case the window
            // stays detached and the controls are disabled below.
            if(ProcessList.SelectedItem != null)
            {
                // Every item added to ProcessList is a ProcessItem (see UpdateProcessList), so
                // this cast holds for anything the list can select.
                _currentSelectedProcess = (ProcessItem) ProcessList.SelectedItem;
                _currentSelectedProcess.Attach();
            }

            // Runs on every path past the early return, so the label, checkbox enablement and
            // checkbox values follow the new attachment state.
            UpdateControlState();
        }
        #endregion

        #region GUI updates

        /// <summary>
        /// Update the state of the controls, synchronizing them
        /// with the currently attached process.
        /// </summary>
        private void UpdateControlState()
        {
            // First check to see if we're attached to a process
            bool isAttached = _currentSelectedProcess != null &&
                _currentSelectedProcess.IsAttached;

            // The label shows the attached process's ToString text and is cleared whenever nothing
            // is attached.
            if(isAttached)
            {
                CurrentProcessLabel.Content = _currentSelectedProcess.ToString();
            }
            else
            {
                CurrentProcessLabel.Content = "";
            }

            // Update the checkboxes to select the right thing
            DirtyRegionOverlayEnabledCheckBox.IsEnabled = isAttached;
            // Raising the notification makes the binding re-read the getter, so the checkbox takes
            // the new process's value, or false when detached. The same enable-then-notify pair
            // repeats for each checkbox below.
            RaisePropertyChanged("DirtyRegionOverlayEnabled");

            DirtyRegionSupportDisabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("DirtyRegionSupportDisabled");

            ClearBackBufferBeforeRenderingEnabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("ClearBackBufferBeforeRenderingEnabled");

            AlphaEffectsDisabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("AlphaEffectsDisabled");
            
            PrimitiveSoftwareFallbackDisabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("PrimitiveSoftwareFallbackDisabled");

            PurpleSoftwareFallbackCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("PurpleSoftwareFallback");

            FantScalerDisabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("FantScalerDisabled");

            Draw3DDisabledCheckBox.IsEnabled = isAttached;
            RaisePropertyChanged("Draw3DDisabled");
        }

        /// <summary>
        /// Called on each timer tick. It raises notifications only for the read-only statistics
        /// properties, so bindings pull fresh values from the attached process, and the checkbox
        /// settings are not re-read here.
        /// </summary>
        private void UpdateCompositorOwnedData()
        {
            RaisePropertyChanged("FrameRate");
            RaisePropertyChanged("DirtyRectAddRate");
            RaisePropertyChanged("NumSoftwareRenderTargets");
            RaisePropertyChanged("NumHardwareRenderTargets");
            RaisePropertyChanged("NumSoftwareIntermediateRenderTargetsMax");
            RaisePropertyChanged("NumHardwareIntermediateRenderTargetsMax");
            RaisePropertyChanged("VideoMemoryUsage");
        }

        /// <summary>
        /// Widens a bool to the bool? that checkbox IsChecked bindings use. It never returns null,
        /// so the checkboxes never show the indeterminate state.
        /// </summary>
        private bool? GetCheckState(bool isChecked)
        {
            return isChecked;
        }

        /// <summary>
        /// Maps a checkbox's bool? back to bool. Both null (indeterminate) and false become false;
        /// only true gives true.
        /// </summary>
        private bool GetToggleState(bool? isChecked)
        {
            return isChecked == true;
        }      

        /// <summary>
        /// Each checkbox property below follows one pattern. The getter returns false when
        /// detached, and the &amp;&amp; short-circuits, so _currentSelectedProcess is never
        /// dereferenced while null.
        /// </summary>
        public bool? DirtyRegionOverlayEnabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.ShowDirtyRegionOverlay);
            }

            // When detached the value is dropped, but the notification is still raised, so the
            // binding re-reads the getter and the checkbox snaps back to false instead of showing
            // a setting that was never applied.
            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.ShowDirtyRegionOverlay = GetToggleState(value);
                }
                
                RaisePropertyChanged("DirtyRegionOverlayEnabled");
            }
        }

        /// <summary>
        /// Same pattern as DirtyRegionOverlayEnabled, backed by DisableDirtyRegionSupport on the
        /// attached process.
        /// </summary>
        public bool? DirtyRegionSupportDisabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.DisableDirtyRegionSupport);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.DisableDirtyRegionSupport = GetToggleState(value);
                }
                
                RaisePropertyChanged("DirtyRegionSupportDisabled");
            }
        }

        /// <summary>
        /// Same pattern, backed by ClearBackBufferBeforeRendering on the attached process.
        /// </summary>
        public bool? ClearBackBufferBeforeRenderingEnabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.ClearBackBufferBeforeRendering);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.ClearBackBufferBeforeRendering = GetToggleState(value);
                }
                
                RaisePropertyChanged("ClearBackBufferBeforeRenderingEnabled");
            }
        }

        /// <summary>
        /// Same pattern, backed by AlphaEffectsDisabled on the attached process.
        /// </summary>
        public bool? AlphaEffectsDisabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.AlphaEffectsDisabled);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.AlphaEffectsDisabled = GetToggleState(value);
                }
                
                RaisePropertyChanged("AlphaEffectsDisabled");
            }
        }

        /// <summary>
        /// Same pattern, backed by PrimitiveSoftwareFallbackDisabled on the attached process.
        /// </summary>
        public bool? PrimitiveSoftwareFallbackDisabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.PrimitiveSoftwareFallbackDisabled);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.PrimitiveSoftwareFallbackDisabled = GetToggleState(value);
                }
                
                RaisePropertyChanged("PrimitiveSoftwareFallbackDisabled");
            }
        }

        /// <summary>
        /// Same pattern, backed by PurpleSoftwareFallback on the attached process.
        /// </summary>
        public bool? PurpleSoftwareFallback
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.PurpleSoftwareFallback);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.PurpleSoftwareFallback = GetToggleState(value);
                }
                
                RaisePropertyChanged("PurpleSoftwareFallback");
            }
        }

        /// <summary>
        /// Same pattern, backed by FantScalerDisabled on the attached process.
        /// </summary>
        public bool? FantScalerDisabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.FantScalerDisabled);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.FantScalerDisabled = GetToggleState(value);
                }
                
                RaisePropertyChanged("FantScalerDisabled");
            }
        }


        /// <summary>
        /// Same pattern, backed by Draw3DDisabled on the attached process.
        /// </summary>
        public bool? Draw3DDisabled
        {
            get
            {
                return GetCheckState(IsAttached &&
                                     _currentSelectedProcess.Draw3DDisabled);
            }

            set
            {
                if(IsAttached)
                {
                    _currentSelectedProcess.Draw3DDisabled = GetToggleState(value);
                }
                
                RaisePropertyChanged("Draw3DDisabled");
            }
        }

        //
        // Compositor owned fields
        //
        public string FrameRate
        {
            get
            {
                // Each statistics getter returns a labelled string for direct display. When
                // detached it returns the same prefix followed by "not available", so the label
                // never goes blank.
                if(IsAttached)
                {
                    return "Frame Rate: " + _currentSelectedProcess.FrameRate;
                }

                return "Frame Rate: not available";            
            }
        }

        /// <summary>
        /// Re-read on each timer tick through UpdateCompositorOwnedData, like the other statistics.
        /// </summary>
        public string DirtyRectAddRate
        {
            get
            {
                if(IsAttached)
                {
                    return "Dirty Rect Addition Rate: " + _currentSelectedProcess.DirtyRectAddRate;
                }

                return "Dirty Rect Addition Rate: not available";            
            }
        }

        public string NumSoftwareRenderTargets
        {
            get
            {
                if(IsAttached)
                {
                    return "Num software render targets: " + _currentSelectedProcess.NumSoftwareRenderTargets;
                }

                return "Num software render targets: not available";            
            }
        }

        public string NumHardwareRenderTargets
        {
            get
            {
                if(IsAttached)
                {
                    return "Num hardware render targets: " + _currentSelectedProcess.NumHardwareRenderTargets;
                }

                return "Num hardware render targets: not available";            
            }
        }

        /// <summary>
        /// The statistics text abbreviates intermediate render targets as "IRTs".
        /// </summary>
        public string NumHardwareIntermediateRenderTargetsMax
        {
            get
            {
                if(IsAttached)
                {
                    return "Maximum HW IRTs per Frame: " + _currentSelectedProcess.NumHardwareIntermediateRenderTargetsMax;
                }

                return "Maximum HW IRTs per Frame: not available";            
            }
        }

        public string NumSoftwareIntermediateRenderTargetsMax
        {
            get
            {
                if(IsAttached)
                {
                    return "Maximum SW IRTs per Frame: " + _currentSelectedProcess.NumSoftwareIntermediateRenderTargetsMax;
                }

                return "Maximum SW IRTs per Frame: not available";            
            }
        }

        /// <summary>
        /// Re-read on each timer tick, like the other statistics.
        /// </summary>
        public string VideoMemoryUsage
        {
            get
            {
                // Divides by 1,000,000 (decimal megabytes) in floating point. For example,
                // 52,428,800 bytes is shown as 52.4288.
                if(IsAttached)
                {
                    // Convert to Mb from bytes 
                    return "Estimated video memory usage (Mb): " + (_currentSelectedProcess.VideoMemoryUsage / 1000000.0);
                }

                return "Estimated video memory usage (Mb): not available";            
            }
        }
        

        #endregion

        #region INotifyPropertyChanged
        
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string name)
        {
            // PropertyChanged is null until something subscribes, such as the bindings, so
            // notifications raised before then are skipped.
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Process Helpers
        /// <summary>
        /// Updates the list of processes
        /// </summary>
        private void UpdateProcessList()
        {
            // The list is rebuilt from scratch on each call. Earlier ProcessItem objects are
            // removed, and _currentSelectedProcess still refers to its item until the selection
            // handler replaces it.
            ProcessList.Items.Clear();

            foreach(Process p in Process.GetProcesses())
            {
                // Only processes that MediaControl accepts for attaching are listed, so every item
                // offered can be attached.
                if(MediaControl.CanAttach(p.Id))
                {
                    ProcessList.Items.Add(new ProcessItem(p));
                }
            }

            // Re-syncs the label and checkboxes with whatever attachment remains after the
            // rebuild.
            UpdateControlState();
        }

        /// <summary>
        /// Shared guard for every bound property. It needs both a selected process and that process
        /// reporting IsAttached, so a selected but detached item counts as not attached.
        /// </summary>
        private bool IsAttached
        {
             get 
             {
                return  _currentSelectedProcess != null &&
                        _currentSelectedProcess.IsAttached;
             }
        }

        #endregion

        /// <summary>
        /// Returns the current application.
        /// </summary>
        public PerforatorApp MyApplication
        {
            // Casts Application.Current to PerforatorApp. This throws InvalidCastException if the
            // running application is some other type, and yields null when there is no current
            // application.
            get { return (PerforatorApp) PerforatorApp.Current;}
        }
    }
}
