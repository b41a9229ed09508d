/*
 * Scores a batch of images for brightness and edge sharpness. The constructor runs Process at
 * once, which converts each image to a grey grid held in Image2D. It then appends that image's
 * mean grey level to AverageLight and a Sobel gradient score to SharpnessValue, so both lists
 * follow the input order. SharpnessCounter gives a separate score per image from only the first
 * byte of each pixel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace ImageReceive
{
    class Sharpness
    {
        public IList<int> SharpnessValue;
        public IList<int> AverageLight;

        /// <summary>
        /// Reused working grid, replaced for every image; after processing it holds the last
        /// image's values.
        /// </summary>
        public int[,] Image2D;

        /// <summary>
        /// Fills both result lists during construction, so reading them needs no further call.
        /// </summary>
        public Sharpness(IEnumerable<Image> images)
        {
            SharpnessValue = new List<int>();
            AverageLight = new List<int>();
            Process(images);
        }

        private void Process(IEnumerable<Image> images)
        {
            foreach (Image image in images)
            {
                Image2D = new int[image.Height + 5, image.Width + 5];
                long sum = 0;
                Bitmap bmp = new Bitmap(image);
                byte[] array = Array1DFromBitmap(bmp);

                int index = 0;
                for (int i = 0; i < bmp.Height; i++)

                {
                    for (int j = 0; j < bmp.Width; j++)
                    {
                        // Grey level is the mean of the pixel's first three bytes, truncated, e.g.
                        // (30+60+91)/3 = 60; the index then steps four bytes to the next pixel.
                        int average = (array[index] + array[index + 1] + array[index + 2]) / 3;
                        Image2D[i, j] = average;
                        sum = sum + average;
                        index = index + 4;
                    }
                }
                // Mean grey level over all pixels, truncated to an int.
                AverageLight.Add((int)((sum * 1.0) / (bmp.Height * bmp.Width)));

                double result = 0;
                // Interior pixels only, since the 3x3 Sobel kernels read every neighbour of the
                // centre pixel.
                for (int i = 1; i < bmp.Height - 1; i++)
                {
                    for (int j = 1; j < bmp.Width - 1; j++)
                    {
                        int verticalGradient = Image2D[i + 1, j - 1] + (2 * Image2D[i + 1, j]) + Image2D[i + 1, j + 1]
                                 - Image2D[i - 1, j - 1] - (2 * Image2D[i - 1, j]) - Image2D[i - 1, j + 1];
                        int horizontalGradient = Image2D[i - 1, j - 1] + (2 * Image2D[i, j - 1]) + Image2D[i + 1, j - 1]
                                 - Image2D[i - 1, j + 1] - (2 * Image2D[i, j + 1]) - Image2D[i + 1, j + 1];
                        // Gradient magnitude at this pixel; summing it rates how strong the edges
                        // are across the image.
                        double dist = Math.Sqrt(verticalGradient * verticalGradient + horizontalGradient * horizontalGradient);

                        result = result + dist;
                    }
                }
                // Divides by H*W - 2(H+W), close to the (H-2)(W-2) interior count: a 10x10 image
                // gives 60 against 64 interior pixels.
                SharpnessValue.Add((int)(result / ((bmp.Height * bmp.Width) - (2 * (bmp.Height + bmp.Width)))));
                bmp.Dispose();
            }
        }

        private static byte[] Array1DFromBitmap(Bitmap bmp)
        {
            if (bmp == null)
            {
                throw new NullReferenceException("Bitmap is null");
            }
            var rect = new Rectangle(0, 0,
                                     bmp.Width, bmp.Height);
            // Locks the whole bitmap in its own pixel format and copies Stride times Height bytes,
            // row padding included, before unlocking.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadWrite,
                                              bmp.PixelFormat);

            IntPtr ptr = bmpData.Scan0;

            int bytes = bmpData.Stride * bmp.Height;
            var rgbValues = new byte[bytes];

            Marshal.Copy(ptr, rgbValues, 0, bytes);

            bmp.UnlockBits(bmpData);

            return rgbValues;
        }

        private int ImageSharpnessForSingleImage(Image image)
        {
            double result = 0;
            Bitmap bmp = new Bitmap(image);
            byte[] array = Array1DFromBitmap(bmp);
            Image2D = new int[bmp.Height + 5, bmp.Width + 5];
            int index = 0;
            for (int i = 0; i < bmp.Height; i++)

            {
                for (int j = 0; j < bmp.Width; j++)
                {
                    // Keeps only the first byte of each four-byte pixel instead of a channel
                    // average.
                    Image2D[i, j] = array[index];
                    index = index + 4;
                }
            }
            for (int i = 1; i < bmp.Height - 1; i++)
            {
                for (int j = 1; j < bmp.Width - 1; j++)
                {
                    int verticalGradient = Image2D[i + 1, j - 1] + (2 * Image2D[i + 1, j]) + Image2D[i + 1, j + 1]
                             - Image2D[i - 1, j - 1] - (2 * Image2D[i - 1, j]) - Image2D[i - 1, j + 1];
                    int horizontalGradient = Image2D[i - 1, j - 1] + (2 * Image2D[i, j - 1]) + Image2D[i + 1, j - 1]
                             - Image2D[i - 1, j + 1] - (2 * Image2D[i, j + 1]) - Image2D[i + 1, j + 1];
                    double dist = Math.Sqrt(verticalGradient * verticalGradient + horizontalGradient * horizontalGradient);
                    result = result + dist;
                }
            }

            int sharpness = (int)(result / ((bmp.Height * bmp.Width) - (2 * (bmp.Height + bmp.Width))));
            bmp.Dispose();
            return sharpness;
        }

        public IList<int> SharpnessCounter(IList<Image> images)
        {
            // Scores each image independently with ImageSharpnessForSingleImage, overwriting
            // Image2D each time.
            return images.Select(x => ImageSharpnessForSingleImage(x)).ToList();
        }
    }
}
