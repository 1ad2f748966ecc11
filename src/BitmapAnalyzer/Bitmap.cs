/*
 * Holds a BMP image as one byte array and reads or edits it in place. One constructor loads a
 * whole file into the array; the other builds an empty image with headers and a zero-filled
 * palette and pixel area. Both then call SetBmpData, which copies header fields out of the array
 * into properties. Pixel reads and writes compute a byte address from bfOffBits, the padded row
 * length from GetLineByte and the sign of biHeight, then decode or encode 1-, 4- or 8-bit palette
 * indices or 24/32-bit B,G,R bytes. AddPltCol adds palette colors on demand and writes the updated
 * color counts back into the header bytes.
 */
using System.IO;

namespace BitmapAnalyzer
{
    class Bitmap
    {
        /// <summary>
        /// The file header takes bytes 0-13, so the info header starts at 14 and, at 40 bytes, ends
        /// at 54, where a palette or the pixels begin.
        /// </summary>
        const int FILE_HEADER_SIZE = 14;    //bitmap file header size
        const int INFO_HEADER_SIZE = 40;    //bitmap info header size

        /***** file header info. *****/
        public int bfType { get; set; }                 //2byte for file type.  424D : "BM"
        public int bfSize { get; set; }                 //4byte for file size.  
        public int bfReserved1 { get; set; }            //2byte for reserved1
        public int bfReserved2 { get; set; }            //2byte for reserved2
        /// <summary>
        /// Every pixel address is computed from this offset, so pixel data is located through it
        /// and not by assuming it follows the headers.
        /// </summary>
        public int bfOffBits { get; set; }              //4byte for offset for no0 idx of bitmap data.

        /***** bitmap info. header *****/
        public int biSize { get; set; }                 //4byte for info. header size
        public int biWidth { get; set; }                //4byte for bitmap width.
        /// <summary>
        /// Each pixel method branches on this sign: positive maps row y to stored line
        /// biHeight-1-y, negative maps it to line y.
        /// </summary>
        public int biHeight { get; set; }               //4byte for bitmap height. positive --> bottom up, negative --> top down
        public int biPlanes { get; set; }               //2byte for number of planes.
        // 1 bit → 2 色ビットマップ
        //(m) (2^1 = 2) セルの色はパレットの 1 番のエントリによって定義さる
        //(z ) 1 byte に 8 ピクセルのデータ、ウィンドウズの場合、デザイン的に8の倍数を使うのが良い
        // ex :: 72 は 8 * 9
        // 4 bit → 16 色ビットマップ
        //(m) (2^4 = 16) 配列データから、変換してセルに色付け
        //(z ) 1 byte に 2 ピクセルのデータ
        // 8 bit → 256 色ビットマップ
        //(m) (2^8 = 256) パレットを見て色をセルに着色
        //(z ) 1 byte に 1 ピクセルのデータ
        // 24 bit → 1677 万色
        //(m) (2^24 = 1677 万色)
        //(z ) 1 byte は 8 bit で、3 byte のデータで 1 ピクセルの色を表現、3Byte で 1 つの色
        public int biBitCount { get; set; }             //2byte for bit / pixel. 1 --> 2color, 4 --> VGA(16色), 8 --> 256color, 24 --> true color.     
        /// <summary>
        /// Read from the array only when biSize equals 40; otherwise it keeps its previous value.
        /// </summary>
        public int biComp { get; set; }                 //4byte for compression or not. 0 --> BI_RGB(none), 1 --> BI_RLE8, 2 --> BI_RLE4
        public int biSizeImage { get; set; }            //4byte for bitmap size.
        public int biXPixPerMeter { get; set; }         //4byte for X resolution. pixel / meter
        public int biYPixPerMeter { get; set; }         //4byte for Y resolution. pixel / meter
        /// <summary>
        /// AddPltCol treats this as the count of filled palette slots and appends the next new
        /// color at this index.
        /// </summary>
        public int biClrUsed { get; set; }              //4byte for using color index.
        public int biClrImportant { get; set; }         //4byte figure of importance color index, 0 --> all color are important.  

