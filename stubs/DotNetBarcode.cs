// Stand-in for the DotNetBarcode library, which no package registry serves: only the members that
// Program.cs calls. The QR encoding itself is done by the QRCoder package.
using System.Drawing;
using QRCoder;

public class DotNetBarcode
{
    public enum Types
    {
        QRCode
    }

    public Types Type { get; set; }
    public bool PrintCheckDigitChar { get; set; }

    // Draws the QR code of data with its top-left corner at (x, y), one dotSize square per module.
    public void QRWriteBar(string data, float x, float y, float dotSize, Graphics g)
    {
        using (QRCodeGenerator generator = new QRCodeGenerator())
        using (QRCodeData code = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M))
        {
            for (int row = 0; row < code.ModuleMatrix.Count; row++)
            {
                for (int column = 0; column < code.ModuleMatrix[row].Length; column++)
                {
                    if (code.ModuleMatrix[row][column])
                    {
                        g.FillRectangle(Brushes.Black, x + column * dotSize, y + row * dotSize, dotSize, dotSize);
                    }
                }
            }
        }
    }
}
