/*
 * Decides whether a license key is accepted by reading an encoded expiry year and month, either
 * from a local ".lic" file or from a web page named after part of the key, and comparing it with
 * today's date. Probes of the registry for IDE keys and of the folders around the running
 * executable for debug and project files decide early results for keys marked 'A' or 'B' and one
 * late result after expiry. The rest joins arguments into a text line and either appends it to a
 * log file or inserts it into the edit control of a "DBWin" window, plus small integer helpers.
 */
using Microsoft.Win32;
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace CalvoTia.SSL
{
    public class Ssl
    {
        /// <summary>
        /// Native user32 calls used only by the static OurPrintf to find a window, reach its first
        /// child and insert text into it.
        /// </summary>
        internal class Win32
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr FindWindow(string ClsName, string WinName);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr GetWindow(IntPtr hWnd, int cmd);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, string lParam);

            /// <summary>
            /// GW_CHILD makes GetWindow return the first child window; the EM_ values are
            /// edit-control messages to set the selection, scroll the caret into view and replace
            /// the selection.
            /// </summary>
            internal const int GW_CHILD = 5;
            internal const int EM_SETSEL = 0x00b1;
            internal const int EM_SCROLLCARET = 0x00b7;
            internal const int EM_REPLACESEL = 0x00c2;
        }

        public const int SSLFLAG_RETURN_MSG_ID = 0x0001;
        public const int SSLFLAG_FIRST_MSG_ONLY = 0x0002;

        public const int MSG_FILE_NOT_FOUND = 1;
        public const int MSG_READ_ERROR = 3;
        public const int MSG_WRITE_ERROR = 4;
        public const int MSG_MEMORY_LOCK = 5;
        public const int MSG_OTHER = 99;

        /// <summary>
        /// Returns true when the key is accepted, including whenever the lease value cannot be
        /// downloaded, and false only when the lease has expired and the late dev check does not
        /// rescue it. LicenseYYMM is zeroed first and set only on the false path. The key needs at
        /// least 18 characters, or the indexing below throws.
        /// </summary>
        public static bool SslLicValid(string key,
                      ref int LicenseYYMM)
        {
            string StrUrl = "https://www.lease-check.example/lic_exp/";
            string StrUrl2 = "https://www.lease-check-mirror.example/lic_exp/";
            string filenm = "";
            string FileNmCnt = "";
            string extStr = "";
            string cnst_str = "";
            int leaseMonths = 0;
            int months;
            int yyyy;
            int mm;
            int nowYears;
            int nowMonths;
            int expireMonths;
            bool NotLeasable = false;
            bool GotIt = false;
            LicenseYYMM = 0;
            // The 25th character picks a mode: 'A' and 'B' accept immediately when their probe
            // finds no development setup and otherwise fall through to the normal check, and 'F'
            // enables the local file.
            if ((key.Length >= 25) && (key[24] == 'A'))        /* Development use only */
            {
                if (!IsDev2())
                {
                    return true;
                }
            }
            else if ((key.Length >= 25) && (key[24] == 'B'))   /* Development use only */
            {
                if (!IsDev())
                {
                    return true;
                }
            }
            else if ((key.Length >= 25) && (key[24] == 'F'))   /* Lease Offline */
            {
                NotLeasable = true;
            }
            // After truncation, Substring(18) yields at most five characters, so keys of 23 or
            // more characters build names of a fixed length.
            if (key.Length > 23)
                key = key.Substring(0, 23);
            // For example, a digit '7' at index 16 and a tail of "12345" give "smo712345",
            // FileNmCnt "712345", file "smo712345.lic" and page "smo712345.htm"; a non-digit gives
            // "srab12345" and FileNmCnt "12345".
            if ((key[16] >= '0') && (key[16] <= '9'))
            {
                cnst_str = "smo" + key[16] + key.Substring(18);
                FileNmCnt = cnst_str.Substring(3);
            }
            else
            {
                cnst_str = "srab" + key.Substring(18);
                FileNmCnt = cnst_str.Substring(4);
            }
            filenm = cnst_str + ".lic";
            cnst_str += ".htm";
            StrUrl += cnst_str;
            StrUrl2 += cnst_str;
            // The file holds three little-endian ints: the first is skipped, the second is the
            // lease value, and the third must equal FileNmCnt. A mismatch or any exception leaves
            // GotIt false, so the web lookup runs.
            if ((NotLeasable == true) && File.Exists(filenm))
            {
                try
                {
                    FileStream st = new FileStream(filenm, FileMode.Open);
                    byte[] B = new byte[4];
                    st.Read(B, 0, 4);
                    st.Read(B, 0, 4);
                    int mths = ToInt(B);
                    st.Read(B, 0, 4);
                    int lastone = ToInt(B);
                    if (lastone == Convert.ToInt32(FileNmCnt))
                    {
                        leaseMonths = mths;
                        GotIt = true;
                    }
                    st.Close();
                }
                catch (Exception)
                {
                }
            }
            // A failed download returns true. A body shorter than 4 or longer than 10 characters
            // triggers the mirror URL, and a failed or equally bad mirror reply also returns true.
            if (GotIt == false)
            {
                WebClient w = new WebClient();
                Byte[] B;
                try
                {
                    B = w.DownloadData(StrUrl);
                }
                catch (Exception)
                {
                    return true;
                }
                w.Dispose();
                UTF8Encoding enc = new UTF8Encoding();
                cnst_str = enc.GetString(B);
                if ((cnst_str.Length < 4) || (cnst_str.Length > 10))
                {
                    w = new WebClient();
                    try
                    {
                        B = w.DownloadData(StrUrl2);
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                    w.Dispose();
                    cnst_str = enc.GetString(B);
                    if ((cnst_str.Length < 4) || (cnst_str.Length > 10))
                        return true;
                }
                // Only the first four characters are parsed, outside any try, so a non-numeric
                // body throws out of the method.
                if (cnst_str.Length > 4)
                    cnst_str = cnst_str.Substring(0, 4);
                leaseMonths = Convert.ToInt32(cnst_str);
            }
            // The lease value is YYMM with a two-digit year: 2405 gives yyyy 24 and months 5. The
            // compound assignment also leaves leaseMonths holding only the month part.
            yyyy = leaseMonths / 100;
            months = leaseMonths -= (yyyy * 100);
            // Months 21 to 32 map to 1 to 12, so 2425 decodes like 2405. Months 13 to 20 and those
            // above 32 clamp to 12, and 0 stays 0.
            if ((months >= 21) && (months <= 32))
            {
                months -= 20;
            }
            if (months > 32)
            {
                months = 12;
            }
            if ((months > 12) && (months < 21))
            {
                months = 12;
            }
            // Expiry is three months past the encoded month: 24*12+5+3 = 296.
            expireMonths = yyyy * 12 + months + 3;
            // Today is put on the same scale (years since 2000 times 12, plus the month), so the
            // key stays accepted while that figure is below 296.
            nowYears = DateTime.Today.Year - 2000;
            mm = DateTime.Today.Month;
            nowMonths = nowYears * 12 + mm;
            if (nowMonths < expireMonths)
            {
                return true;
            }
            // Here leaseMonths is the raw month part, so an expired value with month 1 to 12 is
            // still accepted unless an IDE is detected; only months outside that range, or a
            // detected IDE, reach false.
            if ((leaseMonths >= 1) && (leaseMonths <= 12) && !IsDev())
            {
                return true;
            }
            // The reported month is the normalized one, so 2425 reports 2405.
            LicenseYYMM = yyyy * 100 + months;
            return false;
        }
        /// <summary>
        /// Assembles four bytes little-endian: {0x10, 0x27, 0, 0} gives 10000. A last byte of 0x80
        /// or more yields a negative int.
        /// </summary>
        static int ToInt(byte[] chrs)
        {
            int[] chars = new int[4];
            for (int i = 0; i < 4; i++)
                chars[i] = chrs[i];
            return chars[3] << 24 | (chars[2] << 16) | (chars[1] << 8) | chars[0];
        }

        /// <summary>
        /// True on the first HKCR ProgID, or IDE key under HKLM or HKCU, that exists and has at
        /// least one subkey; order only affects which check ends the search.
        /// </summary>
        static bool IsDev()
        {
            if (HasClassKey("VisualStudio.DTE"))
                return true;
            if (HasClassKey("VisualStudio.DTE.7.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.7.1"))
                return true;
            if (HasClassKey("VisualStudio.DTE.8.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.9.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.10.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.11.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.12.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.13.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.14.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.15.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.16.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.17.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.18.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.19.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.20.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.21.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.22.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.23.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.24.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.25.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.26.0"))
                return true;
            if (HasClassKey("VisualStudio.DTE.27.0"))
                return true;
            if (HasKey("Software\\Embarcadero\\BDS"))           /* Delphi */
                return true;
            if (HasKey("Software\\Microsoft\\VisualFoxPro"))    /* VFP */
                return true;
            if (HasKey("Software\\Microsoft\\Visual Basic"))    /* VB 32 bit */
                return true;

            return false; /* Could not detect the existence of a known IDE PRogramming envronment */
        }

        /// <summary>
        /// Looks for build leftovers around the entry executable. There is no entry assembly, no
        /// location, or a location not ending in ".exe" in all give false.
        /// </summary>
        static bool IsDev2()
        {
            Assembly exe_asm = Assembly.GetEntryAssembly();
            string exe;

            if (exe_asm == null)
                return false;
            exe = exe_asm.Location;
            if (exe == null || exe.Length == 0)
                return false;

            // Lowercasing makes the ".exe" test case-insensitive and strips the extension for the
            // sidecar checks.
            exe = exe.ToLower();
            if (exe.EndsWith(".exe"))
            {
                int len = exe.Length;
                exe = exe.Substring(0, len - 4);
                // A .pdb or .map file with the same base name beside the executable counts at
                // once.
                if (File.Exists(exe + ".pdb"))
                    return true;
                if (File.Exists(exe + ".map"))
                    return true;  /* G++ mingw typically with -debug linker directive */
            }
            else
                return false;

            // Directories that contain any files that match these
            if (HasFileExt(exe, "*.sln"))  // VS building C#, CPP
                return true;
            // Each pattern starts a fresh walk up from the executable's own folder, so a matching
            // file in any ancestor short of the drive or share root counts.
            if (HasFileExt(exe, "*.dpr"))  // Code Gear Delphi
                return true;
            if (HasFileExt(exe, "*.dproj"))
                return true;
            if (HasFileExt(exe, "*.vbp"))  // VB
                return true;
            if (HasFileExt(exe, "*.prg"))  // Visual Fox Pro
                return true;
            if (HasFileExt(exe, "*.pjx"))
                return true;
            if (HasFileExt(exe, "*.c"))
                return true;
            if (HasFileExt(exe, "*.cs"))
                return true;
            if (HasFileExt(exe, "*.pas"))
                return true;
            return false;
        }

        /// <summary>
        /// Removes one path segment per pass and searches that folder only, not subfolders. For
        /// "c:\\w\\app\\bin\\app" it searches c:\w\app\bin, c:\w\app, then c:\w, and stops at "c:".
        /// Exceptions from Directory.GetFiles are not caught.
        /// </summary>
        static bool HasFileExt(string exe, string ext)
        {
            while (true)
            {
                string[] files;
                int i = exe.LastIndexOf('\\');  // VC protects this delimiter, do not use '/'
                if (i < 0)
                    return false;
                exe = exe.Substring(0, i);
                // A drive root such as "c:" ends the walk unsearched.
                if (exe.EndsWith(":"))
                    return false;
                // For a UNC path, "\\\\server" with no further backslash ends the walk, so the
                // server level is never listed.
                if (exe.StartsWith("\\\\"))
                {
                    string node = exe.Substring(2, exe.Length - 2);
                    if (node.IndexOf('\\') < 0)
                        return false;
                }
                files = Directory.GetFiles(exe, ext);
                if (files != null && files.Length >= 1)
                    return true;
            }
        }

        /// <summary>
        /// A missing key makes OpenSubKey return null; the resulting exception is caught, giving
        /// false. A key with no subkeys also gives false.
        /// </summary>
        static bool HasClassKey(string key)
        {
            bool stat = false;
            RegistryKey keys = null;
            try
            {
                keys = Registry.ClassesRoot.OpenSubKey(key, false);
                stat = keys.GetSubKeyNames().Length >= 1;
                keys.Close();
                if (stat)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Checks the machine hive first, then the current user, with the same rule as HasClassKey.
        /// </summary>
        static bool HasKey(string key)
        {
            bool stat = false;
            RegistryKey keys;
            try
            {
                keys = Registry.LocalMachine.OpenSubKey(key, false);
                stat = keys.GetSubKeyNames().Length >= 1;
                keys.Close();
                if (stat)
                    return true;
            }
            catch (Exception)
            {
            }
            try
            {
                keys = Registry.CurrentUser.OpenSubKey(key, false);
                stat = keys.GetSubKeyNames().Length >= 1;
                keys.Close();
                if (stat)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Maps an int flag to bool with zero as false.
        /// </summary>
        internal bool True(int val)
        {
            return (val != 0);
        }
        internal bool False(int val)
        {
            return (val == 0);
        }

        /// <summary>
        /// Joins arguments with single spaces and writes "null object" for nulls. The two-argument
        /// call binds to the non-params (object, bool) overload, so the line goes to the window and
        /// not the log.
        /// </summary>
        public bool OurPrintf(params object[] msg)
        {
            string line = "";
            foreach (object obj in msg)
            {
                if (line.Length > 0)
                    line += " ";
                if (obj != null)
                    line += obj.ToString();
                else
                    line += "null object";
            }
            return OurPrintf(line, false);
        }
        /// <summary>
        /// Same joining as the instance version, but the line goes to the log file.
        /// </summary>
        public static bool StcDiskPrintf(params object[] msg)
        {
            string line = "";
            foreach (object obj in msg)
            {
                if (line.Length > 0)
                    line += " ";
                if (obj != null)
                    line += obj.ToString();
                else
                    line += "null object";
            }
            return OurPrintf(line, true);
        }
        /// <summary>
        /// Simply forwards to LogPrintf.
        /// </summary>
        public bool DiskPrintf(params object[] msg)
        {
            return LogPrintf(msg);
        }
        /// <summary>
        /// Same joining; logs to the file.
        /// </summary>
        public bool LogPrintf(params object[] msg)
        {
            string line = "";
            foreach (object obj in msg)
            {
                if (line.Length > 0)
                    line += " ";
                if (obj != null)
                    line += obj.ToString();
                else
                    line += "null object";
            }
            return OurPrintf(line, true);
        }
        /// <summary>
        /// Static twin of the instance OurPrintf; goes to the window.
        /// </summary>
        public static bool StcPrintf(params object[] msg)
        {
            string line = "";
            foreach (object obj in msg)
            {
                if (line.Length > 0)
                    line += " ";
                if (obj != null)
                    line += obj.ToString();
                else
                    line += "null object";
            }
            return OurPrintf(line, false);
        }

        /// <summary>
        /// With LogIt set, it appends a timestamped line to the fixed log path. Otherwise it
        /// inserts text into the "DBWin" window's first child, which it treats as an edit control.
        /// </summary>
        static unsafe bool OurPrintf(object msg, bool LogIt)
        {
            string Cap;
            string log_path = "c:\\temp\\wpn.log";

            Cap = msg.ToString();
            if (LogIt)
            {
                StreamWriter sw = null;
                try
                {
                    // Appends in ASCII. A file that cannot be opened returns false, while write
                    // errors after opening propagate.
                    sw = new StreamWriter(log_path, true, Encoding.ASCII);
                }
                catch (Exception)
                {
                    return false;
                }
                sw.Write(DateTime.Now.ToString());
                sw.Write(" --> ");
                sw.WriteLine(Cap);
                sw.Close();
                return true;
            }
            // When no such window or child exists, nothing is written and the method still returns
            // true.
            IntPtr hWnd = Win32.FindWindow("DBWin", null);
            if (IntPtr.Zero != hWnd)
            {
                IntPtr hWndC = Win32.GetWindow(hWnd, Win32.GW_CHILD);
                if (IntPtr.Zero != hWndC)
                {
                    bool StartsWithCtrlChars = false;
                    int cnt;
                    int i;
                    // i ends at the first character below a space, or at the length if there is
                    // none.
                    fixed (char* c = Cap)
                    {
                        for (i = 0, cnt = Cap.Length; i < cnt; ++i)
                        {
                            if (c[i] < ' ')
                                break;
                        }
                    }
                    // The flag is set whenever that point falls before index 32: "ok" gives i = 2
                    // and is set, while a plain 40-character line gives i = 40, is not set, and
                    // gets "\r\n" appended inline. Either way a line break follows the text.
                    if (i < 32)
                    {
                        StartsWithCtrlChars = true;
                    }
                    if (!StartsWithCtrlChars)
                    {
                        Cap += "\r\n";
                    }
                    // Start and end 0x7fff put the caret at that position, which the control
                    // clamps to the end of shorter text, so the insert appends.
                    Win32.SendMessage(hWndC, Win32.EM_SETSEL, (IntPtr)0x7fff, (IntPtr)0x7fff);
                    Win32.SendMessage(hWndC, Win32.EM_REPLACESEL, IntPtr.Zero, Cap);
                    Win32.SendMessage(hWndC, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
                    if (StartsWithCtrlChars)
                    {
                        Win32.SendMessage(hWndC, Win32.EM_SETSEL, (IntPtr)0x7fff, (IntPtr)0x7fff);
                        Win32.SendMessage(hWndC, Win32.EM_REPLACESEL, IntPtr.Zero, "\r\n");
                        Win32.SendMessage(hWndC, Win32.EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Scales x*y/z in 64 bits and rounds the quotient up when the remainder is at least half
        /// of z. 15/4 gives 3 rem 3 and returns 4, while 21/4 gives 5 rem 1 and returns 5. A z of
        /// zero throws, and negative remainders never round.
        /// </summary>
        internal int MulDiv(int x, int y, int z)
        {
            long Result, rem;
            long argA = (long)x * y;
            Result = argA / z;
            rem = argA % z;
            if (rem >= (z >> 1))
                Result += 1;
            return (int)Result;
        }
    }
}
