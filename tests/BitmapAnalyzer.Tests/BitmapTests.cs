/*
 * Tests the Bitmap class by writing small BMP files to the temp folder with WriteBmp, opening
 * them, and checking the parsed headers, palette lookups and pixel colours. Pixels are compared as
 * R,G,B triples through Col and AssertPixels, with y = 0 as the top row whatever order the file
 * stores rows in. ConvertAsSaveNewBmp copies a bitmap pixel by pixel into a new Bitmap of another
 * bit depth. Several tests write its bmpData to disk and reopen it to check that the bytes form a
 * complete file.
 */
using System;
using System.IO;
using Xunit;

namespace BitmapAnalyzer.Tests
{
    public class BitmapTests
    {
        /// <summary>
        /// Colours are R,G,B triples, the same order Col returns.
        /// </summary>
        static readonly byte[] Red = { 200, 0, 0 };
        static readonly byte[] Blue = { 0, 0, 250 };
        static readonly byte[] Gray = { 90, 90, 90 };

        /// <summary>
        /// Builds a BMP file: palette as B,G,R,0 entries, rows top row first (stored last when h is positive).
        /// </summary>
        static string WriteBmp(int w, int h, int bits, byte[] palette, params byte[][] rowsTopFirst)
        {
            // Row stride in bytes, rounded up to a multiple of 4: 3 pixels at 1 bit give
            // (3+31)/32*4 = 4, and at 24 bits (72+31)/32*4 = 12.
            int line = (w * bits + 31) / 32 * 4;
            // Pixel data starts after the 14 byte file header, the 40 byte info header and the
            // palette; OneBitFile's 8 byte palette gives 62.
            int off = 54 + palette.Length;
            var stream = new MemoryStream();
            var bw = new BinaryWriter(stream);
            bw.Write((byte)'B');
            bw.Write((byte)'M');
            // bfSize is header, palette and one padded line per row, e.g. 62 + 4 * 2 = 70 for
            // OneBitFile.
            bw.Write(off + line * rowsTopFirst.Length);
            bw.Write(0);
            bw.Write(off);
            // Info header: size 40, width, height (its sign gives the row order), one plane, bits
            // per pixel, no compression, image size, two resolution fields, colours used and
            // important colours.
            bw.Write(40);
            bw.Write(w);
            bw.Write(h);
            bw.Write((short)1);
            bw.Write((short)bits);
            bw.Write(0);
            bw.Write(line * rowsTopFirst.Length);
            bw.Write(2835);
            bw.Write(2835);
            // Colours used is the palette entry count, at 4 bytes per entry.
            bw.Write(palette.Length / 4);
            bw.Write(0);
            bw.Write(palette);
            for (int i = 0; i < rowsTopFirst.Length; i++)
            {
                // A positive h stores rows bottom up, so rows are taken in reverse: with two rows,
                // i = 0 writes rowsTopFirst[1].
                byte[] row = rowsTopFirst[h > 0 ? rowsTopFirst.Length - 1 - i : i];
                // Pads each row with zero bytes to the stride; a 9 byte 24 bit row grows to 12.
                Array.Resize(ref row, line);
                bw.Write(row);
            }
            return SaveToTemp(stream.ToArray());
        }

