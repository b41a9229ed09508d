/*
 * Marks a region of an image with a yellow outline and cuts out that region with a 10-pixel margin
 * on each side.
 */
using System.Drawing;

namespace ImageReceive
{
    class ImageHelper
    {
        public Rectangle rectangle = new Rectangle();

        public Image DrawRectangleInImage(Image image, Rectangle rectangle)
        {
            // Draws onto the given image itself, so the returned object is the same instance the
            // caller passed in.
            Pen pen = new Pen(Color.Yellow, 5);

            // Create graphics from image 
            using (Graphics graphics = Graphics.FromImage(image))
            {
                // Draw rectangle
                graphics.DrawRectangle(pen, rectangle);
            }
            pen.Dispose();

            return image;
        }

        public Image CropImage(Image image, Rectangle rectangle)
        {
            // Grows the box by 10 pixels per side, so (50,40,100,80) becomes (40,30,120,100); the
            // enlarged box must lie inside the image for Clone to succeed.
            int height = rectangle.Height + 20;
            int width = rectangle.Width + 20;
            int X = rectangle.X - 10;
            int Y = rectangle.Y - 10;

            var bmp = new Bitmap(image);

            Rectangle rect = new Rectangle(X, Y, width, height);
            Bitmap cloneBitmap = bmp.Clone(rect, bmp.PixelFormat);
            bmp.Dispose();

            return cloneBitmap;
        }
    }
}
