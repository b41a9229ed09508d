/*
 * Runs a console client for a network camera. It connects a PiCam to the address and port given as
 * arguments, then reads commands from standard input: read or set gain, brightness, contrast and
 * the region of interest, take pictures, start recognition or fetch the log. Event handlers are
 * attached before Initialize and pass results back to the command loop through two wait handles.
 * Pictures arrive through PictureReady and go to SavePictures. SavePictures rates them, then cuts
 * out and marks the region kept in the shared ImageHelper's rectangle and writes PNG files to the
 * current directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using Cam.Receiver;

namespace ImageReceive
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: ImageReceive.exe <camera ip> <port>");
                return;
            }

            PiCam cam = new PiCam();
            ImageHelper helper = new ImageHelper();
            // The manual reset event stays set once the camera has connected. The auto reset event
            // releases one waiting take each time, whether pictures or an error ended it.
            ManualResetEvent connected = new ManualResetEvent(false);
            AutoResetEvent pictureDone = new AutoResetEvent(false);

            cam.DeviceIpNumber = args[0];
            cam.DeviceIpPort = Convert.ToInt32(args[1]);
            cam.isConnected += (state) =>
            {
                Console.WriteLine("Camera connected: " + state);
                connected.Set();
            };
            cam.ErrorOccured += (error) =>
            {
                Console.WriteLine("Camera error: " + error);
                // Errors also release pictureDone, so a failing take does not leave the loop
                // waiting.
                pictureDone.Set();
            };
            cam.PictureReady += (images) =>
            {
                SavePictures(images, helper);
                // This is set only after SavePictures returns. SavePictures catches its own
                // exceptions, so a failed save still releases the loop.
                pictureDone.Set();
            };
            cam.Initialize();
            connected.WaitOne();

            string line;
            // Input ends at the end of the stream or at a line that reads "quit" after trimming;
            // the camera is then closed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.Length > 0 ? words[0] : string.Empty)
                    {
                        case "gain":
                            if (words.Length > 1)
                                cam.Gain = Convert.ToInt32(words[1]);
                            else
                                Console.WriteLine("Gain: " + cam.Gain);
                            break;
                        case "brightness":
                            if (words.Length > 1)
                                cam.Brightness = Convert.ToInt32(words[1]);
                            else
                                Console.WriteLine("Brightness: " + cam.Brightness);
                            break;
                        case "contrast":
                            if (words.Length > 1)
                                cam.Contrast = Convert.ToInt32(words[1]);
                            else
                                Console.WriteLine("Contrast: " + cam.Contrast);
                            break;
                        case "roi":
                            // Exactly the four numbers are needed to set the region. A shorter roi
                            // line, even one with some numbers, reads the region back instead.
                            if (words.Length > 4)
                            {
                                helper.rectangle = new Rectangle(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]),
                                                                 Convert.ToInt32(words[3]), Convert.ToInt32(words[4]));
                                cam.RegionOfIntrest = helper.rectangle;
                            }
                            else
                            {
                                // The camera's answer replaces the helper's rectangle, so later
                                // crops use the camera's region.
                                helper.rectangle = cam.RegionOfIntrest;
                                Console.WriteLine("Region of interest: " + helper.rectangle);
                            }
                            break;
                        case "take":
                            // Clears a signal left by an earlier error, so the wait below ends
                            // only for this take.
                            pictureDone.Reset();
                            // A missing or non-numeric FRAMES or SHUTTER throws here, before any
                            // wait, and the catch below prints it.
                            cam.TakePictureAsync(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]));
                            pictureDone.WaitOne();
                            break;
                        case "recognize":
                            cam.Recognize();
                            break;
                        case "log":
                            cam.DownloadLogFile();
                            break;
                        default:
                            Console.WriteLine("Commands: gain [N], brightness [N], contrast [N], roi [X Y WIDTH HEIGHT], take FRAMES SHUTTER, recognize, log, quit");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A bad or missing argument ends only the current command, and the loop goes
                    // on.
                    Console.WriteLine(ex.Message);
                }
            }

            cam.Close();
        }

        private static void SavePictures(IList<Image> images, ImageHelper helper)
        {
            try
            {
                // Pictures are rated before the region is drawn on them, so the yellow border does
                // not change the light or sharpness values.
                Sharpness sharpness = new Sharpness(images);
                for (int i = 0; i < images.Count; i++)
                {
                    Console.WriteLine($"Picture {i + 1}: light {sharpness.AverageLight[i]}, sharpness {sharpness.SharpnessValue[i]}");
                }

                IList<Image> cuts = new List<Image>();
                for (int i = 0; i < images.Count; i++)
                {
                    // Cut first: marking draws on the same picture.
                    Image cut = helper.CropImage(images[i], helper.rectangle);
                    // For roi 20 20 40 30 the cut is 60 by 50: the region plus a ten-pixel margin
                    // on each side, as the tests show. A region closer than ten pixels to an edge
                    // makes CropImage throw, which ends saving at that picture.
                    cut.Save($"roi{i + 1}.png", ImageFormat.Png);
                    cuts.Add(cut);
                    helper.DrawRectangleInImage(images[i], helper.rectangle).Save($"image{i + 1}.png", ImageFormat.Png);
                }
                Console.WriteLine("Sharpness of the regions: " + string.Join(", ", sharpness.SharpnessCounter(cuts)));
                // The marked pictures are the same objects as images, so disposing the originals
                // and the cuts covers them all.
                foreach (Image image in images.Concat(cuts))
                {
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
