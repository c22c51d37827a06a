using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The operating system's OWN open-file panel: on Windows comdlg32's GetOpenFileName.
    ///
    /// The dialog runs off the main thread because it is modal: left on it, the game
    /// freezes behind the panel. The answer is published as a plain flag that the main
    /// thread polls, so nothing touches the managed rendering API off the main thread.
    /// </summary>
    public static class FileDialog
    {
        /// <summary>One pick at a time. Set by the main thread, answered by the dialog thread.</summary>
        static volatile int _state;
        static string _path;

        public enum State { Idle, Open, Picked, Cancelled, Failed }

        public static bool Supported { get { return true; } }

        /// <summary>Start the panel. False means it did not open (one is already open).</summary>
        public static bool Open(string title, string[] extensions)
        {
            if (_state == (int)State.Open)
                return false;
            var owner = GetActiveWindow();
            var filter = "*." + string.Join(";*.", extensions ?? new[] { "png", "jpg", "jpeg" });
            string name = title + " (" + filter + ")\0" + filter + "\0\0";
            _path = null;
            _state = (int)State.Open;
            var thread = new Thread(() =>
            {
                var buffer = Marshal.AllocHGlobal(PathChars * 2);
                try
                {
                    for (int i = 0; i < PathChars * 2; i++)
                        Marshal.WriteByte(buffer, i, 0);
                    var ofn = new OpenFileName
                    {
                        lStructSize = Marshal.SizeOf(typeof(OpenFileName)),
                        hwndOwner = owner,
                        lpstrFilter = name,
                        nFilterIndex = 1,
                        lpstrFile = buffer,
                        nMaxFile = PathChars,
                        lpstrTitle = title,
                        Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_HIDEREADONLY | OFN_EXPLORER,
                    };
                    if (GetOpenFileNameW(ref ofn))
                    {
                        _path = Marshal.PtrToStringUni(buffer);
                        _state = (int)State.Picked;
                    }
                    else
                        _state = (int)State.Cancelled;
                }
                catch (Exception) { _state = (int)State.Failed; }
                finally { Marshal.FreeHGlobal(buffer); }
            }) { IsBackground = true, Name = "G2 file dialog" };
            // comdlg32 wants an STA thread.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return true;
        }

        /// <summary>
        /// The outcome, exactly once: the path on <see cref="State.Picked"/>. Polling again
        /// afterwards reads Idle.
        /// </summary>
        public static State Poll(out string path)
        {
            path = null;
            var state = (State)_state;
            if (state == State.Picked)
            {
                path = _path;
                _state = (int)State.Idle;
            }
            else if (state == State.Cancelled || state == State.Failed)
                _state = (int)State.Idle;
            return state;
        }

        /// <summary>
        /// GetOpenFileName has no cancel entry point: the caller simply stops waiting for
        /// a dialog the player walked away from.
        /// </summary>
        public static void Cancel()
        {
        }

        const int OFN_HIDEREADONLY    = 0x00000004;
        const int OFN_NOCHANGEDIR     = 0x00000008;
        const int OFN_PATHMUSTEXIST   = 0x00000800;
        const int OFN_FILEMUSTEXIST   = 0x00001000;
        const int OFN_EXPLORER        = 0x00080000;
        const int PathChars           = 4096;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();
    }
}
