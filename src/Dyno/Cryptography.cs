/*
 * Turns an encoded firmware image file into an array of two-character hex byte strings, and
 * provides a single-byte scrambling helper. uCLoadFlash reads the file's first line and passes it
 * through Decrypt, which XORs each code-page 1252 byte with 0xAA. It then splits the text on
 * newlines and places Intel HEX data records into a buffer prefilled with "FF". Crypt permutes the
 * bits of a value with ToBinary and Reorder, then XORs the result with the seed after swapping the
 * seed's nibbles. The methods catch their own exceptions and report failure as false or an empty
 * string.
 */
using System;
using System.Globalization;

namespace Dyno
{
    class Cryptography
    {
        public int MakeKey()
        {
            Random rnd = new Random();
            // The upper bound of Next is exclusive, so keys range from 1 to 254 and are never 0 or
            // 255.
            return rnd.Next(1, 255);
        }

        public bool fileExist(string nome_file)
        {
            try
            {
                return System.IO.File.Exists(nome_file);
            }
            catch
            {
                return false;
            }
        }

        public string Crypt(int value, int seed)
        {
            try
            {
                // crypt value
                string BinValue = ToBinary(value);
                // Reorder permutes only the first eight characters, so values above 255 lose bits.
                // Example: Crypt(1, 0x12) turns "00000001" into "00000100", which is 4.
                BinValue = Reorder(BinValue);
                // crypt value post

                // make striped seed
                string BinSeed = ToBinary(seed);
                string par_swap = BinSeed.Substring(0, 4);
                // Swaps the two nibbles of the seed. Example: 0x12 ("00010010") becomes
                // "00100001", which is 0x21.
                BinSeed = BinSeed.Substring(4, 4) + par_swap;
                long seedn = Convert.ToInt64(BinSeed, 2);
                // make striped seed post

                seedn = Convert.ToInt64(BinValue, 2) ^ seedn;
                // Continuing the example, 4 XOR 0x21 gives 0x25, returned as "37".
                return seedn.ToString();
            }
            catch
            {
                // Any failure, such as a malformed binary string, yields an empty string instead
                // of a number.
                return "";
            }
        }

        string Decrypt(string testo)
        {
            try // Exception handling block
            {
                string carattere = "";
                int dim_testo = 0;
                string asc = "";
                dim_testo = testo.Length;
                for (int k = 0; k < dim_testo; k++)
                {
                    carattere = testo.Substring(k, 1);
                    int dec;
                    // Each character becomes its single code-page 1252 byte, which is XORed with
                    // 0xAA and turned back into a char code. Example: byte 0xEB becomes 0x41, 'A'.
                    // A null argument throws, and the catch returns "".
                    dec = System.Text.Encoding.GetEncoding(1252).GetBytes(carattere)[0];
                    dec = dec ^ 0xAA;
                    asc += Convert.ToChar(dec).ToString();
                }
                return asc;
            }
            catch
            {
                return "";
            }
        }

