/*
 * Hosts the main control window for a DM365 capture device. After the window is first shown, it
 * loads a configuration file. A one-shot timer then builds a DirectShow preview graph and shows
 * the live video in a separate FormMJPEGVideo window that this form owns. BuildPreviews is the
 * central path: when a different resolution is picked, the old capture object and video window are
 * disposed and BuildPreviews runs again with a new VideoInfoHeader. The capture and MjpegVideoForm
 * fields are shared state, and the video window reads capture back through its Owner. The
 * start/stop button uses its own caption as the streaming state, and the firmware update buttons
 * are enabled only while streaming is stopped and a camera is found.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using DirectShowLib;
using BriteRo.DirectShow;

namespace GarveRia
{
    public class FormGarveRia : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Shared with FormMJPEGVideo, which reaches it through its Owner to paint and resize. It
        /// is replaced on every BuildPreviews call and disposed on resolution change or form
        /// closing.
        /// </summary>
        internal BriteRo.DirectShow.DM365 capture;
        internal BriteRo.DirectShow.FWUpdateThreadStarter FWuts;
        private System.Windows.Forms.GroupBox groupBox_Preview;
        private System.Windows.Forms.Button button_Start_Stop;
        private System.Windows.Forms.GroupBox groupBox_Configuration;
        private System.Windows.Forms.GroupBox groupBox_Firmware_Update;
        private System.Windows.Forms.Button button_FileSys_Update;
        private System.Windows.Forms.Button button_Kernel_Image_Update;
        private System.Windows.Forms.ProgressBar progressBar_firmware_update;
        private System.Windows.Forms.ComboBox comboBox_MJPEG_Video;
        private System.Windows.Forms.Label label_MJPEG_Video;
        private System.Windows.Forms.ComboBox comboBox_Lens_Correction;
        private System.Windows.Forms.Label label_Lens_Correction;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Polls the preview frame rate every 250 ms into label4 while streaming runs.
        /// </summary>
        private System.Windows.Forms.Timer FrameRate_Timer;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        /// <summary>
        /// Fires only once: it is started from Shown and stopped in its first tick, so the device
        /// graph is built a single time after the window is on screen.
        /// </summary>
        private System.Windows.Forms.Timer StartDevice_Timer;
        /// <summary>
        /// Owned video window that the capture object renders into; it is recreated by each
        /// BuildPreviews call.
        /// </summary>
        private FormMJPEGVideo MjpegVideoForm;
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
            this.components = new System.ComponentModel.Container();
            this.groupBox_Preview = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.button_Start_Stop = new System.Windows.Forms.Button();
            this.groupBox_Configuration = new System.Windows.Forms.GroupBox();
            this.comboBox_MJPEG_Video = new System.Windows.Forms.ComboBox();
            this.label_MJPEG_Video = new System.Windows.Forms.Label();
            this.comboBox_Lens_Correction = new System.Windows.Forms.ComboBox();
            this.label_Lens_Correction = new System.Windows.Forms.Label();
            this.groupBox_Firmware_Update = new System.Windows.Forms.GroupBox();
            this.progressBar_firmware_update = new System.Windows.Forms.ProgressBar();
            this.button_FileSys_Update = new System.Windows.Forms.Button();
            this.button_Kernel_Image_Update = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.FrameRate_Timer = new System.Windows.Forms.Timer(this.components);
            this.StartDevice_Timer = new System.Windows.Forms.Timer(this.components);
            this.groupBox_Preview.SuspendLayout();
            this.groupBox_Configuration.SuspendLayout();
            this.groupBox_Firmware_Update.SuspendLayout();
            this.SuspendLayout();
            //
            // groupBox_Preview
            //
            this.groupBox_Preview.Controls.Add(this.label4);
            this.groupBox_Preview.Controls.Add(this.label3);
            this.groupBox_Preview.Controls.Add(this.button_Start_Stop);
            this.groupBox_Preview.Location = new System.Drawing.Point(5, 6);
            this.groupBox_Preview.Name = "groupBox_Preview";
            this.groupBox_Preview.Size = new System.Drawing.Size(300, 74);
            this.groupBox_Preview.TabIndex = 3;
            this.groupBox_Preview.TabStop = false;
            this.groupBox_Preview.Text = "プレビュー";
            //
            // label4
            //
            this.label4.Location = new System.Drawing.Point(79, 54);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(60, 12);
            this.label4.TabIndex = 2;
            this.label4.Visible = false;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(8, 54);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(71, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "フレームレート:";
            this.label3.Visible = false;
            this.label3.Click += new System.EventHandler(this.label3_Click);
            //
            // button_Start_Stop
            //
            this.button_Start_Stop.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.button_Start_Stop.Location = new System.Drawing.Point(6, 21);
            this.button_Start_Stop.Name = "button_Start_Stop";
            this.button_Start_Stop.Size = new System.Drawing.Size(288, 27);
            this.button_Start_Stop.TabIndex = 0;
            this.button_Start_Stop.Text = "停止";
            this.button_Start_Stop.UseVisualStyleBackColor = true;
            this.button_Start_Stop.Click += new System.EventHandler(this.button_Start_Stop_Click);
            //
            // groupBox_Configuration
            //
            this.groupBox_Configuration.Controls.Add(this.comboBox_MJPEG_Video);
            this.groupBox_Configuration.Controls.Add(this.label_MJPEG_Video);
            this.groupBox_Configuration.Location = new System.Drawing.Point(5, 102);
            this.groupBox_Configuration.Name = "groupBox_Configuration";
            this.groupBox_Configuration.Size = new System.Drawing.Size(300, 46);
            this.groupBox_Configuration.TabIndex = 7;
            this.groupBox_Configuration.TabStop = false;
            this.groupBox_Configuration.Text = "設定";
            //
            // comboBox_MJPEG_Video
            //
            this.comboBox_MJPEG_Video.FormattingEnabled = true;
            this.comboBox_MJPEG_Video.Location = new System.Drawing.Point(158, 17);
            this.comboBox_MJPEG_Video.Margin = new System.Windows.Forms.Padding(2);
            this.comboBox_MJPEG_Video.Name = "comboBox_MJPEG_Video";
            this.comboBox_MJPEG_Video.Size = new System.Drawing.Size(136, 20);
            this.comboBox_MJPEG_Video.TabIndex = 1;
            this.comboBox_MJPEG_Video.SelectedIndexChanged += new System.EventHandler(this.comboBox_MJPEG_Video_SelectedIndexChanged);
            //
            // label_MJPEG_Video
            //
            this.label_MJPEG_Video.AutoSize = true;
            this.label_MJPEG_Video.Location = new System.Drawing.Point(75, 20);
            this.label_MJPEG_Video.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label_MJPEG_Video.Name = "label_MJPEG_Video";
            this.label_MJPEG_Video.Size = new System.Drawing.Size(67, 12);
            this.label_MJPEG_Video.TabIndex = 0;
            this.label_MJPEG_Video.Text = "出力解像度:";
            //
            // comboBox_Lens_Correction
            //
            this.comboBox_Lens_Correction.FormattingEnabled = true;
            this.comboBox_Lens_Correction.Items.AddRange(new object[] {
            "Disable",
            "Enable"});
            this.comboBox_Lens_Correction.Location = new System.Drawing.Point(138, 85);
            this.comboBox_Lens_Correction.Margin = new System.Windows.Forms.Padding(2);
            this.comboBox_Lens_Correction.Name = "comboBox_Lens_Correction";
            this.comboBox_Lens_Correction.Size = new System.Drawing.Size(120, 20);
            this.comboBox_Lens_Correction.TabIndex = 22;
            this.comboBox_Lens_Correction.Visible = false;
            this.comboBox_Lens_Correction.SelectedIndexChanged += new System.EventHandler(this.comboBox_Lens_Correction_SelectedIndexChanged);
            //
            // label_Lens_Correction
            //
            this.label_Lens_Correction.AutoSize = true;
            this.label_Lens_Correction.Location = new System.Drawing.Point(90, 88);
            this.label_Lens_Correction.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label_Lens_Correction.Name = "label_Lens_Correction";
            this.label_Lens_Correction.Size = new System.Drawing.Size(39, 12);
            this.label_Lens_Correction.TabIndex = 21;
            this.label_Lens_Correction.Text = "Debug:";
            this.label_Lens_Correction.Visible = false;
            //
            // groupBox_Firmware_Update
            //
            this.groupBox_Firmware_Update.Controls.Add(this.progressBar_firmware_update);
            this.groupBox_Firmware_Update.Controls.Add(this.button_FileSys_Update);
            this.groupBox_Firmware_Update.Controls.Add(this.button_Kernel_Image_Update);
            this.groupBox_Firmware_Update.Location = new System.Drawing.Point(5, 83);
            this.groupBox_Firmware_Update.Name = "groupBox_Firmware_Update";
            this.groupBox_Firmware_Update.Size = new System.Drawing.Size(300, 65);
            this.groupBox_Firmware_Update.TabIndex = 8;
            this.groupBox_Firmware_Update.TabStop = false;
            this.groupBox_Firmware_Update.Text = "ファームウェア更新";
            this.groupBox_Firmware_Update.Visible = false;
            //
            // progressBar_firmware_update
            //
            this.progressBar_firmware_update.Location = new System.Drawing.Point(8, 41);
            this.progressBar_firmware_update.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar_firmware_update.Name = "progressBar_firmware_update";
            this.progressBar_firmware_update.Size = new System.Drawing.Size(286, 18);
            this.progressBar_firmware_update.TabIndex = 2;
            this.progressBar_firmware_update.Visible = false;
            //
            // button_FileSys_Update
            //
            this.button_FileSys_Update.Enabled = false;
            this.button_FileSys_Update.Location = new System.Drawing.Point(158, 16);
            this.button_FileSys_Update.Name = "button_FileSys_Update";
            this.button_FileSys_Update.Size = new System.Drawing.Size(136, 21);
            this.button_FileSys_Update.TabIndex = 1;
            this.button_FileSys_Update.Text = "ファイルシステム更新";
            this.button_FileSys_Update.UseVisualStyleBackColor = true;
            this.button_FileSys_Update.Visible = false;
            this.button_FileSys_Update.Click += new System.EventHandler(this.button_FileSys_Update_Click);
            //
            // button_Kernel_Image_Update
            //
            this.button_Kernel_Image_Update.Enabled = false;
            this.button_Kernel_Image_Update.Location = new System.Drawing.Point(8, 16);
            this.button_Kernel_Image_Update.Name = "button_Kernel_Image_Update";
            this.button_Kernel_Image_Update.Size = new System.Drawing.Size(136, 21);
            this.button_Kernel_Image_Update.TabIndex = 0;
            this.button_Kernel_Image_Update.Text = "カーネルイメージ更新";
            this.button_Kernel_Image_Update.UseVisualStyleBackColor = true;
            this.button_Kernel_Image_Update.Visible = false;
            this.button_Kernel_Image_Update.Click += new System.EventHandler(this.button_Kernel_Image_Update_Click);
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(199, 158);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 12);
            this.label1.TabIndex = 22;
            this.label1.Text = "Firmware Ver:";
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 158);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(49, 12);
            this.label2.TabIndex = 23;
            this.label2.Text = "App Ver:";
            //
            // FrameRate_Timer
            //
            this.FrameRate_Timer.Interval = 250;
            this.FrameRate_Timer.Tick += new System.EventHandler(this.FrameRate_Tick);
            //
            // StartDevice_Timer
            //
            this.StartDevice_Timer.Tick += new System.EventHandler(this.StartDevice_Tick);
            //
            // FormGarveRia
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.ClientSize = new System.Drawing.Size(313, 183);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBox_Lens_Correction);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label_Lens_Correction);
            this.Controls.Add(this.groupBox_Firmware_Update);
            this.Controls.Add(this.groupBox_Configuration);
            this.Controls.Add(this.groupBox_Preview);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "FormGarveRia";
            this.ShowIcon = false;
            this.Text = "MonsterX Live ユーティリティー";
            this.Shown += new System.EventHandler(this.FormGarveRia_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormGarveRia_FormClosing);
            this.groupBox_Preview.ResumeLayout(false);
            this.groupBox_Preview.PerformLayout();
            this.groupBox_Configuration.ResumeLayout(false);
            this.groupBox_Configuration.PerformLayout();
            this.groupBox_Firmware_Update.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
		#endregion
        public FormGarveRia()
        {
            //
            // Required for Windows Form Designer support
            //

            InitializeComponent();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
        private void FormGarveRia_FormClosing(object sender, FormClosingEventArgs e)
        {
            // capture stays null if the configuration load failed in Shown or DM365 construction
            // threw, so there is nothing to release in that case.
            if (capture != null)
            {
                capture.Dispose();
            }
        }

        private void DisableAllButtons()
        {
            // Only the start/stop button is affected; the firmware update buttons are handled
            // separately by the start/stop handler.
            button_Start_Stop.Enabled = false;

        }

        private void EnableAllButtons()
        {
            button_Start_Stop.Enabled = true;
        }

        /// <summary>
        /// Creates the video window and a new DM365, builds the preview graph for the requested
        /// format, and fills the resolution list from the formats the device reports. It then syncs
        /// the device settings, starts streaming and sizes the video window to the renderer's
        /// native size. Any exception shows its message and closes the main form.
        /// </summary>
        private void BuildPreviews(DirectShowLib.VideoInfoHeader info_header)
        {
            //build the form of the mjpeg video
            MjpegVideoForm = new FormMJPEGVideo();
            // Must be set before the window can paint or resize, because its handlers find the
            // capture object through Owner.
            MjpegVideoForm.Owner = this;

            // Settings controls stay disabled while the graph is built and are re-enabled step by
            // step as each stage succeeds.
            DisableAllButtons();
            label_MJPEG_Video.Enabled = false;
            comboBox_MJPEG_Video.Enabled = false;
            label_Lens_Correction.Enabled = false;
            comboBox_Lens_Correction.Enabled = false;
            try
            {
                //create an object of DM365
                capture = new DM365();

                //build preview graph based on the MJPEG and visual controller form
                capture.BuildPreviewGraph_LorneDex(
                    MjpegVideoForm.Handle,
                    info_header);

                //set available resolution for DM365
                int iMjpegDefault = 0;
                // Needed because BuildPreviews reruns after every resolution change; without it
                // the entries would accumulate.
                comboBox_MJPEG_Video.Items.Clear();

                // Each entry has the form "1280X720 " with a trailing space; the selection handler
                // relies on that layout when it parses width and height back out.
                for (int index = 0; index < capture.ListMjpegVideoInfo.Count; index++)
                {
                    DirectShowLib.VideoInfoHeader info =
                        capture.ListMjpegVideoInfo[index];
                    StringBuilder descr = new StringBuilder();
                    descr.Append(info.BmiHeader.Width);
                    descr.Append("X");
                    descr.Append(info.BmiHeader.Height);
                    descr.Append(" ");
                    comboBox_MJPEG_Video.Items.Add(descr.ToString());

                    // A match needs width, height and AvgTimePerFrame all equal. If no entry
                    // matches, the first entry (index 0) is selected.
                    if (info.BmiHeader.Width == capture.CurrentMjpegVideoInfo.BmiHeader.Width &&
                        info.BmiHeader.Height == capture.CurrentMjpegVideoInfo.BmiHeader.Height &&
                        info.AvgTimePerFrame == capture.CurrentMjpegVideoInfo.AvgTimePerFrame)
                    {
                        iMjpegDefault = index;
                    }
                }

                // This raises comboBox_MJPEG_Video_SelectedIndexChanged. That handler rebuilds
                // only when the chosen entry differs from CurrentMjpegVideoInfo, so selecting the
                // matching entry does not start another build.
                comboBox_MJPEG_Video.SelectedIndex = iMjpegDefault;

                label_MJPEG_Video.Enabled = true;
                comboBox_MJPEG_Video.Enabled = true;

                //set available lens correction
                int lens_correction_value = capture.GetLensCorrection();

                // Any nonzero device value maps to index 1 ("Enable"), and zero maps to index 0
                // ("Disable").
                comboBox_Lens_Correction.SelectedIndex = (lens_correction_value == 0) ? 0 : 1;

                label_Lens_Correction.Enabled = true;
                comboBox_Lens_Correction.Enabled = true;

                // disable Face Dectection
                capture.SetFaceDetection(0);

                int lFw = capture.GetSNFTNFValue();

                // The low byte is shown first and the second byte after the dot; for example, lFw
                // = 0x0105 displays "Firmware Ver: 5.1".
                label1.Text = "Firmware Ver: " + (lFw & 0xFF) + "." + ((lFw & 0xFF00) >> 8);

                // Each of these four settings is read from the device and written back unchanged,
                // narrowed to a byte, so any bits above the low eight are dropped.
                lFw = capture.GetFlipProperty();
                capture.SetFlipProperty((byte)lFw);

                lFw = capture.GetFrameRate();
                capture.SetFrameRate((byte)lFw);

                lFw = capture.GetPowerSavingModeValue();
                capture.SetPowerSavingModeValue((byte)lFw);

                lFw = capture.GetLEDIndicationValue();
                capture.SetLEDIndicationValue((byte)lFw);

                //start streaming
                capture.Run();
                // The caption doubles as the streaming state that button_Start_Stop_Click tests.
                button_Start_Stop.Text = "停止";

                FrameRate_Timer.Start();
                EnableAllButtons();

                //resize the preview form
                Size iWindowedFormSize =
                    capture.GetNativeVideoSizeAtRenderer(
                    capture.WindowlessCtrl_MJPEG);

                // Setting ClientSize also raises the window's Resize handler, which forwards the
                // new rectangle to the capture object.
                MjpegVideoForm.ClientSize = iWindowedFormSize;

                //mvc video should redraw video preview region
                capture.ResizeVideoWindow(
                    MjpegVideoForm.ClientRectangle,
                    capture.WindowlessCtrl_MJPEG);

                MjpegVideoForm.Show();

                // Places the video window directly below the main window's bottom edge.
                MjpegVideoForm.DesktopLocation = new Point(this.Left, this.Bottom);
            }
            catch (Exception ex)
            {
                // Closing here raises FormClosing, which disposes capture if it was already
                // assigned.
                MessageBox.Show(ex.Message);
                Close();
            }
        }

        private void FormGarveRia_Shown(object sender, EventArgs e)
        {
            DesktopLocation = new Point(0, 0);

            try
            {
                // If the configuration fails to load, the form closes before the device timer is
                // ever started.
                DM365.LoadConfigFile();
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
                this.Close();
                return;
            }

            label2.Text = "App Ver: " + Application.ProductVersion;

            // The device build runs from the timer's tick rather than inside Shown.
            StartDevice_Timer.Start();
        }

        private void StartDevice_Tick(object sender, EventArgs e)
        {
            // Stopping first makes this a one-shot tick even though the timer's interval is left
            // at its default.
            StartDevice_Timer.Stop();

            VideoInfoHeader vih = new VideoInfoHeader();
            vih.BmiHeader = new BitmapInfoHeader();
            vih.BmiHeader.Width = 1280;
            vih.BmiHeader.Height = 720;
            // AvgTimePerFrame is in 100 ns units: 333333 × 100 ns ≈ 33.3 ms per frame, about 30
            // fps, requested at 1280×720.
            vih.AvgTimePerFrame = 333333;
            BuildPreviews(vih);
        }

        private void button_Start_Stop_Click(object sender, EventArgs e)
        {
            try
            {
                // "開始" is the caption set when streaming was stopped, so this branch restarts
                // streaming; any other caption takes the stop branch.
                if (button_Start_Stop.Text == "開始")
                {
                    capture.Run();
                    FrameRate_Timer.Start();
                    button_Start_Stop.Text = "停止";
                    
                    MjpegVideoForm.Show();
                    
                    EnableAllButtons();

                    //disable kernel/filesys update if video streaming
                    button_Kernel_Image_Update.Enabled = false;
                    button_FileSys_Update.Enabled = false;
                }
                else
                {
                    capture.Stop();
                    // Stops the frame-rate timer and clears the displayed rate.
                    ResetFrameRate();
                    button_Start_Stop.Text = "開始";
                    MjpegVideoForm.Hide();

                    DisableAllButtons();

                    //enable kernel/filesys update if video stopped
                    if (capture.IsCameraFound())
                    {
                        button_Kernel_Image_Update.Enabled = true;
                        button_FileSys_Update.Enabled = true;
                    }
                }

                // DisableAllButtons in the stop branch also disabled this button, so it is turned
                // back on so that streaming can be restarted.
                button_Start_Stop.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void checkBox_MJPEG_Preview_CheckedChanged(object sender, EventArgs e)
        {
            MjpegVideoForm.Show();
        }

        private void button_MJPEG_Native_Size_Click(object sender, EventArgs e)
        {
            // Resets the video window to the renderer's native video size, then tells the renderer
            // to redraw into the new client rectangle.
            Size iWindowedFormSize = 
                capture.GetNativeVideoSizeAtRenderer(
                capture.WindowlessCtrl_MJPEG);

            MjpegVideoForm.ClientSize = iWindowedFormSize;

            capture.ResizeVideoWindow(
                MjpegVideoForm.ClientRectangle,
                capture.WindowlessCtrl_MJPEG);
        }

        private void button_DM365_Property_Click(object sender, EventArgs e)
        {
            try
            {
                capture.ShowCameraProperty(this.Handle);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void button_MJPEG_Render_Property_Click(object sender, EventArgs e)
        {
            try
            {
                capture.ShowRendererProperty(this.Handle, capture.VMR9_MJPEG);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void button_Video_Capture_MJPEG_Start_Stop_Click(object sender, EventArgs e)
        {

        }

        private void button_Snap_Shot_MJPEG_Click(object sender, EventArgs e)
        {
            System.Drawing.Bitmap bmp = null;

            try
            {
                bmp = capture.GrabAFrame_MJPEG();
                
                // Rotate180FlipX is the same as a vertical mirror, so the top row of the grabbed
                // frame ends up at the bottom.
                bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
                FormSnapShot snapshot_form = new FormSnapShot(bmp);
                snapshot_form.Show();
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
            }
        }

        private void comboBox_MJPEG_Video_SelectedIndexChanged(object sender, EventArgs e)
        {
            // For example, "1280X720 ".Split() gives ["1280X720", ""], and the first part split on
            // 'X' gives ["1280", "720"].
            string[] split_string = ((string)comboBox_MJPEG_Video.SelectedItem).Split();
            string[] resolution = split_string[0].Split('X');

            int width = Int32.Parse(resolution[0]);
            int height = Int32.Parse(resolution[1]);
            // The frame rate is always 30 here and is converted to 333333 (100 ns units), so only
            // resolution changes can trigger a rebuild.
            int framerate = 30;

            if(framerate == 30) 
                framerate = 333333;

            // A width of 720 selects the 3:2 sizing ratio in the video window; any other width
            // selects 16:9.
            if (Int32.Parse(resolution[0]) == 720)
                MjpegVideoForm.Prop_VidRes = (int)FormMJPEGVideo.VidRes.Res480;     //SD 480p
            else
                MjpegVideoForm.Prop_VidRes = (int)FormMJPEGVideo.VidRes.Res720;     //HD 720p

            // A rebuild happens only when width, height or frame time differ from the current
            // format.
            if (capture.CurrentMjpegVideoInfo.BmiHeader.Width != width ||
                capture.CurrentMjpegVideoInfo.BmiHeader.Height != height ||
                capture.CurrentMjpegVideoInfo.AvgTimePerFrame != framerate)
            {
                VideoInfoHeader vih = capture.CurrentMjpegVideoInfo;
                vih.BmiHeader.Width = width;
                vih.BmiHeader.Height = height;
                vih.AvgTimePerFrame = framerate;

                // The old window and capture object are released before BuildPreviews creates
                // their replacements.
                MjpegVideoForm.Close();
                MjpegVideoForm.Dispose();

                capture.Dispose();

                BuildPreviews(vih);
            }
        }

        private void comboBox_Lens_Correction_SelectedIndexChanged(object sender, EventArgs e)
        {
            int correctIndex = this.comboBox_Lens_Correction.SelectedIndex;
            // The device is written only when the selection differs from its current value. The
            // value is then read back so the combo box shows what the device actually holds.
            if (capture.CurrentLensCorrection != correctIndex)
            {
                capture.SetLensCorrection((byte)correctIndex);
                int lens_correction_value = capture.GetLensCorrection();
                comboBox_Lens_Correction.SelectedIndex = (lens_correction_value == 0) ? 0 : 1;
            }
        }

        private void comboBox_SNF_TNF_SelectedIndexChanged(object sender, EventArgs e)
        {
        
        }

        private void comboBox_Flip_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void trackBar_BackLevelCalibration_Scroll(object sender, EventArgs e)
        {
        
        }

        private void comboBox_Power_Saving_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void comboBox_led_indication_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void comboBox_Frame_Rate_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void button_Kernel_Image_Update_Click(object sender, EventArgs e)
        {

            // Answering No returns before the file dialog is opened.
            DialogResult result = MessageBox.Show("ファームウェアを更新する際は、HDMIケーブルを接続しないで行ってください。\nもしHDMIケーブルが接続されていた場合は取り外し、一度USBケーブルを抜き差しして本体を再起動後にファームウェアのアップデートを行ってください。\n\nファームウェアの更新を行いますか？", "ファームウェアの更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.No)
            {
                return;
            }          

            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Title = "カーネルイメージ更新";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {                    
                    // The progress bar is reset and passed by reference into the update call.
                    progressBar_firmware_update.Value = 0;
                    capture.UpdateKernelImage(openFileDialog.FileName,
                        ref progressBar_firmware_update);

                    MessageBox.Show("カーネルイメージの更新が完了しました。");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }
            // The dialog is disposed whether or not a file was chosen.
            openFileDialog.Dispose();
        }

        private void button_FileSys_Update_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Title = "ファイルシステム更新";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {                    
                    progressBar_firmware_update.Value = 0;
                    capture.UpdateCramFileSys(openFileDialog.FileName,
                        ref progressBar_firmware_update);

                    // Unlike the kernel update, this path asks for no confirmation beforehand.
                    MessageBox.Show(
                       "ファイルシステムの更新が完了しました。\n\nMonsterX Live ユーティリティーを終了して, USBの抜き差しを行ってください。");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }
            openFileDialog.Dispose();
        }

        private void FrameRate_Tick(object sender, EventArgs e)
        {
            StringBuilder rate = new StringBuilder();
            // The device reports hundredths of a frame per second; for example, 2997 displays
            // "29.97 fps".
            rate.Append(((double)capture.GetPreviewFrameRate()) / 100);
            rate.Append(" fps");
            label4.Text = rate.ToString();
        }

        private void ResetFrameRate()
        {
            // Stopping the timer before clearing the label keeps a later tick from writing a stale
            // rate back.
            FrameRate_Timer.Stop();
            label4.Text = "";
        }

        private void label3_Click(object sender, EventArgs e)
        {
        
        }      

    } //class FormGarveRia : System.Windows.Forms.Form
}
