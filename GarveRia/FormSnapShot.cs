/*
 * Shows a captured Bitmap in its own window. The picture box fills the form, and the constructor
 * sizes the client area to the bitmap.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GarveRia
{
    /// <summary>
    /// Summary description for FormSnapShot.
    /// </summary>
    public class FormSnapShot : System.Windows.Forms.Form
    {
        private System.Windows.Forms.PictureBox pictureBox_SnapShot;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.pictureBox_SnapShot = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_SnapShot)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox_SnapShot
            // 
            this.pictureBox_SnapShot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox_SnapShot.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_SnapShot.Name = "pictureBox_SnapShot";
            this.pictureBox_SnapShot.TabIndex = 0;
            this.pictureBox_SnapShot.TabStop = false;
            // 
            // FormSnapShot
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pictureBox_SnapShot);
            this.Name = "FormSnapShot";
            this.ShowIcon = false;
            this.Text = "スナップショット";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_SnapShot)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        public FormSnapShot(Bitmap bmp)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            pictureBox_SnapShot.Image = bmp;
            // This must run after InitializeComponent. The picture box keeps its default Normal
            // size mode, so the image is drawn unscaled from the top-left corner. Matching the
            // client area to the bitmap means a 1280x720 frame gets a 1280x720 client area, with
            // no cropping or border.
            ClientSize = bmp.Size;
        }
    }
}
