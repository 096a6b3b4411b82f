/*
 * Implements a serial bootloader protocol on top of COMPort. It loads a firmware image, enters
 * upgrade mode, sends the image page by page with echo checks, and sends short framed commands.
 * DataFlash is static, so the image loaded by LoadFileFlash is shared by every instance and must
 * be loaded before CMD_Upgrade or the page sends. Each command first calls SetTimeOut, which can
 * open the port and doubles the timeout. It then writes a frame with WriteReport and reads a
 * fixed-length reply through ReadReport, retrying up to a limit. Results are integer codes, with 0
 * meaning success.
 */
using System;
using System.Diagnostics;

namespace Dyno
{
	public class DynoCOM
	{
		COMPort Com = new COMPort();
		Cryptography Crypt = new Cryptography();
        /// <summary>
        /// Upgrade loops stop once the attempt counter exceeds this value, which allows four
        /// attempts.
        /// </summary>
        static int nerror = 3;
		/// <summary>
		/// COMOpen sets this flag and SetTimeOut forces it true. WriteReport sends nothing while it
		/// is false.
		/// </summary>
		public bool ComPresent = false;
        private const int cAA = 0xAA;
        private const int c55 = 0x55;
        /// <summary>
        /// Status codes returned by the command methods. SetTimeOut alone uses 1 for success, and
        /// callers test for that separately.
        /// </summary>
        private const int C_OK = 0;
        private const int C_Error = 1;
        private const int C_CheckSum = 4;
        private const int C_Error_set = 7;
        private const int C_no_port = 9;
        private const int C_Error_buffer = 10;


        public void RxBufferClear()
        {
            Com.ClearRxBuffer();
        }

        /// <summary>
        /// Hold the loaded image. An empty DataFlash means no file has been loaded yet, and
        /// CMD_Upgrade then returns C_Error_buffer.
        /// </summary>
        static int[] DataFlashST = new int[0];
        static string[] DataFlash = new string[0];