        static string SaveToTemp(byte[] data)
        {
            // A new GUID name keeps files from different calls apart; the files are left in the
            // temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// 1 bit, 3 x 2, bottom up: index 1 (Red) at the top-left and the bottom-right, Blue elsewhere.
        /// </summary>
        static string OneBitFile()
        {
            // Palette entry 0 has blue 250 and entry 1 has red 200. The top row 0x80 sets only the
            // first bit, so pixel 0 is index 1; the bottom row 0x20 sets the third bit, so pixel 2
            // is index 1.
            return WriteBmp(3, 2, 1, new byte[] { 250, 0, 0, 0, 0, 0, 200, 0 }, new byte[] { 0x80 }, new byte[] { 0x20 });
        }

        /// <summary>
        /// Three distinct colours in all: Red, Blue and Gray.
        /// </summary>
        static readonly byte[][][] TrueColorRows =
        {
            new[] { Red, Blue, Gray },
            new[] { Gray, Red, Red },
        };

        /// <summary>
        /// 24 bit, 3 colours a row, rows top row first; a negative h stores them top down.
        /// </summary>
        static string TrueColorFile(int h, byte[][][] rows)
        {
            byte[][] packed = new byte[rows.Length][];
            for (int y = 0; y < rows.Length; y++)
            {
                // Each pixel is written B, G, R, reversing the triple; 3 pixels make 9 bytes
                // before WriteBmp pads them to 12.
                packed[y] = new byte[9];
                for (int x = 0; x < 3; x++)
                {
                    packed[y][3 * x] = rows[y][x][2];
                    packed[y][3 * x + 1] = rows[y][x][1];
                    packed[y][3 * x + 2] = rows[y][x][0];
                }
            }
            return WriteBmp(3, h, 24, new byte[0], packed);
        }

        /// <summary>
        /// What MainWindow.SaveNewBmp does before the file is written.
        /// </summary>
        static Bitmap ConvertAsSaveNewBmp(Bitmap bmpObj, int bitCount)
        {
            Bitmap newBmp = new Bitmap(bmpObj.biWidth, bmpObj.biHeight, bitCount);
            // Height is negative for top-down files, so the loop counts its magnitude while the
            // new bitmap keeps the sign.
            for (int row = 0; row < Math.Abs(bmpObj.biHeight); row++)
            {
                for (int col = 0; col < bmpObj.biWidth; col++)
                {
                    byte r, g, b;
                    // Each colour goes through GetCol and SetCol, so the target stores it in its
                    // own bit depth.
                    bmpObj.GetCol(col, row, out r, out g, out b);
                    newBmp.SetCol(col, row, r, g, b);
                }
            }
            return newBmp;
        }

        static byte[] Col(Bitmap bmp, int x, int y)
        {
            byte r, g, b;
            bmp.GetCol(x, y, out r, out g, out b);
            return new[] { r, g, b };
        }

        static void AssertPixels(byte[][][] rows, Bitmap bmp)
        {
            for (int y = 0; y < rows.Length; y++)
            {
                for (int x = 0; x < rows[y].Length; x++)
                {
                    Assert.Equal(rows[y][x], Col(bmp, x, y));
                }
            }
        }

        [Fact]
        public void OpenReadsTheHeaders()
        {
            string path = OneBitFile();
            Bitmap bmp = new Bitmap(path);

            Assert.Equal(Path.GetFileName(path), bmp.bmpPath);
            // The two signature bytes are expected read with 'B' in the upper byte.
            Assert.Equal(('B' << 8) + 'M', bmp.bfType);
            // 70 = 62 + 2 rows of 4 bytes; biClrUsed is 2 from the 8 byte palette.
            Assert.Equal(70, bmp.bfSize);
            Assert.Equal(62, bmp.bfOffBits);
            Assert.Equal(40, bmp.biSize);
            Assert.Equal(3, bmp.biWidth);
            Assert.Equal(2, bmp.biHeight);
            Assert.Equal(1, bmp.biBitCount);
            Assert.Equal(2, bmp.biClrUsed);
        }

        [Fact]
        public void PixelUnderTheMouseReadsRowZeroAsTheTopRow()
        {
            // the same file with 2 bytes after its rows, counted in bfSize
            byte[] padded = File.ReadAllBytes(OneBitFile());
            // Byte 2 is the low byte of bfSize, so adding 2 makes it 72 and covers the extra
            // bytes.
            Array.Resize(ref padded, padded.Length + 2);
            padded[2] += 2;

            foreach (string path in new[] { OneBitFile(), SaveToTemp(padded) })
            {
                Bitmap bmp = new Bitmap(path);

                // y = 0 is the top row although the file stores it last: top-left and bottom-right
                // are index 1, the rest index 0.
                Assert.Equal(1, bmp.GetPltIdx(0, 0));
                Assert.Equal(0, bmp.GetPltIdx(1, 0));
                Assert.Equal(0, bmp.GetPltIdx(0, 1));
                Assert.Equal(1, bmp.GetPltIdx(2, 1));
                Assert.Equal(Red, Col(bmp, 0, 0));
                Assert.Equal(Blue, Col(bmp, 1, 0));
                Assert.Equal(Red, Col(bmp, 2, 1));
            }
        }

        [Fact]
        public void PaletteEditChangesThePixelsOfThatIndex()
        {
            Bitmap bmp = new Bitmap(OneBitFile());
            byte r, g, b;

            // Changing palette entry 1 recolours every pixel that uses it, here (2,1), and leaves
            // the index 0 pixel (1,1) Blue.
            bmp.SetPltCol(1, 1, 2, 3);
            bmp.GetPltCol(1, out r, out g, out b);
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { r, g, b });
            Assert.Equal(new byte[] { 1, 2, 3 }, Col(bmp, 2, 1));
            Assert.Equal(Blue, Col(bmp, 1, 1));

            // Index 2 lies past the two entry palette; the test expects black.
            bmp.GetPltCol(2, out r, out g, out b);
            Assert.Equal(new byte[] { 0, 0, 0 }, new[] { r, g, b });
        }

