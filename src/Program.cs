/*
 * Sends one request string to a running Snarl window as a WM_COPYDATA message and reports the
 * integer it returns. Main treats every argument but the last as an option and the last as the
 * request. It sets the static quietMode and unabridgedMode flags before calling send, which reads
 * quietMode. send finds the window, copies the UTF-8 bytes into unmanaged memory, sends the
 * message synchronously, then frees the memory. The raw result becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace heysnarl
{
    public class Program
    {
        /// <summary>
        /// Sequential layout keeps the field order Win32 expects when this struct is marshalled by
        /// reference to SendMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        // Winuser.h
        public const int WM_USER = 1024;
        public const int WM_COPYDATA = 74;

        /// <summary>
        /// Placed in dwData of every request so the receiver can tell these messages apart from
        /// other WM_COPYDATA traffic.
        /// </summary>
        static readonly IntPtr SNARL_MESSAGE_ID = new IntPtr(0x534E4C04);

        static bool quietMode = false;
        static bool unabridgedMode = false;

        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string strClassName, string strWindowName);
        
        [DllImport("User32.dll")]
        static extern Int32 SendMessage(IntPtr hWnd, Int32 Msg, Int32 wParam, ref COPYDATASTRUCT lParam);

        static int Main(string[] args)
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = string.Format("{0}.{1}.{2}", fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart);            
            string header = string.Format("\nHeySnarl {0}\nCopyright (c) 2016-2018 Example Works", version);

            // With no arguments only the usage text is printed, Snarl is never contacted, and the
            // exit code is 0.
            if (args.Length < 1)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(header);
                Console.ResetColor();
                Console.WriteLine("\nUsage: heysnarl [options] {win32_ipc_v4_request}");
                Console.WriteLine("\nOptions:");
                Console.WriteLine(" -q   Quiet mode");
                Console.WriteLine(" -r   Return unabridged result only");
                return 0;
            }

            // A single argument is always taken as the request, even "-q"; options count only when
            // something follows them.
            if (args.Length > 1)
            {
                List<string> options = args.ToList();
                options.RemoveAt(options.Count - 1);
                quietMode = options.Contains("-q");
                // "-x" is accepted as an alias of "-r".
                unabridgedMode = options.Contains("-r") || options.Contains("-x");
            }

            string request = args[args.Length - 1];
            int result = send(request);

            if (!quietMode)
            {
                if (unabridgedMode)
                    Console.WriteLine(result);
                else
                {
                    // For example, 5 prints "Ok:5", 0 or -260 prints "Ok", and -201 prints
                    // "Failed:201".
                    if (result > 0) 
                        Console.WriteLine("Ok:" + result);
                    else if (result == 0 || ((result <= -250) && (result >= -299)))
                        Console.WriteLine("Ok");
                    else
                        Console.WriteLine("Failed:" + Math.Abs(result));
                }
            }

            return result;
        }

        private static int send(string request)
        {
            // If the window is missing, this returns -201, and "Snarl not running" is printed even
            // in quiet mode.
            IntPtr hWnd = FindWindow("w>Snarl", "Snarl");
            if (hWnd == IntPtr.Zero)
            {
                Console.WriteLine("Snarl not running");
                return -201;
            }

            if (!quietMode)
                Console.WriteLine("Snarl found");

            // marshall string to unmanaged memory
            byte[] utf8Request = Encoding.UTF8.GetBytes(request);   // utf-8           
            
            COPYDATASTRUCT cds;
            cds.dwData = SNARL_MESSAGE_ID;
            // cbData counts bytes, not characters, and no terminating zero is appended, so the
            // receiver must rely on this length.
            cds.cbData = utf8Request.Length;
            cds.lpData = Marshal.AllocHGlobal(utf8Request.Length);
            Marshal.Copy(utf8Request, 0, cds.lpData, utf8Request.Length);

            // send message
            if (!quietMode)
                Console.WriteLine("Sending via Win32...");
            // SendMessage blocks until the window has handled the message, which is why the buffer
            // can be freed right after. wParam carries this process's id.
            int result = SendMessage(hWnd, WM_COPYDATA, Process.GetCurrentProcess().Id, ref cds);
            Marshal.FreeHGlobal(cds.lpData);

            return result;
        }
    }
}
