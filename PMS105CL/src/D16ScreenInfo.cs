/*
 * Holds per-screen state and lazily builds the screen's 128x128 image, whose GIF file is named
 * after screenID.
 */
using PMS105CL.Properties;
using SDKLibrary;
using System;
using System.Collections.Generic;
using System.Drawing.Text;

namespace PMS105CL
{
    public class D16ScreenInfo
    {
        public int clearStep;
        public bool isOnLine;
        public D16ScreenImage _screenImg;
        public DeviceInfo deviveInfo;
        public Action<object> callback;
        public string screenID;
        public bool isDisplaying;
        public int displayStep;
        public UploadFileInfo currentFileInfo;

        public bool isInforced;
        public List<string> imagesList = new List<string>();

        public D16ScreenInfo() { }
        public D16ScreenInfo(Action<object> callback) { SetCallback(callback); }
        internal void SetCallback(Action<object> callback) { this.callback = callback; }
        public int Width => 128;
        public int Height => 128;

        /// <summary>
        /// Created on first access with screenID + ".gif", so screenID has to be set before then.
        /// Later reads return the same instance.
        /// </summary>
        public D16ScreenImage ScreenImg
        {
            get
            {
                if (_screenImg == null)
                {
                    _screenImg = new D16ScreenImage();
                    _screenImg.Init(Width, Height, screenID + ".gif");
                }
                return _screenImg;
            }
        }

        /// <summary>
        /// Invokes the stored callback with this object at most once per assignment, clearing it
        /// after the call. Returns false when no callback was pending.
        /// </summary>
        internal bool ConfirmCallbackOnce()
        {
            if (callback != null)
            {
                callback.Invoke(this);
                callback = null;

                return true;
            }
            return false;
        }
    }
}
