using System.Diagnostics;
using System.IO;

using MS.Internal;

namespace Perforator
{
    /// <summary>
    /// A process in the process list, and while attached the channel to its renderer.
    /// </summary>
    public class ProcessItem
    {
        #region Member Variables
        private Process _process;
        /// <summary>
        /// Null whenever the item is detached.
        /// </summary>
        private MediaControl _mediaControl;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.  Holds the process; nothing is attached yet.
        /// </summary>
        public ProcessItem(Process process)
        {
            _process = process;
        }
        #endregion

        #region Attaching
        /// <summary>
        /// Attaches to the process's renderer.  Where it can no longer be attached (the process
        /// exited, or its renderer is gone) the item stays detached.
        /// </summary>
        public void Attach()
        {
            try
            {
                _mediaControl = MediaControl.Attach(_process.Id);
            }
            catch(IOException)
            {
                // No section to open: the item stays detached.
            }
        }

        /// <summary>
        /// Releases the renderer, if attached.  The window also detaches an item whose attach
        /// failed.
        /// </summary>
        public void Detach()
        {
            if(_mediaControl != null)
            {
                _mediaControl.Dispose();
                _mediaControl = null;
            }
        }

        public bool IsAttached
        {
            get { return _mediaControl != null; }
        }

        /// <summary>
        /// What the process list and the label show.
        /// </summary>
        public override string ToString()
        {
            return _process.ProcessName + " (" + _process.Id + ")";
        }
        #endregion

        #region Rendering options
        public bool ShowDirtyRegionOverlay
        {
            get { return _mediaControl.ShowDirtyRegionOverlay; }
            set { _mediaControl.ShowDirtyRegionOverlay = value; }
        }

        public bool DisableDirtyRegionSupport
        {
            get { return _mediaControl.DisableDirtyRegionSupport; }
            set { _mediaControl.DisableDirtyRegionSupport = value; }
        }

        public bool ClearBackBufferBeforeRendering
        {
            get { return _mediaControl.ClearBackBufferBeforeRendering; }
            set { _mediaControl.ClearBackBufferBeforeRendering = value; }
        }

        public bool AlphaEffectsDisabled
        {
            get { return _mediaControl.AlphaEffectsDisabled; }
            set { _mediaControl.AlphaEffectsDisabled = value; }
        }

        public bool PrimitiveSoftwareFallbackDisabled
        {
            get { return _mediaControl.PrimitiveSoftwareFallbackDisabled; }
            set { _mediaControl.PrimitiveSoftwareFallbackDisabled = value; }
        }

        public bool PurpleSoftwareFallback
        {
            get { return _mediaControl.PurpleSoftwareFallback; }
            set { _mediaControl.PurpleSoftwareFallback = value; }
        }

        public bool FantScalerDisabled
        {
            get { return _mediaControl.FantScalerDisabled; }
            set { _mediaControl.FantScalerDisabled = value; }
        }

        public bool Draw3DDisabled
        {
            get { return _mediaControl.Draw3DDisabled; }
            set { _mediaControl.Draw3DDisabled = value; }
        }
        #endregion

        #region Statistics
        public int FrameRate
        {
            get { return _mediaControl.FrameRate; }
        }

        public int DirtyRectAddRate
        {
            get { return _mediaControl.DirtyRectAddRate; }
        }

        public int NumSoftwareRenderTargets
        {
            get { return _mediaControl.NumSoftwareRenderTargets; }
        }

        public int NumHardwareRenderTargets
        {
            get { return _mediaControl.NumHardwareRenderTargets; }
        }

        public int NumSoftwareIntermediateRenderTargetsMax
        {
            get { return _mediaControl.NumSoftwareIntermediateRenderTargetsMax; }
        }

        public int NumHardwareIntermediateRenderTargetsMax
        {
            get { return _mediaControl.NumHardwareIntermediateRenderTargetsMax; }
        }

        /// <summary>
        /// In bytes.
        /// </summary>
        public long VideoMemoryUsage
        {
            get { return _mediaControl.VideoMemoryUsage; }
        }
        #endregion
    }
}