        public bool uCLoadFlash(ref string[] Flash, string path, int n_row)
        {
            try
            {

                int val = 0;
                // One cell per image byte, each holding two hex digits. Cells that no data record
                // writes stay "FF".
                string[] dummyFlash = new string[n_row];
                string[] parti = new string[0];
                if (fileExist(path) == false)
                    return false;
                System.IO.StreamReader file = new System.IO.StreamReader(path, System.Text.Encoding.GetEncoding(1252));//no_utf_8

                for (int j = 0; j < dummyFlash.Length; j++)
                {
                    dummyFlash[j] = "FF";
                }
                string line;
                int dim;
                int dim1;
                int y;
                // Only the first line is read, so the whole encoded image must sit on one line
                // whose decoded text contains the newline separators.
                line = file.ReadLine();
                file.Close();
                line = Decrypt(line);
                dim = line.Length;
                dim1 = 0;
                y = 0;
                // Text after the last '\n' is never added to parti, so every record, including the
                // end record, must be followed by a newline.
                for (int j = 0; j < dim; j++)
                {
                    if (line.Substring(j, 1) == "\n")
                    {
                        Array.Resize(ref parti, dim1 + 1);
                        parti[dim1] = line.Substring(y, j - y);
                        y = j + 1;
                        dim1 = dim1 + 1;
                    }
                }
                try
                {
                    dim1 = 0;
                    for (int i = 0; i < parti.Length; i++)
                    {
                        line = parti[i];
                        // The end-of-file record is the only path that returns true and copies the
                        // buffer into Flash, resized to n_row. A file without it returns false and
                        // leaves Flash unchanged.
                        if (line == ":00000001FF")
                        {
                            Array.Resize(ref Flash, dummyFlash.Length);
                            Array.Copy(dummyFlash, Flash, dummyFlash.Length);
                            return true;
                        }
                        // Drops the two trailing checksum characters before the fields are sliced.
                        line = line.Substring(0, line.Length - 2);

                        // Fixed offsets after the colon: characters 3–6 hold the 16-bit address
                        // and 7–8 the record type. Example: ":10010000…" gives address 0x0100 and
                        // type 00.
                        string addressHex = line.Substring(3, 4);
                        string recordType = line.Substring(7, 2);
                        int diff = Convert.ToInt32("0x" + addressHex, 16) / 16;

                        if (recordType == "02")
                            dim1 = Convert.ToInt32("0x" + addressHex, 16);

                        else
                        {
                            if (recordType == "00")
                            {
                                // Removes the colon, byte count, address and type, leaving only
                                // the data byte pairs.
                                line = line.Substring(9, line.Length - 9);
                                int address = int.Parse(addressHex, NumberStyles.HexNumber);

                                if (address == 0)
                                    dim1 = 0;
                                else
                                    dim1 = address;
                                // Stores each pair at consecutive absolute addresses. An address
                                // at or beyond n_row throws, and the inner catch turns that into a
                                // false result.
                                while (line.Length != 0)
                                {
                                    string dataByte = line.Substring(0, 2);
                                    val += int.Parse(dataByte, NumberStyles.HexNumber);
                                    line = line.Substring(2, line.Length - 2);
                                    dummyFlash[dim1] = dataByte;
                                    dim1 = dim1 + 1;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the binary digits least significant first by repeated division, reverses them
        /// and left-pads to eight. Example: 5 gives "101", then "00000101". Zero or negative input
        /// skips the loop and yields "00000000".
        /// </summary>
        string ToBinary(long Decimal)
        {
            long BinNum;
            String RetVal = "";


            while (Decimal > 0)
            {
                BinNum = Decimal % 2;
                RetVal += BinNum;
                Decimal /= 2;
            }
            char[] array = RetVal.ToCharArray();
            Array.Reverse(array);
            RetVal = new string(array);
            if (RetVal.Length < 8)
            {
                while (RetVal.Length < 8)
                {
                    RetVal = "0" + RetVal;
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Moves input characters 1 to 8 to output positions 4, 8, 2, 5, 1, 3, 7 and 6. res[0] is
        /// never filled and is skipped when joining. Input shorter than eight characters throws in
        /// Substring and returns "".
        /// </summary>
        private string Reorder(string value)
        {
            try
            {
                // reordering
                string[] res = new string[9];
                for (int i = 1; i < 9; i++)
                {
                    switch (i)
                    {
                        case 1:
                            res[5 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 2:
                            res[9 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 3:
                            res[3 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 4:
                            res[6 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 5:
                            res[2 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 6:
                            res[4 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 7:
                            res[8 - 1] = value.Substring(i - 1, 1);
                            break;
                        case 8:
                            res[7 - 1] = value.Substring(i - 1, 1);
                            break;
                    }
                }
                string res1;
                res1 = "";
                for (int i = 1; i < 9; i++)
                {
                    res1 = res1 + res[i];
                }
                return res1;
            }
            catch
            {
                return "";
            }
        }
    }
}
