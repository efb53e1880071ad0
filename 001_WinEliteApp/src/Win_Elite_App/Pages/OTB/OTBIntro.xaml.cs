/*
 * Runs the one-touch-backup intro step: it starts a device scan, polls for the button press and
 * tells its host when to move on. The constructor reads the help path from Setting.ini and starts
 * the matching scan. UserControl_Loaded derives the device name from the same path. A 100 ms timer
 * calls OTBTimerHandler on a pool thread. The first positive status latches otbFlag, and then the
 * UI thread fades in a success icon; when the fade ends it sets global_var.bOTBDone, stops the
 * timer and raises OnDoneSetting. The back and skip buttons stop the timer themselves.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Timers;

namespace Win_Elite_App.Pages.OTB
{
    public partial class OTBIntro : UserControl
    {
        public ManagementEventWatcher m_DiskInsert;
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        private object scanusb_locker = new object();
        /// <summary>
        /// Serialises OTBTimerHandler, because Elapsed can fire again on another pool thread while
        /// an earlier tick is still polling.
        /// </summary>
        private object otb_locker = new object();
        public System.Timers.Timer OTB_Timer;
        /// <summary>
        /// Set inside the lock as soon as a press is detected. Later ticks then skip detection
        /// while the success animation runs and before the timer is stopped.
        /// </summary>
        private bool otbFlag = false;
        /// <summary>
        /// Device name taken from the help file name in UserControl_Loaded. It selects both the
        /// images and the detection branch in the timer handler.
        /// </summary>
        private string device = string.Empty;

        public OTBIntro()
        {
            InitializeComponent();

            // The timer starts before the control is loaded. The first ticks can therefore run
            // before device has been set, and they take the non-marker branch.
            OTB_Timer = new System.Timers.Timer();
            OTB_Timer.Interval = 100;
            OTB_Timer.Elapsed += OTBTimerHandler;
            OTB_Timer.Start();
           
            global_var.bEnableOTB = false;
            string path = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelp);
            // The help path decides which scan runs: a path holding the marker text starts
            // ScanSMIOTB, and any other path starts ScanUSB.
            if (path.Contains("ESD360"))
            {
                global_var.OTBDevice_Monitor.ScanSMIOTB();
            }
            else
            {
                global_var.OTBDevice_Monitor.ScanUSB();
            }

        }
        /// <summary>
        /// Remaps every pixel that exactly matches fromColor to toColor by drawing the bitmap onto
        /// itself through a colour map. The passed bitmap is changed in place, and the same
        /// instance is returned.
        /// </summary>
        private Bitmap ChangeColor(Bitmap image, System.Drawing.Color fromColor, System.Drawing.Color toColor)
        {
            System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetRemapTable(new System.Drawing.Imaging.ColorMap[]
            {
                new System.Drawing.Imaging.ColorMap()
                {
                    OldColor = fromColor,
                    NewColor = toColor
                }
            }, ColorAdjustType.Bitmap);

            using (Graphics g = Graphics.FromImage(image))
            {
                g.DrawImage(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size), 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
            }
            return image;
        }
        /// <summary>
        /// Converts a GDI+ bitmap to a WPF image by encoding it as BMP into a memory stream and
        /// decoding that stream.
        /// </summary>
        BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewinds after Save so the decoder reads from the first byte.
                memory.Position = 0L;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit decode the whole stream now. Without it, the image would
                // read lazily from a stream that the using block has already disposed.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

        public event EventHandler OnBackSetting;
        public event EventHandler OnDoneSetting;
        public event EventHandler OnSkipSetting;
         

        #region Events
        /// <summary>
        /// Each tick tries detection in order: the status call for marker devices, otherwise
        /// GetJMOTB and then GetOTB. A hit sets otbFlag and queues the same success sequence on the
        /// dispatcher. The branches differ only in the tag written to global_var.OTBSolution.
        /// </summary>
        public void OTBTimerHandler(Object sender, EventArgs e)
        {
            lock (otb_locker)
            {
                if (otbFlag == false)
                {
                    if (device.Contains("ESD360"))
                    {
                        int result = -1;
                        // The result code is filled by reference but not read here; only the
                        // boolean return decides success.
                        if (global_var.OTBDevice_Monitor.GetSMIOTBStatus(ref result))
                        {
                            otbFlag = true;
                            // Elapsed runs off the UI thread, so every change to successBtn and
                            // the storyboard has to be posted to the dispatcher.
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                this.successBtn.Source = new BitmapImage(new System.Uri("/Images/ic_log_success.png", UriKind.Relative));
                                var sb = new Storyboard();
                                TimeSpan duration = new TimeSpan(0, 0, 1);

                                DoubleAnimation anFadeIn = new DoubleAnimation();
                                anFadeIn.From = 0;
                                anFadeIn.To = 1;
                                anFadeIn.Duration = new Duration(duration);
                                // Targets the button by name, so successBtn must have a registered
                                // name in this control's scope; sb.Begin(this) resolves the name
                                // there.
                                Storyboard.SetTargetName(anFadeIn, this.successBtn.Name);
                                Storyboard.SetTargetProperty(anFadeIn, new PropertyPath(OpacityProperty));
                                sb.Children.Add(anFadeIn);

                                // Completion waits until the one-second fade ends, so the host
                                // only switches pages after the success icon is fully visible.
                                sb.Completed += (s, evt) =>
                                {
                                    global_var.OTBSolution = "SMI";
                                    global_var.bOTBDone = true;
                                    // Stopping here ends polling; otbFlag already blocks detection
                                    // for any ticks that fire before this runs.
                                    OTB_Timer.Stop();
                                    OnDoneSetting?.Invoke(this, e);
                                };
                                sb.Begin(this);
                            }));
                        }
                    }
                    else
                    {
                        if (global_var.OTBDevice_Monitor.GetJMOTB())
                        {
                            otbFlag = true;
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                this.successBtn.Source = new BitmapImage(new System.Uri("/Images/ic_log_success.png", UriKind.Relative));
                                var sb = new Storyboard();
                                TimeSpan duration = new TimeSpan(0, 0, 1);

                                DoubleAnimation anFadeIn = new DoubleAnimation();
                                anFadeIn.From = 0;
                                anFadeIn.To = 1;
                                anFadeIn.Duration = new Duration(duration);
                                Storyboard.SetTargetName(anFadeIn, this.successBtn.Name);
                                Storyboard.SetTargetProperty(anFadeIn, new PropertyPath(OpacityProperty));
                                sb.Children.Add(anFadeIn);

                                sb.Completed += (s, evt) =>
                                {
                                    global_var.OTBSolution = "JM";
                                    global_var.bOTBDone = true;
                                    OTB_Timer.Stop();
                                    OnDoneSetting?.Invoke(this, e);
                                };
                                sb.Begin(this);

                            }));
                        }
                        else
                        {
                            if (global_var.OTBDevice_Monitor.GetOTB())
                            {
                                otbFlag = true;
                                Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    this.successBtn.Source = new BitmapImage(new System.Uri("/Images/ic_log_success.png", UriKind.Relative));
                                    var sb = new Storyboard();
                                    TimeSpan duration = new TimeSpan(0, 0, 1);

                                    DoubleAnimation anFadeIn = new DoubleAnimation();
                                    anFadeIn.From = 0;
                                    anFadeIn.To = 1;
                                    anFadeIn.Duration = new Duration(duration);
                                    Storyboard.SetTargetName(anFadeIn, this.successBtn.Name);
                                    Storyboard.SetTargetProperty(anFadeIn, new PropertyPath(OpacityProperty));
                                    sb.Children.Add(anFadeIn);

                                    sb.Completed += (s, evt) =>
                                    {
                                        global_var.OTBSolution = "ASMEDIA";
                                        global_var.bOTBDone = true;
                                        OTB_Timer.Stop();
                                        OnDoneSetting?.Invoke(this, e);
                                    };
                                    sb.Begin(this);

                                }));
                            }
                        }
                    }
                }

                // Fallback that polls GetOTB whenever nothing above succeeded, on either branch. A
                // hit here takes the same success path but leaves global_var.OTBSolution
                // unchanged.
                if (otbFlag == false)
                {
                    if (global_var.OTBDevice_Monitor.GetOTB())
                    {
                        otbFlag = true;
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.successBtn.Source = new BitmapImage(new System.Uri("/Images/ic_log_success.png", UriKind.Relative));
                            var sb = new Storyboard();
                            TimeSpan duration = new TimeSpan(0, 0, 1);

                            DoubleAnimation anFadeIn = new DoubleAnimation();
                            anFadeIn.From = 0;
                            anFadeIn.To = 1;
                            anFadeIn.Duration = new Duration(duration);
                            Storyboard.SetTargetName(anFadeIn, this.successBtn.Name);
                            Storyboard.SetTargetProperty(anFadeIn, new PropertyPath(OpacityProperty));
                            sb.Children.Add(anFadeIn);

                            sb.Completed += (s, evt) =>
                            {

                                global_var.bOTBDone = true;
                                OTB_Timer.Stop();
                                OnDoneSetting?.Invoke(this, e);
                            };
                            sb.Begin(this);

                        }));
                    }
                }
                

            }
        }
        #endregion

        /// <summary>
        /// Skipping counts as completion: bOTBDone is set and OnDoneSetting is raised, with no
        /// solution tag recorded.
        /// </summary>
        private void OTBIntroSkipButton_Click(object sender, RoutedEventArgs e)
        {
            global_var.bOTBDone = true;
            OTB_Timer.Stop();
            OnDoneSetting?.Invoke(this, e);
        }

        /// <summary>
        /// Stops polling and hands control back without marking the step done.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            OTB_Timer.Stop();
            OnBackSetting?.Invoke(this, e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string path = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelp);
            // Takes the last underscore-separated part of the help file name. For example, a path
            // ending in Help_X.pdf gives X, and a name without underscores is used whole.
            device = Path.GetFileNameWithoutExtension(path).Split('_').Last();
 
            // Both images must exist under /Images/otb for each device name, as OTB_<device>.png
            // and OTB_<device>_2.png.
            OTBbtn.Source = new BitmapImage(new System.Uri("/Images/otb/OTB_" + device + ".png", UriKind.Relative));
            OTBbtnForeground.Source = new BitmapImage(new System.Uri("/Images/otb/OTB_"+ device + "_2.png", UriKind.Relative));
            // Pulses the foreground layer: opacity falls from 1 to 0 in one second and AutoReverse
            // brings it back. Each cycle therefore lasts two seconds, and it repeats forever.
            DoubleAnimation da = new DoubleAnimation();
            da.From = 1;
            da.To = 0;
            da.Duration = TimeSpan.FromSeconds(1);
            da.AutoReverse = true;
            da.RepeatBehavior = RepeatBehavior.Forever;
            OTBbtnForeground.BeginAnimation(UIElement.OpacityProperty, da);
        }

        /// <summary>
        /// Opens the one-touch-backup section of the online manual through the shell's default
        /// handler.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.elite-vendor.example/Manual/Elite#5-one-touch-backup");
        }
    }
}
