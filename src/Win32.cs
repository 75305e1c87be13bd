/*
 * Wraps native Windows calls: listing visible titled top-level windows with their process ids,
 * bringing a window to the front, reading another process's command line from its PEB, and reading
 * a process start time. The methods are independent and share no state. The read helpers return
 * null or zero on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Watchtower
{
    internal static class Win32
    {
        delegate bool 列挙コールバック(IntPtr hwnd, IntPtr lp);
        [DllImport("user32.dll")] static extern bool EnumWindows(列挙コールバック cb, IntPtr lp);
        [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int c);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint from, uint to, bool attach);
        const int SW_SHOW = 5, SW_RESTORE = 9;

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr h, int cls, ref PROCESS_BASIC_INFORMATION info, int len, out int ret);
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
        }
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, int size, out IntPtr read);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// Limited query rights are enough for NtQueryInformationProcess, and VM_READ is needed for
        /// every ReadProcessMemory call below.
        /// </summary>
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, PROCESS_VM_READ = 0x0010;
        /// <summary>
        /// These offsets and the 8-byte pointer reads assume the target process uses the 64-bit
        /// memory layout.
        /// </summary>
        const int PEB_ProcessParameters = 0x20;     // PEBからのオフセット（x64）
        const int RTL_CommandLine = 0x70;           // ProcessParameters内のオフセット

        public sealed class 窓情報
        {
            public IntPtr Hwnd;
            public int プロセスID;
            public string 題名;
        }

        public static List<窓情報> 可視ウインドウ一覧()
        {
            var 結果 = new List<窓情報>();
            // The callback returns true for every window so enumeration never stops early. Hidden
            // windows and windows with empty titles are skipped.
            EnumWindows((h, lp) =>
            {
                if (!IsWindowVisible(h)) return true;
                int 長さ = GetWindowTextLength(h);
                if (長さ <= 0) return true;
                // Capacity is length plus one to leave room for the terminating null, so a
                // 10-character title gets capacity 11.
                var sb = new StringBuilder(長さ + 1);
                GetWindowText(h, sb, sb.Capacity);
                GetWindowThreadProcessId(h, out uint pid);
                結果.Add(new 窓情報 { Hwnd = h, プロセスID = (int)pid, 題名 = sb.ToString() });
                return true;
            }, IntPtr.Zero);
            return 結果;
        }

        /// Windowsの前面化制限を回避して確実に前へ出す。
        public static void 前面へ(IntPtr h)
        {
            if (h == IntPtr.Zero) return;
            // Attaching the foreground thread's input to the target thread lets
            // SetForegroundWindow work even when this process is not in front.
            uint 自分 = GetWindowThreadProcessId(GetForegroundWindow(), out _);
            uint 相手 = GetWindowThreadProcessId(h, out _);
            bool 繋ぐ = 自分 != 相手;
            if (繋ぐ) AttachThreadInput(自分, 相手, true);
            // A minimized window needs SW_RESTORE, because SW_SHOW would leave it iconic.
            ShowWindow(h, IsIconic(h) ? SW_RESTORE : SW_SHOW);
            SetForegroundWindow(h);
            // Detach afterwards so the two threads go back to separate input queues.
            if (繋ぐ) AttachThreadInput(自分, 相手, false);
        }

        /// プロセスのコマンドラインをPEBから読む。読めなければnull。
        public static string コマンドライン取得(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var info = new PROCESS_BASIC_INFORMATION();
                // Information class 0 is ProcessBasicInformation, and any nonzero NTSTATUS is
                // treated as failure.
                if (NtQueryInformationProcess(h, 0, ref info, Marshal.SizeOf(info), out _) != 0) return null;
                if (info.PebBaseAddress == IntPtr.Zero) return null;

                // PEB -> ProcessParameters -> CommandLine(UNICODE_STRING: Length(2), MaxLength(2), Buffer(ptr))
                var pp = ポインタ読み(h, info.PebBaseAddress + PEB_ProcessParameters);
                if (pp == IntPtr.Zero) return null;
                var ucs = new byte[16];
                // The 16 bytes are the UNICODE_STRING: bytes 0-1 hold the length, 2-3 the maximum
                // length, 4-7 padding and 8-15 the buffer pointer.
                if (!ReadProcessMemory(h, pp + RTL_CommandLine, ucs, 16, out _)) return null;
                // The length is in bytes, not characters, so 20 bytes decode to 10 UTF-16
                // characters.
                int 長さ = BitConverter.ToUInt16(ucs, 0);
                IntPtr バッファ = (IntPtr)BitConverter.ToInt64(ucs, 8);
                // An upper bound of 32768 bytes caps the second read.
                if (長さ <= 0 || バッファ == IntPtr.Zero || 長さ > 32768) return null;
                var buf = new byte[長さ];
                if (!ReadProcessMemory(h, バッファ, buf, 長さ, out _)) return null;
                return Encoding.Unicode.GetString(buf);
            }
            catch { return null; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Reads one 8-byte pointer and returns zero when the read fails, which callers handle like
        /// a null pointer.
        /// </summary>
        static IntPtr ポインタ読み(IntPtr h, IntPtr addr)
        {
            var b = new byte[8];
            if (!ReadProcessMemory(h, addr, b, 8, out _)) return IntPtr.Zero;
            return (IntPtr)BitConverter.ToInt64(b, 0);
        }

        public static DateTime? 起動時刻(Process p)
        {
            // StartTime can throw, for example for an exited or protected process, and that case
            // becomes null.
            try { return p.StartTime; } catch { return null; }
        }
    }
}
