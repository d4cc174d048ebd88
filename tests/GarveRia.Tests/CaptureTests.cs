/*
 * xUnit tests that drive the capture classes end to end, each inside Ui.Run. The first builds
 * DM365's preview graph with one window for MJPEG and one for H.264. It then checks the graph's
 * camera filter count, grabs a frame, records to a temporary file and captures the console output
 * of Test. The second runs the same grab and record steps on the generic Capture class. Temporary
 * files are deleted in finally blocks, so a failed assertion leaves none behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BriteRo.DirectShow;
using DirectShowLib;
using Xunit;

namespace GarveRia.Tests
{
    public class CaptureTests
    {
        // The four-argument graph: MJPEG preview, and H.264 through the demultiplexer and decoder.
        [Fact]
        public void H264GraphGrabsRecordsAndListsTheModes()
        {
            Ui.Run(() =>
            {
                // The configuration file is loaded before the DM365 is constructed.
                DM365.LoadConfigFile();
                using (Form mjpeg_window = new Form())
                using (Form h264_window = new Form())
                {
                    DM365 capture = new DM365();
                    VideoInfoHeader hd = new VideoInfoHeader();
                    hd.BmiHeader = new BitmapInfoHeader();
                    hd.BmiHeader.Width = 1280;
                    hd.BmiHeader.Height = 720;
                    // AvgTimePerFrame is in 100-ns units: 333333 × 100 ns ≈ 33.3 ms per frame,
                    // about 30 frames per second, at 1280x720.
                    hd.AvgTimePerFrame = 333333;
                    Ui.AnsweringMessageBoxes(() => capture.BuildPreviewGraph(mjpeg_window.Handle, h264_window.Handle, hd, 0));
                    Assert.True(capture.HasH264Video);

                    // the camera, found on the first pass, joins the graph once
                    IEnumFilters filters;
                    // graphBuilder is a private field read by name through Ui.Field. Renaming it
                    // in DM365 breaks this lookup.
                    Ui.Field<IGraphBuilder>(capture, "graphBuilder").EnumFilters(out filters);
                    IBaseFilter[] filter = new IBaseFilter[1];
                    int cameras = 0;
                    while (filters.Next(1, filter, IntPtr.Zero) == 0)
                    {
                        // Only a filter exposing a pin named "Capture H.264" counts as the camera.
                        // Exactly one such filter must be in the graph.
                        if (DsFindPin.ByName(filter[0], "Capture H.264") != null) cameras++;
                    }
                    Assert.Equal(1, cameras);

                    capture.Run();
                    // The frame is grabbed after Run, and its size must equal the 1280x720
                    // requested in hd.
                    Assert.Equal(new Size(1280, 720), capture.GrabAFrame_H264().Size);

                    string dump = Ui.TempFile(".h264");
                    try
                    {
                        capture.VideoCaptureStart_H264(dump);
                        Assert.True(File.Exists(dump));
                        capture.VideoCaptureStop_H264();
                        // Stopping the H.264 recording must leave the graph running.
                        Assert.True(capture.IsRunning());
                    }
                    finally
                    {
                        File.Delete(dump);
                    }

                    // the H.264 modes, then the type of each output pin
                    TextWriter console = Console.Out;
                    // Console output is redirected so Test's lines can be counted. The finally
                    // block restores the old writer even when Test throws.
                    StringWriter output = new StringWriter();
                    Console.SetOut(output);
                    try
                    {
                        capture.Test();
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // Blank lines are dropped before counting. The last two of the four lines must
                    // name the MJPG and H264 types.
                    Assert.Equal(4, lines.Length);
                    Assert.Contains("MJPG", lines[2]);
                    Assert.Contains("H264", lines[3]);

                    // Disposal is inside the using blocks, so it runs before the two windows are
                    // disposed, but only when every assertion has passed.
                    capture.Dispose();
                }
            });
        }

        // The generic graph of the first video device.
        [Fact]
        public void GenericCaptureGraph()
        {
            Ui.Run(() =>
            {
                using (Form window = new Form())
                {
                    Capture capture = new Capture();
                    // The generic graph takes a single window handle and must also yield 1280x720
                    // frames.
                    capture.BuildPreviewGraph(window.Handle);
                    capture.Run();
                    Assert.Equal(new Size(1280, 720), capture.GrabAFrame().Size);

                    string avi = Ui.TempFile(".avi");
                    try
                    {
                        capture.VideoCaptureStart(avi);
                        Assert.True(File.Exists(avi));
                        capture.VideoCaptureStop();
                        // After the AVI recording stops, the graph must still be running.
                        Assert.True(capture.IsRunning());
                    }
                    finally
                    {
                        File.Delete(avi);
                    }
                    capture.Dispose();
                }
            });
        }
    }
}
