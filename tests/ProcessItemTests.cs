/*
 * Exercises ProcessItem over a real shared section. The test publishes a section for its own
 * process id, as a renderer would, and attaches an item to that same id. Values written by the
 * publisher must show through the item, and options switched through the item must show on the
 * publisher, since both map the same temp file. The second test checks that attaching where no
 * section exists leaves the item detached, and that detaching it then does no harm.
 */
using System.Diagnostics;

using MS.Internal;
using Perforator;
using Xunit;

namespace Perforator.Tests
{
    /// <summary>
    /// ProcessItem against a section published for this test process, as a renderer publishes
    /// its own.  One class, so that its tests, which share this process's section, run in turn.
    /// </summary>
    public class ProcessItemTests
    {
        [Fact]
        public void AttachedItemReadsStatisticsAndSwitchesOptions()
        {
            Process process = Process.GetCurrentProcess();
            ProcessItem item = new ProcessItem(process);
            // Publishing first creates the file that Attach opens. The item detaches inside the
            // using block, so the publisher, the only side that deletes the file, is disposed
            // last.
            using(MediaControl renderer = MediaControl.Publish(process.Id))
            {
                Assert.True(MediaControl.CanAttach(process.Id));
                renderer.FrameRate = 61;
                renderer.DirtyRectAddRate = 2;
                renderer.NumSoftwareRenderTargets = 3;
                renderer.NumHardwareRenderTargets = 4;
                renderer.NumSoftwareIntermediateRenderTargetsMax = 5;
                renderer.NumHardwareIntermediateRenderTargetsMax = 6;
                // Five billion exceeds Int32.MaxValue, so reading it back shows that the
                // eight-byte value at byte 56 is read whole.
                renderer.VideoMemoryUsage = 5000000000;
                // Only every other option is set, so the item must read true, false, true, false,
                // and so on. An option wired to the wrong offset would break that pattern.
                renderer.ShowDirtyRegionOverlay = true;
                renderer.ClearBackBufferBeforeRendering = true;
                renderer.PrimitiveSoftwareFallbackDisabled = true;
                renderer.FantScalerDisabled = true;

                item.Attach();
                Assert.True(item.IsAttached);
                Assert.Equal(process.ProcessName + " (" + process.Id + ")", item.ToString());
                Assert.Equal(new long[] { 61, 2, 3, 4, 5, 6, 5000000000 },
                             new long[] { item.FrameRate, item.DirtyRectAddRate,
                                          item.NumSoftwareRenderTargets, item.NumHardwareRenderTargets,
                                          item.NumSoftwareIntermediateRenderTargetsMax,
                                          item.NumHardwareIntermediateRenderTargetsMax,
                                          item.VideoMemoryUsage });
                Assert.Equal(new[] { true, false, true, false, true, false, true, false },
                             new[] { item.ShowDirtyRegionOverlay, item.DisableDirtyRegionSupport,
                                     item.ClearBackBufferBeforeRendering, item.AlphaEffectsDisabled,
                                     item.PrimitiveSoftwareFallbackDisabled, item.PurpleSoftwareFallback,
                                     item.FantScalerDisabled, item.Draw3DDisabled });

                // Every option is flipped to its inverse, so each offset changes and the
                // publisher's reads show that the item's writes reached the shared view.
                item.ShowDirtyRegionOverlay = false;
                item.DisableDirtyRegionSupport = true;
                item.ClearBackBufferBeforeRendering = false;
                item.AlphaEffectsDisabled = true;
                item.PrimitiveSoftwareFallbackDisabled = false;
                item.PurpleSoftwareFallback = true;
                item.FantScalerDisabled = false;
                item.Draw3DDisabled = true;
                Assert.Equal(new[] { false, true, false, true, false, true, false, true },
                             new[] { renderer.ShowDirtyRegionOverlay, renderer.DisableDirtyRegionSupport,
                                     renderer.ClearBackBufferBeforeRendering, renderer.AlphaEffectsDisabled,
                                     renderer.PrimitiveSoftwareFallbackDisabled, renderer.PurpleSoftwareFallback,
                                     renderer.FantScalerDisabled, renderer.Draw3DDisabled });

                item.Detach();
                Assert.False(item.IsAttached);
            }
            // Disposing the publisher deleted the file; detaching the item alone would have left
            // it in place.
            Assert.False(MediaControl.CanAttach(process.Id));
        }

        [Fact]
        public void AttachWithoutSectionStaysDetached()
        {
            ProcessItem item = new ProcessItem(Process.GetCurrentProcess());

            // Opening the missing file throws FileNotFoundException, an IOException, which Attach
            // catches.
            item.Attach();
            Assert.False(item.IsAttached);
            // The window detaches the item it selected even when its attach failed.
            item.Detach();
            // With no control held, Detach skips disposal and the item stays detached.
            Assert.False(item.IsAttached);
        }
    }
}
