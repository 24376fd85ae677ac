// Stand-in for the vendor toolkit's biometrics (no fingerprint package is served and a real
// minutiae extractor would outgrow its callers). A template is the image scaled to 16 x 16 cells
// of mean brightness, each cell one bit (darker than the image's mean or not): 32 bytes. Match
// scores the share of equal bits from 0 to 20000, so the same finger stays near 20000 and another
// finger near 10000. A fingerprints file holds records of one finger index byte, a two-byte
// big-endian length and the template bytes.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using RalreLia.AE.Biometrics.Exceptions;

namespace RalreLia.AE.Biometrics.Exceptions
{
    public class ImageConversionException : Exception
    {
        public ImageConversionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace RalreLia.AE.Biometrics
{
    public class FormatType
    {
        public static readonly FormatType ISO_19794_CS = new FormatType(1);

        FormatType(int format)
        {
            Format = format;
        }

        public int Format { get; }
    }

    public class FTP_Template
    {
        public int Format { get; set; }
        public int FingerIndex { get; set; }
        public byte[] Data { get; set; }
    }

    public class FTP_Image
    {
        public byte[] ImageData { get; set; }
    }

    public class FingerprintsParser
    {
        FTP_Template first, second;

        public void parse(byte[] fingerprints)
        {
            int offset = 0;
            first = Read(fingerprints, ref offset);
            second = Read(fingerprints, ref offset);
        }

        static FTP_Template Read(byte[] data, ref int offset)
        {
            int length = (data[offset + 1] << 8) | data[offset + 2];
            var template = new FTP_Template { FingerIndex = data[offset], Data = data.Skip(offset + 3).Take(length).ToArray() };
            if (template.Data.Length != length) throw new InvalidDataException("Truncated fingerprint record");
            offset += 3 + length;
            return template;
        }

        public FTP_Template getFirstTemplate()
        {
            return first;
        }

        public FTP_Template getSecondTemplate()
        {
            return second;
        }
    }

    public class BiometricFacade
    {
        const int Cells = 16;

        public FTP_Template ConvertImage(FTP_Image image, int format)
        {
            double[] cells = new double[Cells * Cells];
            try
            {
                using (var bitmap = new Bitmap(new MemoryStream(image.ImageData)))
                {
                    for (int y = 0; y < bitmap.Height; y++)
                        for (int x = 0; x < bitmap.Width; x++)
                            cells[y * Cells / bitmap.Height * Cells + x * Cells / bitmap.Width] += bitmap.GetPixel(x, y).GetBrightness();
                }
            }
            catch (Exception e)
            {
                throw new ImageConversionException("The captured image can't be converted", e);
            }
            double mean = cells.Average();
            byte[] bits = new byte[cells.Length / 8];
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] < mean) bits[i / 8] |= (byte)(0x80 >> (i % 8));
            return new FTP_Template { Format = format, Data = bits };
        }

        public int Match(FTP_Template enrolled, FTP_Template captured)
        {
            int length = Math.Min(enrolled.Data.Length, captured.Data.Length);
            int equal = 0;
            for (int i = 0; i < length * 8; i++)
                if (((enrolled.Data[i / 8] ^ captured.Data[i / 8]) & (0x80 >> (i % 8))) == 0) equal++;
            return length == 0 ? 0 : equal * 20000 / (length * 8);
        }
    }
}
