/*
 * Wraps a single serial port, held in a static field shared by every COMPort instance, behind
 * methods that return false or 0 instead of throwing. Open selects COM<number> and opens it. Write
 * sends only when it is given the same number, and Read polls byte by byte until a buffer is full
 * or the line stays idle too long. COMPortsFind reads the Windows registry to list the available
 * port names and numbers, which a caller can pass to Open. Because the port is shared, the baud
 * rate and timeouts set through one instance apply to all of them.
 */
using System.IO.Ports;
using Microsoft.Win32;

namespace Dyno
{
    class COMPort
    {
        /// <summary>
        /// Starts as COM1 at 9600 baud until Open or SetBaud changes it.
        /// </summary>
        static SerialPort Com = new SerialPort("COM1", 9600);

        //********************************************************************
        public bool Open(int number)
        {
            try
            {
                // SerialPort throws when PortName is set on an open port, and Open throws on a
                // port that is already open; Open reports both cases as false.
                if (Com.PortName != "COM" + number)
                {
                    Com.PortName = "COM" + number;
                }

                // Each Open restores these timeouts (300 ms read, 2000 ms write), replacing any
                // value set earlier through SetTimeOut.
                Com.ReadTimeout=300;
                Com.WriteTimeout = 2000;
                Com.Open();
                return true;

            }
            catch
            {
                return false;
            }
        }

        //********************************************************************
        public bool Close()
        {
            try
            {
                Com.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        //********************************************************************
        public int RxDataToRead()
        {
            try
            {
                // A closed port throws here, so it reads as 0 bytes waiting.
                return Com.BytesToRead;
            }
            catch
            {
                return 0;
            }
        }


        //********************************************************************
        public bool Read(ref int[] buf, ref int words, int wait)
        //********************************************************************
        {
            byte[] inbuf= new byte[1];
            int i = 0;
            int j = 0;
            try
            {
                // j counts loop passes since the last byte arrived and is reset by each byte. So
                // wait limits the idle gap between bytes, in passes rather than milliseconds: wait
                // 5 allows 1000 idle passes, and wait 0 ends after a single pass.
                do
                {
                    if (Com.BytesToRead != 0)
                    {
                        Com.Read(inbuf, 0, 1);
                        // Each byte is stored as an int from 0 to 255.
                        buf[i] = inbuf[0];
                        i++;
                        j = 0;
                    }
                    j++;

                }
               
                while( (i != buf.Length) && ( j < (wait*200) ));
                // words holds the count actually received, so a short read returns false but still
                // reports how much of buf is filled.
                words = i;

                if (words != buf.Length)
                {
                    return false;
                }
                else
                {
                    return true;
                }

                
            }
            catch
            {
                return false;
            }
        }


        //********************************************************************
        public bool Write(int number, byte[] buf, int words)
        //********************************************************************
        {
            try
            {
                // The caller must pass the same number it gave to Open; any other number sends
                // nothing and gives false.
                if (Com.PortName != "COM" + number)
                    return false;

                // A port that is not open gives true without sending anything.
                if (!Com.IsOpen)
                    return true;

                // Unread received bytes are dropped first, so a following Read sees only data that
                // arrives after this write.
                Com.DiscardInBuffer();
                Com.Write(buf, 0, words);
                return true;
            }
            catch
            {
                return false;
            }
        }


        //********************************************************************
        public bool SetBaud(int BaudRate)
        //********************************************************************
        {
            try
            {
                // A non-positive rate throws and gives false.
                Com.BaudRate = BaudRate;
                return true;
            }
            catch
            {
                return false;
            }

        }

        //********************************************************************
        public bool SetTimeOut(int TimeOut)
        //********************************************************************
        {
            try
            {
                Com.ReadTimeout = TimeOut;
                return true;
            }
            catch
            {
                return false;
            }

        }

        //********************************************************************
        public bool ClearRxBuffer()
        //********************************************************************
        {
            try
            {
                Com.DiscardInBuffer();
                return true;
            }
            catch
            {
                return false;
            }

        }

        //********************************************************************
        internal bool ValueIsInteger(string value)
        //********************************************************************
        {
            try
            {
                // COMPortsFind calls this with single characters, and for one character only the
                // digits 0 to 9 convert.
                System.Convert.ToInt32(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        //********************************************************************
        internal bool COMPortsFind(ref string[] ports, ref int[] numbers )
        //********************************************************************
        {
            int k;
            string p; 
            RegistryKey rk=null;
            try
            {
                // Opened read-only. Each value under this key maps a device name to a port name
                // such as "COM3".
                rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", false);
                string[] hardware = rk.GetValueNames();
                string[] tmpports = new string[hardware.Length];
                int[] tmpnumbers = new int[tmpports.Length];


                for (int i = 0; i <= hardware.Length - 1; i++)
                {

                    tmpports[i] =System.Convert.ToString(rk.GetValue(hardware[i],"0"));
                    // The port name is reduced to its digits: first upper-casing and removing C,
                    // O, M and spaces, then dropping any other non-digit. The j-- re-checks the
                    // character that shifted into the removed position. For example, "com12"
                    // becomes "12".
                    tmpports[i] = tmpports[i].ToUpper();
                    tmpports[i] = tmpports[i].Replace("C", "");
                    tmpports[i] = tmpports[i].Replace("O", "");
                    tmpports[i] = tmpports[i].Replace("M", "");
                    tmpports[i] = tmpports[i].Replace(" ", "");
                    tmpports[i] = tmpports[i].Trim();
                    for(int j=0;j< tmpports[i].Length;j++)
                    {
                        p = tmpports[i].Substring(j, 1);
                        if (!ValueIsInteger(p))
                        {
                            tmpports[i] = tmpports[i].Remove(j, 1);
                            j--;
                        }
                    }
                    // A name with no digits leaves an empty string, which makes ToInt32 throw so
                    // the whole search returns false.
                    tmpnumbers[i] = System.Convert.ToInt32(tmpports[i]);

                    // Drops the first eight characters of the value name; a shorter name throws
                    // and ends the search with false.
                    hardware[i] = hardware[i].Substring(8);
                }

                // ports and numbers grow one slot per kept entry. If nothing is kept, they are
                // left exactly as the caller passed them.
                k = 1;
                for (int i = 0; i <= hardware.Length - 1; i++)
                {
                    // An entry is skipped only when its shortened value name is exactly "0".
                    if (hardware[i] != "0")
                    {
                        System.Array.Resize<string>(ref ports, k);
                        System.Array.Resize<int>(ref numbers, k);
                        // The name is rebuilt from the digits alone, so it always has the form
                        // COM<digits>.
                        ports[k - 1] = "COM"+tmpports[i];
                        numbers[k - 1] = tmpnumbers[i];


                        k++;
                    }
                }

                // Sorts numbers ascending and reorders ports to match, keeping ports[i] paired
                // with numbers[i].
                System.Array.Sort(numbers, ports);

                rk.Close();

                return true;
            }
            catch
            {
               
                // rk is null when the key failed to open, so it is closed only if it was opened.
                if (rk != null)
                    rk.Close();
                return false;
            }

        }
          

    }
}