        /// <summary>
        /// Only the file name is kept, because Path.GetFileName strips the directory; bitmaps made
        /// by the width/height constructor leave it null.
        /// </summary>
        public string bmpPath;               //same file name as bmp file.
        /// <summary>
        /// Holds the whole file, headers included; the header properties are copies parsed from it,
        /// and only AddPltCol writes property changes back into it.
        /// </summary>
        public byte[] bmpData;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Bitmap(string path)
        {
            // ReadBmpFile must fill bmpData before SetBmpData parses it, so these two calls cannot
            // be swapped.
            bmpPath = Path.GetFileName(path);
            ReadBmpFile(path);
            SetBmpData();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Bitmap(int w, int h, int bitCount)
        {
            // Padded row length, e.g. w=10 at 24 bits gives 30 bytes rounded up to 32.
            int linebyte = GetLineByte(w, bitCount);
            // Every supported branch below overwrites this value using Math.Abs(h), so a negative
            // (top-down) height still gives a positive size.
            int fsize = 54 + linebyte * h;
            if (bitCount == 1) //m:: 1 bit
            {
                // 62 = 54 header bytes + 2 palette entries of 4 bytes each; bfOffBits is set to 62
                // so the pixels start right after the palette.
                fsize = 62 + linebyte * System.Math.Abs(h);
                bmpData = new byte[fsize];
                WriteBinary4(ref bmpData, 10, 62);
            }
            else if (bitCount == 4) //m:: 4 bit
            {
                // 118 = 54 + 16 palette entries * 4 bytes.
                fsize = 118 + linebyte * System.Math.Abs(h);
                bmpData = new byte[fsize];
                WriteBinary4(ref bmpData, 10, 118);
            }
            else if (bitCount == 8) //m:: 8 bit
            {
                // 1078 = 54 + 256 palette entries * 4 bytes.
                fsize = 1078 + linebyte * System.Math.Abs(h);
                bmpData = new byte[fsize];
                WriteBinary4(ref bmpData, 10, 1078);
            }
            else if (bitCount == 24 || bitCount == 32)
            {
                // 24- and 32-bit images have no palette, so the pixels start right after the 54
                // header bytes.
                fsize = 54 + linebyte * System.Math.Abs(h);
                bmpData = new byte[fsize];
                WriteBinary4(ref bmpData, 10, 54);
            }
            else
            {
                // Any other bit count returns early, leaving bmpData null and every header
                // property zero.
                return;
            }

            // 66 and 77 are ASCII 'B' and 'M', the BMP signature; SetBmpData reads them back as
            // 0x424D.
            WriteBinary1(ref bmpData, 0, 66);
            WriteBinary1(ref bmpData, 1, 77);
            WriteBinary4(ref bmpData, 2, fsize);
            WriteBinary2(ref bmpData, 6, 0);
            WriteBinary2(ref bmpData, 8, 0);
            // Writing 40 here makes SetBmpData read the optional fields and puts the palette at 14
            // + 40 = 54.
            WriteBinary4(ref bmpData, FILE_HEADER_SIZE, INFO_HEADER_SIZE);
            WriteBinary4(ref bmpData, 18, w);
            // Stored with its sign, so a negative h produces a top-down image.
            WriteBinary4(ref bmpData, 22, h);
            WriteBinary2(ref bmpData, 26, 1);
            WriteBinary2(ref bmpData, 28, bitCount);
            // Compression 0 and zero counts; biClrUsed of 0 means AddPltCol fills the palette from
            // index 0 in the order colors are first set.
            WriteBinary4(ref bmpData, 30, 0);
            WriteBinary4(ref bmpData, 34, linebyte * System.Math.Abs(h));
            WriteBinary4(ref bmpData, 38, 0);
            WriteBinary4(ref bmpData, 42, 0);
            WriteBinary4(ref bmpData, 46, 0);
            WriteBinary4(ref bmpData, 50, 0);
            // Parses the bytes just written so the properties match the array.
            SetBmpData();
        }

        /// <summary>
        /// SetBmpData
        /// </summary>
        private void SetBmpData()
        {
            // Combined high byte first, unlike the other fields, so "BM" reads as 0x424D.
            bfType = (bmpData[0] << 8) + bmpData[1];
            bfSize = ReadBinary4(bmpData, 2);
            bfReserved1 = ReadBinary2(bmpData, 6);
            bfReserved2 = ReadBinary2(bmpData, 8);
            bfOffBits = ReadBinary4(bmpData, 10);
            biSize = ReadBinary4(bmpData, FILE_HEADER_SIZE);
            biWidth = ReadBinary4(bmpData, 18);
            biHeight = ReadBinary4(bmpData, 22);
            biPlanes = ReadBinary2(bmpData, 26);
            biBitCount = ReadBinary2(bmpData, 28);
            // Other info header sizes skip these six fields, which then stay zero after
            // construction.
            if (biSize == INFO_HEADER_SIZE)          /* may cause read miss... */
            {
                biComp = ReadBinary4(bmpData, 30);
                biSizeImage = ReadBinary4(bmpData, 34);
                biXPixPerMeter = ReadBinary4(bmpData, 38);
                biYPixPerMeter = ReadBinary4(bmpData, 42);
                biClrUsed = ReadBinary4(bmpData, 46);
                biClrImportant = ReadBinary4(bmpData, 50);
            }
        }

        /// <summary>
        /// SetPltCol
        /// </summary>
        public void SetPltCol(int idx, byte r, byte g, byte b)
        {
            // The palette follows the info header at whatever size biSize gives; each entry is 4
            // bytes in B,G,R order and the fourth byte is not written. Example: idx 3 with biSize
            // 40 writes bytes 66, 67 and 68.
            int pltAdr = FILE_HEADER_SIZE + biSize;

            bmpData[pltAdr + idx * 4] = b;
            bmpData[pltAdr + idx * 4 + 1] = g;
            bmpData[pltAdr + idx * 4 + 2] = r;
        }

        /// <summary>
        /// GetPltCol
        /// </summary>
        public void GetPltCol(int idx, out byte r, out byte g, out byte b)
        {
            r = 0;
            g = 0;
            b = 0;

            // Indices beyond the palette size of a 1-, 4- or 8-bit image return black (0,0,0);
            // other bit counts get no bounds check.
            if (biBitCount == 1)
            {
                if (idx >= 2) return;
            }
            else if (biBitCount == 4)
            {
                if (idx >= 16) return;
            }
            else if (biBitCount == 8)
            {
                if (idx >= 256) return;
            }

            int pltAdr = FILE_HEADER_SIZE + biSize;
            b = bmpData[pltAdr + idx * 4];
            g = bmpData[pltAdr + idx * 4 + 1];
            r = bmpData[pltAdr + idx * 4 + 2];
            return;
        }

        /// <summary>
        /// GetPltIdx
        /// </summary>
        public int GetPltIdx(int x, int y)
        {
            int idx = 0;
            int adr = 0;

            // With a positive height, y=0 lands on the last stored line. Example, 1 bit at x=10:
            // byte x/8=1 of the row, shift 7-2=5, so the leftmost pixel of each byte is its
            // highest bit.
            int linebyte = GetLineByte(biWidth, biBitCount);

            if (biBitCount == 1) //m::(best memo) 8pixel / 1byte
            {
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x / 8;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x / 8;
                }
                
                idx = bmpData[adr];
                idx = (idx >> (7 - x % 8)) & 0x01;
            }
            else if (biBitCount == 4) //m::(better memo) 2pixel / 1byte
            {
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x / 2;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x / 2;
                }
                
                idx = bmpData[adr];
                // Even x is in the high nibble and odd x in the low nibble, the same layout SetCol
                // writes.
                if (x % 2 == 0)
                {
                    idx = idx >> 4;
                }
                else
                {
                    idx = idx & 0x0F;
                }
            }
            else if (biBitCount == 8) //m::(good memo) pixel = byte
            {
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x;
                }
                
