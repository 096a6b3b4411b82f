/*
 * Saves a string-to-string dictionary to a plain text file as one "key > value" line per pair and
 * loads such a file back. FileWrite writes the format that FileRead parses, so written pairs read
 * back with keys and values trimmed. Both methods return false instead of throwing.
 */
using System.IO;
using System.Collections.Generic;


namespace DictionaryOnFile
{
    static class DictOnFile
    {
        //********************************************************************
        public static bool FileRead(ref Dictionary<string,string> Dict, string FileName)
        //********************************************************************
        {
            try
            {
                string line;
                using (StreamReader  sr = new StreamReader(FileName))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] txt;

                        // Splitting into at most two parts cuts only at the first '>', so a value
                        // may contain '>': "a > b>c" gives key "a" and value "b>c".
                        txt = line.Split(new char[] { '>' }, 2);
                        // Lines without '>', blank lines included, are skipped.
                        if (txt.Length > 1)
                        {
                            // A repeated key keeps its last value, and entries already in Dict
                            // that the file does not mention stay.
                            Dict[txt[0].Trim()] = txt[1].Trim();
                        }
                    }
                    return true;
                }
            }
            catch
            {
                // A missing or unreadable file gives false, and pairs read before the failure stay
                // in Dict.
                return false;
            }
        }

        //********************************************************************
        public static bool FileWrite(ref Dictionary<string, string> Dict, string FileName)
        //********************************************************************
        {
            try
            {
                string line;

                using (StreamWriter sw = new StreamWriter(FileName))
                {
                    sw.Flush();

                    foreach (var pair in Dict)
                    {
                        // The spaces around '>' are removed again by Trim when the file is read.
                        line = pair.Key + " > " + pair.Value;
                        sw.WriteLine(line);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
