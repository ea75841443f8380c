/*
 * Shows WPF message boxes whose icon follows a result or a caption, and can close a window by its
 * title after a delay. To close a box automatically, create MessageBoxKiller with the box's
 * caption and call StartKiller before the blocking MessageBox.Show call. The WinForms timer ticks
 * on the UI message loop while the box is open, finds the window by its title and posts WM_CLOSE
 * to it.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using Torlero.CSharp.Common.Other.Enum;

namespace Torlero.CSharp.Common.Helper
{
    public class MessageBoxHelper
    {
        /// <summary>
        /// Success shows the information icon and failure the error icon, each with its own fixed
        /// caption. Any other ResultType shows nothing and returns None.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(string message, ResultType rT, MessageBoxButton mBB = MessageBoxButton.OK)
        {
            switch (rT)
            {
                case ResultType.成功:
                    return MessageBox.Show(message, "信息", mBB, MessageBoxImage.Asterisk);
                case ResultType.失败:
                    return MessageBox.Show(message, "错误", mBB, MessageBoxImage.Error);
                default:
                    return MessageBoxResult.None;
            }
        }

        /// <summary>
        /// Only the two exact captions below show a box, and the string switch compares ordinally.
        /// Any other caption shows nothing and returns None.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(string message, string caption, MessageBoxButton mBB = MessageBoxButton.OK)
        {
            switch (caption)
            {
                case "错误":
                    return MessageBox.Show(message, caption, mBB, MessageBoxImage.Error);
                case "信息":
                    return MessageBox.Show(message, caption, mBB, MessageBoxImage.Asterisk);
                default:
                    return MessageBoxResult.None;
            }
        }

        public class MessageBoxKiller
        {
            private System.Windows.Forms.Timer setTimer;
            public const int WM_CLOSE = 0x10;
            private string wName = string.Empty;

            public MessageBoxKiller(string _wName)
            {
                this.wName = _wName;
            }

            public System.Windows.Forms.Timer GetTimer()
            {
                return this.setTimer;
            }

            public void SetTimer(System.Windows.Forms.Timer timer)
            {
                this.setTimer = timer;
            }

            /// <summary>
            /// getTime is in seconds, so 3 gives an Interval of 3000 ms. Each call replaces the
            /// stored timer with a new one, wires the tick handler to it and starts it.
            /// </summary>
            public void StartKiller(int getTime)
            {
                this.setTimer = new System.Windows.Forms.Timer();
                // A WinForms Timer needs an Interval of at least 1, so a getTime of 0 or less
                // makes this setter throw.
                this.setTimer.Interval = getTime * 1000;
                this.setTimer.Tick += this.SetTimer_Tick;
                this.setTimer.Start();
            }

            private void SetTimer_Tick(object sender, EventArgs e)
            {
                this.KillMessageBox(this.wName);
                // Stopping the timer that ticked makes each started timer fire only once.
                var timer = (System.Windows.Forms.Timer)sender;
                timer?.Stop();
            }

            [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
            private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
            public static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            private void KillMessageBox(string windowName)
            {
                // With a null class name, FindWindow matches a top-level window by its exact
                // title. If none is open, for example because the user already closed it, zero
                // comes back and nothing is sent.
                IntPtr ptr = FindWindow(null, windowName);
                if (ptr != IntPtr.Zero)
                {
                    PostMessage(ptr, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
    }
}