                idx = bmpData[adr];
            }

            // Bit counts other than 1, 4 and 8 return 0.
            return idx;
        }

        /// <summary>
        /// GetLineByte
        /// </summary>
        public int GetLineByte(int w, int bitCount)
        {
            // Rounds bits up to whole bytes, then bytes up to a multiple of 4. Example: w=10 at 1
            // bit gives (10+7)/8=2 bytes, padded to 4.
            int lineByte = (w * bitCount + 7) / 8;
            if (lineByte % 4 != 0)
            {
                lineByte = lineByte / 4 + 1;
                lineByte *= 4;
            }

            return lineByte;
        }   

        /// <summary>
        /// AddPltCol
        /// </summary>
        private int AddPltCol(byte r, byte g, byte b)
        {
            byte pR, pG, pB;
            int idx = 0;
            // Linear search of the used entries; on a match, idx holds that entry's position.
            for (idx = 0; idx < biClrUsed; idx++)
            {
                GetPltCol(idx, out pR, out pG, out pB);

                if ((r == pR) && (g == pG) && (b == pB))
                {
                    break;
                }
            }

            // idx equals biClrUsed only when no used entry matched.
            if (idx == biClrUsed)
            {
                int num = 0;

                if (biBitCount == 1)
                {
                    num = 2;
                }
                else if (biBitCount == 4)
                {
                    num = 16;
                }
                else if (biBitCount == 8) //m::number of palette
                {
                    num = 256;
                }

                // With room left, the color goes at idx (the old count); both counts rise and are
                // written to header bytes 46 and 50 so the array agrees with the properties.
                if (biClrUsed < num)
                {
                    biClrUsed += 1;
                    biClrImportant += 1;                     
                    WriteBinary4(ref bmpData, 46, biClrUsed);
                    WriteBinary4(ref bmpData, 50, biClrImportant);
                    SetPltCol(idx, r, g, b);
                }
                else
                {
                    // The palette is full and no entry matches, so the pixel falls back to entry
                    // 0.
                    idx = 0;
                }
            }

            return idx;
        }

        /// <summary>
        /// For 1-, 4- and 8-bit images, every call goes through AddPltCol, so each distinct color
        /// grows the palette until it is full.
        /// </summary>
        public void SetCol(int x, int y, byte r, byte g, byte b)
        {
            int linebyte = GetLineByte(biWidth, biBitCount);
            if (biBitCount == 1) //(m) 2^1=2, index of 2 colors is pallets
            {
                int idx = AddPltCol(r, g, b);
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x / 8;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x / 8;
                }

                // Each branch clears only bit 7-(x%8) of the byte and ORs in the low bit of idx,
                // leaving the other seven pixels untouched.
                if (x % 8 == 0)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0x7F); //0111 1111
                    bmpData[adr] |= (byte)((idx << 7) & 0x80);  //1000 0000
                }
                else if (x % 8 == 1)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xBF); //1011 1111
                    bmpData[adr] |= (byte)((idx << 6) & 0x40);  //0100 0000
                }
                else if (x % 8 == 2)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xDF); //1101 1111 
                    bmpData[adr] |= (byte)((idx << 5) & 0x20);  //0010 0000
                }
                else if (x % 8 == 3)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xEF); //1110 1111
                    bmpData[adr] |= (byte)((idx << 4) & 0x10);  //0001 0000
                }
                else if (x % 8 == 4)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xF7); //1111 0111 
                    bmpData[adr] |= (byte)((idx << 3) & 0x08);  //0000 1000
                }
                else if (x % 8 == 5)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xFB); //1111 1011
                    bmpData[adr] |= (byte)((idx << 2) & 0x04);  //0000 0100
                }
                else if (x % 8 == 6)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xFD); //1111 1101
                    bmpData[adr] |= (byte)((idx << 1) & 0x02);  //0000 0010
                }
                else
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xFE); //1111 1110
                    bmpData[adr] |= (byte)(idx & 0x01);         //0000 0001
                }
            }
            else if (biBitCount == 4) //mm:: 16 pallets
            {
                int idx = AddPltCol(r, g, b);
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x / 2;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x / 2;
                }

                // Even x goes to the high nibble and odd x to the low one; idx is masked to 4 bits
                // so it cannot spill into the neighbouring pixel.
                if (x % 2 == 0)
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0x0F); //0000 mmmm : 0F, F0
                    bmpData[adr] |= (byte)((idx << 4) & 0xF0);  //mmmm 0000
                }
                else
                {
                    bmpData[adr] = (byte)(bmpData[adr] & 0xF0);
                    bmpData[adr] |= (byte)(idx & 0x0F);
                }
            }
            else if (biBitCount == 8)
            {
                int idx = AddPltCol(r, g, b);
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + x;
                }
                
                // One byte per pixel, holding the palette index directly.
                bmpData[adr] = (byte)idx;
            }
            else if (biBitCount == 24)
            {
                int adr;
                if (biHeight > 0)
                {
                    // Three bytes per pixel, stored in B,G,R order at 3*x within the row.
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + 3 * x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + 3 * x;
                }
                
                bmpData[adr] = b;
                bmpData[adr + 1] = g;
                bmpData[adr + 2] = r;
            }
            else if (biBitCount == 32)
            {
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + 4 * x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + 4 * x;
                }

                // Four bytes per pixel; only the first three are written, and the fourth keeps its
                // existing value.
                bmpData[adr] = b;
                bmpData[adr + 1] = g;
                bmpData[adr + 2] = r;
            }
        }

        public void GetCol(int x, int y, out byte r, out byte g, out byte b)
        {
            r = 0;
            g = 0;
            b = 0;

            int linebyte = GetLineByte(biWidth, biBitCount);

            // Palette formats go through GetPltIdx then GetPltCol; other bit counts leave the
            // color black (0,0,0).
            if (biBitCount <= 8)
            {
                int idx = GetPltIdx(x, y);
                GetPltCol(idx, out r, out g, out b);
            }
            else if (biBitCount == 24)
            {
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + 3 * x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + 3 * x;
                }

                b = bmpData[adr];
                g = bmpData[adr + 1];
                r = bmpData[adr + 2];
            }
            else if (biBitCount == 32)
            {
                int adr;
                if (biHeight > 0)
                {
                    adr = bfOffBits + linebyte * (biHeight - 1 - y) + 4 * x;
                }
                else
                {
                    adr = bfOffBits + linebyte * y + 4 * x;
                }

                b = bmpData[adr];
                g = bmpData[adr + 1];
                r = bmpData[adr + 2];
            }
        }

        /// <summary>
        /// The write helpers store values low byte first and drop bits beyond their width, e.g.
        /// WriteBinary2 with 0x12345 writes 0x45 then 0x23.
        /// </summary>
        private void WriteBinary1(ref byte[] data, int idx, int val)
        {
            data[idx] = (byte)(val & 0xFF);
        }

        private void WriteBinary2(ref byte[] data, int idx, int val)
        {
            data[idx] = (byte)(val & 0xFF);
            data[idx + 1] = (byte)((val >> 8) & 0xFF);
        }

        private void WriteBinary4(ref byte[] data, int idx, int val)
        {
            data[idx] = (byte)(val & 0xFF);
            data[idx + 1] = (byte)((val >> 8) & 0xFF);
            data[idx + 2] = (byte)((val >> 16) & 0xFF);
            data[idx + 3] = (byte)((val >> 24) & 0xFF);
        }

        /// <summary>
        /// Low byte first; the result is always between 0 and 65535.
        /// </summary>
        private int ReadBinary2(byte[] data, int idx)
        {
            return data[idx] + (data[idx + 1] << 8);
        }

        /// <summary>
        /// Low byte first; shifting the top byte by 24 can set the sign bit, so a negative height
        /// such as a top-down biHeight reads back as negative.
        /// </summary>
        private int ReadBinary4(byte[] data, int idx)
        {
            return data[idx] + (data[idx + 1] << 8) +
                (data[idx + 2] << 16) + (data[idx + 3] << 24);
        }

        //----------------------------------------------
        // read bitmap file
        //
        //  IN:  bitmap file path
        //--------------------------------------------
        private void ReadBmpFile(string bmpFilePath)
        {
            // FileShare.ReadWrite lets the file stay open elsewhere, including for writing, while
            // it is read.
            using (Stream bmpStrem = File.Open(bmpFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (BinaryReader binRead = new BinaryReader(bmpStrem))
                {
                    // The buffer is sized to the whole stream, so headers, palette and pixels all
                    // land in bmpData.
                    bmpData = new byte[bmpStrem.Length];
                    binRead.Read(bmpData, 0, bmpData.Length);
                }
            }
        }
    }
}
