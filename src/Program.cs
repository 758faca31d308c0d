/*
 * Takes a serial port name, a mode and a payload from the command line and prints to the device on
 * that port. The text, image-file and QR paths each build a bitmap and pass it to ComPortPrintOut,
 * which packs it into one bit per pixel. ComPortPrintOut then sends the init command followed by
 * the packed data. Every send goes through WriteCommand, which reads the port name that Main
 * stores in _port, so Main must set it before anything is written.
 */
using System;
using System.IO.Ports;
using System.Drawing;

namespace SerialPrinter
{
    class Program
    {
        /// <summary>
        /// Default canvas for text mode; a width of 384 gives 48 bytes per row in ComPortPrintOut.
        /// </summary>
        static int nmWidth = 384;
        static int nmHeight = 150;
        static Font font = new Font("メイリオ", 22, FontStyle.Bold);
        static string _port;

        static void Main(string[] args)
        {
            // With the wrong argument count it prints a message and returns without touching the
            // port.
            if (args.Length != 3)
            {
                Console.Write("引数の数がおかしいです\n");
                return;
            }
            _port = args[0];
            string mode = args[1];
            string pstr = args[2];
            

            // An unknown mode does nothing, and "test" sends only the init command.
            switch (mode)
            {
                case "text":    CreateBitmap(pstr);     break;
                case "img":     loadBitmap(pstr);       break;
                case "QR":      CreateQRCode(pstr);     break;
                case "test":    initPrinter();          break;
                default:                                break;
            }
        }
        /// <summary>
        /// Sends a five-byte command whose last three bytes are the fixed values below; it also
        /// runs before every image is sent.
        /// </summary>
        static void initPrinter()
        {
            byte pDotPeriod = 0x0A;
            byte pDotOnPulseWidth = 0x64;
            byte pDotOffPulseWidth = 0x0A;
            byte[] ptCmdInitPrint = { 0x1B, 0x37, pDotPeriod, pDotOnPulseWidth, pDotOffPulseWidth };
            WriteCommand(ptCmdInitPrint);
        }
        private static void CreateQRCode(string _str)
        {
            DotNetBarcode QRBarcode = new DotNetBarcode();
            QRBarcode.Type = DotNetBarcode.Types.QRCode;
            QRBarcode.PrintCheckDigitChar = true;
            // These locals shadow the static size, so the QR canvas is 200x200, which gives 25
            // bytes per row.
            int nmWidth = 200;
            int nmHeight = 200;

            Bitmap bmpres = new Bitmap(nmWidth, nmHeight);
            Graphics gc = Graphics.FromImage(bmpres);
            gc.Clear(Color.White);
            gc.DrawImage(bmpres, 0, 0);
            QRBarcode.QRWriteBar(_str, 0, 0, 4, gc);
            ComPortPrintOut(bmpres);
        }
        /// <summary>
        /// A file that cannot be loaded has its exception message printed, and nothing is sent.
        /// </summary>
        private static void loadBitmap(string _str)
        {
            try
            {
                Bitmap bmpres = new Bitmap(_str);
                ComPortPrintOut(bmpres);
            }catch(Exception ex)
            {
                Console.Write(ex.Message + "\n");
            }
        }

        private static void CreateBitmap(string _str)
        {
            Bitmap bmpres = new Bitmap(nmWidth, nmHeight);
            
            Graphics gc = Graphics.FromImage(bmpres);
            gc.Clear(Color.White);
            // Text wraps inside the rectangle, and anything past 150 pixels of height is clipped.
            gc.DrawString(_str, font, Brushes.Black, new RectangleF(0, 0, nmWidth, nmHeight));
            gc.DrawImage(bmpres, 0, 0);

            ComPortPrintOut(bmpres);
        }
        private static void ComPortPrintOut(Bitmap _bmp)
        {
            // Integer division drops columns beyond a multiple of 8; a 100-pixel width gives 12
            // bytes, so the 4 rightmost columns are not sent.
            int bytesPerRow = _bmp.Width / 8;
            int bmpHeight = _bmp.Height;
            Bitmap copiedimg = new Bitmap(_bmp);

            // Packet is a 4-byte header per 255 rows plus one byte per 8 horizontal pixels per row;
            // the 384x150 text image gives 4 + 48*150 = 7204 bytes.
            byte[] top = new byte[4 * ((bmpHeight + 254) / 255) + bytesPerRow * bmpHeight];
            top[0] = 0x12;  //マジックナンバー
            top[1] = 0x2a;
            // The width is cast to a single byte, so only images up to 255*8 pixels wide fit the
            // header without wrapping.
            top[2] = (byte)Math.Min(bmpHeight, 255);
            top[3] = (byte)bytesPerRow;

            //byte配列に画像のドットデータを突っ込む
            int nmCnt = 4;
            for (int y = 0; y < bmpHeight; y++)
            {
                // Every 255 rows a new header is inserted by copying the first four bytes and
                // replacing the row count with the rows left; 600 rows give headers of 255, 255
                // and 90.
                if (y > 0 && y % 255 == 0)
                {
                    Array.Copy(top, 0, top, nmCnt, 4);
                    top[nmCnt + 2] = (byte)Math.Min(bmpHeight - y, 255);
                    nmCnt += 4;
                }
                for (int x = 0; x < bytesPerRow; x++)
                {//横１ドットは1bit(8dot単位)
                    byte _data = 0;
                    // The leftmost pixel of each group lands in the highest bit; any pixel that is
                    // not exactly opaque white sets its bit, so light gray or transparent pixels
                    // print as dots.
                    for (int cnt = 0; cnt < 8; cnt++)
                    {//1byte作る
                        _data <<= 1;
                        Color col = copiedimg.GetPixel(x * 8 + cnt, y);
                        if (Color.White.ToArgb() != col.ToArgb())
                        {
                            _data |= 0x01;
                        }
                    }
                    top[nmCnt++] = _data;
                }
            }
            // The init command and the image data go out as two separate port openings, in this
            // order.
            initPrinter();
            WriteCommand(top);
        }

        static void WriteCommand(byte[] cmd)
        {
            // The port runs at 19200 baud with its other settings left at their defaults; open or
            // write failures are printed rather than thrown, so callers carry on.
            SerialPort sp = new SerialPort(_port);
            sp.BaudRate = 19200;

            try
            {
                sp.PortName = _port;
                sp.Open();
                sp.Write(cmd, 0, cmd.Length);
            }
            catch (Exception e)
            {
                Console.Write("エラー発生: {0}\n", e.Message);
            }
            finally
            {
                if (sp.IsOpen)
                    sp.Close();
            }
        }
    }
}
