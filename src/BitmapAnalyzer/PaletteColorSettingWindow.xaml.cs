/*
 * Edits one palette entry's RGB value. The constructor copies the starting color into the owner's
 * m_r/m_g/m_b fields and the three text boxes. Each box's text-change handler keeps its text to
 * digits from 0 to 255 and refreshes the preview rectangle. The second button or the Enter key
 * writes the box values back to the owner before closing; the first button closes without writing,
 * so the owner keeps the starting color.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace BitmapAnalyzer
{
    /// <summary>
    /// PaletteColorSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PaletteColorSettingWindow : Window
    {
        MainWindow mw;

        public PaletteColorSettingWindow( MainWindow _mw, int idx, byte r, byte g, byte b )
        {
            InitializeComponent();

            mw = _mw;

            mw.m_r = r;
            mw.m_g = g;
            mw.m_b = b;

            // For idx 26 the title reads "ColorIdx: 26 (0x1a)", since Convert.ToString with base
            // 16 gives lowercase hex.
            win_pltSet.Title = "ColorIdx: " + idx.ToString() + " (0x" + Convert.ToString( idx, 16 ) + ")";
            tb_pltColSet_R.Text = r.ToString();
            tb_pltColSet_G.Text = g.ToString();
            tb_pltColSet_B.Text = b.ToString();
            rect_pltSet.Fill = new SolidColorBrush( Color.FromRgb( r, g, b ) );
        }

        private void tb_pltColSet_R_TextChanged( object sender, TextChangedEventArgs e )
        {
            // 0~255の間しか受け付けない
            CheckTextBoxInput( sender );
        }

        private void tb_pltColSet_G_TextChanged( object sender, TextChangedEventArgs e )
        {
            // 0~255の間しか受け付けない
            CheckTextBoxInput( sender );
        }

        private void tb_pltColSet_B_TextChanged( object sender, TextChangedEventArgs e )
        {
            // 0~255の間しか受け付けない
            CheckTextBoxInput( sender );
        }

        private void CheckTextBoxInput( object sender )
        {
            TextBox tb = (TextBox)sender;

            // 数値以外が入力された場合は削除
            tb.Text = Regex.Replace( tb.Text, @"[^0-9]", "" );

            short n;
            // Only digits remain, so n is never negative. "300" becomes "255", while "99999"
            // overflows Int16, fails the parse and falls to the else branch, as empty text does.
            if ( Int16.TryParse( tb.Text, out n ) )
            {
                // 255以上は強制入力
                if ( 255 < n )
                {
                    tb.Text = "255";
                }

                byte r, g, b;
                // The preview changes only when all three boxes parse as bytes.
                if ( byte.TryParse( tb_pltColSet_R.Text, out r )
                        && byte.TryParse( tb_pltColSet_G.Text, out g )
                        && byte.TryParse( tb_pltColSet_B.Text, out b )
                        )
                {
                    rect_pltSet.Fill = new SolidColorBrush( Color.FromRgb( r, g, b ) );
                }
            }
            else
            {
                // 空白の時の対処
                tb.Text = "0";
            }
        }

        private void Button_Click_1( object sender, RoutedEventArgs e )
        {
            Close();
        }

        private void Button_Click_2( object sender, RoutedEventArgs e )
        {
            SetSettingPltCol();
            Close();
        }

        private void SetSettingPltCol()
        {
            // These byte.Parse calls rely on CheckTextBoxInput having kept each box to digits from
            // 0 to 255.
            mw.m_r = byte.Parse( tb_pltColSet_R.Text );
            mw.m_g = byte.Parse( tb_pltColSet_G.Text );
            mw.m_b = byte.Parse( tb_pltColSet_B.Text );
        }

        private void win_pltSet_KeyDown( object sender, KeyEventArgs e )
        {
            // Enter does the same as the second button: it writes the values, then closes.
            if ( e.Key == Key.Enter )
            {
                SetSettingPltCol();
                Close();
            }
        }
    }
}
