/*
 * Runs one ICMP ping described by a settings file and writes the outcome to a text file. Main
 * starts a single worker thread and polls the shared terminated flag until the worker sets it. The
 * worker's do_work picks the settings file from the first argument or a desktop fallback.
 * exec_Icmp then reads host and waitMsec, pings, and hands the outcome to result_OK or result_NG.
 * Every result writer builds its output path from a three-part fInf array (directory, base name,
 * extension) plus ".out".
 */
using System;
using System.IO;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace proserpineIcmp
{
    class ProserpineIcmp
    {
        static public string UserAppDataDir { 
            get {
                return KjDir.AppDataDir + @"\JTC\Proserpine"; 
            } 
        }

        /// <summary>
        /// Shared with the worker thread; do_work may replace it with the desktop fallback path.
        /// </summary>
        static string[] args = null;
        /// <summary>
        /// The only signal between the two threads; it starts false and only thread1 sets it.
        /// </summary>
        static MonitoredInt terminated = new MonitoredInt(false);

        static void Main(string[] args_orig)
        {
            args = args_orig;

            Threader.X t_start = new Threader.X(thread1);
            // The one-element object array is passed through to thread1, which ignores it.
            Threader thr = new Threader(t_start, new object[] { "" });
            thr.go();
            Thread.Sleep(50);
            // Main only polls the flag; terminated is set once do_work finishes, whether it returns
            // normally or throws.
            while (terminated.isFalse)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Worker entry point; prm is not read. The empty catch discards any exception from
        /// do_work; terminated is set either way.
        /// </summary>
        private static void thread1(object[] prm)
        {
            try
            {
                Thread.Sleep(50);
                do_work();
            }
            catch
            {
            }
            finally
            {
                terminated.setTrue();
            }
        }

        static void do_work()
        {

            Console.Write("Proserpine");

            string[] fInf;
            // Every pass either breaks or returns, so this loop runs at most once and acts as an
            // if. With no argument, Desktop\ICMP.txt is used when it exists; otherwise an error
            // file is written to the desktop and the run ends.
            while (args == null || args.Length < 1)
            {
                string fname;

                fname = KjDir.DesktopDirectory + @"\ICMP.txt";
                if (KjFile.Exists(fname, false))
                {
                    args = new string[] { fname };
                    break;
                }

                // result joins these parts as desktop\proserpineIcmpError [YYYYMMDD]
                // [HHMMSS].txt.out.
                fInf = new string[] { KjDir.DesktopDirectory, "proserpineIcmpError [YYYYMMDD] [HHMMSS]", "txt" };
                result(fInf, KjString.NG_PREFIX + " No Params (ファイルを指定してください)" + KjString.CrLf);
                return; //今回はここで終了($_ret)
            }
            Console.Write(" ICMP");

            // Only the first argument is read. For example, "{{Dir.Exec}}\ping.txt" becomes the
            // running assembly's directory followed by "\ping.txt".
            string fnameReg = args[0];
            fnameReg = fnameReg.Replace("{{Dir.Exec}}", KjDir.AssemblyDir);
            if (!KjFile.Exists(fnameReg, true))
            {
                fInf = new string[] { KjDir.DesktopDirectory, "proserpineIcmpError [YYYYMMDD] [HHMMSS]", "txt" };
                result(fInf, "NG: NotFound, " + fnameReg);
                return; //今回はここで終了($_ret)
            }
            Console.Write("  ver. 1.0");
            Console.Write("  (C)LORROFEN");
            Console.WriteLine(" 2006-2010");
            Console.WriteLine(" Reading \"" + fnameReg + "\" ...");
            exec_Icmp(fnameReg);
            Console.WriteLine(" Done.");
        }

        //--------------------------------------------------
        private static void result(string[] fInf, string mess)
        {
            // Writes mess exactly as given, with no "result:" line and no console echo, unlike
            // result_NG.
            KjLog OUTFILE = new KjLog(fInf[0] + @"\" + fInf[1] + @"." + fInf[2] + @".out", false);
            OUTFILE.writeText_openAfresh("UTF-8", true);
            OUTFILE.writeText_one(mess);
            OUTFILE.Close();
        }


        //--------------------------------------------------
        private static void result_NG(string[] fInf, string error_info)
        {
            KjLog OUTFILE = new KjLog(fInf[0] + @"\" + fInf[1] + @"." + fInf[2] + @".out", false);
            OUTFILE.writeText_openAfresh("UTF-8", true);
            OUTFILE.writeText_one(@"result: NG");
            OUTFILE.writeText_one(@"ErrorInfo: """ + error_info + @"""");
            OUTFILE.Close();
            Console.WriteLine(KjString.CrLf + error_info);
        }

        //--------------------------------------------------
        private static void result_OK(string[] fInf, string icmp_info, string host, int waitMsec)
        {
            // Writes four lines (result, IcmpInfo, host, waitMsec), then echoes icmp_info to the
            // console.
            KjLog OUTFILE = new KjLog(fInf[0] + @"\" + fInf[1] + @"." + fInf[2] + @".out", false);
            OUTFILE.writeText_openAfresh("UTF-8", true);
            OUTFILE.writeText_one("result: OK");
            OUTFILE.writeText_one(@"IcmpInfo: """ + icmp_info + @"""");
            OUTFILE.writeText_one(@"host: """ + host + @"""");
            OUTFILE.writeText_one(@"waitMsec: " + waitMsec);
            OUTFILE.Close();
            Console.WriteLine(KjString.CrLf + icmp_info);
        }


        //--------------------------------------------------
        /// <summary>実際の処理はこの私的static関数</summary>
        private static void exec_Icmp(string fname)
        {
            try
            {
                // The output file name comes from the settings file's own path.
                string[] fInf = KjFile.get_fInfStrings(fname);

                KjLog INFILE = new KjLog(fname, false);
                StringUtil ifs = INFILE.readFile_flags(KjLog.rMode.READ_00 | KjLog.rMode.SKIP_IS_COMMENT | KjLog.rMode.SKIP_IS_EMPTY | KjLog.rMode.PREFER_LEFT, 0);
                // A null reader means the settings file could not be read, and this is reported as
                // NG.
                if (ifs == null)
                {
                    result_NG(fInf, "File CannotRead, " + fname);
                    return;
                }
                // The null default means a missing key and an empty value both fail the check
                // below.
                string host = ifs.getValue_igC("host", null/*default値*/);
                if (string.IsNullOrEmpty(host))
                {
                    result_NG(fInf, "host: is NOZLS");
                    return;
                }
                // Falls back to 2500 ms when the key is absent.
                int waitMsec = ifs.getValue_asInt("waitMsec", 2500);

                KjPing p = new KjPing(host, null);
                p.ping(waitMsec);
                // A non-null result counts as success. Otherwise errorMessage is flattened to one
                // line: CRLF first, then any lone CR or LF, each become a space. ResultType 3 also
                // gets an E3 prefix naming the host.
                if (p.result != null)
                {
                    result_OK(fInf, p.result, host, waitMsec);
                }
                else
                {
                    string s = p.errorMessage.Replace(KjString.CrLf, " ");
                    s = s.Replace("\r", " ");
                    s = s.Replace("\n", " ");
                    if (p.ResultType == 3)
                    {
                        s = "E3: Destination Unreachable(" + p.ResultType + ") " + host + " 宛先到達不能 " + s;
                    }
                    result_NG(fInf, s);
                }
            }
            catch (Exception e)
            {
                // The fInf from the try block is out of scope here, so it is rebuilt. If
                // get_fInfStrings itself throws, that exception escapes to thread1's empty catch
                // and no output file is written.
                string[] fInf = KjFile.get_fInfStrings(fname);

                string s = e.ToString().Replace(KjString.CrLf, " ");
                s = s.Replace("\r", " ");
                s = s.Replace("\n", " ");
                result_NG(fInf, "Exception, " + s);
            }
        }
    }
}
