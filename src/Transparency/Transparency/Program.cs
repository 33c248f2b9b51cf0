using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Transparency
{
    class Program
    {
        /// <summary>
        /// The Main Program
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("The Super Awesome Alpha-conversion Application");
            if (args.Length == 0)
            {
                Console.WriteLine("\nUsage: Transparency.exe [-c | -h] FILENAMES...");
                Console.WriteLine("\n -c do simple contrast stretching first");
                Console.WriteLine(" -h do histogram equalisation on the image first");
            }
            foreach (string filename in args)
            {
                if (File.Exists(filename))
                {
                    try
                    {
                        // Open up the image to be processed and make a new image to write to
                        Console.WriteLine("Beginning processing on {0}", filename);
                        
                        Bitmap sourceImage = new Bitmap(filename);
                        // 32bpp ARGB is needed so the alpha set below is kept in the saved PNG.
                        Bitmap targetImage = new Bitmap(sourceImage.Width, sourceImage.Height, PixelFormat.Format32bppArgb);

                        // If the program should do contrast stretching first, do it
                        if (args[0] == "-c")
                            DoContrastStretching(sourceImage);

                        // Same, but with Equalisation
                        if (args[0] == "-h")
                            DoHistogramEqualisation(sourceImage);

                        // We don't want a lot of spam, so print a set number of dots
                        // Keep track of how many values there are in total
                        int progress = sourceImage.Height * sourceImage.Width;

                        // Change all pixels in the image to black, but with the alpha channel opposite to what the grayscale
                        // value of the original pixel was. White pixels should be set to black with no alpha, black should be
                        // black with full alpha etc
                        for (int i = 0; i < sourceImage.Width; i++)
                            for (int j = 0; j < sourceImage.Height; j++)
                            {
                                Color c = sourceImage.GetPixel(i, j);
                                // Only the red channel is read, so alpha is 255 - R: R 255 gives
                                // alpha 0, and R 0 gives alpha 255. After -c or -h the pixels are
                                // gray, so red stands for the whole shade.
                                c = Color.FromArgb(255 - c.R, 0, 0, 0);
                                targetImage.SetPixel(i, j, c);
                                // The index i * Height + j counts pixels column by column, so a
                                // dot prints every tenth of the image. For example, 100x50 gives
                                // 5000 pixels and a dot every 500. Math.Max keeps the divisor at
                                // least 1 for images under 10 pixels.
                                if ((i * sourceImage.Height + j) % Math.Max(1, progress / 10) == 0) // update the progress every 10%
                                    Console.Write(".");
                            }
                        // Save the file, with the same filename as the source images, but with .png extension
                        string saveFilename = Path.GetFileNameWithoutExtension(filename);
                        // The directory is dropped, so the output goes to the working directory:
                        // pics/cat.jpg becomes cat_alpha.png.
                        saveFilename += "_alpha.png";
                        targetImage.Save(saveFilename, ImageFormat.Png);
                        Console.WriteLine("Finished, Saving file as {0}", saveFilename);
                    }
                    catch (Exception)
                    {
                        // Any failure skips only this file, and the loop goes on with the next.
                        Console.WriteLine("File could not be processed");
                    }
                }
            }
            Console.WriteLine("Press any key to exit");
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();
        }
        /// <summary>
        /// Do contrast stretching upon an image
        /// </summary>
        /// <param name="bm">The Bitmap image to work with</param>
        private static void DoContrastStretching(Bitmap bm)
        {
            double max = 0, min = 255; // We'll need to keep track of min/max pixel values
            // Convert the src image into grayscale using a luminosity approach, and get min/max
            for (int i = 0; i < bm.Width; i++)
            {
                for (int j = 0; j < bm.Height; j++)
                {
                    Color c = bm.GetPixel(i, j);
                    // Grayscale
                    int temp = (int)((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));
                    bm.SetPixel(i, j, Color.FromArgb(temp, temp, temp));
                    // Min/max
                    if (temp < min)
                        min = temp;
                    if (temp > max)
                        max = temp;
                }
            }
            // Now, loop through again, stretching the contrast to the range [0,255]
            for (int i = 0; i < bm.Width; i++)
            {
                for (int j = 0; j < bm.Height; j++)
                {
                    Color c = bm.GetPixel(i, j);
                    // Use a linear stretching algorithm
                    int temp = (int)((c.R - min) * (255 / (max - min)));
                    bm.SetPixel(i, j, Color.FromArgb(temp, temp, temp));
                }
            }
        }
        /// <summary>
        /// Do histogram equalisation on an image to try to smooth out colour intensity
        /// </summary>
        /// <param name="bm">The Bitmap image to work with</param>
        private static void DoHistogramEqualisation(Bitmap bm)
        {
            int[] hist = new int[256]; // The histogram of the grayscaled image values
            int temp;
            // Convert the image to grayscale according to the luminosity method, and make a histogram of it, which is just
            // the number of each shade of gray generated. We need 256 buckets for the shade of 0..255
            for (int i = 0; i < bm.Width; i++)
                for (int j = 0; j < bm.Height; j++)
                {
                    Color c = bm.GetPixel(i, j);
                    temp = (int)((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));
                    bm.SetPixel(i, j, Color.FromArgb(temp, temp, temp));
                    // temp is within 0..255, so it always indexes a bucket.
                    hist[temp]++;
                }

            // Now, the histogram so that instead of it being just the number of pixels in that bucket, but the sum of all buckets
            int min = -1;
            // We need to keep track of min though, since it will tidy up the final calculations to remove 
            // the base value that will occur (ie: if there are 200 black pixels, every single pixel will be
            // at least 200, which artificially skews the values).
            // Make sure to ignore values of 0
            if (hist[0] != 0 && min == -1) min = hist[0];
            // min is the first non-zero running sum, the count of the darkest shade present, so
            // that shade maps to 0.
            for (int i = 1; i < hist.Length; i++)
            {
                // After this loop hist[255] equals Width * Height.
                hist[i] += hist[i - 1]; // Sum up the histogram
                // And get min
                if (hist[i] != 0 && min == -1)
                    min = hist[i];
            }

            // Get a normalized constant for the calculations. This will be ((width * height) - min)
            double normalising_constant = (double)bm.Width * bm.Height - min;

            // Now, go back through, and set the new value of every pixel by:
            // f(u) = round(((hist(u) - min) / adjusted_width_height)  * 255)
            for (int i = 0; i < bm.Width; i++)
                for (int j = 0; j < bm.Height; j++)
                {
                    Color c = bm.GetPixel(i, j);
                    // Calculate the mapping function, round it to an integer, and store it
                    int final_pixel_value = (int)Math.Round(((hist[c.R] - min) / normalising_constant) * 255);
                    bm.SetPixel(i, j, Color.FromArgb(final_pixel_value, final_pixel_value, final_pixel_value));
                }
        }
    }
}
