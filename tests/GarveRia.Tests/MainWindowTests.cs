/*
 * xUnit tests that open the main window through Ui.WithMainWindow and drive it by reflection.
 * Ui.Field reads private fields by name and Ui.Call invokes private methods, so these strings must
 * match the form classes. The tests cover the initial preview, the start/stop button, rebuilding
 * on a resolution change, and the preview window's aspect-keeping resize and double-click
 * maximize. They also cover snapshots, recording, lens correction, property pages, firmware update
 * while stopped, and disposal when the window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BriteRo.DirectShow;
using Xunit;

namespace GarveRia.Tests
{
    public class MainWindowTests
    {
        private static DM365 Capture(FormGarveRia form)
        {
            // The form's DM365 is its private "capture" field.
            return Ui.Field<DM365>(form, "capture");
        }

        [Fact]
        public void StartBuildsThePreview()
        {
            Ui.WithMainWindow(form =>
            {
                ComboBox resolutions = Ui.Field<ComboBox>(form, "comboBox_MJPEG_Video");
                // The items carry a trailing space, and the comparison is exact, so the space is
                // required. The first item is selected by default.
                Assert.Equal(new[] { "1280X720 ", "720X480 ", "320X192 " }, resolutions.Items.Cast<string>());
                Assert.Equal("1280X720 ", resolutions.SelectedItem);
                Assert.Equal("Firmware Ver: 2.5", Ui.Field<Label>(form, "label1").Text);
                Assert.StartsWith("App Ver: ", Ui.Field<Label>(form, "label2").Text);
                Assert.Equal(new Size(1280, 720), Ui.PreviewClientSize(form));
                Assert.True(Capture(form).IsRunning());
                // A running preview must report exactly 3000 from GetPreviewFrameRate.
                Assert.Equal(3000, Capture(form).GetPreviewFrameRate());
            });
        }

        [Fact]
        public void StopAndStartButton()
        {
            Ui.WithMainWindow(form =>
            {
                Button start_stop = Ui.Field<Button>(form, "button_Start_Stop");
                Button kernel = Ui.Field<Button>(form, "button_Kernel_Image_Update");
                Button file_sys = Ui.Field<Button>(form, "button_FileSys_Update");

                // The first click stops capture. The button then reads "開始" (start), the preview
                // is hidden, and both firmware buttons become enabled.
                start_stop.PerformClick();
                Assert.Equal("開始", start_stop.Text);
                Assert.False(Capture(form).IsRunning());
                Assert.False(Ui.Preview(form).Visible);
                Assert.True(kernel.Enabled && file_sys.Enabled);

                // The second click restarts capture. The button reads "停止" (stop), the preview is
                // shown again, and both firmware buttons are disabled while it runs.
                start_stop.PerformClick();
                Assert.Equal("停止", start_stop.Text);
                Assert.True(Capture(form).IsRunning());
                Assert.True(Ui.Preview(form).Visible);
                Assert.False(kernel.Enabled || file_sys.Enabled);
            });
        }

        [Fact]
        public void OutputResolutionRebuildsThePreview()
        {
            Ui.WithMainWindow(form =>
            {
                ComboBox resolutions = Ui.Field<ComboBox>(form, "comboBox_MJPEG_Video");

                resolutions.SelectedIndex = 1;
                // Changing the selection rebuilds the preview, so the test polls until it is
                // visible again before checking sizes.
                Ui.Until(() => Ui.Preview(form).Visible);
                Assert.Equal(new Size(720, 480), Ui.PreviewClientSize(form));
                // The SD choice sets Prop_VidRes to 0, and the HD choice below sets it back to 1.
                Assert.Equal(0, Ui.Preview(form).Prop_VidRes);
                Assert.Equal(720, Capture(form).CurrentMjpegVideoInfo.BmiHeader.Width);
                Assert.True(Capture(form).IsRunning());

                resolutions.SelectedIndex = 0;
                Ui.Until(() => Ui.Preview(form).Visible);
                Assert.Equal(new Size(1280, 720), Ui.PreviewClientSize(form));
                Assert.Equal(1, Ui.Preview(form).Prop_VidRes);
            });
        }

        private static Rectangle Sizing(FormMJPEGVideo preview, int edge, Rectangle window)
        {
            // Unmanaged memory holds the RECT that WndProc reads and rewrites in place. The
            // finally block frees it even when the call throws.
            IntPtr rect = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FormMJPEGVideo.RECT)));
            try
            {
                Marshal.StructureToPtr(new FormMJPEGVideo.RECT { Left = window.Left, Top = window.Top, Right = window.Right, Bottom = window.Bottom }, rect, false);
                // Message 532 goes straight to WndProc, with the dragged edge code in wParam and
                // the RECT pointer in lParam. The rectangle WndProc leaves in that memory is read
                // back as the result.
                Ui.Call(preview, "WndProc", Message.Create(preview.Handle, 532, (IntPtr)edge, rect));
                FormMJPEGVideo.RECT sized = (FormMJPEGVideo.RECT)Marshal.PtrToStructure(rect, typeof(FormMJPEGVideo.RECT));
                return Rectangle.FromLTRB(sized.Left, sized.Top, sized.Right, sized.Bottom);
            }
            finally
            {
                Marshal.FreeHGlobal(rect);
            }
        }

        [Fact]
        public void PreviewWindowKeepsItsAspectAndMaximizes()
        {
            Ui.WithMainWindow(form =>
            {
                FormMJPEGVideo preview = Ui.Preview(form);
                // The frame extras are subtracted from the sized rectangle, so the expected
                // numbers below are client-area sizes.
                int frame_width = Ui.Field<int>(preview, "iFrameWidth");
                int frame_height = Ui.Field<int>(preview, "iFrameHeight");

                // HD 16:9: the right edge drawn, the height follows
                Rectangle sized = Sizing(preview, 2, new Rectangle(10, 10, frame_width + 960, 100));
                // The client width is 960, so a 16:9 height is 960 × 9 / 16 = 540.
                Assert.Equal(540, sized.Height - frame_height);

                // HD, the top-left corner drawn: the left edge follows the height
                sized = Sizing(preview, 4, Rectangle.FromLTRB(0, 0, 1000, frame_height + 360));
                // The client height is 360, so a 16:9 width is 360 × 16 / 9 = 640.
                Assert.Equal(640, sized.Width - frame_width);

                // SD 3:2: the bottom edge drawn, the width follows
                preview.Prop_VidRes = 0;
                // With Prop_VidRes 0, the ratio is 3:2, so a client height of 480 gives a width of
                // 480 × 3 / 2 = 720.
                sized = Sizing(preview, 6, new Rectangle(0, 0, 100, frame_height + 480));
                Assert.Equal(720, sized.Width - frame_width);

                // A single click followed by a double click (Clicks 2) must maximize the preview,
                // and another double click restores it.
                Ui.Call(preview, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Ui.Call(preview, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
                Assert.Equal(FormWindowState.Maximized, preview.WindowState);
                Ui.Call(preview, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
                Assert.Equal(FormWindowState.Normal, preview.WindowState);
            });
        }

        [Fact]
        public void SnapshotOfTheRunningDevice()
        {
            Ui.WithMainWindow(form =>
            {
                Bitmap frame = Capture(form).GrabAFrame_MJPEG();
                Assert.Equal(new Size(1280, 720), frame.Size);
                // The grabbed frame's top-left pixel must be white.
                Assert.Equal(Color.White.ToArgb(), frame.GetPixel(0, 0).ToArgb());
                // each frame keeps its own pixels
                Capture(form).GrabAFrame_MJPEG().SetPixel(0, 0, Color.Black);
                // Blackening a pixel of a second grab must leave the first frame white, so each
                // grab must return a bitmap with its own pixels.
                Assert.Equal(Color.White.ToArgb(), frame.GetPixel(0, 0).ToArgb());
                // SnapImage of the MJPEG windowless control must give the same size and the same
                // white pixel.
                Bitmap image = DM365.SnapImage(Capture(form).WindowlessCtrl_MJPEG);
                Assert.Equal(new Size(1280, 720), image.Size);
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());

                Ui.AnsweringMessageBoxes(() => Ui.Call(form, "button_Snap_Shot_MJPEG_Click", form, EventArgs.Empty));
                // The click must open exactly one FormSnapShot, sized to the frame. Closing it
                // keeps it out of Application.OpenForms for later tests.
                FormSnapShot snapshot = Application.OpenForms.OfType<FormSnapShot>().Single();
                Assert.Equal(new Size(1280, 720), snapshot.ClientSize);
                snapshot.Close();
            });
        }

        [Fact]
        public void RecordingVideoAndAudio()
        {
            Ui.WithMainWindow(form =>
            {
                DM365 capture = Capture(form);
                string avi = Ui.TempFile(".avi");
                string wav = Ui.TempFile(".wav");
                try
                {
                    capture.VideoCaptureStart_MJPEG(avi);
                    Assert.True(File.Exists(avi));
                    capture.VideoCaptureStop_MJPEG();
                    // After each recording stops, the preview graph must still be running.
                    Assert.True(capture.IsRunning());

                    capture.AudioCaptureStart(wav);
                    Assert.True(File.Exists(wav));
                    capture.AudioCaptureStop();
                    Assert.True(capture.IsRunning());

                    // The WAV just recorded is played back, and the test only requires that this
                    // does not throw.
                    capture.AudioCapturePlayback(wav);
                }
                finally
                {
                    File.Delete(avi);
                    File.Delete(wav);
                }
            });
        }

        [Fact]
        public void DeviceProperties()
        {
            Ui.WithMainWindow(form =>
            {
                ComboBox lens_correction = Ui.Field<ComboBox>(form, "comboBox_Lens_Correction");
                lens_correction.SelectedIndex = 1;
                // The combo box index must reach the device and read back unchanged, for both 1
                // and 0.
                Assert.Equal(1, Capture(form).GetLensCorrection());
                lens_correction.SelectedIndex = 0;
                Assert.Equal(0, Capture(form).GetLensCorrection());
            });

            // A DM365 with no graph built must throw this exact message.
            Exception e = Assert.Throws<Exception>(() => new DM365().GetLensCorrection());
            Assert.Equal("Read Lens Correction Property Value Error.", e.Message);
        }

        [Fact]
        public void PropertyPagesOfTheDeviceAndRenderer()
        {
            Ui.WithMainWindow(form =>
            {
                DM365 capture = Capture(form);
                // Every property-page call here has no assertion, so the test requires only that
                // none of them throws.
                capture.ShowCameraProperty(form.Handle);
                capture.ShowUacProperty(form.Handle);
                capture.ShowRendererProperty(form.Handle, capture.VMR9_MJPEG);
                capture.ShowMjpegPinProperty(form.Handle);
                capture.ShowH264PinProperty(form.Handle);
            });

            Exception e = Assert.Throws<Exception>(() => new DM365().ShowCameraProperty(IntPtr.Zero));
            // Without a built graph, ShowCameraProperty must throw this exact message.
            Assert.Equal("Camera is not initialized yet.", e.Message);
        }

        private static string FirmwareImage(int mark_offset, string mark)
        {
            byte[] image = new byte[3000];
            // Seed 1 makes the 3000 random bytes the same on every run. The ASCII mark then
            // overwrites bytes from mark_offset on, for example "Linux" at 32 to 36. The caller
            // deletes the returned file.
            new Random(1).NextBytes(image);
            for (int i = 0; i < mark.Length; i++)
            {
                image[mark_offset + i] = (byte)mark[i];
            }
            string path = Ui.TempFile(".bin");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void FirmwareUpdateWhileStopped()
        {
            Ui.WithMainWindow(form =>
            {
                DM365 capture = Capture(form);
                // The preview is stopped first, because this test covers updating while stopped.
                Ui.Field<Button>(form, "button_Start_Stop").PerformClick();
                // the firmware group is hidden in this build; shown, the bar's own visibility can be seen
                Ui.Field<GroupBox>(form, "groupBox_Firmware_Update").Visible = true;
                ProgressBar bar = Ui.Field<ProgressBar>(form, "progressBar_firmware_update");
                string kernel = FirmwareImage(32, "Linux");
                string file_sys = FirmwareImage(16, "Compr");
                try
                {
                    capture.UpdateKernelImage(kernel, ref bar);
                    Assert.Equal(6, bar.Value);
                    // The bar must end at its Maximum of 6 and be hidden afterwards.
                    Assert.Equal(bar.Maximum, bar.Value);
                    Assert.False(bar.Visible);

                    // The value is reset so the second update's progress can be checked from 0
                    // again.
                    bar.Value = 0;
                    capture.UpdateCramFileSys(file_sys, ref bar);
                    Assert.Equal(6, bar.Value);
                    Assert.False(bar.Visible);

                    // Swapped images must be rejected, each with its own message: "カーネルイメージの更新エラー"
                    // (kernel image update error) and "ファイルシステム更新エラー" (file system update error),
                    // both with "Err 0x1".
                    Exception e = Assert.Throws<Exception>(() => capture.UpdateKernelImage(file_sys, ref bar));
                    Assert.Equal("カーネルイメージの更新エラー: Err 0x1", e.Message);
                    e = Assert.Throws<Exception>(() => capture.UpdateCramFileSys(kernel, ref bar));
                    Assert.Equal("ファイルシステム更新エラー: Err 0x1", e.Message);
                }
                finally
                {
                    File.Delete(kernel);
                    File.Delete(file_sys);
                }
            });
        }

        [Fact]
        public void ClosingTheWindowDisposesTheCapture()
        {
            Ui.WithMainWindow(form =>
            {
                DM365 capture = Capture(form);
                // Closing the form must dispose its DM365. The windowless control becomes null and
                // the frame rate reads 0.
                form.Close();
                Assert.Null(capture.WindowlessCtrl_MJPEG);
                Assert.Equal(0, capture.GetPreviewFrameRate());
            });
        }
    }
}
