/*
 * Drives a firmware upgrade and a version read over a DynoCOM link owned by each Firmware
 * instance. Update opens the port, loads the image and, for Dyn3 devices, sends a command at the
 * device's baud rate. It then switches to 9600 baud, requests upgrade mode and sends pages from 0
 * until the final page is answered. Exits after that handshake restore 57600 baud and close the
 * port. ReadVersion fills Ver from either a Dyn3 or a Dyra reply and closes the port unless
 * opening it failed.
 */
using System;
using System.Threading;


namespace Dyno
{
    public class Firmware
    {
        /// <summary>
        /// Timeout passed to every DynoCOM command; SetTimeOut doubles it.
        /// </summary>
        int wait = 300;
        public  class Version
        {
            public string Type;
            public string Letter;
            public string Number;
            public string Month;
            public string Year;
        }
        public Version Ver = new Version();

        DynoCOM DCom = new DynoCOM();

        public int Update(int ComP, bool Dyn3NotDyra, string FilePath, ref int PagesSent, int Ecu)
		{
			try
			{	
				int dimDataFlash = 0;
                bool end = false;

                // Counts the pages answered with status 0, so after a failure it shows how far the
                // upload got.
                PagesSent = 0;//valori ritornati

                if (!DCom.COMOpen(ComP))
				{
					return RetCodes.RET__ERROR_COM;
				}

                if (DCom.LoadFileFlash(FilePath, ref dimDataFlash) == false)
				{
                    DCom.COMClose();
                    return RetCodes.RET__ERROR_FILE_LOADING;
				}
				
				// The single increment below makes both handshake and page failures return the
				// code that follows RET__ERROR_PREPARE_CMD.
				int ret = RetCodes.RET__ERROR_PREPARE_CMD;

                int val2 = 0;

                // Ecu 1 uses 57600 baud and Ecu 0 uses 19200 for the entry command. Other Ecu
                // values keep the current rate.
                if (Ecu == 1)
                    DCom.SetBaud(57600);
                if (Ecu == 0)
                    DCom.SetBaud(19200);
                int[] xdummy = new int[1];
                // Dyn3 devices get an entry command: 0x9B in a 4-byte frame for Ecu 1, or 0x23 in
                // a 3-byte frame for Ecu 0. In both cases one reply byte is read without checksum
                // verification.
                if (Dyn3NotDyra)
                {
                    if (Ecu == 1)
                        val2 = DCom.CmdSend(ComP, 0x9B, 4, ref xdummy, xdummy.Length, wait, false, Ecu);
                    if (Ecu == 0)
                        val2 = DCom.CmdSend(ComP, 0x23, 3, ref xdummy, xdummy.Length, wait, false, Ecu);
                }
                System.Threading.Thread.Sleep(350);
                ret++;
                DCom.SetBaud(9600);
                // The handshake is tried twice. A nonzero result from both attempts aborts the
                // update.
                val2 = DCom.CMD_Upgrade(ref ComP, wait);
                if (val2 != 0)
                    val2 = DCom.CMD_Upgrade(ref ComP, wait);
                if (val2 != 0)
                {
                    DCom.SetBaud(57600);
                    DCom.COMClose();
                    return ret;
                }
				
				val2 = 0;

                // Pages are sent in order from 0. end becomes true only when the final page is
                // answered, and a zero status for it still counts that page.
                while (!end)
				{
					try
					{
						val2 = DCom.CMD_UpgradeAT32_send_page_DYRA(ref ComP, wait, PagesSent,ref end);
						if (val2 != 0)
						{
                            DCom.SetBaud(57600);
                            DCom.COMClose();    													
                            return ret;
						}
						else
							PagesSent += 1;
					}
					catch
					{
                        DCom.SetBaud(57600);
                        DCom.COMClose();							
						return RetCodes.RET__ERROR_NOT_SPECIFIED;
					}
				}
			}
			catch
			{
                DCom.SetBaud(57600);
                DCom.COMClose();				
				return RetCodes.RET__ERROR_NOT_SPECIFIED;
			}

            DCom.SetBaud(57600);
            DCom.COMClose();
			
			return RetCodes.RET__OK;
		}
		
		
		public int ReadVersion(int ComP, bool Dyn3NotDyra)
		{

			int	cmd;
			int	answ;
			
			try 
			{
				Ver.Type   = "-";
                Ver.Letter = "-";
                Ver.Number = "-";
                Ver.Month  = "-";
                Ver.Year   = "-";
				
				if (DCom.COMOpen(ComP) == false)
				{
					return RetCodes.RET__ERROR_COM; //no control
				}
				DCom.SetBaud(57600);

				if (Dyn3NotDyra)
				{
					int[] RdBuf = new int[10];
					if (DCom.dyn3FwRead(ComP, ref RdBuf, wait) == true)
					{
                        Char	letter;
                        // Byte 8 holds the letter, and the value 0xCC is shown as "-".
                        letter = Convert.ToChar(RdBuf[8]);
                        if (RdBuf[8] == 0xCC)
                            Ver.Letter = "-";
                        else
                            Ver.Letter = letter.ToString();
	
						// The number is formatted as two hex digits, and the month and year as two
						// decimal digits. Example: bytes 0x12, 3 and 24 give "12", "03" and "24".
						Ver.Number = RdBuf[1].ToString("X2");
						Ver.Month = RdBuf[4].ToString("D2");
						Ver.Year = RdBuf[5].ToString("D2");
                        Dyn3FwType();
						answ = RetCodes.RET__OK;
					}
					else
					{
						answ = RetCodes.RET__ERROR_FW_READING;					
					}
				}
				else //dyra
				{
					int[] RdBuf = new int[8];
					// Command 0x10 goes in a 4-byte checksummed frame and expects an 8-byte reply
					// with a verified checksum. Bytes 1–3 hold the number, month and year.
					cmd = DCom.CmdSend(ComP, 0x10, 4, ref RdBuf, 8, wait, true, 1);//read version command received
					if (cmd == 0) //it's dyra
					{
						Ver.Type		= "Dyra";
						Ver.Letter		= "-";
						Ver.Number		= RdBuf[1].ToString("X2");
						Ver.Month		= RdBuf[2].ToString("D2");
						Ver.Year		= RdBuf[3].ToString("D2");
						answ = RetCodes.RET__OK;
					}						
					else
					{
						answ = RetCodes.RET__ERROR_FW_READING;
					}
				}
			}
			catch
			{
                answ = RetCodes.RET__ERROR_NOT_SPECIFIED;//io_error
			}

            DCom.COMClose();
            return answ;
		}

        /// <summary>
        /// Letters B, K, R and T decide the type directly. Otherwise the hex number decides it.
        /// Example: Letter "-" with Number "C2" gives "Truck", and an unlisted number such as "07"
        /// gives "Race".
        /// </summary>
        private void Dyn3FwType()//only if bytes are correct
        {
            switch (Ver.Letter)
            {
                case "B":
                    Ver.Type = "Bike";
                    break;
                case "K":
                    Ver.Type = "Truck";
                    break;
                case "R":
                    Ver.Type = "Race";
                    break;
                case "T":
                    Ver.Type = "Tractor";
                    break;
                default:
                    switch (Ver.Number)
                    {
                        case "06":
                            Ver.Type = "Bike";
                            break;
                        case "C1":
                        case "C2":
                        case "C3":
                            Ver.Type = "Truck";
                            break;
                        case "11":
                        case "12":
                            Ver.Type = "Tractor";
                            break;
                        default:
                            Ver.Type = "Race";
                            break;
                    }
                    break;
            }
        }
    }
}
