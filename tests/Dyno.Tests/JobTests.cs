/*
 * Drives Dyno end to end through Bench: each test starts stub units, runs one or more commands,
 * and asserts the exit code and the exact printed text. The cases cover port listing from a Mono
 * registry, version output per device, and settings carried between runs in Dyno.cfg. They also
 * cover flashing an XOR-encoded Intel HEX file, checked against the written flash, and the errors
 * for a missing file or port.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Dyno.Tests
{
    public class JobTests
    {
        //********************************************************************
        [Fact]
        public void PortsAreListedInOrderEachBesideItsNumber()
        //********************************************************************
        {
            using (Bench b = new Bench())
            {
                string output;
                // An empty registry under Dir has no serialcomm key, so no port is found.
                b.Registry = Path.Combine(b.Dir, "registry");
                Assert.Equal(RetCodes.RET__ERROR_COM, b.Run("ports", out output));
                Assert.Equal("No serial port found", output);

                // Mono's file-based registry keeps each key as a folder holding values.xml.
                string key = Path.Combine(b.Registry, "LocalMachine", "hardware", "devicemap", "serialcomm");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values><value name=\"\\Device\\Serial0\" type=\"string\">COM3</value>" +
                    "<value name=\"\\Device\\VCP0\" type=\"string\">COM10</value>" +
                    "<value name=\"\\Device\\com0com10\" type=\"string\">CNCA0</value></values>");
                Assert.Equal(RetCodes.RET__OK, b.Run("ports", out output));
                // Lines must come in numeric order, with COM10 after COM3 rather than in text
                // order.
                Assert.Equal("COM0 0\nCOM3 3\nCOM10 10", output);
            }
        }

        //********************************************************************
        [Theory]
        [InlineData("Dyra --number 21 --month 5 --year 24", "Dyra", 0, "Dyra - 21 05/24")]
        [InlineData("Dyn3 --number 07 --month 4 --year 22 --letter K", "Dyn3", 0, "Truck K 07 04/22")]
        [InlineData("Dyn3 --number C2 --month 6 --year 19", "Dyn3", 0, "Truck - C2 06/19")]
        [InlineData("Dyn3 --number 03 --month 2 --year 8", "Dyn3", 0, "Race - 03 02/08")]
        [InlineData("Dyra", "Dyn3", RetCodes.RET__ERROR_FW_READING, "RET__ERROR_FW_READING")]
        public void VersionIsRead(string unit, string device, int ret, string expected)
        //********************************************************************
        {
            using (Bench b = new Bench())
            {
                string output;
                b.Unit("COM3 " + unit);
                // An absent letter prints as "-", and month and year print with two digits: month
                // 5 and year 24 give 05/24. In the last row a Dyra unit is read as Dyn3, so only
                // the error name is printed.
                Assert.Equal(ret, b.Run("version 3 " + device, out output));
                Assert.Equal(expected, output);
            }
        }

        //********************************************************************
        [Fact]
        public void SettingsAreKeptInDynoCfg()
        //********************************************************************
        {
            using (Bench b = new Bench())
            {
                string output;
                b.Unit("COM3 Dyra --number 21 --month 5 --year 24");
                // A fresh Bench has no Dyno.cfg, so a bare version lacks Port and Device and
                // prints the usage text.
                Assert.Equal(RetCodes.RET__ERROR_NOT_SPECIFIED, b.Run("version", out output));
                Assert.StartsWith("Usage:", output);

                Assert.Equal(RetCodes.RET__OK, b.Run("version 3 Dyra", out output));
                Assert.Equal("Dyra - 21 05/24", output);
                // Port 3 and Dyra now come from the Dyno.cfg saved by the previous run.
                Assert.Equal(RetCodes.RET__OK, b.Run("version", out output));
                Assert.Equal("Dyra - 21 05/24", output);
            }
        }

        //********************************************************************
        [Theory]
        [InlineData("Dyra", 1)]
        [InlineData("Dyn3", 1)]
        [InlineData("Dyn3", 0)]
        public void FirmwareIsFlashed(string device, int ecu)
        //********************************************************************
        {
            using (Bench b = new Bench())
            {
                string output;
                // Only the first 0x902 (2306) bytes get data, so the rest of flash.bin must stay
                // 0xFF. For example, i = 300 gives 2100 + 1 = 2101, stored as 2101 & 0xFF = 53.
                byte[] image = Enumerable.Repeat((byte)0xFF, 0x8000).ToArray();
                for (int i = 0; i < 0x902; i++)
                    image[i] = (byte)(i * 7 + i / 256);
                // The file holds 145 records, the last one with 2 bytes.
                File.WriteAllBytes(Path.Combine(b.Dir, "fw.hex"), HexFile(image, 0x902));
                b.Unit("COM3 " + device + " --flash flash.bin");

                Assert.Equal(RetCodes.RET__OK, b.Run("update 3 " + device + " " + ecu + " fw.hex", out output));
                Assert.Equal("Pages sent: 249\nRET__OK", output);
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(b.Dir, "flash.bin")));
            }
        }

        //********************************************************************
        [Fact]
        public void UpdateReportsMissingFileAndPort()
        //********************************************************************
        {
            using (Bench b = new Bench())
            {
                string output;
                b.Unit("COM3 Dyra");
                // Port 3 answers, so the missing file is reported. On port 5 no unit runs, and the
                // COM error is reported even though the file is missing too.
                Assert.Equal(RetCodes.RET__ERROR_FILE_LOADING, b.Run("update 3 Dyra 1 missing.hex", out output));
                Assert.Equal("Pages sent: 0\nRET__ERROR_FILE_LOADING", output);
                Assert.Equal(RetCodes.RET__ERROR_COM, b.Run("update 5 Dyra 1 missing.hex", out output));
                Assert.Equal("Pages sent: 0\nRET__ERROR_COM", output);
            }
        }

        //********************************************************************
        static byte[] HexFile(byte[] data, int length)
        //********************************************************************
        {
            // Intel HEX records of 16 bytes (the last one shorter) with LF line ends, every byte XOR AA as Cryptography reads it.
            StringBuilder hex = new StringBuilder();
            for (int a = 0; a < length; a += 16)
            {
                int n = Math.Min(16, length - a);
                int sum = n + (a >> 8) + (a & 0xFF);
                hex.AppendFormat(":{0:X2}{1:X4}00", n, a);
                for (int i = a; i < a + n; i++)
                {
                    hex.Append(data[i].ToString("X2"));
                    sum += data[i];
                }
                // This is the two's complement of the record sum. For example, the first record
                // has n = 16 and data 0, 7, …, 105 totalling 840, so the sum is 856, 856 & 0xFF =
                // 0x58, and the checksum is 0xA8.
                hex.AppendFormat("{0:X2}\n", -sum & 0xFF);
            }
            hex.Append(":00000001FF\n");
            // The XOR covers the whole ASCII text, newlines included.
            return Encoding.ASCII.GetBytes(hex.ToString()).Select(c => (byte)(c ^ 0xAA)).ToArray();
        }
    }
}
