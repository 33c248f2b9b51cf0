/*
 * Starts Transparency.exe as a separate process on small PNGs drawn in a temporary folder, then
 * checks what it prints and the alpha channel of the *_alpha.png files it writes. Each test draws
 * its input with Draw and starts the program through Run. Run uses the folder as the working
 * directory, so bare file names resolve there. Results are read back with Alphas or GetPixel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Transparency.Tests
{
    /// <summary>
    /// Runs the built Transparency.exe as a user would, in a fresh folder, on images drawn here
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The GUID makes each test instance's folder unique, so tests never see each other's input
        /// or output files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "transparency-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the _alpha.png files the program wrote.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WritesBlackPixelsWithAlphaInverseOfRed()
        {
            Draw("photo.png", Color.FromArgb(10, 200, 30), Color.FromArgb(250, 0, 0));

            string output = Run("photo.png missing.png");

            Assert.Contains("Beginning processing on photo.png", output);
            Assert.Contains("Finished, Saving file as photo_alpha.png", output);
            // missing.png is never created, so this checks that a missing file leads to no output
            // naming it.
            Assert.DoesNotContain("missing", output);
            using (Bitmap result = new Bitmap(Path.Combine(folder, "photo_alpha.png")))
            {
                Assert.Equal(new Size(2, 1), result.Size);
                // Alpha is 255 minus red and the colour is black: red 10 gives 245, red 250 gives
                // 5.
                Assert.Equal(Color.FromArgb(245, 0, 0, 0), result.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(5, 0, 0, 0), result.GetPixel(1, 0));
            }
        }

        [Fact]
        public void ContrastStretchingMapsDarkestToFullAlphaAndLightestToNone()
        {
            Color dark = Color.FromArgb(20, 80, 40), middle = Color.FromArgb(200, 60, 90), light = Color.FromArgb(90, 220, 170);
            Draw("stretch.png", dark, middle, light);
            int min = Grey(dark), max = Grey(light);
            // Worked numbers: greys are 57, 105 and 175, so stretched = (int)(48 * 255 / 118.0) =
            // 103.
            int stretched = (int)((Grey(middle) - min) * (255 / (double)(max - min)));

            Run("-c stretch.png");

            // The expected alpha is 255 minus the stretched grey: 255, 152 and 0.
            Assert.Equal(new[] { 255, 255 - stretched, 0 }, Alphas("stretch_alpha.png", 3));
        }

        [Fact]
        public void HistogramEqualisationSpreadsTheCumulativeCounts()
        {
            // Greys 50, 50, 60, 200: cumulative counts 2, 2, 3, 4 with min 2, so f = 0, 0, round(127.5), 255
            Draw("equal.png", Color.FromArgb(50, 50, 50), Color.FromArgb(50, 50, 50), Color.FromArgb(60, 60, 60), Color.FromArgb(200, 200, 200));

            Run("-h equal.png");

            // The expected alphas are 255 minus each equalised value, so the two darkest pixels
            // end up opaque and the lightest fully clear.
            Assert.Equal(new[] { 255, 255, 127, 0 }, Alphas("equal_alpha.png", 4));
        }

        [Fact]
        public void WithoutArgumentsPrintsUsage()
        {
            string output = Run("");

            Assert.Contains("The Super Awesome Alpha-conversion Application", output);
            Assert.Contains("Usage: Transparency.exe [-c | -h] FILENAMES...", output);
            Assert.Contains(" -c do simple contrast stretching first", output);
            Assert.Contains(" -h do histogram equalisation on the image first", output);
        }

        [Fact]
        public void FileThatIsNoImageIsReportedAndTheNextIsStillConverted()
        {
            File.WriteAllText(Path.Combine(folder, "notes.png"), "not an image");
            Draw("good.png", Color.White);

            string output = Run("notes.png good.png");

            Assert.Contains("File could not be processed", output);
            Assert.False(File.Exists(Path.Combine(folder, "notes_alpha.png")));
            Assert.True(File.Exists(Path.Combine(folder, "good_alpha.png")));
        }

        private static int Grey(Color c)
        {
            // Weighted grey truncated toward zero. For example, (20, 80, 40) gives 57.6, which
            // becomes 57.
            return (int)((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));
        }

        // A one-pixel-high image with the given colours from left to right
        private void Draw(string name, params Color[] pixels)
        {
            using (Bitmap image = new Bitmap(pixels.Length, 1, PixelFormat.Format32bppArgb))
            {
                for (int i = 0; i < pixels.Length; i++)
                    image.SetPixel(i, 0, pixels[i]);
                image.Save(Path.Combine(folder, name), ImageFormat.Png);
            }
        }

        private int[] Alphas(string name, int width)
        {
            using (Bitmap image = new Bitmap(Path.Combine(folder, name)))
            {
                int[] alphas = new int[width];
                for (int i = 0; i < width; i++)
                    alphas[i] = image.GetPixel(i, 0).A;
                return alphas;
            }
        }

        // Start Transparency.exe in the test's folder with standard input redirected, and return what it printed
        private string Run(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Transparency.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe cannot be started directly, so mono is started with the quoted
            // exe path before the arguments.
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Closing input right away means any console read by the program gets end of input
                // instead of waiting.
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                // The test fails if the program has not exited within 60 seconds.
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }
    }
}
