/*
 * Runs a console tool with three commands: ports lists serial ports, version reads a device's
 * firmware version, and update flashes a firmware file. For version and update, Main merges the
 * arguments into Dyno.cfg, checks that the required settings are present, and then calls Firmware.
 * The result is also the exit code, and Main prints its RetCodes name, except after a successful
 * version read.
 */
using System;
using System.Collections.Generic;
using DictionaryOnFile;

namespace Dyno
{
    class Program
    {
        const string CfgFile = "Dyno.cfg";
        static string[] Keys = { "Port", "Device", "Ecu", "File" };

        //********************************************************************
        static int Main(string[] args)
        //********************************************************************
        {
            string cmd = args.Length > 0 ? args[0] : "";
            // needed counts the leading Keys a command requires: Port and Device for version, all
            // four for update. 0 means an unknown or missing command, which ends in the usage
            // text.
            int needed = cmd == "version" ? 2 : cmd == "update" ? 4 : 0;
            Dictionary<string, string> Cfg = new Dictionary<string, string>();

            if (cmd == "ports")
                return Ports();

            if (needed != 0)
            {
                DictOnFile.FileRead(ref Cfg, CfgFile);
                // Arguments overwrite stored values by position, so "version 5" changes only Port
                // and keeps the saved Device. The merge is written back before validation.
                for (int i = 1; i < args.Length && i <= Keys.Length; i++)
                    Cfg[Keys[i - 1]] = args[i];
                DictOnFile.FileWrite(ref Cfg, CfgFile);
            }
            for (int i = 0; i < needed; i++)
            {
                if (!Cfg.ContainsKey(Keys[i]))
                    needed = 0;
            }
            if (needed == 0)
            {
                Console.WriteLine("Usage: Dyno.exe ports | version [port] [Dyn3|Dyra] | update [port] [Dyn3|Dyra] [ecu] [file]");
                return RetCodes.RET__ERROR_NOT_SPECIFIED;
            }

            Firmware Fw = new Firmware();
            int port = Convert.ToInt32(Cfg["Port"]);
            // Only the exact, case-sensitive text Dyn3 sets dyn3; Dyra and any other value leave
            // it false.
            bool dyn3 = Cfg["Device"] == "Dyn3";
            int ret;
            if (cmd == "version")
            {
                ret = Fw.ReadVersion(port, dyn3);
                if (ret == RetCodes.RET__OK)
                {
                    Console.WriteLine(Fw.Ver.Type + " " + Fw.Ver.Letter + " " + Fw.Ver.Number + " " + Fw.Ver.Month + "/" + Fw.Ver.Year);
                    // A successful read returns here, so only the version line is printed.
                    return ret;
                }
            }
            else
            {
                int pages = 0;
                ret = Fw.Update(port, dyn3, Cfg["File"], ref pages, Convert.ToInt32(Cfg["Ecu"]));
                Console.WriteLine("Pages sent: " + pages);
            }
            // Maps the numeric result back to a name by casting each public RetCodes field to int.
            // Every field sharing the value is printed.
            foreach (System.Reflection.FieldInfo f in typeof(RetCodes).GetFields())
            {
                if ((int)f.GetValue(null) == ret)
                    Console.WriteLine(f.Name);
            }
            return ret;
        }

        //********************************************************************
        static int Ports()
        //********************************************************************
        {
            string[] ports = new string[0];
            int[] numbers = new int[0];

            // findAllCOMs fills two parallel arrays, so ports[i] is printed beside numbers[i].
            if (!new DynoCOM().findAllCOMs(ref ports, ref numbers))
            {
                Console.WriteLine("No serial port found");
                return RetCodes.RET__ERROR_COM;
            }
            for (int i = 0; i < ports.Length; i++)
                Console.WriteLine(ports[i] + " " + numbers[i]);
            return RetCodes.RET__OK;
        }
    }
}
