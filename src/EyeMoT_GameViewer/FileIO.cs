/*
 * Reads text lines from a stream and writes output under a relative log folder. Rows are appended
 * to a CSV named by a caller-given timestamp string, and bitmaps are encoded to BMP or PNG files.
 * The write and save methods create the log folder first and show any exception in a message box
 * instead of throwing, so callers get no failure signal.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

namespace EyeMoT_GameViewer
{
    class FileIO
    {
        /// <summary>
        /// Collects every line up to the end of the stream, and an empty stream gives an empty
        /// list; the using block disposes the caller's reader, so it cannot be reused after this
        /// returns.
        /// </summary>
        public static List<string> FileRead(StreamReader st)
        {
            List<string> temp = new List<string>();
            using (var reader = st)
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    temp.Add(line);
                }
            }
            st.Close();
            return temp;
        }
        /// <summary>
        /// Appends each string unchanged with no separator, so rows must already carry their own
        /// commas and line breaks; repeated calls with the same DateTimeNow extend one file.
        /// </summary>
        public static void FileWrite(List<string> data_set, string DateTimeNow)
        {
            try
            {
                DirectoryUtils.SafeCreateDirectory("log");
                bool append = true;
                using (StreamWriter sw = new StreamWriter("log/" + DateTimeNow + ".csv", append))
                {
                    for (int i = 0; i < data_set.Count; i++)
                    {

                        sw.Write(data_set[i]);
                    }
                    // Clearing the caller's list keeps the next call from writing the same rows
                    // again; if writing throws, this line is skipped and the rows stay in the
                    // list.
                    data_set.Clear();
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
            }
        }
        /// <summary>
        /// Encodes the bitmap as a single-frame BMP at log/fileName, overwriting any file of that
        /// name.
        /// </summary>
        public void SaveImage_bmp(WriteableBitmap bitmap, string fileName)
        {
            try
            {

                DirectoryUtils.SafeCreateDirectory("log");
                using (FileStream stream = new FileStream("log/" + fileName, FileMode.Create, FileAccess.Write))
                {

                    BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            
        }
        public void SaveasImage_bmp(WriteableBitmap bitmap, String fileName)
        {
            try
            {

                DirectoryUtils.SafeCreateDirectory("log");
                using (FileStream stream = new FileStream("log/" + fileName, FileMode.Create, FileAccess.Write))
                {
                    
                    BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        public void SaveImage_png(WriteableBitmap bitmap, String fileName)
        {
            try
            {
                DirectoryUtils.SafeCreateDirectory("log");
                // Unlike the BMP savers, fileName is used as given and is not prefixed with log/.
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        public void SaveasImage_png(WriteableBitmap bitmap, String fileName)
        {
            try
            {
                DirectoryUtils.SafeCreateDirectory("log");
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
    }
}
