// Stand-in for MS.Internal.MediaControl, the channel into another program's renderer, which
// cannot be had here.  A rendering process publishes one small shared section named after its
// process id: a file in the temp folder, mapped into memory by both sides.  Perforator attaches
// to it by id to read the renderer's statistics and to switch its rendering options.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace MS.Internal
{
    /// <summary>
    /// One process's shared section, seen from the renderer that publishes it or from the tool
    /// attached to it.
    /// </summary>
    /// <remarks>
    /// Layout: the eight options as Int32 (0 or 1) at bytes 0 to 28, six Int32 statistics at
    /// bytes 32 to 52, and the video memory usage as Int64 at byte 56.
    /// </remarks>
    public sealed class MediaControl: IDisposable
    {
        #region Member Variables
        private const long SectionSize = 64;

        private readonly string _path;
        private readonly bool _isPublisher;
        private readonly MemoryMappedFile _file;
        private readonly MemoryMappedViewAccessor _view;
        #endregion

        #region Constructors

        /// <summary>
        /// Opens (FileMode.Open) or creates (FileMode.Create) the section of a process.  Both
        /// sides share the file for reading, writing and deleting, so that each may hold it while
        /// the other does, and the renderer may remove it when it ends.
        /// </summary>
        private MediaControl(int processId, FileMode mode)
        {
            _path = GetSectionPath(processId);
            _isPublisher = mode == FileMode.Create;
            FileStream stream = new FileStream(_path, mode, FileAccess.ReadWrite,
                                               FileShare.ReadWrite | FileShare.Delete);
#if NETFRAMEWORK
            _file = MemoryMappedFile.CreateFromFile(stream, null, SectionSize, MemoryMappedFileAccess.ReadWrite,
                                                    null, HandleInheritability.None, false);
#else
            _file = MemoryMappedFile.CreateFromFile(stream, null, SectionSize, MemoryMappedFileAccess.ReadWrite,
                                                    HandleInheritability.None, false);
#endif
            _view = _file.CreateViewAccessor(0, SectionSize);
        }
        #endregion

        #region Attaching and publishing
        /// <summary>
        /// True where the process has published its section.
        /// </summary>
        public static bool CanAttach(int processId)
        {
            return File.Exists(GetSectionPath(processId));
        }

        /// <summary>
        /// Attaches to the section of a process.  Throws FileNotFoundException where it has none.
        /// </summary>
        public static MediaControl Attach(int processId)
        {
            return new MediaControl(processId, FileMode.Open);
        }

        /// <summary>
        /// Publishes a new, zeroed section for a process; the renderer's side.
        /// </summary>
        public static MediaControl Publish(int processId)
        {
            return new MediaControl(processId, FileMode.Create);
        }

        /// <summary>
        /// Releases the section; the publisher also removes it, so it can no longer be attached.
        /// </summary>
        public void Dispose()
        {
            _view.Dispose();
            _file.Dispose();
            if(_isPublisher)
            {
                File.Delete(_path);
            }
        }

        private static string GetSectionPath(int processId)
        {
            return Path.Combine(Path.GetTempPath(), "MediaControl." + processId);
        }
        #endregion

        #region Rendering options
        public bool ShowDirtyRegionOverlay
        {
            get { return GetOption(0); }
            set { SetOption(0, value); }
        }

        public bool DisableDirtyRegionSupport
        {
            get { return GetOption(4); }
            set { SetOption(4, value); }
        }

        public bool ClearBackBufferBeforeRendering
        {
            get { return GetOption(8); }
            set { SetOption(8, value); }
        }

        public bool AlphaEffectsDisabled
        {
            get { return GetOption(12); }
            set { SetOption(12, value); }
        }

        public bool PrimitiveSoftwareFallbackDisabled
        {
            get { return GetOption(16); }
            set { SetOption(16, value); }
        }

        public bool PurpleSoftwareFallback
        {
            get { return GetOption(20); }
            set { SetOption(20, value); }
        }

        public bool FantScalerDisabled
        {
            get { return GetOption(24); }
            set { SetOption(24, value); }
        }

        public bool Draw3DDisabled
        {
            get { return GetOption(28); }
            set { SetOption(28, value); }
        }

        private bool GetOption(long offset)
        {
            return _view.ReadInt32(offset) != 0;
        }

        private void SetOption(long offset, bool value)
        {
            _view.Write(offset, value ? 1 : 0);
        }
        #endregion

        #region Statistics
        public int FrameRate
        {
            get { return _view.ReadInt32(32); }
            set { _view.Write(32, value); }
        }

        public int DirtyRectAddRate
        {
            get { return _view.ReadInt32(36); }
            set { _view.Write(36, value); }
        }

        public int NumSoftwareRenderTargets
        {
            get { return _view.ReadInt32(40); }
            set { _view.Write(40, value); }
        }

        public int NumHardwareRenderTargets
        {
            get { return _view.ReadInt32(44); }
            set { _view.Write(44, value); }
        }

        public int NumSoftwareIntermediateRenderTargetsMax
        {
            get { return _view.ReadInt32(48); }
            set { _view.Write(48, value); }
        }

        public int NumHardwareIntermediateRenderTargetsMax
        {
            get { return _view.ReadInt32(52); }
            set { _view.Write(52, value); }
        }

        /// <summary>
        /// In bytes.
        /// </summary>
        public long VideoMemoryUsage
        {
            get { return _view.ReadInt64(56); }
            set { _view.Write(56, value); }
        }
        #endregion
    }
}
