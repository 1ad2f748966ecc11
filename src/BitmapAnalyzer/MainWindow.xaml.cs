/*
 * Loads a BMP file chosen from a dialog or dropped on the window and shows its file and info
 * header fields, a zoomable, scrollable view of the image, the colour under the mouse and, for
 * images of 8 bits or fewer, a clickable palette grid. The loaded Bitmap in bmpObj is the shared
 * state: each view is rebuilt from its header fields and its bmpData bytes. OpenBmpFile fixes the
 * call order, because SetBmpImg must create img before SetScrollBar reads its size. Palette edits
 * and bit-depth conversions change or replace bmpObj, and the image is then rebuilt from its
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace BitmapAnalyzer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The loaded bitmap, assigned only after a file has both parsed and decoded. A failed open
        /// leaves the previous one in place.
        /// </summary>
        private Bitmap bmpObj;
        /// <summary>
        /// Rebuilt from bmpObj.bmpData on every SetBmpImg call, so the view follows any change
        /// written into those bytes.
        /// </summary>
        private BitmapImage bmpImg;
        /// <summary>
        /// The Image on the canvas. SetBmpImg replaces it at native size and position, so callers
        /// that keep a zoom or scroll must apply it again afterwards.
        /// </summary>
        private Image img;
        /// <summary>
        /// Maps palette index to its swatch. The mouse handlers find the index of the clicked
        /// swatch by scanning for the sender here.
        /// </summary>
        private Dictionary<int, Rectangle> dict = new Dictionary<int, Rectangle>();
        /// <summary>
        /// Read as the new palette colour after the palette dialog closes. Nothing in this class
        /// assigns them, and the dialog is given this window. Until they are set they are 0, which
        /// gives black.
        /// </summary>
        public byte m_r;
        public byte m_g;
        public byte m_b;

        public MainWindow()
        {
            InitializeComponent();
            // No file is loaded yet, so the palette area starts hidden.
            DrawPltWin(false);
        }

        /// <summary>
        /// Shows or hides the palette group and all its readouts together. Hidden keeps their
        /// layout space, so the rest of the window does not shift.
        /// </summary>
        private void DrawPltWin(bool flg)
        {
            if (flg == true)
            {
                gb_plt.Visibility = Visibility.Visible;
                txt_plt_R_tx.Visibility = Visibility.Visible;
                txt_plt_R.Visibility = Visibility.Visible;
                txt_plt_R_16.Visibility = Visibility.Visible;
                txt_plt_G_tx.Visibility = Visibility.Visible;
                txt_plt_G.Visibility = Visibility.Visible;
                txt_plt_G_16.Visibility = Visibility.Visible;
                txt_plt_B_tx.Visibility = Visibility.Visible;
                txt_plt_B.Visibility = Visibility.Visible;
                txt_plt_B_16.Visibility = Visibility.Visible;
                txt_plt_idx_tx.Visibility = Visibility.Visible;
                txt_plt_idx.Visibility = Visibility.Visible;
                txt_plt_idx_16.Visibility = Visibility.Visible;
            }
            else
            {
                gb_plt.Visibility = Visibility.Hidden;
                txt_plt_R_tx.Visibility = Visibility.Hidden;
                txt_plt_R.Visibility = Visibility.Hidden;
                txt_plt_R_16.Visibility = Visibility.Hidden;
                txt_plt_G_tx.Visibility = Visibility.Hidden;
                txt_plt_G.Visibility = Visibility.Hidden;
                txt_plt_G_16.Visibility = Visibility.Hidden;
                txt_plt_B_tx.Visibility = Visibility.Hidden;
                txt_plt_B.Visibility = Visibility.Hidden;
                txt_plt_B_16.Visibility = Visibility.Hidden;
                txt_plt_idx_tx.Visibility = Visibility.Hidden;
                txt_plt_idx.Visibility = Visibility.Hidden;
                txt_plt_idx_16.Visibility = Visibility.Hidden;
            }
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.FileName = ""; // デフォルトのファイル名
            ofd.DefaultExt = ".bmp"; // デフォルトの拡張子
            ofd.Filter = "bitmap files(*.bmp)|*.bmp"; // ファイルフィルタ

            // ShowDialog returns a nullable bool, and only true means the user confirmed a file.
            Nullable<bool> result = ofd.ShowDialog();

            if (result == true)
            {
                OpenBmpFile(ofd.FileName);
            }
        }

        /// <summary>
        /// The file is parsed and then trial-decoded before any window state changes, so input that
        /// WPF cannot render leaves the current file and its views as they were.
        /// </summary>
        private void OpenBmpFile(string bmpPath)
        {
            Bitmap newBmpObj;
            try
            {
                newBmpObj = new Bitmap(bmpPath);
                // The decoder is discarded. Building it only serves to throw on bytes that
                // BitmapImage could not load later.
                new BmpBitmapDecoder(new MemoryStream(newBmpObj.bmpData), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "BitmapAnalyzer");
                return;
            }

            // Enableにする
            mi_convert.IsEnabled = true;
            mi_save.IsEnabled = true;
            ClearText();

            // Resets the colour sample swatch from the XAML, because the old pixel colour belongs
            // to the previous file.
            rect.Fill = new SolidColorBrush(Colors.White);

            // タイトルにファイル名を設定
            this.win.Title = "BitmapAnalyzer (" + bmpPath + ")";
            // BitmapObjを生成
            bmpObj = newBmpObj;
            // Only depths up to 8 bits have a palette to show.
            if (bmpObj.biBitCount <= 8)
            {
                DrawPltWin(true);
            }
            else
            {
                DrawPltWin(false);
            }
            SetBmpText();
            SetBmpImg();
            SetScrollBar();
            // If the slider was not already at 0, this raises slider_ValueChanged, which resets
            // the offsets and applies x1 zoom to the new img.
            slider.Value = 0;
            slider.Visibility = Visibility.Visible;
            CreatePalette();
        }

        private void ClearText()
        {
            txt_plt_R.Text = "";
            txt_plt_R_16.Text = "";
            txt_plt_G.Text = "";
            txt_plt_G_16.Text = "";
            txt_plt_B.Text = "";
            txt_plt_B_16.Text = "";
            txt_plt_idx.Text = "";
            txt_plt_idx_16.Text = "";

            txt_R.Text = "";
            txt_G.Text = "";
            txt_B.Text = "";
            txt_idx.Text = "";
        }

        /// <summary>
        /// Opens the colour dialog for the clicked entry and writes m_r, m_g and m_b into the
        /// palette. It then rebuilds the image from bmpData and restores the current zoom and
        /// scroll offsets, because SetBmpImg returns img at x1 and position 0.
        /// </summary>
        public void PltCol_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            byte r, g, b;
            // This local rect shadows the colour sample field of the same name.
            Rectangle rect = (Rectangle)sender;
            foreach (int i in dict.Keys)
            {
                if (rect == dict[i])
                {
                    bmpObj.GetPltCol(i, out r, out g, out b);
                    PaletteColorSettingWindow win = new PaletteColorSettingWindow(this, i, r, g, b);
                    win.Owner = this;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    win.ShowInTaskbar = false;
                    win.ShowDialog();
                    bmpObj.SetPltCol(i, m_r, m_g, m_b);
                    rect.Fill = new SolidColorBrush(Color.FromRgb(m_r, m_g, m_b));
                    SetBmpImg();
                    int ratio = GetRatio();
                    img.Width = bmpObj.biWidth * ratio;
                    img.Height = Math.Abs(bmpObj.biHeight) * ratio;
                    Canvas.SetTop(img, -scrollV.Value);
                    Canvas.SetLeft(img, -scrollH.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the hovered entry in decimal and hex. Convert.ToString with base 16 gives
        /// lowercase digits without padding, so 10 shows as "(0xa)".
        /// </summary>
        public void PltCol_MouseMove(object sender, MouseEventArgs e)
        {
            byte r, g, b;
            Rectangle rect = (Rectangle)sender;
            foreach (int i in dict.Keys)
            {
                if (rect == dict[i])
                {
                    bmpObj.GetPltCol(i, out r, out g, out b);
                    txt_plt_R.Text = "" + r;
                    txt_plt_G.Text = "" + g;
                    txt_plt_B.Text = "" + b;
                    txt_plt_idx.Text = "" + i;
                    txt_plt_R_16.Text = "(0x" + Convert.ToString(r, 16) + ")";
                    txt_plt_G_16.Text = "(0x" + Convert.ToString(g, 16) + ")";
                    txt_plt_B_16.Text = "(0x" + Convert.ToString(b, 16) + ")";
                    txt_plt_idx_16.Text = "(0x" + Convert.ToString(i, 16) + ")";
                    break;
                }
            }
        }

        /// <summary>
        /// Builds 2, 16 or 256 swatches for 1-, 4- or 8-bit images, and none for other depths. They
        /// are 10-pixel squares on a 12-pixel pitch, 16 per row, so index 37 lands at column 5, row
        /// 2, which is left 60, top 24.
        /// </summary>
        private void CreatePalette()
        {
            // Drops the previous file's swatches and their handlers before the new palette is
            // added.
            dict.Clear();
            canvas_palette.Children.Clear();
            int LOOP = 0;
            if (bmpObj.biBitCount == 1)
            {
                LOOP = 2;
            }
            else if (bmpObj.biBitCount == 4)
            {
                LOOP = 16;
            }
            else if (bmpObj.biBitCount == 8)
            {
                LOOP = 256;
            }
            for (int i = 0; i < LOOP; i++)
            {
                Rectangle rect = new Rectangle();
                rect.Width = 10;
                rect.Height = 10;
                byte r, g, b;
                bmpObj.GetPltCol(i, out r, out g, out b);
                rect.Fill = new SolidColorBrush(Color.FromRgb(r, g, b));
                rect.Stroke = new SolidColorBrush(Colors.Black);
                rect.MouseMove += new MouseEventHandler(PltCol_MouseMove);
                rect.MouseLeftButtonUp += new MouseButtonEventHandler(PltCol_MouseLeftButtonUp);
                dict.Add(i, rect);
                canvas_palette.Children.Add(dict[i]);
                Canvas.SetLeft(dict[i], ((i % 16) * 12));
                Canvas.SetTop(dict[i], (i / 16) * 12);
            }
        }

        /// <summary>
        /// Each maximum is how far img overhangs the canvas, or 0 when it fits. For example, a
        /// 100-row image at x8 is 800 high, which on a 400-high canvas gives a maximum of 400. This
        /// relies on the caller having already set img's zoomed size.
        /// </summary>
        private void SetScrollBar()
        {
            scrollV.Value = 0;
            scrollH.Value = 0;
            double ratio = GetRatio();
            if (canvas.Height < img.Height)
            {
                scrollV.Maximum = img.Height - canvas.Height;
            }
            else
            {
                scrollV.Maximum = 0;
            }

            if (canvas.Width < img.Width)
            {
                scrollH.Maximum = img.Width - canvas.Width;
            }
            else
            {
                scrollH.Maximum = 0;
            }
        }

        /// <summary>
        /// With OnLoad, EndInit reads the whole stream at once, so the MemoryStream can be disposed
        /// when the using block ends. BeginInit needs a fresh BitmapImage, which SetBmpImg
        /// provides.
        /// </summary>
        public void SetBmpStreamFromByte()
        {
            using (MemoryStream sr = new MemoryStream(bmpObj.bmpData))
            {
                sr.Seek(0, SeekOrigin.Begin);
                bmpImg.BeginInit();
                bmpImg.StreamSource = sr;
                bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                bmpImg.EndInit();
            }
        }

        /// <summary>
        /// A negative biHeight marks a top-down BMP, so the absolute value is the row count.
        /// Nearest-neighbour scaling keeps zoomed pixels as sharp blocks.
        /// </summary>
        private void SetBmpImg()
        {
            bmpImg = new BitmapImage();
            SetBmpStreamFromByte();

            // ImageのSourceにbitS
            img = new Image();
            img.Width = bmpObj.biWidth;
            img.Height = Math.Abs(bmpObj.biHeight);
            img.Source = bmpImg;
            img.SnapsToDevicePixels = true;
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            canvas.Children.Clear();
            canvas.Children.Add(img);
        }

        private void SetBmpText()
        {
            // The high byte of bfType is printed first, so a value of 0x4142 shows as "AB".
            this.txt_bfType.Text = "" + Convert.ToChar((bmpObj.bfType >> 8) & 0xff) + Convert.ToChar(bmpObj.bfType & 0xff);
            this.txt_bfSize.Text = "" + bmpObj.bfSize + " byte";
            this.txt_bfReserved1.Text = "" + bmpObj.bfReserved1;
            this.txt_bfReserved2.Text = "" + bmpObj.bfReserved2;
            this.txt_bfOffBits.Text = "" + bmpObj.bfOffBits + " byte";
            this.txt_biSize.Text = "" + bmpObj.biSize + " byte";
            this.txt_biWidth.Text = "" + bmpObj.biWidth + " pixel";
            this.txt_biHeight.Text = "" + bmpObj.biHeight + " pixel";
            this.txt_biPlanes.Text = "" + bmpObj.biPlanes;
            this.txt_biBitCount.Text = "" + bmpObj.biBitCount + " bit";
            // A 40-byte header is the Windows info header. Any other size, such as the smaller
            // core header, lacks these fields, so they show "-" and the group is labelled as a
            // core header.
            this.txt_biCompression.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biComp : "-";
            this.txt_biSizeImage.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biSizeImage + " byte" : "-";
            this.txt_biXPixPerMeter.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biXPixPerMeter + " pixel" : "-";
            this.txt_biYPixPerMeter.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biYPixPerMeter + " pixel" : "-";
            this.txt_biClrUsed.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biClrUsed : "-";
            this.txt_biClrImportant.Text = (bmpObj.biSize == 40) ? "" + bmpObj.biClrImportant : "-";
            this.GB_InfoHeader.Header = (bmpObj.biSize == 40) ? "Info Header" : "Core Header";
        }

        /// <summary>
        /// Q closes the window.
        /// </summary>
        private void Window_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Q)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Rounds the slider to the nearest integer, with halves going up. For 2.4 the loop tests
        /// 0.5, 1.5 and 2.5 and floors the last to 2; for 2.5 it reaches 3.5 and gives 3. Setting
        /// Value re-enters this handler with an integer, which is left unchanged, so no further
        /// change is raised.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double value = 0.5;
            while (true)
            {
                if (slider.Value < value)
                {
                    slider.Value = Math.Floor(value);
                    break;
                }
                value += 1;
            }

            if (img != null)
            {
                Canvas.SetTop(img, 0);
                Canvas.SetLeft(img, 0);
                this.scrollV.Value = 0;
                this.scrollH.Value = 0;
                SetZoom();

            }
        }

        /// <summary>
        /// Maps slider steps 0 to 4 onto zoom factors 1, 2, 4, 8 and 16, and updates the zoom label
        /// as a side effect. Any other value returns 1 and leaves the label unchanged.
        /// </summary>
        private int GetRatio()
        {
            if (slider.Value == 0)
            {
                txt_Zoom.Text = "x1";
                return 1;
            }
            else if (slider.Value == 1)
            {
                txt_Zoom.Text = "x2";
                return 2;
            }
            else if (slider.Value == 2)
            {
                txt_Zoom.Text = "x4";
                return 4;
            }
            else if (slider.Value == 3)
            {
                txt_Zoom.Text = "x8";
                return 8;
            }
            else if (slider.Value == 4)
            {
                txt_Zoom.Text = "x16";
                return 16;
            }
            return 1;
        }

        /// <summary>
        /// Resizes img to the zoom factor and then recomputes the scroll ranges for the new size.
        /// </summary>
        private void SetZoom()
        {
            int ratio = GetRatio();
            img.Width = bmpObj.biWidth * ratio;
            img.Height = Math.Abs(bmpObj.biHeight) * ratio;
            SetScrollBar();
        }

        /// <summary>
        /// Snaps the offset to the nearest multiple of SmallChange, which must be positive for the
        /// loop to end. With a step of 10, the value 27 is tested against 5, 15, 25 and 35, giving
        /// 30.
        /// </summary>
        private void scrollV_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double step = scrollV.SmallChange;
            double value = step / 2.0;
            while (true)
            {
                if (scrollV.Value < value)
                {
                    scrollV.Value = (int)(value / step) * step;
                    break;
                }
                value += step;
            }
            // A negative top moves the image up, showing the rows below.
            Canvas.SetTop(img, -scrollV.Value);
        }

        private void scrollH_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double step = scrollH.SmallChange;
            double value = step / 2.0;
            while (true)
            {
                if (scrollH.Value < value)
                {
                    scrollH.Value = (int)(value / step) * step;
                    break;
                }
                value += step;
            }
            Canvas.SetLeft(img, -scrollH.Value);
        }

        /// <summary>
        /// Converts the canvas position to an image pixel by dividing both the pointer position and
        /// the scroll offset by the zoom factor. At x4, a pointer at X 37 with scrollH 100 gives 9
        /// + 25 = 34.
        /// </summary>
        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePoint = e.GetPosition(canvas);
            int x = (int)(mousePoint.X / GetRatio());
            int y = (int)(mousePoint.Y / GetRatio());
            x += (int)(scrollH.Value / GetRatio());
            y += (int)(scrollV.Value / GetRatio());
            this.dbg_mousepos.Text = " (" + x + ", " + y + ")";

            // Positions beyond the image's width or height, possible when the image is smaller
            // than the canvas, are ignored.
            if (img != null && (x < bmpObj.biWidth) && (y < Math.Abs(bmpObj.biHeight)))
            {
                byte r, g, b;
                bmpObj.GetCol(x, y, out r, out g, out b);
                rect.Fill = new SolidColorBrush(Color.FromRgb(r, g, b));
                txt_R.Text = r + " (0x" + Convert.ToString(r, 16) + ")";
                txt_G.Text = g + " (0x" + Convert.ToString(g, 16) + ")";
                txt_B.Text = b + " (0x" + Convert.ToString(b, 16) + ")";
                // Only palette images have a colour index for the pixel.
                if (bmpObj.biBitCount <= 8)
                {
                    int idx = bmpObj.GetPltIdx(x, y);
                    txt_idx.Text = idx + " (0x" + Convert.ToString(idx, 16) + ")";
                }
                else
                {
                    txt_idx.Text = "-";
                }
            }
        }

        private void mi_to1bit_Click(object sender, RoutedEventArgs e)
        {
            SaveNewBmp(1);
        }

        private void mt_to4bit_Click(object sender, RoutedEventArgs e)
        {
            SaveNewBmp(4);
        }

        private void mt_to8bit_Click(object sender, RoutedEventArgs e)
        {
            SaveNewBmp(8);
        }

        private void mt_to24bit_Click(object sender, RoutedEventArgs e)
        {
            SaveNewBmp(24);
        }

        private void mt_to32bit_Click(object sender, RoutedEventArgs e)
        {
            SaveNewBmp(32);
        }

        /// <summary>
        /// Copies every pixel's colour into a new Bitmap of the requested depth. Passing biHeight
        /// with its sign keeps the row order. Cancelling the save discards the result. After
        /// saving, the file is reopened so the window shows the converted data.
        /// </summary>
        private void SaveNewBmp(int bitCount)
        {
            Bitmap newBmp = new Bitmap(bmpObj.biWidth, bmpObj.biHeight, bitCount);

            for (int row = 0; row < Math.Abs(bmpObj.biHeight); row++)
            {
                for (int col = 0; col < bmpObj.biWidth; col++)
                {
                    byte r, g, b;
                    bmpObj.GetCol(col, row, out r, out g, out b);
                    newBmp.SetCol(col, row, r, g, b);
                }
            }

            Microsoft.Win32.SaveFileDialog saver = new Microsoft.Win32.SaveFileDialog();
            saver.FileName = bmpObj.bmpPath;
            saver.Filter = "bitmap files(*.bmp)|*.bmp";
            Nullable<bool> result = saver.ShowDialog();
            if (result == true)
            {
                SaveBmpFile(saver.FileName, newBmp.bmpData);
                OpenBmpFile(saver.FileName);
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, truncating it before writing.
        /// </summary>
        private void SaveBmpFile(string path, byte[] data)
        {
            using (Stream stream = File.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                using (BinaryWriter sw = new BinaryWriter(stream))
                {
                    sw.Write(data, 0, data.Length);
                }
            }
        }

        private void win_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is opened, and drops that are not file drops give null
            // and are ignored.
            string[] str = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (str != null && str.Length > 0)
            {
                OpenBmpFile(str[0]);
            }
        }

        private void canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel up gives a positive Delta, which lowers the value and scrolls up. The
            // scrollbar keeps Value within its range, and scrollV_ValueChanged then snaps it.
            this.scrollV.Value -= e.Delta;
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Saves the current bytes unchanged, including any palette edits made since opening.
        /// </summary>
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saver = new Microsoft.Win32.SaveFileDialog();
            saver.FileName = bmpObj.bmpPath;
            saver.Filter = "bitmap files(*.bmp)|*.bmp";
            Nullable<bool> result = saver.ShowDialog();
            if (result == true)
            {
                SaveBmpFile(saver.FileName, bmpObj.bmpData);
            }
        }
    }
}
