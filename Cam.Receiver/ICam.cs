/*
 * Defines the camera contract: set the device address, call Initialize before using settings or
 * capture commands, and receive images, errors and connection state through the three events.
 */
namespace Cam.Receiver
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    interface ICam
    {
        string DeviceIpNumber { get; set; }
        int DeviceIpPort { get; set; }

        void Initialize();
        void Close();

        int Gain { get; set; }
        int Brightness { get; set; }
        int Contrast { get; set; }
        Rectangle RegionOfIntrest { get; set; }
        void TakePictureAsync(int framecount, int shutterspeed);
        void Recognize();

        event Action<IList<Image>> PictureReady;
        event Action<string> ErrorOccured;
        event Action<bool> isConnected;
        
    }
}
