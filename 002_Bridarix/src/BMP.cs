/*
 * Decides whether two bitmaps are equal by converting each to a byte array with ImageConverter and
 * comparing the SHA-256 hashes of those arrays. Any exception during conversion or hashing makes
 * the result false.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;

public class BMP
{
    public static bool doImagesMatch(ref Bitmap bmp1, ref Bitmap bmp2)
    {
        try
        {
            ImageConverter myImageConverter = new ImageConverter();

            byte[] imgBytes1 = new byte[1];
            byte[] imgBytes2 = new byte[1];

            imgBytes1 = (byte[])myImageConverter.ConvertTo(bmp1, imgBytes1.GetType());
            imgBytes2 = (byte[])myImageConverter.ConvertTo(bmp2, imgBytes1.GetType());

            SHA256Managed sHA256 = new SHA256Managed();

            byte[] checksum1 = sHA256.ComputeHash(imgBytes1);
            byte[] checksum2 = sHA256.ComputeHash(imgBytes2);


            // Both hashes are 32 bytes long, so every byte is checked, and the first differing
            // byte returns false.
            for (int i = 0; i < checksum1.Length && i < checksum2.Length; ++i)
            {
                if (checksum1[i] != checksum2[i])
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }
}
