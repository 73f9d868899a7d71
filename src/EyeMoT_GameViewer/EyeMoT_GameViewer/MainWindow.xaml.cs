/*
 * Plays back recorded gaze data over a background video, a still image or a blank panel, and draws
 * three overlays on it: an accumulating heatmap, a scan-path line and gaze-plot markers. It can
 * also save snapshots as PNG and export the overlays as AVI. A CSV arrives from the command line,
 * a drag and drop or the Open menu and is parsed into a resolution, a time array and a gaze array.
 * Bitmap_calc then sizes every buffer and looks for an .mp4 or .png with the same base name to use
 * as the background. Playback runs on a 20 ms DispatcherTimer (Timer_Tick forward, reverse_Tick
 * backward) or follows slider dragging; each path hands the sample range
 * slider_before..slider_after to the Heatmap_BitmapMake, Line and Gazeplot helpers, which work on
 * per-pixel arrays owned by this window. Audio from the same .mp4 plays through BASS and is sought
 * along with the slider, and All_Stop rewinds everything and clears the accumulated overlays.
 */
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Drawing;
using Un4seen.Bass;
using System.Runtime.InteropServices;

namespace EyeMoT_GameViewer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Raw lines of the loaded CSV as returned by FileIO.FileRead. The parsers index it by row:
        /// row 5 holds the resolution and rows from 7 onward hold samples. The slider's maximum is
        /// derived from its Count.
        /// </summary>
        List<String> data_set = new List<String>();
        /// <summary>
        /// True while a playback timer is running, forward or reverse. Start/Stop uses it to choose
        /// between starting and stopping, and the slider press and release handlers use it to
        /// decide whether to stop or restart the BASS audio.
        /// </summary>
        bool start_flag = false;
        /// <summary>
        /// Overlay visibility toggles. The tick and drag handlers only push an overlay to its Image
        /// controls when its flag is set. The snapshot and export handlers also read these flags to
        /// choose file suffixes and which videos to write.
        /// </summary>
        bool Heatmap_ViewFlag = true;
        bool Gazeplot_ViewFlag = true;
        bool Line_ViewFlag = true;

        /// <summary>
        /// True while reverse_Tick drives the timer, so that starting forward playback can tear the
        /// reverse timer down first and only one timer moves the slider.
        /// </summary>
        bool reverse_flag = false;
        /// <summary>
        /// Set once a CSV has been parsed and its buffers built. Start/Stop, reverse playback and
        /// slider presses do nothing until it is true.
        /// </summary>
        bool csv_flag = false;

        /// <summary>
        /// Width and height in pixels from CSV row 5. Every bitmap, per-pixel array and video
        /// writer is sized from these two values.
        /// </summary>
        int[] Resolution = new int[2];
        /// <summary>
        /// The gaze and time arrays from the previous successful load. They are copied back into
        /// GazeXY and time when a new file fails to parse, so the viewer keeps showing the old
        /// recording.
        /// </summary>
        int[,] GazeXY_before;
        float[] time_before;
        /// <summary>
        /// Set to 1 when parsing the current file threw. The setup step after parsing runs only
        /// while it is still 0.
        /// </summary>
        int flag = 0;
        /// <summary>
        /// One row per sample: [n,0] is x and [n,1] is y in pixels of Resolution, taken from
        /// columns 1 and 2 of CSV row n+7.
        /// </summary>
        int[,] GazeXY;
        /// <summary>
        /// First column of each sample row. It is treated as seconds: it is shown in the slider
        /// text, passed to BASS for audio seeking and written into snapshot file names.
        /// </summary>
        float[] time;
        /// <summary>
        /// Slider steps added per forward or backward step, before the speed factor is applied. It
        /// starts at 2.5 for the first step away from 0 and is then recomputed on every tick from
        /// the elapsed wall time.
        /// </summary>
        double TickValue = 2.5;
        /// <summary>
        /// Playback multiplier applied to TickValue. The speed buttons keep it between 1 and 10 in
        /// steps of 0.5.
        /// </summary>
        float speed = 1;
        /// <summary>
        /// Kernel radius in pixels for the heatmap lookup table, also passed to the Line and
        /// Gazeplot helpers. Init sets it to 75 before any file is loaded.
        /// </summary>
        int radius = 150;
        /// <summary>
        /// Time of the last sample after parsing. Bitmap_calc replaces it with the video duration
        /// when an .mp4 opens.
        /// </summary>
        float maxTime;
        /// <summary>
        /// Sample index up to which the overlays have already been accumulated. Each update draws
        /// the range slider_before..slider_after and then sets slider_before to slider_after, so
        /// the next update only adds new samples.
        /// </summary>
        int slider_before;
        /// <summary>
        /// Integer part of the slider value at the latest update; for example, a slider at 3.7
        /// gives 3.
        /// </summary>
        int slider_after;
        /// <summary>
        /// Per-pixel heatmap accumulation grid. It is passed into Heatmap_BitmapMake.Calc and read
        /// back from h_make.pointvalue afterwards; replacing it with a freshly zeroed array clears
        /// the heatmap.
        /// </summary>
        float[,] pointvalue;
        /// <summary>
        /// Created anew on each start and set to null on most stops, so every stop path checks it
        /// or knows it is running before calling Stop.
        /// </summary>
        System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Seconds from dt to the last step or resume. The gap between this and the current time is
        /// the elapsed time that a tick turns into slider steps.
        /// </summary>
        double start_time;
        /// <summary>
        /// Fixed reference instant; only differences from it are ever used.
        /// </summary>
        DateTime dt;
        TimeSpan ts;
        TimeSpan ts2;        
        /// <summary>
        /// Heatmap image drawn by Heatmap_BitmapMake. It is replaced by h_make.HeatMap_BitMap after
        /// each Calc.
        /// </summary>
        WriteableBitmap bmp;
        /// <summary>
        /// What the heatmap Image controls show when the heatmap toggle is switched back on.
        /// </summary>
        WriteableBitmap heatmap_bitmap;
        RenderTargetBitmap line_bitmap;
        RenderTargetBitmap gazeplot_bitmap;
        /// <summary>
        /// Half-transparent white panel used as the background in mode 2, when neither a video nor
        /// an image was found.
        /// </summary>
        RenderTargetBitmap none_bitmap;
        /// <summary>
        /// Full path of the loaded CSV. Its name without the extension is the base for the
        /// .mp4/.png background and for every saved file.
        /// </summary>
        string background_name;
        /// <summary>
        /// Scratch position in seconds. During forward playback it is the current position plus the
        /// elapsed time; during dragging it is the sample time used to seek the audio.
        /// </summary>
        double timer_value;
        /// <summary>
        /// Video frame position reached by the last read. Forward playback reads frames from here
        /// up to the target, because each QueryFrame advances the capture by one frame.
        /// </summary>
        double cap_num_before;
        double cap_num;
        /// <summary>
        /// Work buffers sized in Bitmap_calc and passed to all three drawing helpers: a
        /// width×height grid, three floats per pixel and one float per pixel. Example: at
        /// 1920×1080, PointvalueColor holds 6,220,800 entries.
        /// </summary>
        float[,] pointvalue_calc;
        float[] PointvalueColor;
        float[] Color_a;
        /// <summary>
        /// Heatmap kernel table with (2·radius+1) rows and columns, filled by h_make.LookupTable.
        /// For radius 75 it is 151×151. It is rebuilt in All_Stop so a radius change takes effect.
        /// </summary>
        int[,] lut;
        /// <summary>
        /// Background mode: 0 is video with audio, 1 is a still PNG and 2 is the blank panel. Video
        /// frames are read only in mode 0, and audio is started only in mode 0.
        /// </summary>
        int Radiobutton_Num;
        /// <summary>
        /// BASS stream handle for the audio of the background .mp4. Bitmap_calc frees it and
        /// creates a new one on every load.
        /// </summary>
        int handle;

        /// <summary>
        /// Drawing helpers reused for every file. Their output bitmaps and accumulation arrays are
        /// read back through their fields after each Calc call.
        /// </summary>
        Heatmap_BitmapMake h_make = new Heatmap_BitmapMake();
        Gazeplot g = new Gazeplot();
        Line l = new Line();
        Background back = new Background();
        /// <summary>
        /// Last frame read from the capture before it is converted into wb2.
        /// </summary>
        IplImage image = new IplImage();        
        /// <summary>
        /// OpenCV capture on the background .mp4. Bitmap_calc disposes it and opens a new one on
        /// every load.
        /// </summary>
        CvCapture capture;
        /// <summary>
        /// Background shown in image1 and image12: the current video frame in mode 0, or the
        /// decoded PNG in mode 1.
        /// </summary>
        WriteableBitmap wb2;
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        /// <summary>
        /// Audio on or off. It is applied as volume 1 or 0 to each new stream in Bitmap_calc and by
        /// the two volume buttons.
        /// </summary>
        bool Volume_flag = true;
        /// <summary>
        /// True while the main slider is pressed. Both tick handlers skip all work while it is set,
        /// so the drag alone controls the position.
        /// </summary>
        bool LeftbuttonFlag = false;
        double heatmap_slider_before;
        /// <summary>
        /// Heatmap opacity scaled to 0..255 from the opacity slider; Init's 0.5 gives (int)127.5 =
        /// 127.
        /// </summary>
        int alpha = 125;        
        private static readonly string FfmpegPath = "./ffmpeg/ffmpeg.exe";

        /// <summary>
        /// Only builds the XAML tree; audio and slider setup waits for Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs Init before any load so BASS is initialised and radius is set. Command-line element
        /// 0 is the executable, so element 1, when present, is the CSV or folder to open at
        /// start-up.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
            string[] cmds = Environment.GetCommandLineArgs();

            if (cmds.Length > 1)
            {
                csv_read(cmds[1]);
            }
        }

        /// <summary>
        /// Loads a CSV given as a path, or picks the newest CSV in a given folder, then parses and
        /// prepares it the same way the drop and Open handlers do. In a folder, each name's part
        /// before the first '.' is split at '_' and compared as two integers. For example,
        /// "21_1.csv" beats "20_7.csv", and "20_7.csv" beats "20_3.csv". A non-numeric name makes
        /// int.Parse throw, which shows a message and keeps whatever had been picked so far.
        /// </summary>
        public void csv_read(string args)
        {
            string latest_file = "";
            // Any argument containing ".csv" is taken as a file; anything else is searched as a
            // directory.
            if (args.IndexOf(".csv") > -1)
            {
                latest_file = args;
            }
            else
            {
                try
                {
                    foreach (string s in System.IO.Directory.GetFiles(args, "*.csv"))
                    {
                        // Only the first two '_'-separated parts of the name before its first '.'
                        // are used; a name without '_' makes the temp[1] lookup throw in the tie
                        // case.
                        string[] temp = System.IO.Path.GetFileName(s).Split('.')[0].Split('_');

                        if (latest_file == "")
                        {
                            latest_file = s;
                        }
                        else if (int.Parse(temp[0]) >= int.Parse(System.IO.Path.GetFileName(latest_file).Split('.')[0].Split('_')[0]))
                        {
                            // Same first number: the second number decides, and only a strictly
                            // larger one replaces the current pick.
                            if (int.Parse(temp[0]) == int.Parse(System.IO.Path.GetFileName(latest_file).Split('.')[0].Split('_')[0]))
                            {
                                if (int.Parse(temp[1]) > int.Parse(System.IO.Path.GetFileName(latest_file).Split('.')[0].Split('_')[1]))
                                {
                                    latest_file = s;
                                }
                            }
                            else { 
                                // A strictly larger first number replaces the pick whatever the
                                // second number is.
                                latest_file = s; }
                        }
                    }
                }catch (System.Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
            }

            // An empty path (for example, a folder with no CSVs) makes the reader throw, and this
            // outer catch ignores it silently.
            try
            {
                int i = 0;
                System.IO.StreamReader reader = new System.IO.StreamReader(latest_file);
                // Resetting flag marks this attempt as not failed yet; only the parse loop below
                // sets it to 1.
                data_set = FileIO.FileRead(reader);
                flag = 0;
                if (GazeXY != null)
                {
                    // Keep the current arrays so a failed parse can put them back.
                    GazeXY_before = GazeXY;
                    time_before = time;
                }
                // Seven header rows precede the samples, so 107 lines give 100 samples at indices
                // 0..99. Fewer than seven lines gives a negative size; the allocation then throws
                // into the outer catch without a message.
                GazeXY = new int[data_set.Count - 7, 2];
                time = new float[data_set.Count - 7];
                try
                {
                    // Row 5 is "width,height" and reallocates pointvalue at that size. Rows after
                    // 6 are "time,x,y", and maxTime ends up as the last row's time.
                    for (i = 0; i < data_set.Count; i++)
                    {
                        string[] Items = data_set[i].Split(',');
                        foreach (string Item in Items)
                        {
                            if (i == 5)
                            {
                                Resolution[0] = int.Parse(Items[0]);
                                Resolution[1] = int.Parse(Items[1]);
                                pointvalue = new float[Resolution[0], Resolution[1]];
                            }
                            else if (i > 6)
                            {
                                time[i - 7] = float.Parse(Items[0]);
                                GazeXY[i - 7, 0] = int.Parse(Items[1]);
                                GazeXY[i - 7, 1] = int.Parse(Items[2]);
                                maxTime = float.Parse(Items[0]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text is shown and the previous gaze and time arrays
                    // return, so playback continues on the old data.
                    System.Windows.MessageBox.Show(ex.ToString());
                    flag = 1;
                    if (GazeXY_before != null)
                    {
                        GazeXY = GazeXY_before;
                        time = time_before;
                    }
                }

                try
                {
                    // Setup runs only after a clean parse, so a failed load leaves the previous
                    // view and slider untouched.
                    if (flag != 1)
                    {
                        csv_flag = true;

                        // background_name drives Bitmap_calc's search for an .mp4 or .png with the
                        // same base name.
                        background_name = latest_file;
                        String[] items3 = background_name.Split('.');

                        FileName.Text = System.IO.Path.GetFileName(background_name);
                        slider_before = 0;
                        slider_after = 0;

                        // A fresh Bgra32 heatmap target at the data resolution; heatmap_bitmap
                        // points to the same object so toggling the heatmap on shows it.
                        bmp = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgra32, null);
                        heatmap_bitmap = bmp;

                        // The maximum is Count-8, the last sample index: 107 lines give 99.
                        // Bitmap_calc may rescale it to the length of the video.
                        slider.Maximum = data_set.Count - 8;
                        slider.TickFrequency = 1d;

                        slider.Value = 0;

                        // Bitmap_calc may replace maxTime with the video duration, so the text
                        // built after it shows that duration when a video was found.
                        Bitmap_calc();

                        slider_text.Text = slider.Value.ToString("00.00") + '/' + maxTime.ToString("00.00");

                        timer_value = 0;

                    }
                }
                catch (System.Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
            }
            catch (System.Exception) { }


        }


        /// <summary>
        /// Opens the default BASS output device (-1) at 44100 Hz, then sets up the side sliders.
        /// The radius sliders run up to 150 and start at 75. The opacity sliders run up to 1 and
        /// start at 0.5, which gives alpha 127.
        /// </summary>
        private void Init()
        {
            Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            radius = 75;
            Heatmap_Radius_slider.Maximum = 150;
            Heatmap_Radius_slider.Value = radius;
            Heatmap_Radius_slider.TickFrequency = 1d;

            Heatmap_Opacity_slider.Maximum = 1;
            Heatmap_Opacity_slider.Value = 0.5;
            alpha = (int)(Heatmap_Opacity_slider.Value * 255);
            Heatmap_Opacity_slider.TickFrequency = 0.1;

            Gazeplot_Radius_slider.Maximum = 150;
            Gazeplot_Radius_slider.Value = radius;
            Gazeplot_Radius_slider.TickFrequency = 1d;

            Gazeplot_Opacity_slider.Maximum = 1;
            Gazeplot_Opacity_slider.Value = 0.5;
            Gazeplot_Opacity_slider.TickFrequency = 0.1;

            PollyLine_Radius_slider.Maximum = 150;
            PollyLine_Radius_slider.Value = radius;
            PollyLine_Radius_slider.TickFrequency = 1d;

            PollyLine_Opacity_slider.Maximum = 1;
            PollyLine_Opacity_slider.Value = 0.5;
            PollyLine_Opacity_slider.TickFrequency = 0.1;
        }

        /// <summary>
        /// Accepts the drop only when the first path contains "csv". Each dropped file is parsed in
        /// turn into the same fields, so only the last file's data and failure flag remain, and
        /// background_name comes from the last path.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            //e.Dataの検査
            String[] sFileNames = e.Data.GetData(DataFormats.FileDrop) as String[];
            if (sFileNames == null || sFileNames[0].IndexOf("csv") == -1)
            {
                //目的のデータ形式でない時は無視
            }
            else
            {
                int i = 0;
                // Each file's data replaces the previous one's; GazeXY_before is refreshed from
                // the current arrays before every file.
                foreach (string s in sFileNames)
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(s);
                    data_set = FileIO.FileRead(reader);
                    flag = 0;
                    if (GazeXY != null)
                    {
                        GazeXY_before = GazeXY;
                        time_before = time;
                    }
                    try
                    {
                        // Here the allocation is inside the try, so a file with fewer than seven
                        // lines is reported and rolled back like any parse error.
                        GazeXY = new int[data_set.Count - 7, 2];
                        time = new float[data_set.Count - 7];

                        for (i = 0; i < data_set.Count; i++)
                        {
                            string[] Items = data_set[i].Split(',');
                            foreach (string Item in Items)
                            {
                                if (i == 5)
                                {
                                    Resolution[0] = int.Parse(Items[0]);
                                    Resolution[1] = int.Parse(Items[1]);
                                    pointvalue = new float[Resolution[0], Resolution[1]];
                                }
                                else if (i > 6)
                                {
                                    time[i - 7] = float.Parse(Items[0]);
                                    GazeXY[i - 7, 0] = int.Parse(Items[1]);
                                    GazeXY[i - 7, 1] = int.Parse(Items[2]);
                                    maxTime = float.Parse(Items[0]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.ToString());
                        flag = 1;
                        if (GazeXY_before != null)
                        {
                            GazeXY = GazeXY_before;
                            time = time_before;
                        }
                    }

                }

                try
                {
                    if (flag != 1)
                    {
                        csv_flag = true;

                        // The last dropped path names the background and the saved files.
                        background_name = sFileNames[sFileNames.Length - 1];
                        String[] items3 = background_name.Split('.');

                        FileName.Text = System.IO.Path.GetFileName(background_name);

                        slider_before = 0;
                        slider_after = 0;

                        bmp = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgra32, null);
                        heatmap_bitmap = bmp;

                        // The slider text set a few lines below is rewritten by All_Stop inside
                        // Bitmap_calc, using the possibly updated maxTime.
                        slider.Maximum = data_set.Count - 8;
                        slider.TickFrequency = 1d;
                        slider.Value = 0;
                        slider_text.Text = slider.Value.ToString("00.00") + '/' + maxTime.ToString("00.00");
                        timer_value = 0;

                        Bitmap_calc();


                    }
                }
                catch (System.Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
            }
        }

        /// <summary>
        /// Shows the copy cursor only for file drops. Setting Handled keeps WPF from overriding the
        /// chosen effect.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            //ドロップされたものがファイルかどうかを調べる
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                //ドロップされたものがファイルなら、エフェクトをつける
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                //ファイルでない時は受け付けない
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }


        /// <summary>
        /// Same parse and setup as a drop, reading through the stream opened by the dialog; both
        /// reader and stream are closed after parsing. Parse errors are not shown here, unlike the
        /// other two load paths.
        /// </summary>
        private void MenuOpen_click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            bool? Result;
            Result = dlg.ShowDialog();
            if (Result == true)
            {
                // Accepts any chosen name that contains "csv"; other files are ignored without a
                // message.
                if (dlg.SafeFileName.IndexOf("csv") != -1)
                {
                    int i = 0;

                    System.IO.Stream stream = dlg.OpenFile();
                    if (stream != null)
                    {
                        System.IO.StreamReader reader = new System.IO.StreamReader(stream);

                        data_set = FileIO.FileRead(reader);

                        flag = 0;

                        if (GazeXY != null)
                        {
                            GazeXY_before = GazeXY;
                            time_before = time;
                        }

                        try
                        {
                            GazeXY = new int[data_set.Count - 7, 2];
                            time = new float[data_set.Count - 7];



                            for (i = 0; i < data_set.Count; i++)
                            {
                                string[] Items = data_set[i].Split(',');
                                foreach (string Item in Items)
                                {
                                    if (i == 5)
                                    {
                                        Resolution[0] = int.Parse(Items[0]);
                                        Resolution[1] = int.Parse(Items[1]);
                                        pointvalue = new float[Resolution[0], Resolution[1]];
                                    }
                                    else if (i > 6)
                                    {
                                        time[i - 7] = float.Parse(Items[0]);
                                        GazeXY[i - 7, 0] = int.Parse(Items[1]);
                                        GazeXY[i - 7, 1] = int.Parse(Items[2]);
                                        maxTime = float.Parse(Items[0]);
                                    }
                                }
                            }
                        }
                        catch (Exception) { flag = 1;
                            // flag=1 skips the setup below, and the previous arrays return.
                            if (GazeXY_before != null)
                            {
                                GazeXY = GazeXY_before;
                                time = time_before;
                            }
                        }

                        // Closed before setup, so Bitmap_calc only works with the parsed arrays
                        // and the file paths.
                        reader.Close();
                        stream.Close();
                    }


                    try
                    {
                        if (flag != 1)
                        {
                            csv_flag = true;

                            background_name = dlg.FileName;
                            String[] items3 = background_name.Split('.');

                            FileName.Text = System.IO.Path.GetFileName(background_name);

                            slider_before = 0;
                            slider_after = 0;

                            bmp = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgra32, null);
                            heatmap_bitmap = bmp;

                            slider.Maximum = data_set.Count - 8;
                            slider.TickFrequency = 1d;

                            slider.Value = 0;
                            slider_text.Text = slider.Value.ToString("00.00") + '/' + maxTime.ToString("00.00");
                            timer_value = 0;

                            Bitmap_calc();

                        }
                    }
                    catch (Exception) {                        
                        // A failure during setup also restores the previous gaze and time arrays,
                        // without a message.
                        if (GazeXY_before != null)
                        {
                            GazeXY = GazeXY_before;
                            time = time_before;
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Renders the canvas through a VisualBrush into a DrawingVisual at its descendant bounds,
        /// so the PNG holds exactly the layers the canvas shows, at its size. The file goes next to
        /// the CSV, named base + "_" + current sample time + layer suffixes. For example,
        /// "D:\r\20_3.csv" at time 12.5 with heatmap and line on gives
        /// "D:\r\20_3_12.5_LV_HM_PL.png" in a culture that writes 12.5.
        /// </summary>
        private void MenuSave_click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Rect bounds = VisualTreeHelper.GetDescendantBounds(canvas);
                DrawingVisual dv = new DrawingVisual();

                using (DrawingContext dc = dv.RenderOpen())
                {
                    VisualBrush brush = new VisualBrush(canvas);
                    dc.DrawRectangle(brush, null, bounds);
                }
                string savename;

                // time is indexed by the integer part of the slider. An index past the last sample
                // throws, and the catch shows its message.
                savename = System.IO.Path.ChangeExtension(background_name, null) + "_" + time[(int)slider.Value].ToString();

                // "_LV_HM" when the heatmap is on and "_LV" otherwise, so exactly one of the two
                // is always present.
                if (Heatmap_ViewFlag) savename +=  "_LV_HM";
                if (!Heatmap_ViewFlag) savename += "_LV";
                if (Line_ViewFlag) savename += "_PL";
                if (Gazeplot_ViewFlag) savename += "_GP";


                savename += ".png";

                // A 96-dpi Pbgra32 target; casting the bounds to int truncates fractional sizes.
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96d, 96d, PixelFormats.Pbgra32);
                bitmap.Render(dv);

                // Freezing makes the bitmap and frame immutable before the encoder uses them.
                bitmap.Freeze();

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                BitmapFrame frame = BitmapFrame.Create(bitmap);
                frame.Freeze();
                encoder.Frames.Add(frame);
                using (System.IO.FileStream stream = System.IO.File.Create(savename))
                    encoder.Save(stream);


            }
            catch (System.Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }


        private void MenuExit_click(object sender, RoutedEventArgs e)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Lets the user choose the output path. The default name is the CSV base name + ".png",
        /// and FilterIndex is 1-based, so 2 preselects the all-files entry. Whatever extension is
        /// chosen, the content is PNG. If no CSV is loaded, background_name is null and the Split
        /// call throws before the dialog opens.
        /// </summary>
        private void MenuSaveas_click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            string[] items3 = background_name.Split('.');
            sfd.FileName = System.IO.Path.GetFileNameWithoutExtension(background_name) + ".png";
            sfd.Filter =
            "HTMLファイル(*.html;*.htm)|*.html;*.htm|すべてのファイル(*.*)|*.*";
            sfd.FilterIndex = 2;
            sfd.Title = "保存先のファイルを選択してください";
            sfd.RestoreDirectory = true;
            sfd.OverwritePrompt = true;
            sfd.CheckPathExists = true;

            bool? Result;
            Result = sfd.ShowDialog();
            if (Result == true)
            {
                try
                {
                    // Same canvas rendering and PNG encoding as MenuSave_click, written to the
                    // chosen path.
                    System.Windows.Rect bounds = VisualTreeHelper.GetDescendantBounds(canvas);
                    DrawingVisual dv = new DrawingVisual();

                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        VisualBrush brush = new VisualBrush(canvas);
                        dc.DrawRectangle(brush, null, bounds);
                    }

                    RenderTargetBitmap bitmap = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96d, 96d, PixelFormats.Pbgra32);
                    bitmap.Render(dv);

                    bitmap.Freeze();

                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    BitmapFrame frame = BitmapFrame.Create(bitmap);
                    frame.Freeze();
                    encoder.Frames.Add(frame);
                    using (System.IO.FileStream stream = System.IO.File.Create(sfd.FileName))
                        encoder.Save(stream);


                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Toggles the heatmap display. The tick and drag handlers keep accumulating the heatmap
        /// while it is hidden, so turning it back on shows the current state at once without
        /// recomputing. Active buttons use the coral brush (255,110,93) and inactive ones gray
        /// (151,151,151), the same scheme as the other two toggles.
        /// </summary>
        private void HeatmapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Heatmap_ViewFlag == false)
                {
                    Heatmap_ViewFlag = true;
                    HeatmapButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));
                    HeatmapButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));

                    if (Heatmap_ViewFlag)
                    {
                        heatmap_bitmap = bmp;
                    }
                    // bmp is the latest accumulated heatmap; both the main and the secondary Image
                    // show it.
                    image_heatmap.Source = heatmap_bitmap;
                    image_heatmap2.Source = heatmap_bitmap;
                }
                else
                {
                    Heatmap_ViewFlag = false;
                    HeatmapButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                    HeatmapButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                    image_heatmap.Source = null;
                    image_heatmap2.Source = null;
                }


            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Toggles the gaze plot. The tick handlers only call g.Calc while the plot is visible, so
        /// turning it on redraws every sample from 0 to slider_after into a fresh bitmap. The last
        /// argument, 20, is passed on to Gazeplot.Calc unchanged. Any exception, for example before
        /// a file is loaded, is swallowed.
        /// </summary>
        private void GazeplotButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Gazeplot_ViewFlag == false)
                {
                    Gazeplot_ViewFlag = true;
                    GazeplotButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));
                    GazeplotButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));
                    gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);

                    g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                    gazeplot_bitmap = g.gazeplot_bitmap;
                    image_gazeplot.Source = gazeplot_bitmap;
                    image_gazeplot2.Source = gazeplot_bitmap;
                }
                else
                {
                    Gazeplot_ViewFlag = false;
                    GazeplotButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                    GazeplotButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                    image_gazeplot.Source = null;
                    image_gazeplot2.Source = null;
                }


            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Toggles the scan-path line. Like the gaze plot, it is redrawn from sample 0 to
        /// slider_after into a fresh bitmap when switched on. Only the drawing is inside the try,
        /// so the button state and colours change even if drawing fails.
        /// </summary>
        private void LineButton_Click(object sender, RoutedEventArgs e)
        {
            if (Line_ViewFlag == false)
            {
                Line_ViewFlag = true;
                try
                {
                    line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                    l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, line_bitmap);
                    line_bitmap = l.line_bitmap;
                }
                catch (System.Exception)
                {
                }

                LineButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));
                LineButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 110, 93));
                image_line.Source = line_bitmap;
                image_line2.Source = line_bitmap;

            }
            else
            {
                Line_ViewFlag = false;
                LineButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                LineButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 151, 151, 151));
                image_line.Source = null;
                image_line2.Source = null;
            }
        }

        /// <summary>
        /// Does nothing until a CSV is loaded. Start first tears down a running reverse timer so
        /// only one timer moves the slider. It then records start_time and starts a 20 ms timer
        /// bound to Timer_Tick. Stop halts the timer and the audio and leaves the slider where it
        /// is.
        /// </summary>
        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            if (csv_flag)
            {
                if (start_flag == false)
                {
                    if (reverse_flag == true)
                    {
                        reverse_flag = false;
                        timer.Stop();
                        timer = null;

                    }


                    // Elapsed time is always measured as seconds since this fixed reference, so
                    // only differences matter.
                    dt = new DateTime(1968, 6, 7);
                    ts = DateTime.Now - dt;
                    start_time = ts.TotalSeconds;
                    start_flag = true;
                    StartButton.Visibility = System.Windows.Visibility.Hidden;
                    StopButton.Visibility = System.Windows.Visibility.Visible;
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(20);
                    timer.Tick += new EventHandler(Timer_Tick);
                    timer.Start();

                    // Audio only plays in video mode. Passing false to BASS_ChannelPlay continues
                    // from the channel's current position instead of restarting it.
                    if (Radiobutton_Num == 0)
                    {
                        Bass.BASS_ChannelPlay(handle, false);
                    }

                }
                else
                {
                    reverse_flag = false;
                    start_flag = false;
                    StopButton.Visibility = System.Windows.Visibility.Hidden;
                    StartButton.Visibility = System.Windows.Visibility.Visible;
                    timer.Stop();
                    timer = null;
                    Bass.BASS_ChannelStop(handle);
                }
            }
        }



        /// <summary>
        /// Prepares everything that depends on Resolution and the background for a freshly parsed
        /// file, then rewinds through All_Stop. The background is chosen in this order: CSV base +
        /// .mp4 (video plus audio, mode 0), CSV base + .png (still image, mode 1), then the blank
        /// panel (mode 2). Each later choice runs only when the previous one threw.
        /// </summary>
        private void Bitmap_calc()
        {
            // Hides the drag-and-drop hint once data is present.
            Label_DandD.Visibility = System.Windows.Visibility.Hidden;
            pointvalue_calc = new float[Resolution[0], Resolution[1]];
            PointvalueColor = new float[Resolution[0] * Resolution[1] * 3];
            Color_a = new float[Resolution[0] * Resolution[1]];

            // The lookup table is sized from the current radius: 75 gives 151×151.
            lut = new int[radius * 2 + 1, radius * 2 + 1];
            lut = h_make.LookupTable(lut, radius);

            // Fresh transparent Pbgra32 targets for the line and gaze-plot overlays.
            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
            gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);

            none_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
            wb2 = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgr24, null);

            DrawingVisual dv = new DrawingVisual();

            // A white brush with alpha 126 fills the blank-mode panel, including a 2-pixel border
            // in the same colour.
            System.Windows.Media.Brush base_color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(126, 255, 255, 255));
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(base_color, new System.Windows.Media.Pen(base_color, 2), new System.Windows.Rect(0, 0,
                    Resolution[0], Resolution[1]));
            }

            none_bitmap.Render(dv);

            // Overlays are bound only when their toggle is on; the toggle handlers bind them later
            // otherwise.
            if (Heatmap_ViewFlag == true) image_heatmap.Source = heatmap_bitmap;
            if (Line_ViewFlag == true) image_line.Source = line_bitmap;
            if (Gazeplot_ViewFlag == true) image_gazeplot.Source = gazeplot_bitmap;
            if (Heatmap_ViewFlag == true) image_heatmap2.Source = heatmap_bitmap;
            if (Line_ViewFlag == true) image_line2.Source = line_bitmap;
            if (Gazeplot_ViewFlag == true) image_gazeplot2.Source = gazeplot_bitmap;

            try
            {
                // The Background helper builds an image at the data resolution that sits
                // underneath everything.
                back = new Background();
                back.Calc(Resolution);
                image_background.Source = back.background_bitmap;

                // Rebuilds the path without its last extension, keeping earlier dots. For example,
                // "D:\r.v\20_3.csv" becomes "D:\r.v\20_3." and then gets "mp4" appended.
                String[] items4 = background_name.Split('.');
                string temp_name = "";
                for (int i = 0; i < items4.Length - 1; i++)
                {
                    temp_name = temp_name + items4[i] + ".";
                }

                // The previous capture is released before a new one is opened.
                if (capture != null) capture.Dispose();
                capture = new CvCapture(temp_name + "mp4");
                // The old audio stream is freed before its handle is replaced. The volume is
                // reapplied from Volume_flag so mute survives a reload.
                Bass.BASS_StreamFree(handle);
                handle = Bass.BASS_StreamCreateFile(temp_name + "mp4", 0, 0, BASSFlag.BASS_DEFAULT);
                Bass.BASS_ChannelSetAttribute(handle, BASSAttribute.BASS_ATTRIB_VOL, Volume_flag ? 1f : 0f);

                // Keeps the duration of one slider step while switching to the video's length. For
                // example, CSV maxTime 30 s over 299 steps gives about 0.1003 s per step. A 33 s
                // video (990 frames at 30 fps) then sets the maximum to about 329 steps.
                double tickTime = maxTime / slider.Maximum;

                maxTime = (float)(capture.FrameCount / capture.Fps);

                slider.Maximum = maxTime / tickTime;

                wb2 = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, System.Windows.Media.PixelFormats.Bgr24, null);

                // The first frame is converted into wb2 so the background shows before playback
                // starts.
                WriteableBitmapConverter.ToWriteableBitmap(capture.QueryFrame(), wb2);
                RadioMovie.IsChecked = true;
                RadioImage.IsChecked = false;
                RadioNone.IsChecked = false;
                RadioMovie.IsEnabled = true;
                RadioImage.IsEnabled = true;
                Radiobutton_Num = 0;
            }
            catch (System.Exception)
            {
                try
                {
                    back = new Background();
                    back.Calc(Resolution);
                    image_background.Source = back.background_bitmap;

                    // The PNG is opened read-only while letting other processes write or delete
                    // it. Its first frame is decoded without the image cache and converted to
                    // Pbgra32, then copied into a WriteableBitmap before the stream closes.
                    using (var stream = new System.IO.FileStream(System.IO.Path.ChangeExtension(background_name, ".png"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                    {
                        var bmpImage = new FormatConvertedBitmap(BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.Default).Frames[0], PixelFormats.Pbgra32, null, 0.0);

                        wb2 = new WriteableBitmap(bmpImage);
                    }

                    // No usable video, so only the image choice stays enabled.
                    RadioMovie.IsEnabled = false;
                    RadioImage.IsEnabled = true;
                    
                    Radiobutton_Num = 1;
                    RadioImage.IsChecked = true;

                }
                catch (System.Exception)
                {
                    // Neither file worked: both background choices are disabled and the blank
                    // panel is used.
                    RadioMovie.IsEnabled = false;
                    RadioImage.IsEnabled = false;
                    RadioNone.IsChecked = true;
                    Radiobutton_Num = 2;

                }
            }

            // The secondary view takes the background's pixel size; in mode 2, wb2 is still the
            // blank Bgr24 bitmap created above at the data resolution.
            image12.Width = wb2.PixelWidth;
            image12.Height = wb2.PixelHeight;
            
            // All_Stop rewinds the slider, audio and video and installs fresh overlays before the
            // background sources are assigned.
            All_Stop();


            if (Radiobutton_Num == 0)
            {
                image1.Source = wb2;
                image12.Source = wb2;
            }
            if (Radiobutton_Num == 1)
            {
                image1.Source = wb2;
                image12.Source = wb2;
            }

            if (Radiobutton_Num == 2)
            {

                // Mode 2 shows the half-transparent panel instead of wb2.
                image1.Source = none_bitmap;
                image12.Source = none_bitmap;
            }
        }

        /// <summary>
        /// Forward playback step, run every 20 ms. There are three cases: past the end, the tick
        /// finishes the heatmap and stops; at 0, it takes a fixed first step; otherwise, it turns
        /// the wall-clock time since the last step into slider steps. The whole body is skipped
        /// while the slider is held, and any exception is shown in full in a message box.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (LeftbuttonFlag == false)
                {
                    // ts2 minus start_time gives the seconds since the last step.
                    ts2 = DateTime.Now - dt;

                    // End reached: clamp to the maximum, accumulate the remaining range so the
                    // heatmap is complete, restore the Start button, then stop the timer and the
                    // audio. The timer object is kept here, not set to null.
                    if (slider.Value >= slider.Maximum)
                    {
                        slider_text.Text = maxTime.ToString("00.00") + '/' + maxTime.ToString("00.00");

                        slider.Value = slider.Maximum;
                        slider_after = (int)slider.Value;

                        h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);
                        

                        bmp = h_make.HeatMap_BitMap;
                        pointvalue = h_make.pointvalue;
                        slider_before = slider_after;

                        StopButton.Visibility = System.Windows.Visibility.Hidden;
                        StartButton.Visibility = System.Windows.Visibility.Visible;
                        timer.Stop();
                        start_flag = false;
                        Bass.BASS_ChannelStop(handle);
                    }
                    else if (slider.Value == 0)
                    {
                        slider_text.Text = "00.00" + '/' + maxTime.ToString("00.00");

                        // First step from 0 uses the stored TickValue. For example, 2.5 at speed 1
                        // moves the slider to 2.5, so slider_after becomes 2. The line is redrawn
                        // into a fresh bitmap, while the gaze plot is drawn into the existing one.
                        slider.Value = slider.Value + TickValue * speed;

                        slider_after = (int)slider.Value;

                        h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                        bmp = h_make.HeatMap_BitMap;
                        pointvalue = h_make.pointvalue;
                        if (Heatmap_ViewFlag)
                        {
                            image_heatmap.Source = bmp;
                            image_heatmap2.Source = bmp;
                        }

                        if (Line_ViewFlag)
                        {
                            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, line_bitmap);
                            line_bitmap = l.line_bitmap;
                            image_line.Source = line_bitmap;
                            image_line2.Source = line_bitmap;
                        }

                        if (Gazeplot_ViewFlag)
                        {
                            g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                            gazeplot_bitmap = g.gazeplot_bitmap;
                        }
                        slider_before = slider_after;

                    }
                    else
                    {

                        // Seconds of data represented by one slider step.
                        double tickTime = maxTime / slider.Maximum;

                        if (Radiobutton_Num == 0)
                        {
                            // In video mode the position comes from the capture. For example,
                            // frame 150 at 30 fps gives act_t = 5 s.
                            double act_t = capture.PosFrames / capture.Fps;
                            timer_value = act_t + ts2.TotalSeconds - start_time;

                            // The step happens only when some time has passed and the video has
                            // left frame 0; otherwise this tick does nothing.
                            if (timer_value > act_t && act_t != 0)
                            {
                                // Elapsed seconds divided by seconds per step gives the steps to
                                // add. For example, 0.02 s elapsed at 0.1 s per step gives 0.2
                                // steps, or 0.4 at speed 2. start_time is reset so the next tick
                                // measures only its own gap. The text shows the position before
                                // this advance.
                                TickValue = (ts2.TotalSeconds - start_time) / tickTime;
                                ts = DateTime.Now - dt;
                                start_time = ts.TotalSeconds;
                                slider_text.Text = act_t.ToString("00.00") + '/' + maxTime.ToString("00.00");
                                slider.Value = slider.Value + TickValue * speed;

                                slider_after = (int)slider.Value;

                                try
                                {

                                    if (Radiobutton_Num == 0)
                                    {
                                        // Target frame proportional to the slider. For example,
                                        // slider 150 of 299 with 900 frames gives about 451.5.
                                        // Frames are read one by one from cap_num_before up to
                                        // that target, but only while the capture is before its
                                        // last frame, and each frame read is converted into wb2.
                                        double cap_nums = slider.Value * (capture.FrameCount / slider.Maximum);

                                        for (int k = (int)cap_num_before; k < (int)cap_nums; k++)
                                        {
                                            if (capture.FrameCount - 1 > (capture.PosFrames))
                                            {
                                                image = capture.QueryFrame();
                                                if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                                            }
                                        }

                                        // The fractional target is kept so the next tick continues
                                        // from exactly here.
                                        cap_num_before = cap_nums;
                                    }

                                    // The heatmap adds only the samples between slider_before and
                                    // slider_after, and its result is read back into bmp and
                                    // pointvalue.
                                    h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                                    bmp = h_make.HeatMap_BitMap;
                                    pointvalue = h_make.pointvalue;
                                    if (Heatmap_ViewFlag)
                                    {
                                        image_heatmap.Source = bmp;
                                        image_heatmap2.Source = bmp;
                                    }

                                    if (Line_ViewFlag)
                                    {
                                        // Here the line is extended in its existing bitmap, unlike
                                        // the first step, which starts a new one.
                                        l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, line_bitmap);
                                        line_bitmap = l.line_bitmap;
                                    }

                                    if (Gazeplot_ViewFlag)
                                    {
                                        g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                                        gazeplot_bitmap = g.gazeplot_bitmap;
                                    }

                                    // Marks the new samples as drawn so the next tick starts after
                                    // them.
                                    slider_before = slider_after;
                                }
                                catch (System.Exception) { }
                            }
                        }
                        else
                        {
                            // Without a video, the position comes from the sample time at the
                            // current index. The step happens only when that time is not 0 and
                            // some wall time has passed.
                            timer_value = time[(int)slider.Value] + ts2.TotalSeconds - start_time;
                            if (timer_value > time[(int)slider.Value] && time[(int)slider.Value] != 0)
                            {
                                // Same conversion of elapsed seconds into slider steps as in video
                                // mode.
                                TickValue = (ts2.TotalSeconds - start_time) / tickTime;
                                ts = DateTime.Now - dt;
                                start_time = ts.TotalSeconds;
                                slider_text.Text = time[(int)slider.Value].ToString("00.00") + '/' + maxTime.ToString("00.00");
                                slider.Value = slider.Value + TickValue * speed;

                                slider_after = (int)slider.Value;

                                try
                                {

                                    if (Radiobutton_Num == 0)
                                    {
                                        double cap_nums = slider.Value * (capture.FrameCount / slider.Maximum);

                                        for (int k = (int)cap_num_before; k < (int)cap_nums; k++)
                                        {
                                            if (capture.FrameCount - 1 > (capture.PosFrames))
                                            {
                                                image = capture.QueryFrame();
                                                if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                                            }
                                        }

                                        cap_num_before = cap_nums;
                                    }

                                    h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                                    bmp = h_make.HeatMap_BitMap;
                                    pointvalue = h_make.pointvalue;
                                    if (Heatmap_ViewFlag)
                                    {
                                        image_heatmap.Source = bmp;
                                        image_heatmap2.Source = bmp;
                                    }

                                    if (Line_ViewFlag)
                                    {
                                        l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, line_bitmap);
                                        line_bitmap = l.line_bitmap;
                                    }

                                    if (Gazeplot_ViewFlag)
                                    {
                                        g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                                        gazeplot_bitmap = g.gazeplot_bitmap;
                                    }

                                    slider_before = slider_after;
                                }
                                catch (System.Exception) { }
                            }
                        }
                    }
                }


            }
            catch (System.Exception ex) { System.Windows.MessageBox.Show(ex.ToString()); }
        }

        /// <summary>
        /// Ends a drag. Audio resumes only if playback was running in video mode. start_time is
        /// reset so the time spent dragging is not turned into a jump on the next tick.
        /// </summary>
        private void slider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LeftbuttonFlag = false;
            if (start_flag && Radiobutton_Num == 0)
            {
                Bass.BASS_ChannelPlay(handle, false);
            }

            ts = System.DateTime.Now - dt;

            start_time = ts.TotalSeconds;

        }

        /// <summary>
        /// Follows the slider while it is pressed; LeftbuttonFlag is set only after a CSV is
        /// loaded. There are three zones: at or below 0, inside the range, and at or above the
        /// maximum. Each zone moves audio, video and overlays to match the new position.
        /// </summary>
        private void slider_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (LeftbuttonFlag)
            {
                // At the start: audio and video go to 0, the heatmap Calc gets the range
                // slider_before..0, and the line and gaze plot are replaced with blank bitmaps.
                if (slider.Value <= 0)
                {
                    slider_text.Text = "00.00" + '/' + maxTime.ToString("00.00");
                    slider_after = (int)slider.Value;

                    // BASS seeks by bytes, so 0 seconds is converted first.
                    long pos = Bass.BASS_ChannelSeconds2Bytes(handle, 0);
                    Bass.BASS_ChannelSetPosition(handle, pos);

                    try
                    {
                        if (Radiobutton_Num == 0)
                        {
                            cap_num = slider.Value * (capture.FrameCount / slider.Maximum);
                            capture.SetCaptureProperty(CaptureProperty.PosFrames, 0);

                            image = capture.QueryFrame();
                            if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);

                            cap_num_before = cap_num;

                        }
                        h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                        if (Line_ViewFlag)
                        {
                            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            image_line.Source = line_bitmap;
                            image_line2.Source = line_bitmap;
                        }

                        if (Gazeplot_ViewFlag)
                        {
                            gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            image_gazeplot.Source = gazeplot_bitmap;
                            image_gazeplot2.Source = gazeplot_bitmap;
                        }

                        bmp = h_make.HeatMap_BitMap;
                        pointvalue = h_make.pointvalue;
                        slider_before = slider_after;
                        heatmap_bitmap = bmp;

                        if (Heatmap_ViewFlag)
                        {
                            image_heatmap.Source = bmp;
                            image_heatmap2.Source = bmp;
                        }
                    }
                    catch (System.Exception) { }
                }
                else if (slider.Value < slider.Maximum)
                {
                    try
                    {

                        // The audio is sought to the time of the sample under the slider. The BASS
                        // calls run in every mode, using whatever handle is current.
                        timer_value = time[(int)slider.Value];

                        long pos = Bass.BASS_ChannelSeconds2Bytes(handle, timer_value);
                        Bass.BASS_ChannelSetPosition(handle, pos);
                        {
                            slider_text.Text = time[(int)slider.Value].ToString("00.00") + '/' + maxTime.ToString("00.00");
                            slider_after = (int)slider.Value;
                            // Moving backward: in video mode the capture is set to the
                            // proportional frame and one frame is read, provided it is below
                            // FrameCount-2. The line and gaze plot are redrawn from sample 0 into
                            // fresh bitmaps, so points beyond the new position disappear. The
                            // heatmap Calc after this try then receives a slider_before larger
                            // than slider_after.
                            if (slider.Value < slider_before)
                            {

                                if (Radiobutton_Num == 0)
                                {
                                    double cap_num_temp = slider.Value * (capture.FrameCount / slider.Maximum);

                                    if (capture.FrameCount - 2 > (int)cap_num_temp)
                                    {
                                        capture.SetCaptureProperty(CaptureProperty.PosFrames, (int)cap_num_temp);

                                        image = capture.QueryFrame();
                                        if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                                    }

                                    cap_num_before = cap_num_temp;
                                }
                                if (Heatmap_ViewFlag)
                                {
                                    image_heatmap.Source = bmp;
                                    image_heatmap2.Source = bmp;
                                }

                                if (Line_ViewFlag)
                                {
                                    line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                                    l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, line_bitmap);
                                    line_bitmap = l.line_bitmap;
                                    image_line.Source = line_bitmap;
                                    image_line2.Source = line_bitmap;
                                }

                                if (Gazeplot_ViewFlag)
                                {
                                    gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                                    g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                                    gazeplot_bitmap = g.gazeplot_bitmap;
                                    image_gazeplot.Source = gazeplot_bitmap;
                                    image_gazeplot2.Source = gazeplot_bitmap;
                                }


                            }
                            else if (slider.Value != slider_before)
                            {
                                if (Radiobutton_Num == 0)
                                {
                                    double cap_num_temp = slider.Value * (capture.FrameCount / slider.Maximum);

                                    // Moving forward: the capture is placed two frames before the
                                    // proportional frame and one frame is read. This happens only
                                    // while the target is below FrameCount-2 and the capture is
                                    // before its last frame.
                                    if (capture.FrameCount - 2 > (int)cap_num_temp && capture.FrameCount - 1 > (capture.PosFrames))
                                    {
                                        capture.SetCaptureProperty(CaptureProperty.PosFrames, (int)cap_num_temp - 2);

                                        image = capture.QueryFrame();
                                        if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                                    }

                                    cap_num_before = cap_num_temp;
                                }

                               
                                // Forward moves extend the line and gaze plot incrementally from
                                // slider_before, in their existing bitmaps.
                                if (Line_ViewFlag)
                                {
                                    l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, line_bitmap);
                                    line_bitmap = l.line_bitmap;
                                    image_line.Source = line_bitmap;
                                    image_line2.Source = line_bitmap;
                                }

                                if (Gazeplot_ViewFlag)
                                {
                                    g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                                    gazeplot_bitmap = g.gazeplot_bitmap;
                                    image_gazeplot.Source = gazeplot_bitmap;
                                    image_gazeplot2.Source = gazeplot_bitmap;
                                }
                                

                            }

                        }
                    }
                    catch (System.Exception) { }

                    // Runs for every move inside the range, including one where the integer
                    // position did not change and the range is empty.
                    h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                    bmp = h_make.HeatMap_BitMap;
                    pointvalue = h_make.pointvalue;
                    slider_before = slider_after;
                    heatmap_bitmap = bmp;
                }
                else
                {
                    // At or past the end: clamp to the maximum, seek the audio to maxTime seconds,
                    // and read the frame two before the last one.
                    slider.Value = slider.Maximum;
                    slider_text.Text = maxTime.ToString("00.00") + '/' + maxTime.ToString("00.00");
                    slider_after = (int)slider.Value;
                    long pos = Bass.BASS_ChannelSeconds2Bytes(handle, maxTime);
                    Bass.BASS_ChannelSetPosition(handle, pos);

                    try
                    {
                        if (Radiobutton_Num == 0)
                        {
                            // "1 * (...)" is evaluated first, so this is slider_after minus the
                            // frames per step, truncated. It is only used for the comparison below
                            // and for cap_num_before.
                            double cap_num_temp = (int)(slider_after - 1 * (capture.FrameCount / slider.Maximum));
                            if (capture.FrameCount - 2 > cap_num_temp)
                            {
                                capture.SetCaptureProperty(CaptureProperty.PosFrames, capture.FrameCount - 2);

                                image = capture.QueryFrame();
                                if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                            }

                            cap_num_before = cap_num_temp;
                        }
                        h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                        if (Line_ViewFlag)
                        {
                            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            // The line is redrawn from sample 0 into a new bitmap, while the gaze
                            // plot is drawn from 0 into its existing one.
                            l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, line_bitmap);
                            line_bitmap = l.line_bitmap;
                            image_line.Source = line_bitmap;
                            image_line2.Source = line_bitmap;
                        }

                        if (Gazeplot_ViewFlag)
                        {
                            g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                            gazeplot_bitmap = g.gazeplot_bitmap;
                            image_gazeplot.Source = gazeplot_bitmap;
                            image_gazeplot2.Source = gazeplot_bitmap;
                        }

                        bmp = h_make.HeatMap_BitMap;
                        pointvalue = h_make.pointvalue;
                        slider_before = slider_after;
                        heatmap_bitmap = bmp;

                        if (Heatmap_ViewFlag)
                        {
                            image_heatmap.Source = bmp;
                            image_heatmap2.Source = bmp;
                        }
                    }
                    catch (System.Exception) { }
                }
            }
        }

        /// <summary>
        /// Starts a drag only after a CSV is loaded. Audio is stopped during playback so it does
        /// not run on while scrubbing; the release handler restarts it.
        /// </summary>
        private void slider_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (csv_flag)
            {
                LeftbuttonFlag = true;
                if (start_flag) Bass.BASS_ChannelStop(handle);
            }

        }

        /// <summary>
        /// Saves a snapshot with the same canvas rendering as MenuSave_click, but the name encodes
        /// the time without its decimal separator. The time text is split at '.' and the parts are
        /// joined, then "s" is added: 12.5 gives "125s" and 3 gives "3s". The suffix is always
        /// "_LV", followed by "_HM", "_PL" and "_GP" for the layers that are on. It reports "Save
        /// successfully." or "Error.".
        /// </summary>
        private void CAM_SAVE_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Rect bounds = VisualTreeHelper.GetDescendantBounds(canvas);
                DrawingVisual dv = new DrawingVisual();

                using (DrawingContext dc = dv.RenderOpen())
                {
                    VisualBrush brush = new VisualBrush(canvas);
                    dc.DrawRectangle(brush, null, bounds);
                }

                String[] items3 = background_name.Split('.');
                String[] items4 = time[(int)slider.Value].ToString().Split('.');
                string savename;

                // ChangeExtension with null drops the extension; for example, "D:\r\20_3.csv" at
                // 12.5 with only the heatmap on gives "D:\r\20_3_125s_LV_HM.png".
                savename = System.IO.Path.ChangeExtension(background_name, null) + "_" + items4[0] + (items4.Length > 1 ? items4[1] : "") + "s";
                savename += "_LV";
                if (Heatmap_ViewFlag) savename += "_HM";
                if (Line_ViewFlag) savename += "_PL";
                if (Gazeplot_ViewFlag) savename += "_GP";

                savename += ".png";

                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96d, 96d, PixelFormats.Pbgra32);
                bitmap.Render(dv);

                bitmap.Freeze();

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                BitmapFrame frame = BitmapFrame.Create(bitmap);
                frame.Freeze();
                encoder.Frames.Add(frame);
                using (System.IO.FileStream stream = System.IO.File.Create(savename))
                {
                    encoder.Save(stream);

                }
                System.Windows.MessageBox.Show("Save successfully.");
            }

            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Error.");
            }
        }

        /// <summary>
        /// Starts reverse playback when it is not already running and a CSV is loaded. Running
        /// forward playback is stopped first so the two timers never run together. The BASS channel
        /// is not touched here.
        /// </summary>
        private void Revrese_Click(object sender, RoutedEventArgs e)
        {

            if (reverse_flag == false && csv_flag)
            {
                if (start_flag)
                {
                    start_flag = false;
                    StopButton.Visibility = System.Windows.Visibility.Hidden;
                    StartButton.Visibility = System.Windows.Visibility.Visible;
                    timer.Stop();
                    timer = null;
                }
                reverse_flag = true;
                dt = new DateTime(1968, 6, 7);
                ts = DateTime.Now - dt;
                start_time = ts.TotalSeconds;
                start_flag = true;
                StartButton.Visibility = System.Windows.Visibility.Hidden;
                StopButton.Visibility = System.Windows.Visibility.Visible;
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(20);
                // Same 20 ms interval as forward playback, but ticks go to reverse_Tick.
                timer.Tick += new EventHandler(reverse_Tick);
                timer.Start();
            }
        }

        /// <summary>
        /// Reverse step, run every 20 ms. It moves the slider back by the elapsed time divided by
        /// the seconds per step, times speed. At or below 0 it redraws the overlays at 0 and stops.
        /// It is skipped while the slider is held, and it has no outer try, unlike Timer_Tick.
        /// </summary>
        private void reverse_Tick(object sender, EventArgs e)
        {
            if (LeftbuttonFlag == false)
            {
                ts2 = DateTime.Now - dt;
                if (slider.Value <= 0)
                {
                    slider_text.Text = "00.00" + '/' + maxTime.ToString("00.00");

                    slider.Value = 0;

                    slider_after = (int)slider.Value;

                    try
                    {
                        if (Radiobutton_Num == 0)
                        {
                            // Video rewinds by milliseconds to 0, and one frame is read unless the
                            // capture reports it is at its frame count.
                            cap_num = (int)(slider.Value * (capture.FrameCount / slider.Maximum));
                            capture.SetCaptureProperty(CaptureProperty.PosMsec, 0);

                            if (capture.FrameCount != capture.PosFrames)
                            {
                                image = capture.QueryFrame();
                                if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                            }

                            cap_num_before = cap_num;
                        }
                    }
                    catch (System.Exception) { }


                    // The heatmap receives the range from slider_before down to 0.
                    h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                    bmp = h_make.HeatMap_BitMap;

                    if (Heatmap_ViewFlag)
                    {
                        image_heatmap.Source = bmp;
                        image_heatmap2.Source = bmp;
                    }

                    if (Line_ViewFlag)
                    {
                        line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                        l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, line_bitmap);
                        line_bitmap = l.line_bitmap;
                        image_line.Source = line_bitmap;
                        image_line2.Source = line_bitmap;
                    }

                    if (Gazeplot_ViewFlag)
                    {
                        // The gaze plot is cleared to a blank bitmap at the start position.
                        gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                        image_gazeplot.Source = gazeplot_bitmap;
                        image_gazeplot2.Source = gazeplot_bitmap;
                    }



                    pointvalue = h_make.pointvalue;
                    slider_before = slider_after;

                    // Flags are reset and the timer is stopped but kept, like the forward end
                    // case.
                    StopButton.Visibility = System.Windows.Visibility.Hidden;
                    StartButton.Visibility = System.Windows.Visibility.Visible;
                    reverse_flag = false;
                    timer.Stop();
                    start_flag = false;
                }
                else
                {

                    // Seconds of data represented by one slider step; the elapsed time is divided
                    // by it just as in forward playback.
                    double tickTime = maxTime / slider.Maximum;

                    {
                        if (Radiobutton_Num == 0) cap_num = (int)(slider.Value * (capture.FrameCount / slider.Maximum));
                        TickValue = (ts2.TotalSeconds - start_time) / tickTime;
                        ts = DateTime.Now - dt;
                        start_time = ts.TotalSeconds;


                        // When the frame for the current position lies in the last two frames of
                        // the video, 5 extra steps are subtracted. For example, with 900 frames,
                        // cap_num 898 satisfies 897 < 898 and triggers it.
                        if (Radiobutton_Num == 0 && capture.FrameCount - 3 < (int)cap_num)
                        {
                            slider_text.Text = time[(int)slider.Value].ToString("00.00") + '/' + maxTime.ToString("00.00");

                            slider.Value = slider.Value - TickValue * speed - 5;

                            slider_after = (int)slider.Value;
                        }
                        else
                        {
                            slider_text.Text = time[(int)slider.Value].ToString("00.00") + '/' + maxTime.ToString("00.00");

                            slider.Value = slider.Value - TickValue * speed;

                            slider_after = (int)slider.Value;
                        }



                        try
                        {
                            if (Radiobutton_Num == 0)
                            {
                                // The capture is set to the frame for the new position and one
                                // frame is read. This happens only below FrameCount-2, and
                                // cap_num_before changes only then.
                                cap_num = (int)(slider.Value * (capture.FrameCount / slider.Maximum));
                                if (Radiobutton_Num == 0)
                                {
                                    if (capture.FrameCount - 2 > (int)cap_num)
                                    {
                                        capture.SetCaptureProperty(CaptureProperty.PosFrames, (int)cap_num);

                                        image = capture.QueryFrame();
                                        if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);
                                        cap_num_before = cap_num;
                                    }
                                }
                            }
                        }
                        catch (System.Exception) { }

                        // Reverse ticks pass a descending range to the heatmap Calc.
                        h_make.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, slider_before, slider_after, radius, true, pointvalue, bmp, lut);

                        bmp = h_make.HeatMap_BitMap;

                        if (Heatmap_ViewFlag)
                        {
                            image_heatmap.Source = bmp;
                            image_heatmap2.Source = bmp;
                        }

                        if (Line_ViewFlag)
                        {
                            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            // Every reverse tick redraws the line and gaze plot from sample 0 into
                            // fresh bitmaps, so later points vanish as the slider moves back.
                            l.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, line_bitmap);
                            line_bitmap = l.line_bitmap;
                            image_line.Source = line_bitmap;
                            image_line2.Source = line_bitmap;
                        }

                        if (Gazeplot_ViewFlag)
                        {
                            gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
                            g.Calc(Color_a, PointvalueColor, pointvalue_calc, GazeXY, Resolution, 0, slider_after, radius, true, pointvalue, gazeplot_bitmap, 20);
                            gazeplot_bitmap = g.gazeplot_bitmap;
                            image_gazeplot.Source = gazeplot_bitmap;
                            image_gazeplot2.Source = gazeplot_bitmap;
                        }

                        pointvalue = h_make.pointvalue;
                        slider_before = slider_after;
                    }
                }
            }
        }

        /// <summary>
        /// Exports the overlays by replaying the whole slider range synchronously on the UI thread.
        /// After All_Stop rewinds, it walks the slider in steps of five. Video frames, heatmap
        /// composites and line drawings go to two XVID AVI writers at 10 fps, named base +
        /// "_LV_HM.avi" and base + "_LV_Line.avi". Accumulation uses local arrays and its own
        /// lookup table. On any exception, both writers are disposed, the progress panel is hidden
        /// and "Error." is shown.
        /// </summary>
        private void Movie_Click(object sender, RoutedEventArgs e)
        {
            All_Stop();
            CvVideoWriter writer = null;
            CvVideoWriter writer2 = null;
            
            try
            {
                // The progress bar runs over the same range as the slider.
                progress.Maximum = slider.Maximum;
                progress.Minimum = 0;
                progress.Value = 0;

                // This counts slider steps, not seconds.
                double MaxTime = slider.Maximum;

                // Outside video mode there are no frames to read, so MaxFrames is 0.
                int MaxFrames = Radiobutton_Num == 0 ? capture.FrameCount : 0;
                int sliderbefore = 0;
                CvCapture cap = capture;
                // A separate lookup table at the current radius for the export.
                int[,] lut_ = new int[radius * 2 + 1, radius * 2 + 1];
                lut_ = h_make.LookupTable(lut_, radius);

                String[] items3 = background_name.Split('.');

                // Blank 32-bit bitmaps at the data resolution seed the OpenCV images below; the
                // line canvas is made transparent.
                System.Drawing.Bitmap img_temp = new Bitmap(Resolution[0], Resolution[1], System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                System.Drawing.Bitmap convertedImg = new Bitmap(Resolution[0], Resolution[1], System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                System.Drawing.Bitmap line = new Bitmap(Resolution[0], Resolution[1], System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                line.MakeTransparent();

                // Output files sit next to the CSV with its extension removed.
                String save_fileName_avi_Line = System.IO.Path.ChangeExtension(background_name, null) + "_LV_HM.avi";
                String save_fileName_avi_Line2 = System.IO.Path.ChangeExtension(background_name, null) + "_LV_Line.avi";
               
                CvSize s_size = new CvSize(Resolution[0], Resolution[1]);
                // Both writers use the XVID four-character code, 10 frames per second and the full
                // data resolution.
                int fourcc = OpenCvSharp.Cv.FOURCC('X', 'V', 'I', 'D');
                writer = new CvVideoWriter(save_fileName_avi_Line, fourcc, 10, s_size);
                writer2 = new CvVideoWriter(save_fileName_avi_Line2, fourcc, 10, s_size);

                // Three-channel 8-bit images for the composite, the video frame, the heatmap and
                // the line, each initialised from the blank bitmap.
                IplImage convertedImg2 = new IplImage(new CvSize(Resolution[0], Resolution[1]), BitDepth.U8, 3);
                BitmapConverter.CopyFrom(convertedImg2, img_temp);

                IplImage frameImg = new IplImage(new CvSize(Resolution[0], Resolution[1]), BitDepth.U8, 3);
                BitmapConverter.CopyFrom(frameImg, img_temp);

                IplImage HeatmapImg = new IplImage(new CvSize(Resolution[0], Resolution[1]), BitDepth.U8, 3);
                BitmapConverter.CopyFrom(HeatmapImg, img_temp);

                IplImage lineImg = new IplImage(new CvSize(Resolution[0], Resolution[1]), BitDepth.U8, 3);
                BitmapConverter.CopyFrom(lineImg, img_temp);

                float[,] pointvalue_ = new float[Resolution[0], Resolution[1]];
                float[,] pointvalue_2 = new float[Resolution[0], Resolution[1]];
                float[] PointvalueColor_ = new float[Resolution[0] * Resolution[1] * 3];
                float[] Color_a_ = new float[Resolution[0] * Resolution[1]];

                // Heatmap opacity is taken once from the slider and used for every exported frame.
                int alpha_before = (int)(Heatmap_Opacity_slider.Value * 255);

                // In video mode the capture is rewound to 0 ms before the frames are read in
                // order.
                if (Radiobutton_Num == 0) cap.SetCaptureProperty(CaptureProperty.PosMsec, 0);

                progressGrid.Visibility = Visibility.Visible;
                System.Drawing.Bitmap No_material_Map = new Bitmap(Resolution[0], Resolution[1], System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                // In image mode the PNG is converted once to a Bgr24 image and used as the frame
                // for every step.
                if (Radiobutton_Num == 1)
                {
                    frameImg = WriteableBitmapConverter.ToIplImage(new FormatConvertedBitmap(wb2, PixelFormats.Bgr24, null, 0));
                    convertedImg = frameImg.ToBitmap();
                }

                // The body adds 4 and the loop adds 1, so i takes 5, 10, 15, and so on. When i
                // passes MaxTime it is clamped to MaxTime for a final frame. For example, with
                // MaxTime 23 the steps are 5, 10, 15, 20, then 25 is clamped to 23 and the loop
                // ends. When MaxTime is a multiple of 5, the clamp branch never runs.
                for (int i = 1; i <= MaxTime; i++)
                {
                    i = i + 4;
                    // The percentage is i/MaxTime. DoEvents lets the label and bar repaint during
                    // this synchronous loop, and other UI events can also run meanwhile.
                    progressLabel.Content = "Generating Video : " + ((i / MaxTime) * 100).ToString("0") + " %";
                    progress.Value = i;
                    DoEvents();
                    if (i > MaxTime)
                    {
                        i = (int)(MaxTime);

                        if (Radiobutton_Num == 0)
                        {
                            // Frames are read up to the proportional frame. For example, 900
                            // frames over 299 steps at i=20 gives 60. Reading starts at
                            // cap_num_before, which All_Stop left at 0.
                            int length_cap = (int)(i * (MaxFrames / MaxTime));

                            for (int k = (int)cap_num_before; k < length_cap; k++)
                            {
                                if (MaxFrames > cap.PosFrames - 1)
                                {
                                    frameImg = cap.QueryFrame();

                                    convertedImg = frameImg.ToBitmap();
                                }
                            }
                            cap_num_before = length_cap;

                        }

                        if (Heatmap_ViewFlag == true)
                        {
                            // Calc_movie blends the heatmap for samples sliderbefore..i over the
                            // frame. The results are read back from h_make, and the composite
                            // becomes one AVI frame.
                            h_make.Calc_movie(frameImg, HeatmapImg, convertedImg2, alpha_before, pointvalue_, pointvalue_2, PointvalueColor_, Color_a_, GazeXY, Resolution, sliderbefore, i, radius, true, true, true, lut_);

                            convertedImg2 = h_make.convertedImg2;
                            pointvalue_ = h_make.pointvalue;
                            HeatmapImg = h_make.HeatmapImg;

                            writer.WriteFrame(h_make.convertedImg2);
                        }

                        if (Line_ViewFlag == true)
                        {
                            // The final frame draws the line over sliderbefore..i, while regular
                            // steps pass both bounds shifted back by one.
                            l.Calc_movie(Color_a_, PointvalueColor_, pointvalue_2, GazeXY, Resolution, sliderbefore, i, radius,
                            true, pointvalue_, No_material_Map, convertedImg, line, alpha_before);

                            line = l.lineImg2;
                            No_material_Map = l.line_bitmap_movie;

                            // The drawn line bitmap is copied into the OpenCV image that the
                            // writer accepts.
                            BitmapConverter.CopyFrom(lineImg, No_material_Map);

                            writer2.WriteFrame(lineImg);
                        }
                         // The next step continues from this sample.
                         sliderbefore = i;

                    }
                    else
                    {
                        if (Radiobutton_Num == 0)
                        {
                            int length_cap = (int)(i * (MaxFrames / MaxTime));

                            for (int k = (int)cap_num_before; k < length_cap; k++)
                            {
                                if (MaxFrames > cap.PosFrames - 1)
                                {
                                    frameImg = cap.QueryFrame();
                                    convertedImg = frameImg.ToBitmap();
                                }
                            }

                            cap_num_before = length_cap;
                        }

                        if (Heatmap_ViewFlag == true)
                        {
                            h_make.Calc_movie(frameImg, HeatmapImg, convertedImg2, alpha_before, pointvalue_, pointvalue_2, PointvalueColor_, Color_a_, GazeXY, Resolution, sliderbefore, i, radius, true, true, true, lut_);

                            pointvalue_ = h_make.pointvalue;
                            convertedImg2 = h_make.convertedImg2;
                            HeatmapImg = h_make.HeatmapImg;

                            writer.WriteFrame(h_make.convertedImg2);
                        }
                        if (Line_ViewFlag == true)
                        {
                            // Regular steps pass the line range shifted back by one sample.
                            l.Calc_movie(Color_a_, PointvalueColor_, pointvalue_2, GazeXY, Resolution, sliderbefore - 1, i - 1, radius,
                                true, pointvalue_, No_material_Map, convertedImg, line, alpha_before);

                            line = l.lineImg2;
                            No_material_Map = l.line_bitmap_movie;

                            BitmapConverter.CopyFrom(lineImg, No_material_Map);

                            writer2.WriteFrame(lineImg);
                        }

                        sliderbefore = i;
                        
                    }

                }

                // Disposing the writers completes both AVI files.
                writer.Dispose();
                writer2.Dispose();

                progressGrid.Visibility = Visibility.Hidden;

                // Afterwards, the capture returns to the frame for the current slider position and
                // the heatmap is cleared. A fresh zeroed array goes into h_make, and a new blank
                // bmp is shown.
                try
                {
                    int length_cap = (int)(slider.Value * (capture.FrameCount / slider.Maximum));

                    capture.SetCaptureProperty(CaptureProperty.PosFrames, length_cap);

                    image = capture.QueryFrame();

                    cap_num_before = length_cap;

                    WriteableBitmapConverter.ToWriteableBitmap(image, wb2);

                    bmp = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgra32, null);

                    float[,] pointvalue_tt = new float[Resolution[0], Resolution[1]];
                    h_make.pointvalue = pointvalue_tt;
                    slider_before = slider_after;
                    pointvalue_ = pointvalue_tt;

                    image_heatmap.Source = bmp;
                    image_heatmap2.Source = bmp;


                }
                catch (System.Exception) { }


                // Reached only when the export loop finished without throwing.
                System.Windows.MessageBox.Show("Complete!!");

            }
            catch (System.Exception) { if (writer != null) writer.Dispose(); if (writer2 != null) writer2.Dispose(); progressGrid.Visibility = Visibility.Hidden; System.Windows.MessageBox.Show("Error."); }
        }


        /// <summary>
        /// Raises speed by 0.5 up to 10; the label shows, for example, "x1.5".
        /// </summary>
        private void SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            speed = speed + 0.5f;
            if (speed > 10)
            {
                speed = 10;
            }
            SpeedLabel.Text = "x" + speed.ToString("0.0");
        }

        /// <summary>
        /// Resets speed to 1 and rewinds everything through All_Stop.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            speed = 1;
            SpeedLabel.Text = "x" + speed.ToString("0.0");
            All_Stop();


        }

        /// <summary>
        /// Takes the radius on release. All_Stop then rebuilds the lookup table at this radius and
        /// clears the accumulated overlays, so one heatmap never mixes two radii.
        /// </summary>
        private void slider_PreviewMouseLeftButtonUp_Heatmap_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            radius = (int)Heatmap_Radius_slider.Value;
            All_Stop();
        }

        private void slider_PreviewMouseLeftButtonDown_Heatmap_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            heatmap_slider_before = Heatmap_Radius_slider.Value;
        }

        private void slider_PreviewMouseLeftButtonUp_Heatmap_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Applies heatmap opacity live to both heatmap images, and stores it as 0..255 in alpha;
        /// for example, 0.8 gives 204.
        /// </summary>
        private void slider_PreviewMouseMove_Heatmap_Opacity(object sender, System.Windows.Input.MouseEventArgs e)
        {
            image_heatmap.Opacity = Heatmap_Opacity_slider.Value;
            image_heatmap2.Opacity = Heatmap_Opacity_slider.Value;
            alpha = (int)(Heatmap_Opacity_slider.Value * 255);
        }

        private void slider_PreviewMouseLeftButtonDown_Heatmap_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            heatmap_slider_before = Heatmap_Opacity_slider.Value;
        }


        private void slider_PreviewMouseLeftButtonUp_Gaze_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void slider_PreviewMouseLeftButtonDown_Gaze_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }




        private void slider_PreviewMouseLeftButtonUp_Gaze_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Applies gaze-plot opacity live to both gaze-plot images.
        /// </summary>
        private void slider_PreviewMouseMove_Gaze_Opacity(object sender, System.Windows.Input.MouseEventArgs e)
        {
            image_gazeplot.Opacity = Gazeplot_Opacity_slider.Value;
            image_gazeplot2.Opacity = Gazeplot_Opacity_slider.Value;
        }

        private void slider_PreviewMouseLeftButtonDown_Gaze_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            heatmap_slider_before = Gazeplot_Opacity_slider.Value;
        }

        private void slider_PreviewMouseLeftButtonUp_Line_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void slider_PreviewMouseLeftButtonDown_Line_Radius(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }



        private void slider_PreviewMouseLeftButtonUp_Line_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Applies line opacity live to both line images.
        /// </summary>
        private void slider_PreviewMouseMove_Line_Opacity(object sender, System.Windows.Input.MouseEventArgs e)
        {
            image_line.Opacity = PollyLine_Opacity_slider.Value;
            image_line2.Opacity = PollyLine_Opacity_slider.Value;
        }

        private void slider_PreviewMouseLeftButtonDown_Line_Opacity(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Mutes by setting volume 0 on the current stream and swapping the on/off icons.
        /// Volume_flag carries the setting to streams created later.
        /// </summary>
        private void VolumeButton_Click(object sender, RoutedEventArgs e)
        {
            VolumeButtonOFF.Visibility = System.Windows.Visibility.Visible;
            VolumeButtonON.Visibility = System.Windows.Visibility.Hidden;
            Volume_flag = false;
            Bass.BASS_ChannelSetAttribute(handle, BASSAttribute.BASS_ATTRIB_VOL, Volume_flag ? 1f : 0f);
        }

        /// <summary>
        /// Unmutes by restoring volume 1 on the current stream.
        /// </summary>
        private void VolumeButtonOFF_Click(object sender, RoutedEventArgs e)
        {
            VolumeButtonOFF.Visibility = System.Windows.Visibility.Hidden;
            VolumeButtonON.Visibility = System.Windows.Visibility.Visible;
            Volume_flag = true;
            Bass.BASS_ChannelSetAttribute(handle, BASSAttribute.BASS_ATTRIB_VOL, Volume_flag ? 1f : 0f);
        }

        /// <summary>
        /// Lowers speed by 0.5, but not below 1.
        /// </summary>
        private void speed_downButton_Click(object sender, RoutedEventArgs e)
        {
            speed = speed - 0.5f;
            if (speed < 1)
            {
                speed = 1;
            }
            SpeedLabel.Text = "x" + speed.ToString("0.0");
        }

        /// <summary>
        /// Runs queued dispatcher work without leaving the calling method. A nested frame is pushed
        /// and ended by a callback at Background priority, which runs after input and render work
        /// of higher priority. This lets the export loop repaint its progress.
        /// </summary>
        private void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperationCallback d = delegate (object obj) { ((DispatcherFrame)obj).Continue = false; return null; };
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, d, frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Switches to video mode. All_Stop rewinds the capture and shows its first frame in wb2;
        /// errors, for example before any load, are ignored.
        /// </summary>
        private void RadioMovie_Checked(object sender, RoutedEventArgs e)
        {
            Radiobutton_Num = 0;
            try
            {
                All_Stop();
                image1.Source = wb2;
                image12.Source = wb2;
            }
            catch (Exception) { }

        }
        /// <summary>
        /// Switches to image mode and shows wb2 after a rewind.
        /// </summary>
        private void RadioImage_Checked(object sender, RoutedEventArgs e)
        {
            Radiobutton_Num = 1;
            try
            {
                All_Stop();
                image1.Source = wb2;
                image12.Source = wb2;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Switches to the blank panel after a rewind.
        /// </summary>
        private void RadioNone_Checked(object sender, RoutedEventArgs e)
        {
            Radiobutton_Num = 2;

            try
            {
                All_Stop();


                image1.Source = none_bitmap;
                image12.Source = none_bitmap;
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Returns everything to the start. The slider goes to 0, the audio is stopped and set to 0
        /// s, and any running timer, forward or reverse, is stopped and discarded. The video is
        /// rewound to frame 0 and shown, the lookup table is rebuilt for the current radius, blank
        /// overlays are installed and a zeroed accumulation array is shared with h_make. Load,
        /// radius change, background switch, Stop and export all rely on it.
        /// </summary>
        private void All_Stop()
        {

            // The slider is reset first so the frame computation below uses position 0.
            slider.Value = 0;
            // Audio is stopped and sought to 0 s in every mode.
            Bass.BASS_ChannelStop(handle);
            long pos = Bass.BASS_ChannelSeconds2Bytes(handle, 0);
            Bass.BASS_ChannelSetPosition(handle, pos);

            // Whichever timer is running is stopped and released, and both playback flags are
            // cleared.
            if (timer != null)
            {
                reverse_flag = false;
                start_flag = false;
                timer.Stop();
                timer = null;
            }

            // The video rewind is attempted in every mode; when no capture is open, the exception
            // is ignored.
            try
            {

                {
                    cap_num = (int)(slider.Value * (capture.FrameCount / slider.Maximum));
                    capture.SetCaptureProperty(CaptureProperty.PosFrames, 0);

                    image = capture.QueryFrame();
                    if (image != null) WriteableBitmapConverter.ToWriteableBitmap(image, wb2);

                    cap_num_before = cap_num;

                }
            }
            catch (System.Exception) { }


            StartButton.Visibility = System.Windows.Visibility.Visible;
            StopButton.Visibility = System.Windows.Visibility.Hidden;

            slider_text.Text = "00.00" + '/' + maxTime.ToString("00.00");
            slider.Value = 0;
            slider_after = (int)slider.Value;
            // Rebuilding the lookup table here is what makes a new radius take effect.
            lut = new int[radius * 2 + 1, radius * 2 + 1];
            lut = h_make.LookupTable(lut, radius);

            // New blank heatmap, line and gaze-plot bitmaps at the data resolution.
            bmp = new WriteableBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Bgra32, null);
            line_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d, PixelFormats.Pbgra32);
            gazeplot_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96d, 96d ,PixelFormats.Pbgra32);

            // The same zeroed array goes to h_make and to this window, so the next Calc starts
            // from zero. slider_before then equals slider_after at 0.
            float[,] temps = new float[Resolution[0], Resolution[1]];
            h_make.pointvalue = temps;
            slider_before = slider_after;
            pointvalue = temps;
            if (Heatmap_ViewFlag)
            {
                image_heatmap.Source = bmp;
                image_heatmap2.Source = bmp;
            }
            if (Line_ViewFlag)
            {
                image_line.Source = line_bitmap;
                image_line2.Source = line_bitmap;
            }
            if (Gazeplot_ViewFlag)
            {
                image_gazeplot.Source = gazeplot_bitmap;
                image_gazeplot2.Source = gazeplot_bitmap;
            }
        }

        /// <summary>
        /// Stops the audio channel when the window closes; errors are ignored.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Bass.BASS_ChannelStop(handle);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Opens the help window without blocking the viewer.
        /// </summary>
        private void Help_button_Click(object sender, RoutedEventArgs e)
        {
            HelpWindow window = new HelpWindow();
            window.Show();
        }
    }
}
