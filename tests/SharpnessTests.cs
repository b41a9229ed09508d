/*
 * Checks Sharpness on 40 by 30 pictures split into a left and a right colour at column 20. A
 * uniform picture has no edge, and a split one has one vertical edge.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ImageReceive;
using Xunit;

namespace Tests
{
    public class SharpnessTests
    {
        private static Bitmap Picture(Color left, Color right)
        {
            Bitmap picture = new Bitmap(40, 30, PixelFormat.Format32bppArgb);
            for (int x = 0; x < picture.Width; x++)
            {
                for (int y = 0; y < picture.Height; y++)
                {
                    picture.SetPixel(x, y, x < picture.Width / 2 ? left : right);
                }
            }
            return picture;
        }

        [Fact]
        public void RatesBrightnessAndSharpnessInInputOrder()
        {
            Color grey = Color.FromArgb(100, 100, 100);
            // A white photo of 8.8 megapixels sums its brightness past what an int holds.
            Bitmap photo = new Bitmap(4000, 2200, PixelFormat.Format32bppArgb);
            Graphics.FromImage(photo).Clear(Color.White);
            Sharpness sharpness = new Sharpness(new Image[] { Picture(grey, grey), Picture(Color.Black, Color.White), photo });

            // Half black and half white averages 127.5, which is given as 127. A white photo gives
            // 255 even though its sum does not fit an int.
            Assert.Equal(new[] { 100, 127, 255 }, sharpness.AverageLight);
            Assert.Equal(0, sharpness.SharpnessValue[0]);
            Assert.True(sharpness.SharpnessValue[1] > 0);
        }

        [Fact]
        public void SharpnessCounterReadsTheFirstByteOfAPixelOnly()
        {
            // A 32-bit pixel lies in memory as blue, green, red, alpha: blue is the first byte.
            IList<int> values = new Sharpness(new Image[0]).SharpnessCounter(
                new Image[] { Picture(Color.Black, Color.Blue), Picture(Color.Black, Color.Red) });

            Assert.True(values[0] > 0);
            // Black and red both have a blue byte of 0, so that picture shows no edge to this
            // counter.
            Assert.Equal(0, values[1]);
        }
    }
}
