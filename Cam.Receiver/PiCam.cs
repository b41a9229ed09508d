/*
 * Drives a remote camera over TCP by sending small XML-style command strings and parsing replies
 * of the same shape. Initialize creates the Receiver and starts a background thread that keeps
 * retrying the connection, then raises isConnected. Property getters send a Get command and block
 * on a shared wait handle until ReceivedData stores the reply in a backing field and signals it;
 * ReceivedData runs on the Receiver's thread. Capture, recognition and log requests return
 * immediately, images arrive later through PictureReady, and errors are reported through
 * ErrorOccured.
 */
namespace Cam.Receiver
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Threading;
    
    public class PiCam : ICam
    {
        /// <summary>
        /// Accumulates decoded chunks until a full message can be parsed; it is reset after any
        /// message with a command is handled, or when parsing throws.
        /// </summary>
        string TotalString = string.Empty;
        private Receiver socketclient;
        
        private Thread initThread;

        private bool connected;

        private FileStream file;
        private bool logFileReceivingStart;
        /// <summary>
        /// Auto-reset handle shared by all four getters; the Gain, Roi, Brightness and Contrast
        /// reply handlers each set it, releasing one waiting getter.
        /// </summary>
        private EventWaitHandle GetInfoCommandWaitHandle;
        private int gain;
        private Rectangle roi;
        private int brightness;
        private int contrast;

        public string DeviceIpNumber { get; set; }
        public int DeviceIpPort { get; set; }

        /// <summary>
        /// Returns once the connect thread has started, not once the socket is connected; sendData
        /// uses the socket created by StartClient, so commands sent before isConnected fires have
        /// no socket to use.
        /// </summary>
        public void Initialize()
        {
            try{
                socketclient = new Receiver();
                Console.WriteLine("PiCam: Start init socket");
                initThread = new Thread(new ThreadStart(this.InitLoop));

                initThread.IsBackground = true;
                initThread.Start();
                socketclient.dataReceived += ReceivedData;
                GetInfoCommandWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            }catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Retries StartClient every 250 ms, with no limit, until it connects without throwing,
        /// then reports the connection.
        /// </summary>
        private void InitLoop()
        {
           try{
                bool initDone = false;

                while (!initDone)
                {
                    try
                    {
                        socketclient.StartClient(DeviceIpNumber, DeviceIpPort);
                        initDone = true;
                    }
                    catch (Exception ex)
                    {
                        initDone = false;
                        Thread.Sleep(250);
                    }
                }
                isConnected(true);
                Console.WriteLine("PiCam: socket connected");
           }catch (Exception ex)
           {

           }

        }

        public void Close()
        {
            socketclient.Close();
        }

        /// <summary>
        /// Builds a request, leaving out the Value element when the value is null or empty; for
        /// example ("SetGain", "5") gives
        /// &lt;Message&gt;&lt;Command&gt;SetGain&lt;/Command&gt;&lt;Value&gt;5&lt;/Value&gt;&lt;/Message&gt;.
        /// </summary>
        private string CreateMessageString(string command, string value)
        {
            if(!string.IsNullOrEmpty(value))
                return "<Message><Command>"+ command + "</Command><Value>" + value + "</Value></Message>";
            return "<Message><Command>" + command + "</Command></Message>";
        }
        private string CreateMessageString(string command)
        {
            return "<Message><Command>" + command + "</Command></Message>";
        }

        public int Gain {
            get{
                this.socketclient.sendData(this.CreateMessageString("GetGain"));
                // Waits at most 2000 ms; if no Gain reply arrives in time, the previously stored
                // value is returned, which is 0 before any reply.
                GetInfoCommandWaitHandle.WaitOne(2000);
                return gain;
            }
            set
            {
                try
                {
                    // Setters do not wait for a reply; only this one reports a send failure
                    // through ErrorOccured before rethrowing it.
                    this.socketclient.sendData(this.CreateMessageString("SetGain", value.ToString()));
                }
                catch(Exception ex)
                {
                    ErrorOccured(ex.Message);
                    throw;
                }
            }
        }

        public Rectangle RegionOfIntrest
        {
            get
            {
                this.socketclient.sendData(this.CreateMessageString("GetRoi"));
                // Uses the same wait as Gain; the last parsed ROI is returned, which is empty
                // before any reply.
                GetInfoCommandWaitHandle.WaitOne(2000);
                return roi;
            }
            set
            {
                // Sends the Rectangle's default string form, such as
                // {X=10,Y=20,Width=100,Height=50}, whereas Roi replies are parsed as
                // semicolon-separated numbers.
                this.socketclient.sendData(this.CreateMessageString("SetRoi", value.ToString()));
            }
        }

        public void TakePictureAsync(int framecount, int shutterspeed)
        {
           try
            {
                // A framecount of 3 and a shutterspeed of 100 are sent as the value "3;100"; send
                // failures are reported but not rethrown.
                string value = framecount + ";" + shutterspeed;
                socketclient.sendData(this.CreateMessageString("GetImages", value));
            }catch(Exception ex)
            {
                ErrorOccured(ex.Message);
            }
        }

        public void Recognize()
        {
            try
            {
                socketclient.sendData(this.CreateMessageString("GetRecognition"));
            }
            catch (Exception ex)
            {
                ErrorOccured(ex.Message);
            }
        }

        public int Brightness
        {
            get
            {
                socketclient.sendData(this.CreateMessageString("GetBrightness"));
                GetInfoCommandWaitHandle.WaitOne(2000);
                return brightness;
            }
            set
            {
                this.socketclient.sendData(this.CreateMessageString("SetBrightness", value.ToString()));
            }
        }

        public int Contrast
        {
            get
            {
                socketclient.sendData(this.CreateMessageString("GetContrast"));
                GetInfoCommandWaitHandle.WaitOne(2000);
                return contrast;
            }
            set
            {
                this.socketclient.sendData(this.CreateMessageString("SetContrast", value.ToString()));

            }
        }
     
        /// <summary>
        /// The reply is written to disk by the LogFile case of ReceivedData.
        /// </summary>
        public void DownloadLogFile()
        {
            socketclient.sendData(this.CreateMessageString("GetLogFile"));        
        }


        public event Action<IList<Image>> PictureReady;
        public event Action<string> ErrorOccured;
        public event Action<bool> isConnected;
        
        /// <summary>
        /// Called on the Receiver's thread for every chunk read from the socket; because chunks do
        /// not line up with messages, each one is appended to TotalString and the whole buffer is
        /// parsed again.
        /// </summary>
        private void ReceivedData(byte[] bytes)
        {
            try
            {
                
                Console.WriteLine("PiCam: Received data");

                Console.WriteLine($"Byte length: {bytes.Length}");


                string message = Encoding.Default.GetString(bytes);
                TotalString += message;

                Console.WriteLine($"Size total: {TotalString.Length}");


                // An empty command means no complete message yet: chunk one
                // "<Message><Command>Gain</Comm" yields "" and stays buffered, then chunk two
                // "and><Value>5</Value></Message>" completes the message and sets gain to 5.
                string command = GetCommandAndValueFromString(TotalString, out string value);
                switch (command)
                {
                    case "Gain":
                        Console.WriteLine("Command: " + command + " Value: " + value);
                        // A reply with no Value stores 0; non-numeric text throws, which clears
                        // the buffer and reports the error.
                        gain = string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
                        GetInfoCommandWaitHandle.Set();
                        break;
                    case "Image":
                        Console.WriteLine("Command: " + command);
                        IList<Image> images = new List<Image>();
                        // Images are base64 strings separated by ';'; empty pieces from leading or
                        // trailing separators are skipped, while a piece that fails to decode adds
                        // a null entry.
                        string[] values = value.Split(';');
                        for (int i = 0; i < values.Length;i++)
                        {
                            string base64 = values[i];
                            if (!string.IsNullOrEmpty(base64))
                            {
                                Image image = Base64ToImage(base64);
                                images.Add(image);
                            }
                        }
                        // Raised on its own background thread so a slow subscriber does not hold
                        // up the socket receive loop.
                        new Thread(() => {
                            Thread.CurrentThread.IsBackground = true;
                            this.PictureReady(images);
                        }).Start();
                        break;
                    case "Roi":
                        Console.WriteLine("Command: " + command + " Value: " + value);
                        // Expects X;Y;Width;Height, so ";10;20;100;50;" trims to X=10, Y=20,
                        // Width=100, Height=50; fewer than four numbers throws and is reported.
                        string[] numbers = value.Trim(';').Split(';');
                        roi.X = Convert.ToInt32(numbers[0]);
                        roi.Y = Convert.ToInt32(numbers[1]);
                        roi.Width = Convert.ToInt32(numbers[2]);
                        roi.Height = Convert.ToInt32(numbers[3]);
                        GetInfoCommandWaitHandle.Set();
                        break;
                    case "Brightness":
                        Console.WriteLine("Command: " + command + " Value: " + value);
                        brightness = string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
                        GetInfoCommandWaitHandle.Set();
                        break;
                    case "Contrast":
                        Console.WriteLine("Command: " + command + " Value: " + value);
                        contrast = string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
                        GetInfoCommandWaitHandle.Set();
                        break;
                    case "LogFile":
                        Console.WriteLine("Command: " + command);
                        byte[] log = Encoding.Default.GetBytes(value);
                        // Overwrites PiCam.log in the current working directory with the value
                        // text, re-encoded with Encoding.Default.
                        using (file = new FileStream("PiCam.log", FileMode.Create))
                        {
                            file.Write(log, 0, log.Length);
                        }
                        break;

                    // Reached both for incomplete data and for any unknown command; an unknown
                    // command still clears the buffer below.
                    default:
                        Console.WriteLine("incomplete string received");
                        break;
                }

                // Only the first message in the buffer is parsed, so clearing it also drops any
                // text that followed that message.
                if(!string.IsNullOrEmpty(command))
                    TotalString = string.Empty;

            }
            catch (Exception ex)
            {
                // Clearing on error stops a malformed message from being parsed again with every
                // later chunk.
                TotalString = string.Empty;
                ErrorOccured?.Invoke(ex.Message);
            }
            
        }
        
        /// <summary>
        /// Takes the text between the first &lt;Message&gt; and the first &lt;/Message&gt;, then
        /// the Command and Value contents inside it;
        /// "&lt;Message&gt;&lt;Command&gt;Roi&lt;/Command&gt;&lt;Value&gt;1;2;3;4&lt;/Value&gt;&lt;/Message&gt;"
        /// returns "Roi" with the value "1;2;3;4". A message without a Command returns an empty
        /// command, and if an end tag comes before its start tag, Substring throws and both outputs
        /// become empty.
        /// </summary>
        private string GetCommandAndValueFromString(string data, out string value)
        {
            try
            {
                string command = string.Empty;
                value = string.Empty;
                 
                int startIndex = data.IndexOf("<Message>");
                int endIndex = data.IndexOf("</Message>");
               if (startIndex != -1 && endIndex != -1)
               {
                    //Identified if received MessageCmd

                    string message = data.Substring(startIndex + "<Message>".Length, endIndex - (startIndex + "<Message>".Length));
                    Console.WriteLine("Message found");

                    int startCommandIndex = message.IndexOf("<Command>");
                    int endCommandIndex = message.IndexOf("</Command>");
                    if (startCommandIndex != -1 && endCommandIndex != -1)
                    {
                        Console.WriteLine("Command found");

                        int cmdleng = endCommandIndex - (startCommandIndex + "<Command>".Length);
                        command = message.Substring(startCommandIndex + "<Command>".Length, cmdleng);
                        Console.WriteLine(command);
                    }

                    int startValueIndex = message.IndexOf("<Value>");
                    int endValueIndex = message.IndexOf("</Value>");
                    if (startValueIndex != -1 && endValueIndex != -1)
                    {
                        Console.WriteLine("Value found");
                        int valueleng = endValueIndex - (startValueIndex + "<Value>".Length);
                        value = message.Substring(startValueIndex + "<Value>".Length, valueleng);
                    }
                }
                
                return command;
            }
            catch (Exception ex)
            {
                value = string.Empty;
                return string.Empty;
            }
        }

        /// <summary>
        /// Decodes one base64 image; on bad base64 or bad image data it raises ErrorOccured and
        /// returns null.
        /// </summary>
        public Image Base64ToImage(string base64String)
        {
            try
            {
                // Convert Base64 String to byte[]
                byte[] imageBytes = Convert.FromBase64String(base64String);
                // The stream is left open: the image reads from it for as long as it lives.
                MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
                // Convert byte[] to Image
                return Image.FromStream(ms, true);
            }
            catch(Exception ex)
            {
                ErrorOccured(ex.Message);
            }

            return null;
        }
    }
}
