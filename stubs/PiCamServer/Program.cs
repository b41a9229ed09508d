// Stand-in for the camera server on the Raspberry Pi. The camera is a device and is not rebuilt:
// this plain stand-in plays it on loopback so that PiCam, the program and the tests can run.
// It keeps gain, brightness, contrast and the region of interest, answers pictures from a folder
// and keeps a log of the messages it gets; it recognises nothing.
namespace PiCamServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;

    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: PiCamServer.exe <port> <folder of pictures>");
                return;
            }
            Serve(Listen(Convert.ToInt32(args[0])), args[1]);
        }

        public static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("PiCamServer: listening on {0}", listener.LocalEndpoint);
            return listener;
        }

        public static void Serve(TcpListener listener, string folder)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "Gain", "0" }, { "Brightness", "0" }, { "Contrast", "0" }, { "Roi", "0;0;0;0" }
            };
            StringBuilder log = new StringBuilder();

            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    try
                    {
                        string pending = string.Empty;
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = client.Receive(buffer)) > 0)
                        {
                            pending += Encoding.ASCII.GetString(buffer, 0, read);
                            int end;
                            while ((end = pending.IndexOf("</Message>")) != -1)
                            {
                                string message = pending.Substring(0, end);
                                pending = pending.Substring(end + "</Message>".Length);
                                Console.WriteLine("PiCamServer: received " + message + "</Message>");
                                string command = Between(message, "<Command>", "</Command>");
                                string value = Between(message, "<Value>", "</Value>");
                                log.AppendLine((command + " " + value).Trim());

                                string answer = Answer(command, value, settings, folder, log);
                                if (answer != null)
                                {
                                    client.Send(Encoding.ASCII.GetBytes(answer));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("PiCamServer: " + ex.Message);
                    }
                }
            }
        }

        private static string Answer(string command, string value, Dictionary<string, string> settings, string folder, StringBuilder log)
        {
            switch (command)
            {
                case "SetGain":
                case "SetBrightness":
                case "SetContrast":
                    settings[command.Substring("Set".Length)] = value;
                    return null;
                case "SetRoi":
                    // PiCam sends Rectangle.ToString(): {X=20,Y=20,Width=40,Height=30}
                    settings["Roi"] = string.Join(";", Regex.Matches(value, @"-?\d+").Cast<Match>().Select(m => m.Value));
                    return null;
                case "GetGain":
                case "GetBrightness":
                case "GetContrast":
                case "GetRoi":
                    string name = command.Substring("Get".Length);
                    return CreateMessageString(name, settings[name]);
                case "GetImages":
                    // FRAMES;SHUTTER - the shutter speed changes nothing on a stand-in.
                    int frames = Convert.ToInt32(value.Split(';')[0]);
                    string[] files = Directory.GetFiles(folder);
                    Array.Sort(files, StringComparer.Ordinal);
                    string[] images = new string[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        images[i] = Convert.ToBase64String(File.ReadAllBytes(files[i % files.Length]));
                    }
                    return CreateMessageString("Image", string.Join(";", images));
                case "GetLogFile":
                    return CreateMessageString("LogFile", log.ToString());
                default:
                    // GetRecognition: a stand-in recognises nothing; the message stands in its log.
                    return null;
            }
        }

        private static string Between(string text, string start, string end)
        {
            int startIndex = text.IndexOf(start);
            int endIndex = text.IndexOf(end);
            if (startIndex == -1 || endIndex == -1)
                return string.Empty;
            return text.Substring(startIndex + start.Length, endIndex - startIndex - start.Length);
        }

        private static string CreateMessageString(string command, string value)
        {
            if (!string.IsNullOrEmpty(value))
                return "<Message><Command>" + command + "</Command><Value>" + value + "</Value></Message>";
            return "<Message><Command>" + command + "</Command></Message>";
        }
    }
}
