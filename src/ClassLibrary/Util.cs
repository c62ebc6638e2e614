/*
 * Appends log lines to a per-day file and maps a two-digit model code to the type and inf names
 * that Signature uses for file names and tags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ClassLibrary
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Util
    {
        public Util()
        {
        }

        public void gravarLog(string txt)
        {
                string _dt = DateTime.Now.ToShortDateString();
                string _hr = DateTime.Now.ToShortTimeString();
                string _maquina = System.Net.Dns.GetHostName();

                string _pastaLog = @"c:\temp\log\";
                // The name takes fixed positions of the culture's short date: dd/MM/yyyy gives c +
                // yyyyMMdd + sharp.txt, while other formats change the name or make Substring
                // throw.
                string nomeArqLog = _pastaLog + @"c" + _dt.Substring(6, 4) + _dt.Substring(3, 2) + _dt.Substring(0, 2) + "sharp.txt";

                // Append mode, so lines accumulate in the day's file.
                StreamWriter w = new StreamWriter(nomeArqLog, true);

                using (w)
                {
                    w.WriteLine(_hr + " " + _maquina + " " + txt);
                }

             }



        /// <summary>
        /// 55 and 65 both give "NFe"; 56 and any unlisted code give "NA".
        /// </summary>
        public string tipoPelomodelo(int _mod)
        {
            switch (_mod) {
                case 55:
                    return "NFe";
                case 56:
                    return "NA";
                case 57:
                    return "CTe";
                case 58:
                    return "MDFe";
                case 65:
                    return "NFe";
                case 67:
                    return "CTe-OS";
                default:
                    return "NA";
            };
        }

        /// <summary>
        /// Differs from tipoPelomodelo only for 57 and 67, both "Cte", matching elements such as
        /// infCte.
        /// </summary>
        public string infPelomodelo(int _mod)
        {
            switch (_mod) {
                case 55:
                    return "NFe";
                case 56:
                    return "NA";
                case 57:
                    return "Cte";
                case 58:
                    return "MDFe";
                case 65:
                    return "NFe";
                case 67:
                    return "Cte";
                default:
                    return "NA";
            };
        }


    }
}
