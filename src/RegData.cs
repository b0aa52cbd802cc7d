/*
 * Packs a registration record into ten bytes, masks bytes 1 to 9 by XOR with byte 0, and writes
 * the result as 5-bit symbols drawn from 0-9 and A-V in dash-separated groups. SetRegKey strips
 * the dashes and reverses these steps, then accepts the key only when the decoded fields fall
 * within fixed ranges. Ten bytes are 80 bits, so a key has 16 symbols.
 */
using System;
using System.Text;

namespace LogViewLib
{
    [Serializable]
    public class RegData
    {
        public int Number;

        public short Product;

        public short MajorVersion;

        public DateTime Expires;

        public string GetRegKey()
        {
            // Layout: bytes 0-3 Number, byte 4 the low byte of MajorVersion, bytes 5-6 Product, 7
            // day, 8 month, 9 year modulo 100; BitConverter uses the machine's byte order.
            byte[] bytes = new byte[10];
            byte[] val;
            
            // Number
            val = BitConverter.GetBytes(Number);
            for (int i = 0; i < 4; i++)
            {
                bytes[i] = (byte)val[i];
            }

            // Major
            bytes[4] = (byte)MajorVersion;

            // Product
            val = BitConverter.GetBytes(Product);
            for (int i = 0; i < 2; i++)
            {
                bytes[5 + i] = (byte)val[i];
            }

            // Date
            bytes[7] = (byte)Expires.Day;
            bytes[8] = (byte)(Expires.Month);
            // e.g. 2031 stores 31; the century is dropped here and decoding adds 2000 back.
            bytes[9] = (byte)(Expires.Year % 100);

            // XOR
            for (int i = 1; i < bytes.Length; i++)
            {
                // Byte 0 stays unmasked so decoding can XOR again with the same byte and recover
                // bytes 1 to 9.
                bytes[i] = (byte)(bytes[i] ^ bytes[0]);
            }
            // Base-32
            string key = BytesToString(bytes);
            // Sixteen symbols give four groups of four, e.g. "ABCD-EFGH-IJKL-MNOP".
            return key.Substring(0, 4) + "-" + key.Substring(4, 4) + "-" +
                key.Substring(8, 4) + "-" + key.Substring(12);
        }


        public bool SetRegKey(string key)
        {
            // Dashes and spaces are removed so formatted keys decode; letters must be uppercase,
            // since only codes from 'A' upward map to 10 and beyond.
            key = key.Replace("-", "").Replace(" ", "");
            // Base-32
            byte[] bytes = StringToByte(key);

            // XOR
            for (int i = 1; i < bytes.Length; i++)
            {
                // Repeats the encoding XOR, which undoes it because byte 0 was never masked.
                bytes[i] = (byte)(bytes[i] ^ bytes[0]);
            }
            
            // Number
            Number = BitConverter.ToInt32(bytes, 0);

            // Major
            MajorVersion = (short)bytes[4];

            // Product
            Product = BitConverter.ToInt16(bytes, 5);

            // Expire date
            int day = (int)bytes[7];
            int month = (int)bytes[8];
            int year = ((int )bytes[9]) + 2000;

            // On rejection Number, MajorVersion and Product are already overwritten while Expires
            // keeps its old value; year 2000 itself fails the year > 2000 test.
            if (day > 0 && day < 32 && month > 0 && month < 13 && year > 2000 &&
                year < 2100 && MajorVersion > 0 && MajorVersion < 4 && Product >= 0 && Product < 100)
            {
                Expires = new DateTime(year, month, day);
                return true;
            }

            return false;
        }

        private string BytesToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            // Takes 5 bits at a time from bit offset n, low bits first; 80 bits give 16 symbols.
            for (int n = 0; n < data.Length * 8; n += 5)
            {
                int i = n / 8;
                int j = n % 8;

                int val = (data[i] >> j) & 0x1F;
                // Offsets 4 to 7 within a byte leave fewer than 5 bits there, so the rest come
                // from the next byte; e.g. n=5 takes 3 bits of byte 0 and 2 of byte 1. The last
                // offset, 75, falls at bit 3 of byte 9, so reading past the array does not occur
                // for ten bytes.
                if (j > 3)
                    val += ((data[i + 1] << (8 - j)) & 0x1F);

                int code;
                // Values 0-9 map to '0'-'9' (0x30 upward) and 10-31 to 'A'-'V' (0x41 upward).
                if (val < 10)
                    code = val + 0x30;
                else
                    code = val - 10 + 0x41;

                byte[] bval = new byte[] { (byte)code };
                char[] chars;

                chars = System.Text.Encoding.Default.GetChars(bval);
                sb.Append(chars[0]);
            }

            return sb.ToString();
        }

        private byte[] StringToByte(string text)
        {
            // Every 8 symbols yield 5 bytes, so a 16-symbol key yields 10.
            byte[] data = new byte[(text.Length / 8) * 5];

            for (int n = 0; n < text.Length; n ++)
            {
                // Symbol n starts at bit n*5; e.g. n=3 starts at bit 15, byte 1 offset 7, so its
                // upper 4 bits spill into byte 2.
                int i = n * 5 / 8;
                int j = (n * 5) % 8;

                char[] chars = { text[n] };
                byte[] bytes = System.Text.Encoding.Default.GetBytes(chars);

                int val;
                if (bytes[0] >= 0x41)
                    val = bytes[0] - 0x41 + 10;
                else
                    val = bytes[0] - 0x30;

                // The byte cast drops bits above position 7; those bits are written into the next
                // byte below.
                data[i] |= (byte)(val << (j));

                if (j > 3)
                    data[i + 1] |= (byte)(val >> (8 - j));
            }
            return data;
        }
    }
}
