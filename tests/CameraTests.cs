using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cam.Receiver;
using Xunit;

namespace Tests
{
    // PiCam, and the program's start, against the camera stand-in in stubs/ on a loopback port.
    public class CameraTests
    {
        private static string NewFolder()
        {
            // A GUID name keeps each test's pictures and output files apart from every other run.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Noise pictures do not compress: each PNG is larger than the receiver's 32 KiB buffer.
        private static string PictureFolder()
        {
            string folder = NewFolder();
            // A fixed seed gives the same pictures on every run.
            Random random = new Random(1);
            // The two sizes differ, so a received frame's size tells which file it came from.
            Size[] sizes = { new Size(200, 150), new Size(180, 140) };
            for (int i = 0; i < sizes.Length; i++)
            {
                Bitmap picture = new Bitmap(sizes[i].Width, sizes[i].Height);
                for (int x = 0; x < picture.Width; x++)
                {
                    for (int y = 0; y < picture.Height; y++)
                    {
                        picture.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                    }
                }
                picture.Save(Path.Combine(folder, "picture" + i + ".png"), ImageFormat.Png);
            }
            return folder;
        }

        private static int StartServer(string folder)
        {
            // Port 0 lets the system choose a free port. It is read back from the listener once
            // the listener has started.
            TcpListener listener = PiCamServer.Program.Listen(0);
            // Serve loops forever, so a background thread keeps it from holding the test process
            // open.
            new Thread(() => PiCamServer.Program.Serve(listener, folder)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static PiCam Connect(string folder)
        {
            PiCam cam = new PiCam();
            ManualResetEvent connected = new ManualResetEvent(false);
            cam.DeviceIpNumber = "127.0.0.1";
            cam.DeviceIpPort = StartServer(folder);
            // The handler is attached before Initialize so that the connection event cannot be
            // missed.
            cam.isConnected += (state) => connected.Set();
            cam.Initialize();
            Assert.True(connected.WaitOne(5000));
            return cam;
        }

        [Fact]
        public void ConnectsAndReadsBackGainBrightnessAndContrast()
        {
            PiCam cam = Connect(NewFolder());

            cam.Gain = 5;
            cam.Brightness = 6;
            cam.Contrast = 7;

            Assert.Equal(new[] { 5, 6, 7 }, new[] { cam.Gain, cam.Brightness, cam.Contrast });
            cam.Close();
        }

        [Fact]
        public void ReadsBackTheRegionOfInterest()
        {
            PiCam cam = Connect(NewFolder());

            cam.RegionOfIntrest = new Rectangle(20, 30, 40, 50);

            Assert.Equal(new Rectangle(20, 30, 40, 50), cam.RegionOfIntrest);
            cam.Close();
        }

        [Fact]
        public void TakeGivesWholePicturesLargerThanOneRead()
        {
            PiCam cam = Connect(PictureFolder());
            IList<Image> received = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            cam.ErrorOccured += (error) => { };
            cam.PictureReady += (images) =>
            {
                received = images;
                ready.Set();
            };

            cam.TakePictureAsync(3, 100);

            Assert.True(ready.WaitOne(10000));
            Assert.Equal(new[] { new Size(200, 150), new Size(180, 140), new Size(200, 150) },
                         received.Select(image => image.Size));
            cam.Close();
        }

        [Fact]
        public void DownloadedLogFileListsRecognition()
        {
            // PiCam.log is read from the current directory, which is set to an empty folder here.
            Environment.CurrentDirectory = NewFolder();
            PiCam cam = Connect(NewFolder());

            cam.Recognize();
            cam.DownloadLogFile();
            // The camera answers in order: once Gain is read back, the log file has been written.
            int gain = cam.Gain;

            Assert.Contains("GetRecognition", File.ReadAllText("PiCam.log"));
            cam.Close();
        }

        [Fact]
        public void AFileThatIsNoPictureRaisesErrorOccured()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no picture");
            PiCam cam = Connect(folder);
            ManualResetEvent error = new ManualResetEvent(false);
            cam.ErrorOccured += (message) => error.Set();
            cam.PictureReady += (images) => { };

            cam.TakePictureAsync(1, 100);

            Assert.True(error.WaitOne(5000));
            cam.Close();
        }

        [Fact]
        public void ReceiverStopsAndClosesWhenTheCameraClosesTheConnection()
        {
            // Nothing serves this listener, so the test plays the camera by hand.
            TcpListener listener = PiCamServer.Program.Listen(0);
            Receiver receiver = new Receiver();
            List<int> lengths = new List<int>();
            receiver.dataReceived += (data) => lengths.Add(data.Length);

            receiver.StartClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // Disposing the socket after three bytes closes the connection from the camera's side.
            using (Socket camera = listener.AcceptSocket())
            {
                camera.Send(new byte[] { 1, 2, 3 });
            }
            Thread.Sleep(500);

            // Only the three bytes are reported; the close itself adds no dataReceived call.
            Assert.Equal(new[] { 3 }, lengths);
            // Sending to the closed camera resets the connection; closing still succeeds after that.
            receiver.sendData("a");
            Thread.Sleep(100);
            Assert.ThrowsAny<SocketException>(() => receiver.sendData("a"));
            receiver.Close();
        }

        [Fact]
        public void ProgramSavesMarkedPicturesAndCutRegions()
        {
            int port = StartServer(PictureFolder());
            Environment.CurrentDirectory = NewFolder();
            // With roi 20 20 40 30 the cut is 60 by 50 and lies ten pixels inside the top left.
            // Taking two frames gives picture0 and picture1, so image1 and image2 keep their own
            // sizes.
            Console.SetIn(new StringReader("roi 20 20 40 30\ntake 2 100\nquit\n"));

            ImageReceive.Program.Main(new[] { "127.0.0.1", port.ToString() });

            Assert.Equal(new Size(200, 150), Image.FromFile("image1.png").Size);
            Assert.Equal(new Size(180, 140), Image.FromFile("image2.png").Size);
            Assert.Equal(new Size(60, 50), Image.FromFile("roi1.png").Size);
            Assert.Equal(new Size(60, 50), Image.FromFile("roi2.png").Size);
        }
    }
}
