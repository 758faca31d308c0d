/*
 * Tests SerialPrinter.exe end to end by running it inside the test process against a socat
 * pseudo-terminal and checking the bytes socat copied into a capture file. Run starts socat, waits
 * for its pty link, redirects the console, executes the assembly, then restores the console and
 * stops socat before reading the capture. Dots checks the nine-byte prefix of a single-band print
 * and strips it. Every call shares one directory and the same file names, so calls to Run must not
 * overlap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SerialPrinter.Tests
{
    public class ProgramTests
    {
        static readonly byte[] HeatSetting = { 0x1B, 0x37, 0x0A, 0x64, 0x0A };
        /// <summary>
        /// Made once per test run and named by a GUID, so separate runs never share files.
        /// </summary>
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        // Runs SerialPrinter.exe with args, "PORT" standing for a socat pty; gives back the bytes that
        // reached the pty and what the program wrote on the console.
        static byte[] Run(out string said, params string[] args)
        {
            string port = Path.Combine(Dir, "printer"), capture = Path.Combine(Dir, "printed.bin");
            // Deleting both first means the wait below sees only this run's link and the capture
            // holds only this run's bytes.
            File.Delete(port);
            File.Delete(capture);
            // -u copies one way, pty to file; raw,echo=0 keeps the terminal from changing or
            // echoing what the program sends.
            Process socat = Process.Start(new ProcessStartInfo("socat", "-u pty,raw,echo=0,link=" + port + " OPEN:" + capture + ",creat") { UseShellExecute = false });
            // There is no timeout: if socat never creates the link, the test hangs here.
            while (!File.Exists(port))
            {
                Thread.Sleep(20);
            }
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialPrinter.exe");
                // Only the literal "PORT" is replaced, so a test can pass a bad port path instead.
                AppDomain.CurrentDomain.ExecuteAssembly(exe, args.Select(a => a == "PORT" ? port : a).ToArray());
            }
            finally
            {
                Console.SetOut(console);
                // Gives socat time to copy what is still in the pty before it is killed.
                Thread.Sleep(300);
                socat.Kill();
                socat.WaitForExit();
            }
            said = output.ToString();
            return File.ReadAllBytes(capture);
        }

        // Checks the heat setting and the header of a print of rows x bytesPerRow and gives back its dots.
        static byte[] Dots(byte[] sent, int rows, int bytesPerRow)
        {
            // For text, 150 rows of 48 bytes (384 dots) make 9 + 7200 bytes; the byte casts mean
            // only prints under 256 rows fit this check.
            Assert.Equal(HeatSetting.Concat(new byte[] { 0x12, 0x2A, (byte)rows, (byte)bytesPerRow }), sent.Take(9));
            Assert.Equal(rows * bytesPerRow, sent.Length - 9);
            return sent.Skip(9).ToArray();
        }

        [Fact]
        public void TestSendsOnlyTheHeatSetting()
        {
            string said;
            Assert.Equal(HeatSetting, Run(out said, "PORT", "test", "-"));
            Assert.Equal("", said);
        }

        [Fact]
        public void TextPrintsTheStringOn384By150Dots()
        {
            string said;
            Assert.Contains(Dots(Run(out said, "PORT", "text", "Hello"), 150, 48), b => b != 0);
        }

        [Fact]
        public void ImgPrintsEveryPixelThatIsNotWhiteLeftmostInTheTopBit()
        {
            string file = Path.Combine(Dir, "image.png");
            using (Bitmap image = new Bitmap(16, 2))
            {
                Graphics.FromImage(image).Clear(Color.White);
                image.SetPixel(0, 0, Color.Black);
                image.SetPixel(7, 0, Color.Red);
                image.SetPixel(8, 0, Color.FromArgb(254, 255, 255));
                image.SetPixel(15, 1, Color.Black);
                image.Save(file);
            }
            string said;
            // Row 0: pixels 0 and 7 are not white, giving 0x81; pixel 8 is only nearly white,
            // giving 0x80. Row 1: pixel 15 gives 0x00, 0x01.
            Assert.Equal(new byte[] { 0x81, 0x80, 0x00, 0x01 }, Dots(Run(out said, "PORT", "img", file), 2, 2));
            // 256 rows go out as bands of 255 and 1, each with its own header.
            new Bitmap(8, 256).Save(file);
            byte[] sent = Run(out said, "PORT", "img", file);
            // The header follows the five heat-setting bytes.
            Assert.Equal(new byte[] { 0x12, 0x2A, 255, 1 }, sent.Skip(5).Take(4));
            // The first band ends at 9 + 255 = 264. A new Bitmap's pixels are all zero, not white,
            // so the last row is 255.
            Assert.Equal(new byte[] { 0x12, 0x2A, 1, 1, 255 }, sent.Skip(264));
        }

        [Fact]
        public void QRPrintsTheCodeOn200By200Dots()
        {
            string said;
            // Bits are read high bit first and joined across bytes, so the run may cross byte
            // boundaries.
            byte[] dots = Dots(Run(out said, "PORT", "QR", "https://example.com/テスト"), 200, 25);
            // The top row of a finder pattern: 7 modules of 4 dots.
            Assert.Contains("0" + new string('1', 28) + "0", string.Concat(dots.Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))));
        }

        [Fact]
        public void ImgOfAMissingFileSaysWhyAndSendsNothing()
        {
            string said;
            Assert.Empty(Run(out said, "PORT", "img", Path.Combine(Dir, "missing.png")));
            Assert.NotEqual("", said);
        }

        [Fact]
        public void WrongArgumentCountSaysSoAndUnknownModeDoesNothing()
        {
            string said;
            // With too few arguments nothing is sent, not even the heat setting.
            Assert.Empty(Run(out said, "PORT", "test"));
            Assert.Equal("引数の数がおかしいです\n", said);
            Assert.Empty(Run(out said, "PORT", "print", "-"));
            Assert.Equal("", said);
        }

        [Fact]
        public void PortThatCannotBeOpenedIsReportedOnTheConsole()
        {
            string said;
            // socat's pty goes unused here, so only the console message is checked.
            Run(out said, Path.Combine(Dir, "no-such-port"), "test", "-");
            Assert.NotEqual("", said);
        }
    }
}
