// Stand-in for the render thread of a program that Perforator attaches to.  It publishes its
// section for its own process id, renders (counts) about 60 frames a second, writes the frame
// rate it counted once a second and plain values for the other statistics, and prints each
// rendering option when it changes.  Ctrl+C ends it and removes the section.
using System;
using System.Diagnostics;
using System.Threading;

using MS.Internal;

namespace Renderer
{
    internal static class Program
    {
        private static void Main()
        {
            CancellationTokenSource stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };

            using(MediaControl section = MediaControl.Publish(Environment.ProcessId))
            {
                section.NumHardwareRenderTargets = 1;
                // One 1024x768 back buffer, four bytes a pixel.
                section.VideoMemoryUsage = 1024 * 768 * 4;

                (string Name, Func<bool> Get)[] options =
                {
                    ("ShowDirtyRegionOverlay", () => section.ShowDirtyRegionOverlay),
                    ("DisableDirtyRegionSupport", () => section.DisableDirtyRegionSupport),
                    ("ClearBackBufferBeforeRendering", () => section.ClearBackBufferBeforeRendering),
                    ("AlphaEffectsDisabled", () => section.AlphaEffectsDisabled),
                    ("PrimitiveSoftwareFallbackDisabled", () => section.PrimitiveSoftwareFallbackDisabled),
                    ("PurpleSoftwareFallback", () => section.PurpleSoftwareFallback),
                    ("FantScalerDisabled", () => section.FantScalerDisabled),
                    ("Draw3DDisabled", () => section.Draw3DDisabled),
                };
                bool[] shown = new bool[options.Length];

                Console.WriteLine("Renderer " + Environment.ProcessId + " is rendering; Ctrl+C ends it.");
                int frames = 0;
                Stopwatch second = Stopwatch.StartNew();
                // One frame about every 16 ms; the wait ends at once on Ctrl+C.
                while(!stop.Token.WaitHandle.WaitOne(16))
                {
                    frames++;
                    if(second.ElapsedMilliseconds >= 1000)
                    {
                        section.FrameRate = frames;
                        frames = 0;
                        second.Restart();
                    }

                    for(int i = 0; i < options.Length; i++)
                    {
                        bool value = options[i].Get();
                        if(value != shown[i])
                        {
                            shown[i] = value;
                            Console.WriteLine(options[i].Name + ": " + value);
                        }
                    }
                }
            }
        }
    }
}