        /// <summary>
        /// offBits is 54 plus 4 bytes per palette entry: 2, 16 and 256 entries for 1, 4 and 8 bits.
        /// lineByte is the stride for 3 pixels: 4 up to 8 bits, 12 for 24 and 32 bits. clrUsed is
        /// the number of distinct colours placed, capped at 2 for 1 bit; 24 and 32 bits have no
        /// palette.
        /// </summary>
        [Theory]
        [InlineData(1, 62, 4, 2)]
        [InlineData(4, 118, 4, 3)]
        [InlineData(8, 1078, 4, 3)]
        [InlineData(24, 54, 12, 0)]
        [InlineData(32, 54, 12, 0)]
        public void ConvertKeepsEveryColourThatFits(int bits, int offBits, int lineByte, int clrUsed)
        {
            Bitmap bmp = ConvertAsSaveNewBmp(new Bitmap(TrueColorFile(2, TrueColorRows)), bits);

            Assert.Equal(bits, bmp.biBitCount);
            Assert.Equal(offBits, bmp.bfOffBits);
            Assert.Equal(offBits + lineByte * 2, bmp.bfSize);
            // bmpData holds the whole file, so its length equals bfSize.
            Assert.Equal(bmp.bfSize, bmp.bmpData.Length);
            Assert.Equal(clrUsed, bmp.biClrUsed);
            // Three colours don't fit a 2 entry palette, so 1 bit pixels are checked by the next
            // test instead.
            if (bits > 1)
            {
                AssertPixels(TrueColorRows, bmp);
            }
        }

        [Fact]
        public void ConvertGivesIndexZeroToAColourThatFindsThePaletteFull()
        {
            Bitmap bmp = ConvertAsSaveNewBmp(new Bitmap(TrueColorFile(2, TrueColorRows)), 1);

            // Pixels are set top row first: Red takes index 0 and Blue index 1, and Gray finds
            // both taken, gets index 0 and reads back as Red.
            Assert.Equal(Red, Col(bmp, 0, 0));
            Assert.Equal(Blue, Col(bmp, 1, 0));
            Assert.Equal(0, bmp.GetPltIdx(2, 0));
            Assert.Equal(Red, Col(bmp, 2, 0));
        }

        [Fact]
        public void SetColOnAFileWithALargerHeaderWritesItsPalette()
        {
            // an 8 bit 1 x 1 file turned from a 40 byte into a 108 byte (V4) info header
            byte[] data = File.ReadAllBytes(WriteBmp(1, 1, 8, new byte[] { 90, 90, 90, 0 }, new byte[] { 0 }));
            // The file is 62 bytes. Its first 54 bytes are kept, the palette and pixel data move
            // from 54 to 122 = 14 + 108, and the 68 inserted header bytes stay zero.
            byte[] v4 = new byte[data.Length + 68];
            Array.Copy(data, v4, 54);
            Array.Copy(data, 54, v4, 122, data.Length - 54);
            // The low bytes of bfSize (62 to 130) and bfOffBits (58 to 126) grow by 68, and biSize
            // becomes 108.
            v4[2] += 68;
            v4[10] += 68;
            v4[14] = 108;
            Bitmap bmp = new Bitmap(SaveToTemp(v4));

            // Red reads back only if SetCol finds the palette after the 108 byte header rather
            // than at byte 54.
            bmp.SetCol(0, 0, 200, 0, 0);
            Assert.Equal(Red, Col(bmp, 0, 0));
        }

        [Fact]
        public void SaveWritesAFileThatOpensTheSame()
        {
            Bitmap bmp = ConvertAsSaveNewBmp(new Bitmap(TrueColorFile(2, TrueColorRows)), 4);
            // Writing bmpData out unchanged and reopening it checks that the converted bytes form
            // a complete file.
            Bitmap saved = new Bitmap(SaveToTemp(bmp.bmpData));

            Assert.Equal(bmp.bfSize, saved.bfSize);
            Assert.Equal(bmp.bfOffBits, saved.bfOffBits);
            Assert.Equal(bmp.biHeight, saved.biHeight);
            Assert.Equal(bmp.biClrUsed, saved.biClrUsed);
            AssertPixels(TrueColorRows, saved);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(4)]
        [InlineData(8)]
        [InlineData(24)]
        [InlineData(32)]
        public void ConvertOfATopDownBitmapKeepsEveryRow(int bits)
        {
            // With only two colours even a 1 bit palette holds them, so every depth is checked.
            byte[][][] rows = { new[] { Red, Blue, Blue }, new[] { Blue, Blue, Red } };
            // A height of -2 stores rows top down; both the converted bitmap and its reloaded file
            // must keep the top row at y = 0.
            Bitmap bmp = ConvertAsSaveNewBmp(new Bitmap(TrueColorFile(-2, rows)), bits);

            AssertPixels(rows, bmp);
            AssertPixels(rows, new Bitmap(SaveToTemp(bmp.bmpData)));
        }
    }
}
