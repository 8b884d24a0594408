/*
 * Splits a TrueType Collection into separate single-font .ttf files. Main reads the whole input
 * into a mybuffer and checks offset 0 for the big-endian tag 0x74746366; if the tag is absent, it
 * writes the bytes back out unchanged. Otherwise it reads the font count at offset 8 and gives
 * each font's TTC offset entry to a new mkttf. mkttf sizes an output buffer from that font's table
 * directory and copies the directory. It then runs one mktbr per table, which copies the table
 * data to 4-byte-aligned positions and rewrites that record's offset and checksum.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ttc2ttf
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: ttc2ttf filename");
                Environment.Exit(2);
            }
            //入力ファイルをOpenし、メモリに全部コピー
            Stream st_Input = File.OpenRead(args[0]);
            BinaryReader br_Input = new BinaryReader(st_Input);
            mybuffer mbu_input = new mybuffer((int)st_Input.Length);
            br_Input.Read(mbu_input.bu, 0, (int)st_Input.Length);
            Console.WriteLine(args[0] + "をメモリに読み込み "+ st_Input.Length + "Bytes");

            //出力ファイル名の用意
            String outputbasename = Regex.Replace(args[0],@"^(.*).ttc",@"$1", RegexOptions.IgnoreCase);
            br_Input.Close();

            //TTCタグがなければttfのまま出力
            if (mbu_input.getuint(0x00) != 0x74746366)
            {
                Console.WriteLine("TTCでないと判断");
                Stream st_Output = File.Create(outputbasename + ".ttf");
                Console.WriteLine("OUT:" + outputbasename + ".ttf");
                BinaryWriter bw_Output = new BinaryWriter(st_Output);
                bw_Output.Write(mbu_input.bu, 0, mbu_input.length);
                bw_Output.Close();
                return;
            }
            //フォント数の取得
            uint fontCnt = mbu_input.getuint(0x08);
            Console.WriteLine("TTF: {0:d}files", fontCnt);


            // The TTC header's offset entries start at byte 12, four bytes each, so font 2 reads
            // its table-directory offset from byte 20.
            for (uint c = 0 ; c < fontCnt; c++)
            {
                Console.Write("TTF{0:d} :Start", c);
                mkttf ttf = new mkttf(mbu_input, 12 + 4 * (int)c);
                // Two-digit numbering gives names such as "base-00.ttf" and "base-01.ttf".
                ttf.make(outputbasename + "-" + c.ToString("d2") + ".ttf");
                
            }
        }
    }

    public class mybuffer
    {
        public byte[] bu;
        public int length;
        public mybuffer(int len)
        {
            bu = new byte[len];
            length = len;
        }

        /// <summary>
        /// Big-endian read: bytes 74 74 63 66 give 0x74746366.
        /// </summary>
        public uint getuint(int p)
        {
            uint a = (uint)bu[p] << 24;
            a = a + ((uint)bu[p + 1] << 16);
            a = a + ((uint)bu[p + 2] << 8);
            a = a + bu[p + 3];
            return a;
        }
        public ushort getushort(int p)
        {
            ushort a = (ushort)(bu[p] << 8);
            a = (ushort)(a + bu[p + 1]);
            return a;
        }

        public void write(int start, byte[] src, int sstart, int len)
        {
            Buffer.BlockCopy(src, sstart, bu, start, len);
        }

        /// <summary>
        /// Stores the value big-endian, the mirror of getuint.
        /// </summary>
        public void write(int start, uint src)
        {
            byte[] buf = new byte[4];
            buf[3] = (byte)(src & 0xFF);
            buf[2] = (byte)((src >> 8) & 0xFF);
            buf[1] = (byte)((src >> 16) & 0xFF);
            buf[0] = (byte)((src >> 24) & 0xFF);
            Buffer.BlockCopy(buf, 0, bu, start, 4);
        }
        public void padding(int start, int len)
        {
            for (int p = 0; p < len; p++)
            {
                bu[start + p] = 0x00;
            }
        }
    }

    /// <summary>
    /// Holds the source position of one font's table directory, its table count and the summed
    /// padded size of its tables.
    /// </summary>
    public class headerinfo
    {
        public uint offset;
        public uint tbtolen;
        public UInt16 tbcnt;
        public uint length
        {
            get
            {
                // A 12-byte directory header plus one 16-byte record per table; 10 tables give 172
                // bytes.
                return 12 + (uint)tbcnt * 16;
            }
        }
    }

    public class tableinfo
    {
        public uint offset;
        public uint length;
        public uint reallength
        {
            get
            {
                // Rounds up to a multiple of 4: a length of 13 gives 16, and 16 stays 16.
                return (length + 3) & 0xfffffffc;
            }
        }
    }

    public class mkttf
    {
        private headerinfo hi;
        private mybuffer bu;
        private mybuffer sbu;
        private int hstart;

        public mkttf(mybuffer src,int shstart)
        {
            sbu = src;
            hi = new headerinfo();
            hstart = shstart;
        }

        public void make(String file)
        {
            //複製先ヘッダ情報の取得
            hi.offset = sbu.getuint(hstart);
            //複製先のテーブル数/総テーブルサイズ
            hi.tbcnt = sbu.getushort((int)hi.offset + 0x04);
            // The padded sizes are summed first so the output buffer can be allocated once at its
            // exact final size.
            hi.tbtolen = 0;
            for (uint p = 0; p < hi.tbcnt; p++)
            {
                hi.tbtolen = hi.tbtolen + gettbrinfo(p).reallength;
            }
            //必要なサイズでバッファを作り出す。
            bu = new mybuffer((int)(hi.length + hi.tbtolen));

            //複製先のMAPをコピー
            bu.write(0, sbu.bu, (int)hi.offset, (int)hi.length);

            //各テーブルの更新(MAP以降の情報を先入れする必要あり）
            uint wstart = hi.length;
            // Table data starts right after the copied directory; each mktbr advances wstart, and
            // the value is passed on to the next table.
            for (uint p = 0; p < hi.tbcnt; p++)
            {
                mktbr mtb = new mktbr(sbu, gettbrinfo(p));
                mtb.wstart = wstart;
                bu = mtb.make(bu, (int)p);
                wstart = mtb.wstart;
            }

            //出力

            Stream st_Output = File.Create(file);
            Console.WriteLine("  Compleate  output: " + file);
            BinaryWriter bw_Output = new BinaryWriter(st_Output);
            bw_Output.Write(bu.bu, 0, bu.length);
            bw_Output.Close();
        }

        /// <summary>
        /// The directory records begin 12 bytes past the font's offset, 16 bytes each, with the
        /// table offset at +8 and the length at +12.
        /// </summary>
        private tableinfo gettbrinfo(uint cnt)
        {
            tableinfo ti = new tableinfo();
            ti.length = sbu.getuint((int)hi.offset + 0x0C + 0x0C + (int)cnt * 16);
            ti.offset = sbu.getuint((int)hi.offset + 0x0C + 0x08 + (int)cnt * 16);
            return ti;
        }

    }

    public class mktbr
    {
        private tableinfo ti;
        private mybuffer sbu;
        public uint wstart;
        public mktbr(mybuffer src,tableinfo sti)
        {
            sbu = src;
            ti = sti;//テーブル情報
        }

        /// <summary>
        /// The output directory sits at byte 0, so record cnt has its checksum at 0x10 + cnt*16 and
        /// its offset at 0x14 + cnt*16.
        /// </summary>
        public mybuffer make(mybuffer bu,int cnt)
        {
            //テーブルオフセットの更新とテーブルのコピー
            bu.write(0x14 + (cnt * 16), wstart);
            bu.write((int)wstart, sbu.bu, (int)ti.offset, (int)ti.length);
            //パディングの作成
            bu.padding((int)(wstart + ti.length), (int)(ti.reallength - ti.length));
            //チェックサムの更新
            uint csum = 0;
            // Sums big-endian 32-bit words of the copied table in the output buffer, where the
            // zero padding already completes a partial final word; a length of 6 reads two words.
            // The uint sum wraps modulo 2^32.
            for(uint p=ti.offset;p<ti.offset+ti.length ;p = p + 4)
            {
                csum = csum + bu.getuint((int)(wstart + (p - ti.offset)));
            }
            bu.write(0x10 + (cnt * 16), csum);

            // Moving by the padded length keeps the next table 4-byte aligned.
            wstart = wstart + ti.reallength;
            return bu;
        }
    }

}
