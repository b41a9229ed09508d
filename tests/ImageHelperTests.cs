/*
 * Checks ImageHelper on a 200 by 150 gradient whose red is x and whose green is y, so a pixel's
 * colour gives its position.
 */
using System;
using System.Drawing;
using ImageReceive;
using Xunit;

namespace Tests
{
    public class ImageHelperTests
    {
        private static Bitmap Gradient()
        {
            Bitmap picture = new Bitmap(200, 150);
            for (int x = 0; x < picture.Width; x++)
            {
                for (int y = 0; y < picture.Height; y++)
                {
                    picture.SetPixel(x, y, Color.FromArgb(x, y, 0));
                }
            }
            return picture;
        }

        [Fact]
        public void CropImageCutsTheRegionWithATenPixelMargin()
        {
            Bitmap cut = (Bitmap)new ImageHelper().CropImage(Gradient(), new Rectangle(30, 40, 100, 50));

            // The region 30,40,100,50 with a ten-pixel margin starts at (20,30) and is 120 by 70.
            // Its last pixel is (20+119, 30+69) = (139,99).
            Assert.Equal(new Size(120, 70), cut.Size);
            Assert.Equal(Color.FromArgb(20, 30, 0).ToArgb(), cut.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(139, 99, 0).ToArgb(), cut.GetPixel(119, 69).ToArgb());
        }

        [Fact]
        public void CropImageThrowsForARegionCloserThanTenPixelsToAnEdge()
        {
            // 95 + 100 + 10 = 205 passes the width of 200.
            Assert.ThrowsAny<Exception>(() => new ImageHelper().CropImage(Gradient(), new Rectangle(95, 40, 100, 50)));
        }

        [Fact]
        public void DrawRectangleInImageMarksTheBorderInYellowOnTheSamePicture()
        {
            Bitmap picture = Gradient();

            Image marked = new ImageHelper().DrawRectangleInImage(picture, new Rectangle(30, 40, 100, 50));

            Assert.Same(picture, marked);
            Assert.Equal(Color.Yellow.ToArgb(), picture.GetPixel(30, 60).ToArgb());
            // (30,60) lies on the left border line. (80,60) lies inside the region and keeps its
            // gradient colour.
            Assert.Equal(Color.FromArgb(80, 60, 0).ToArgb(), picture.GetPixel(80, 60).ToArgb());
        }
    }
}
