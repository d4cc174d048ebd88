/*
 * Shows the MJPEG preview as an owned tool window that the capture object renders into. The window
 * holds no capture object of its own: painting and resizing are forwarded to the DM365 object of
 * its Owner, which is expected to be a FormGarveRia. WM_SIZING is intercepted to hold the client
 * area at 16:9 or 3:2, as selected by Prop_VidRes. A single left click lets the user drag the
 * window by its client area, and a double click toggles between normal and maximized.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using System.Runtime.InteropServices;

namespace GarveRia
{
    /// <summary>
    /// Summary description for FormMJPEGVideo.
    /// </summary>
    public class FormMJPEGVideo : System.Windows.Forms.Form
    {
        /// <summary>
        /// WM_SIZING and its edge codes. Corner codes are sums of the edge codes: 4 is top-left, 5
        /// top-right, 7 bottom-left and 8 bottom-right, which the switch cases use.
        /// </summary>
        private const int WM_SIZING = 532;
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_RIGHT = 2;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_BOTTOM = 6;

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a press as if it landed on
        /// the title bar.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 161;
        public const int HT_CAPTION = 0x2;

        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Field order matches the Win32 RECT, so it can be marshalled to and from the WM_SIZING
        /// lParam.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        internal enum VidRes
        {
            Res480 = 0,
            Res720 = 1            
        }

        /// <summary>
        /// Set by FormGarveRia when a resolution is chosen, and read on every WM_SIZING message.
        /// </summary>
        int iVidRes = (int)VidRes.Res720; //default is 720p

        public int Prop_VidRes
        {
            get { return iVidRes; }
            set { iVidRes = value; }
        }

        /// <summary>
        /// Width-to-height ratio used for sizing; recomputed from Prop_VidRes in WndProc.
        /// </summary>
        private float constantWidth = 16;
        private float constantHeight = 9;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        //cach Windows border width for re-sizing
        int iFrameWidth;
        /// <summary>
        /// Outer size minus client size, measured once in the constructor and used to turn window
        /// rectangles into client sizes.
        /// </summary>
        int iFrameHeight; 

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();
            // 
            // FormMJPEGVideo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(406, 236);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "FormMJPEGVideo";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormMJPEGVideo_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormMJPEGVideo_MouseDown);
            this.Resize += new System.EventHandler(this.FormMJPEGVideo_Resize);
            this.ResumeLayout(false);

        }
		#endregion

        public FormMJPEGVideo()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // For example, a window 422 pixels wide around a 406-pixel client gives iFrameWidth =
            // 16.
            iFrameWidth = Width - ClientSize.Width;
            iFrameHeight = Height - ClientSize.Height;
        }

        /// <summary>
        /// WndProc : window procedure
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_SIZING)
            {
                // lParam points to the proposed window rectangle, frame included.
                RECT rect_client = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));

                // Strips the cached frame size to get the proposed client width and height.
                int iClientWidth = rect_client.Right - rect_client.Left - iFrameWidth;
                int iClientHeight = rect_client.Bottom - rect_client.Top - iFrameHeight;

                if(Prop_VidRes == (int) VidRes.Res720)
                {
                    constantWidth = 16;
                    constantHeight = 9;
                }
                else
                {
                    constantWidth = 3;
                    constantHeight = 2;
                }
                // wParam identifies the edge or corner being dragged.
                switch (m.WParam.ToInt32())
                {
                    case WMSZ_LEFT:
                    case WMSZ_RIGHT:
                    {
                        // Width drives height. For example, a client width of 640 at 16:9 gives 9
                        // × 640 / 16 = 360.
                        rect_client.Bottom =
                            rect_client.Top + iFrameHeight +
                            (int)(constantHeight * iClientWidth / constantWidth);
                        break;
                    }
                    case WMSZ_TOP:
                    case WMSZ_BOTTOM:
                    {
                        // Height drives width. For example, a client height of 480 at 3:2 gives 3
                        // × 480 / 2 = 720.
                        rect_client.Right =
                            rect_client.Left + iFrameWidth +
                            (int)(constantWidth * iClientHeight / constantHeight);
                        break;
                    }
                    case WMSZ_TOP + WMSZ_LEFT:
                    case WMSZ_BOTTOM + WMSZ_LEFT:
                    {
                        // For the left corners, the right edge stays fixed and Left moves so that
                        // the width follows the height.
                        rect_client.Left =
                            rect_client.Right - iFrameWidth -
                            (int)(constantWidth * iClientHeight / constantHeight);
                        break;
                    }
                    case WMSZ_TOP + WMSZ_RIGHT:
                    {
                        // For the top-right corner, the bottom stays fixed and Top moves so that
                        // the height follows the width.
                        rect_client.Top =
                            rect_client.Bottom - iFrameHeight -
                            (int)(constantHeight * iClientWidth / constantWidth);
                        break;
                    }
                    case WMSZ_BOTTOM + WMSZ_RIGHT:
                    {
                        rect_client.Bottom =
                            rect_client.Top + iFrameHeight +
                            (int)(constantHeight * iClientWidth / constantWidth);
                        break;
                    }
                    default:
                        break;
                }

                // Writes the adjusted rectangle back so Windows applies it instead of the proposed
                // one.
                Marshal.StructureToPtr(rect_client, m.LParam, true);
            }

            base.WndProc(ref m);            
        }

        private void FormMJPEGVideo_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            FormGarveRia form = this.Owner as FormGarveRia;

            // The device context is lent to the capture object for redrawing and released
            // afterwards.
            IntPtr hdc = e.Graphics.GetHdc();
            form.capture.Paint(
                this.Handle,
                hdc, //preview area to refresh
                form.capture.WindowlessCtrl_MJPEG);
            e.Graphics.ReleaseHdc(hdc);
        
        }

        private void FormMJPEGVideo_Resize(object sender, System.EventArgs e)
        {
                        
            FormGarveRia form = this.Owner as FormGarveRia;

            // Guards against a Resize arriving when no owner or capture object is attached.
            if (form != null && form.capture != null)
            {
                form.capture.ResizeVideoWindow(
                    this.ClientRectangle, 
                    form.capture.WindowlessCtrl_MJPEG);            
            }
        }

        private void FormMJPEGVideo_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Clicks == 1)
            {
                if (e.Button == MouseButtons.Left)
                {  
                    // Releasing the mouse capture before sending the caption press lets Windows
                    // start a normal window drag.
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
            }
            else if (e.Clicks == 2)
            {
                // Double-clicking toggles between Normal and Maximized; a Minimized window is left
                // unchanged.
                if (this.WindowState == FormWindowState.Normal)
                {
                    this.WindowState = FormWindowState.Maximized;
                }
                else if (this.WindowState == FormWindowState.Maximized)
                {
                    this.WindowState = FormWindowState.Normal;
                }
            }
        }
 
    }
}