        public bool LoadFileFlash(string path, ref int PageNumber)
        {
            try
            {
                Array.Clear(DataFlash, 0, DataFlash.Length);
                Array.Clear(DataFlashST, 0, DataFlashST.Length);
                if (Crypt.uCLoadFlash(ref DataFlash, path, 0x8000) == false)
                    return false;

                // The image's last cell, at 0x7FFF, is parsed as hex and reported as PageNumber.
                // Example: "F8" gives 248, and an unwritten cell ("FF") gives 255.
                PageNumber = Convert.ToInt32("0x" + DataFlash[0x7FFF], 16);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public int CMD_Upgrade(ref int ComP, int TimeOut)
        {
            int val, rval;
            int[] ccBuf = new int[1];

            if (DataFlash.Length == 0)
            { return C_Error_buffer; }
            val = SetTimeOut(ComP, ref TimeOut);
            if (val != 1)
                return val;
            val = 0;
			while(true)
			{
                val += 1;
                try
                {
                    RxBufferClear();
                }
                catch
                {
                }
                rval = 0;
                ccBuf = new int[1];
                // Request frame: 0xAA, command 0x20, 0x55, then 0x1F. 0x1F is the byte sum (0xAA +
                // 0x20 + 0x55 = 0x11F) modulo 256.
                int[] Payload1 = { cAA, 0x20, c55, 0x1F };
                if (WriteReport(ComP, Payload1, Payload1.Length) == false)
                    return C_Error;
                try
                {
                    ReadReport(ref ccBuf, ref rval, true, TimeOut);
                }
                catch
                {
                    return C_Error;
                }

                // rval counts the bytes received. No bytes means a retry. A reply byte of 2
                // returns 2 at once. A single other byte ends the loop and is returned, so 0 means
                // ready.
                if (rval == 0)
                {
                    if (val > nerror)
                    {
                        return C_Error;
                    }
                }
                else
                    if (ccBuf[0] == 2) // jump FW
                    return 2;
                else if (rval != 1)
                {
                    if (val > nerror)
                    {
                        return C_Error;
                    }
                }
                else
                {
                    break;
                }
            }
			return ccBuf[0];
		}
		

		public int CMD_UpgradeAT32_send_page_DYRA(ref int ComP, int TimeOut, int page,ref bool lastpage)
		{
			int key,val;
			// Frame of 131 values: key, page number, 128 data bytes, and the sum of the page
			// number and data bytes modulo 256.
			int[] Payload = new int[131];

            val = SetTimeOut(ComP, ref TimeOut);
            if (val != 1)
                return val;
            val = 0;
            int page_r = page;
            int dim_rBuf = 0;
            long ccx = 0;
            lastpage = false;
            do
            {
                val += 1;
                try
                {
                    // Only retries clear the receive buffer.
                    if (val != 1)
                        RxBufferClear();
                }
                catch
                {
                }
                key = Crypt.MakeKey();
                Payload[0] = key;
                Crypt.Crypt(page_r, key);
                Payload[1] = page_r;

                ccx = page_r;
                // Page p covers image cells p*128 through p*128+127. Example: page 3 starts at
                // 0x180.
                int k = page_r * 0x80;
                for (int n = 0; n < 0x80; n++)
                {
                    int hh = Convert.ToInt32("0x" + DataFlash[k + n], 16);
                    Payload[2 + n] = hh;
                    ccx = ccx + hh;
                }
                // Example: page 1 with every data byte 0xFF gives 1 + 128*255 = 32641, and 32641 %
                // 256 = 129.
                ccx = ccx % 256;
                Payload[0x80 + 2] = Convert.ToInt32(ccx);

                WriteReport(ComP, Payload, Payload.Length);

                // Page 0xF8 is handled as the final page. The device answers it with one status
                // byte instead of echoing the page.
                if (page_r != 0xF8)
                {
                    // The echo reply is 130 values. Bytes 1 to 128 are compared with the sent
                    // data.
                    int[] RdBuf = new int[0x80 + 2];
                    int[] rdDecBuf = new int[0x80];
                    int cc_checksum = page_r;
                    dim_rBuf = 0;
                    try
                    {
                        ReadReport(ref RdBuf, ref dim_rBuf, true, TimeOut);
                    }
                    catch
                    {
                        return C_Error;
                    }


                    // A short or wrong-length reply retries while attempts remain, then fails with
                    // C_Error or C_Error_buffer. Every failure exit first drops the port back to
                    // 9600 baud.
                    if (dim_rBuf < 2)
                    {
                        if (val > nerror)
                        {
                            SetBaud(9600);
                            return C_Error;
                        }

                    }
                    else
                        if (dim_rBuf != 0x80 + 2)
                    {
                        if (val > nerror)
                        {
                            SetBaud(9600);
                            return C_Error_buffer;
                        }
                    }
                    else
                    {
                        bool mismatch = false;
                        for (int z = 0; z < 0x80; z++)
                        {
                            rdDecBuf[z] = RdBuf[z + 1];
                            int hh = Convert.ToInt32("0x" + DataFlash[k + z], 16);
                            if (rdDecBuf[z] != hh)
                            {
                                // A mismatch with attempts left restarts the loop, which sends the
                                // page again with a new key.
                                if (val <= nerror)
                                {
                                    mismatch = true;
                                    break;
                                }
                                else
                                {
                                    SetBaud(9600);
                                    return C_Error_buffer;
                                }
                            }
                            cc_checksum += rdDecBuf[z];
                        }
                        if (mismatch)
                            continue;

                        // Recomputes ccx's formula over the echoed bytes. C_OK is returned only
                        // when the two sums agree; otherwise the page is resent until the limit is
                        // passed.
                        cc_checksum = cc_checksum % 256;

                        if (ccx != cc_checksum)
                        {
                            if (val > nerror)
                            {
                                SetBaud(9600);
                                return C_CheckSum;
                            }
                        }
                        else
                            return C_OK;

                    }
                }
                else
                {
                    int[] RdBuf = new int[1];
                    dim_rBuf = 0;
                    try
                    {
                        ReadReport(ref RdBuf, ref dim_rBuf, true, TimeOut);
                    }
                    catch
                    {
                        return C_Error;
                    }

                    if (dim_rBuf != 1)
                    {
                        if (val > nerror)
                        {
                            SetBaud(9600);
                            return C_Error_buffer;
                        }
                    }
                    else
                    {
                        // Only a one-byte answer to the final page sets lastpage. That byte is
                        // returned, so the caller treats a nonzero status as failure.
                        lastpage = true;
                        return RdBuf[0];
                    }
                }
            }
            while (true);
        }
		
		
		public bool SetBaud(int Baud)
		{
			try 
			{
				Com.SetBaud(Baud);
				return true;
			} 
            catch 
			{
				return false;
			}
		}
		
		public int ChecksumCalc(ref int[] Buf, int data_len)
		{
			int sum = 0;
			int dimBuf;
			
			// A length of 0 returns 0 without reading Buf. Example: {0xAA, 0x10, 0x55} sums to
			// 0x10F, giving 0x0F.
			if (data_len == 0)
				return 0;
			else
				dimBuf = data_len;
			for (int k=0; k < dimBuf; k++)
			{
				sum += Buf[k];
			}
            return sum % 256;
		}
		
		public bool ReadReport(ref int[] Buf, ref int Len, bool checksum, int wait)
		{
            int ChecksumV = 0;

			if (ComPresent && Com.Read(ref Buf,ref  Len, wait) == false)
			{
				return false;
			}
			else
			{
				try
				{
					// Succeeds only when exactly Buf.Length bytes are reported. When checksum is
					// set, the last byte must equal the sum of all earlier bytes modulo 256.
					// Callers also inspect Len themselves to pick retry codes.
					if ( Len == Buf.Length)
					{
						if (checksum)
						{
							for (int i=0; i<= (Buf.Length - 2); i++)
							{
								ChecksumV += Buf[i];
							}
							ChecksumV = ChecksumV % 256;

							if (Buf[ Buf.Length - 1] != ChecksumV)
							{
								return false;
							}
						}
						
						return true;
					}
				}
				catch
				{
					return false;
				}
			}

            return false;
		}
		
		public bool WriteReport( int ComNumber, int[] Buf, int Len)
		{
			byte[] Buf2;
			
			if (ComPresent)
			{
				try
				{
					Buf2 = new byte[Len];
					for (int c=0; c<Len;c++)
					{
						// Convert.ToByte throws for values outside 0..255, and the catch turns
						// that into false.
						Buf2[c] = Convert.ToByte(Buf[c]);
					}
					return Com.Write(ComNumber, Buf2, Len);
				}
				catch
				{
                    return false;
				}
			}
			else
			{
				return false;
			}
		}
		
		public bool COMOpen(int ComP)
		{
			try
			{
				ComPresent = Com.Open(ComP);
				return ComPresent;
			}
			catch
			{
				return false;
			}
		}
		public bool findAllCOMs( ref string[] ports, ref int[] PortN)
		{
			try
			{
                return Com.COMPortsFind(ref ports, ref PortN);
			}
			catch
			{
				return false;
			}	
		}
		public bool COMClose()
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
		
		public int SetTimeOut(int ComP, ref int TimeOut)
		{
			string HidOrCom;
			
			HidOrCom = "COM";
			// The doubled timeout is written back through the ref parameter. Example: CmdSend
			// passes 300 + 240, so the read waits 1080.
			TimeOut = TimeOut*2;

			// Only port number 0 leads to an open attempt here, and that path always returns
			// C_no_port. Any other number goes straight to setting the timeout.
			if (ComP == 0)
			{
				try
				{
					if (COMOpen(ComP) == false)
						return C_no_port;
					if (ComP == 0)
						return C_no_port;
				}
				catch{
					return C_no_port;
				}
			}

			//set COM
			if (HidOrCom == "COM")
			{
				// Marking the port present lets the following WriteReport calls send data.
				ComPresent = true;
				try
				{
					if (Com.SetTimeOut(TimeOut) == false)
						return C_Error_set;
				}
				catch
				{
					return C_Error_set;
				}
			}

			return 1;
		}
		
		public int CmdSend(int ComNumber, int Cmd, int WrLen, ref int[] RdBuf, int RdLen, int TimeOut, bool AnswerChksumVerify, int Ecu)
		{
			int val, answer;
			bool ok;
            TimeOut = TimeOut + 240;
			val = SetTimeOut(ComNumber, ref TimeOut);
			if (val != 1)
				return val;
			val = 0;
			answer = C_Error;
			int[] Buf = new int[WrLen];
			int dim_rBuf = 0;

            // Ecu 0 frames are the command, 0x5A, 0x00. Ecu 1 frames are 0xAA, the command, 0x55,
            // zero padding and a final byte-sum checksum. Example: command 0x10 with WrLen 4 sends
            // AA 10 55 0F. Any other Ecu value sends WrLen zero bytes.
            if (Ecu == 0)
            {
                Buf[0] = Cmd;
                Buf[1] = 0x5A;
                Buf[2] = 0x00;
            }

            if (Ecu== 1)
            {
                Buf[0] = cAA;
                Buf[1] = Cmd;
                Buf[2] = c55;
                Buf[WrLen - 1] = ChecksumCalc(ref Buf, Buf.Length - 1);
            }
            while (true)
			{
				// Allows three attempts, then returns the last answer: C_Error or the device's
				// first reply byte.
				if ((val += 1) > 3)
					return answer;
				RxBufferClear();
                ok = WriteReport(ComNumber, Buf, Buf.Length);
                if (ok == false)
					return C_Error;
				else
				{
					// An RdLen of 0 expects no reply, so a successful write counts as success.
					if (RdLen == 0)
						return C_OK;
					else
					{
						try
						{
                            ok = ReadReport(ref RdBuf, ref dim_rBuf, AnswerChksumVerify, TimeOut);
						}
						catch
						{
							return C_Error;
						}

                        if (ok == false || dim_rBuf != RdLen)
						{
                            answer = C_Error;
						}
						else
						{
							// A complete reply whose first byte is 0xAA or 0 is accepted. Any
							// other first byte is kept as the answer and the command is resent.
							if (RdBuf[0] == cAA || RdBuf[0] == 0)
							{
								break;
							}
                            else
                                answer = RdBuf[0];
						}
					}
				}
			}
            if (ok == false)
			{
				answer = 6;
                return C_Error;
			}
            return C_OK;
		}

        public bool dyn3FwRead(int ComNumber, ref int[] RdBuf, int TimeOut)
        {
            Stopwatch stopwatch = new Stopwatch();
            int val = 0;
            int k, jj, ccj;
            do
            {
                // Allows two attempts.
                if ((val += 1) > 2)
                    return false;

                stopwatch.Reset();
                stopwatch.Start();
                RxBufferClear();
                while (true)
                {
                    // Busy-waits up to 1000 ms for more than two bytes of incoming data before
                    // sending. If none arrive, the read fails.
                    if (stopwatch.ElapsedMilliseconds >= 1000)
                        return false;
                    if (Com.RxDataToRead() > 2)
                    {
                        stopwatch.Stop();
                        break;
                    }
                }
                RxBufferClear();

                // Sends command 3 in an 11-byte Ecu 1 frame and expects a 10-byte reply;
                // C_Error_buffer is 10 and is used as the read length. The reply checksum is not
                // verified here.
                if (CmdSend(ComNumber, 3, 0x0B, ref RdBuf, C_Error_buffer, TimeOut, false, 1) == C_OK)
                {
                    if (RdBuf[0] == 0 && RdBuf[1] == 3 && RdBuf[2] == 2 && RdBuf[3] == 8 && RdBuf[4] == cAA && RdBuf[5] == 0xbb && RdBuf[6] == 0xcc && RdBuf[7] == 0x3e)
                    {
                        // For this fixed reply pattern, the descending loop moves bytes 2–7 to 4–9
                        // without overwriting its sources, then bytes 2 and 3 are zeroed.
                        for (k = 9; k >= 4; k--)
                            RdBuf[k] = RdBuf[k - 2];
                        RdBuf[3] = 0;
                        RdBuf[2] = 0;
                        return true;
                    }
                    // Replies whose byte 1 is 0x11, 0x12 or 0xC1–0xC3 carry a checksum of bytes
                    // 0–6 in byte 7. On a match, that checksum moves to byte 9 and bytes 2–6 shift
                    // to 4–8.
                    if ((RdBuf[1] == 0x11 || RdBuf[1] == 0x12) || (RdBuf[1] >= 0xc1 && RdBuf[1] <= 0xc3))
                    {
                        jj = 0;
                        for (ccj = 0; ccj < 7; ccj++)
                            jj += RdBuf[ccj];
                        jj = jj & 0xFF;
                        if (jj == RdBuf[7])
                        {
                            RdBuf[9] = jj;
                            for (k = 8; k >= 4; k--)
                                RdBuf[k] = RdBuf[k - 2];
                            RdBuf[3] = 0;
                            RdBuf[2] = 0;
                            return true;
                        }
                    }
                    else
                    {
                        // Other replies are accepted unshifted when byte 2 is 0xAA or 0, byte 3 is
                        // 0 or 1, and byte 9 equals the sum of bytes 0, 1 and 4–8 modulo 256.
                        // Otherwise the loop tries again.
                        if (RdBuf[2] == cAA || RdBuf[2] == 0)
                        {
                            if (RdBuf[3] == 1 || RdBuf[3] == C_OK)
                            {
                                jj = 0;
                                for (ccj = 0; ccj < 9; ccj++)
                                {
                                    if (ccj != 2 && ccj != 3)
                                        jj += RdBuf[ccj];
                                }
                                jj = jj & 0xFF;
                                if (jj == RdBuf[9])
                                    return true;
                            }
                        }
                    }
                }
                else
                    return false;
            }
            while (true);
        }
    }
}
