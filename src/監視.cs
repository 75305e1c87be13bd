/*
 * Lists the visible VS Code and Chrome windows from their titles, then relates each running claude
 * process to a VS Code window and gives that window a status, rank and lamp colour. A process's
 * conversation file is found from the --resume id in its command line, or otherwise as the
 * earliest unclaimed .jsonl created at most 15 seconds before the process started. The cwd
 * recorded in that file is matched to a window by folder name. Two statics persist between calls:
 * CPU time is measured as the change since the previous call, so a process seen for the first time
 * counts as idle, and the parent-process table is rebuilt at most every 2 seconds. 所属推定 separately
 * ties a Chrome row to a VS Code row by substring match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Watchtower;

public enum 種別
{
    VSCode = 0,
    Chrome = 1,
}

/// <summary>一覧に行として出る窓。VS Code もブラウザも同じ構造で扱う。</summary>
public sealed class 窓行
{
    public nint Hwnd;
    public 種別 種;
    public string キー名, 表示名, 副題, 照合;
    public int タブ数, 子数, 段;
    public bool 迷子;
    /// <summary>
    /// Lower values win when 状態を割り当てる merges processes into a window, so any status beats the
    /// initial 9; Chrome rows start at 7.
    /// </summary>
    public int 順位 = 9;
    public string 状態 = "";
    public string ランプ色 = "#FF7A7A85";
    /// <summary>
    /// Minutes since the latest write to any linked conversation file; 99999 remains when none was
    /// linked.
    /// </summary>
    public double 経過分 = 99999;
}

internal static class 監視
{
    // ---- プロセスの系図(誰から産まれたか)。Process には親が無いので自分で引く
    private struct PROCESSENTRY32
    {
        /// <summary>
        /// Field order and sizes must match the native PROCESSENTRY32, and dwSize is set from
        /// Marshal.SizeOf before the first enumeration call.
        /// </summary>
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
    [DllImport("kernel32.dll")] private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll")] private static extern bool Process32First(nint snap, ref PROCESSENTRY32 e);
    [DllImport("kernel32.dll")] private static extern bool Process32Next(nint snap, ref PROCESSENTRY32 e);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Strips whitespace, underscores, hyphens and full-width spaces, then lowercases: "My_Project
    /// - A" becomes "myprojecta"; null or empty gives "".
    /// </summary>
    public static string 正規化(string? s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, @"[\s_\-　]", "").ToLowerInvariant();

    private static string 会話置き場 =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");

    /// <summary>
    /// Only the "--resume=" form with a 36-character id is captured; any other command line counts
    /// as having no id and goes down the new-tab path.
    /// </summary>
    private static readonly Regex 再開抽出 =
        new(@"--resume=([0-9a-f\-]{36})", RegexOptions.Compiled);
    /// <summary>
    /// Holds each claude process's TotalProcessorTime from the previous call, so the next call can
    /// compute the CPU seconds used in between.
    /// </summary>
    private static readonly Dictionary<int, TimeSpan> 前回CPU = new();

    /// <summary>現に開いているもの。VS Code・Chrome。</summary>
    public static List<窓行> 現状取得()
    {
        var 一覧 = new List<窓行>();
        var vsPid = Process.GetProcessesByName("Code").Select(p => p.Id).ToHashSet();
        var chPid = Process.GetProcessesByName("chrome").Select(p => p.Id).ToHashSet();

        foreach (var w in Win32.可視ウインドウ一覧())
        {
            if (vsPid.Contains(w.プロセスID) && w.題名.EndsWith("Visual Studio Code"))
            {
                // Example: "main.cs - myapp - Visual Studio Code" gives parts ["main.cs",
                // "myapp"], folder "myapp" and subtitle "main.cs"; a title with one part leaves
                // the folder empty, so 照合 is "".
                var 本体 = Regex.Replace(w.題名, @"\s*-\s*Visual Studio Code$", "");
                var 区 = Regex.Split(本体, @"\s+-\s+");
                var 場 = 区.Length >= 2 ? 区[^1] : "";
                場 = Regex.Replace(場, @"\s*\((ワークスペース|Workspace)\)$", "");
                一覧.Add(new 窓行 {
                    Hwnd = w.Hwnd, 種 = 種別.VSCode,
                    キー名 = string.IsNullOrEmpty(場) ? "(フォルダ無し)" : 場,
                    表示名 = string.IsNullOrEmpty(場) ? "(フォルダ無し)" : 場,
                    副題 = 区.Length >= 2 ? string.Join(" - ", 区[..^1]) : 本体,
                    照合 = 正規化(場)
                });
            }
            else if (chPid.Contains(w.プロセスID) && w.題名.EndsWith("Google Chrome"))
            {
                var 本体 = Regex.Replace(w.題名, @"\s*-\s*Google Chrome$", "");
                // The key uses only the first 24 characters, so tabs whose titles share that
                // prefix get the same key; 照合 is built from the full title, including the browser
                // suffix.
                var 冒頭 = 本体.Length > 24 ? 本体[..24] : 本体;
                一覧.Add(new 窓行 {
                    Hwnd = w.Hwnd, 種 = 種別.Chrome,
                    キー名 = $"Ch:{冒頭}",
                    表示名 = 本体.Length > 46 ? 本体[..46] + "…" : 本体,
                    副題 = "Chrome",
                    照合 = 正規化(w.題名),
                    順位 = 7
                });
            }
        }

        状態を割り当てる(一覧);
        return 一覧;
    }

    /// <summary>
    /// いま動いている claude から、開いている先を辿る。
    /// 「どの会話で、どの作業フォルダで動いているか」を突き止め、それを VS Code の窓に結ぶ。
    /// 状態(実行中/承認待ち/返事待ち/放置/新規タブ)もここで決める。
    /// </summary>
    private static void 状態を割り当てる(List<窓行> 窓)
    {
        // プロセスごとの情報
        var 会話ID = new Dictionary<int, string>();   // プロセス → 再開する会話ID
        var parent = new Dictionary<int, int>();
        var cpu = new Dictionary<int, double>();
        foreach (var p in Process.GetProcessesByName("claude"))
        {
            try
            {
                var cmd = Win32.コマンドライン取得(p.Id) ?? "";
                var m = 再開抽出.Match(cmd);
                会話ID[p.Id] = m.Success ? m.Groups[1].Value : "";
                parent[p.Id] = 親プロセスID(p.Id);
                var 今 = p.TotalProcessorTime;
                // CPU seconds used since the previous call, or 0 at first sighting; if the
                // command-line read throws, the process is skipped entirely.
                cpu[p.Id] = 前回CPU.TryGetValue(p.Id, out var 昔) ? (今 - 昔).TotalSeconds : 0;
                前回CPU[p.Id] = 今;
            }
            catch { }
            finally { p.Dispose(); }
        }

        // 会話の台帳(セッションID → ファイル)
        var 台帳 = new Dictionary<string, FileInfo>();
        try
        {
            // Every .jsonl under the projects folder, searched recursively and keyed by file name
            // without extension; a later duplicate name overwrites an earlier one, and a missing
            // folder leaves the ledger empty.
            foreach (var f in new DirectoryInfo(会話置き場).GetFiles("*.jsonl", SearchOption.AllDirectories))
                台帳[Path.GetFileNameWithoutExtension(f.Name)] = f;
        }
        catch { }

        var 会話 = new Dictionary<int, FileInfo>();           // プロセス → 会話
        var 使用済 = new HashSet<string>();
        // Exact --resume matches are claimed first so the time-based guess below cannot hand them
        // to another process.
        foreach (var kv in 会話ID)
            if (!string.IsNullOrEmpty(kv.Value) && 台帳.TryGetValue(kv.Value, out var f))
            {
                会話[kv.Key] = f;
                使用済.Add(kv.Value);
            }

        // --resume が無い(新規タブ)ものは、起動時刻の近い未使用の会話から
        foreach (var pid in 会話ID.Keys.OrderBy(x => x))
        {
            if (会話.ContainsKey(pid)) continue;
            DateTime? 開始 = null;
            try { using var 相手 = Process.GetProcessById(pid); 開始 = 相手.StartTime; } catch { }
            if (開始 == null) continue;
            // Processes are visited in ascending pid order, and each takes the earliest unclaimed
            // file created no sooner than 15 seconds before its start: for a start time t, a file
            // from t−10 s beats one from t+20 s, and one from t−20 s is ignored.
            var cand = 台帳.Values
                .Where(f => f.CreationTime >= 開始.Value.AddSeconds(-15) && !使用済.Contains(Path.GetFileNameWithoutExtension(f.Name)))
                .OrderBy(f => f.CreationTime).FirstOrDefault();
            if (cand != null)
            {
                会話[pid] = cand;
                使用済.Add(Path.GetFileNameWithoutExtension(cand.Name));
            }
        }

        // 親プロセス → 作業フォルダ
        var 作業 = new Dictionary<int, string>();
        // Keyed by parent pid, so a sibling claude without a conversation can borrow the folder on
        // the fallback below.
        foreach (var kv in 会話)
        {
            var c = 作業フォルダ(kv.Value);
            if (!string.IsNullOrEmpty(c) && parent.TryGetValue(kv.Key, out var pp))
                作業[pp] = c;
        }

        // 各プロセス → どの窓か
        foreach (var pid in 会話ID.Keys)
        {
            会話.TryGetValue(pid, out var f);
            var cwd = "";
            var 触る気配 = false;
            var 経過 = 99999.0;

            if (f == null && parent.TryGetValue(pid, out var par) && 作業.TryGetValue(par, out var c))
                cwd = c;   // 起動したてで会話がまだ無い

            if (f != null)
            {
                // Refresh discards FileInfo's cached times so LastWriteTime is current.
                f.Refresh();
                経過 = (DateTime.Now - f.LastWriteTime).TotalMinutes;
                cwd = 作業フォルダ(f) ?? cwd;
                触る気配 = 最終行が道具呼び(f);
            }

            // 今この瞬間に働いているか(CPU を使っていれば実行中)
            var 働く = cpu.TryGetValue(pid, out var 使) ? 使 : 0;
            // Checked in order: 0.2 or more CPU seconds since the last call means running (0); no
            // file means new tab (5); a tool_use last line means awaiting approval (1); a write
            // within 180 minutes means awaiting reply (2); otherwise idle (3). For example, 0.1 s
            // of CPU and a write 30 minutes ago without tool_use gives rank 2.
            var (rank, lab, rgb) = 働く >= 0.2 ? (0, "実行中", "#FF4EC96A")
                : f == null ? (5, "新規タブ", "#FF55555E")
                : 触る気配 ? (1, "承認待ち", "#FFE08A3C")
                : 経過 < 180 ? (2, "返事待ち", "#FFE3D24A")
                : (3, "放置", "#FF7A7A85");

            var 該当窓 = 対応する窓(窓, cwd);
            if (該当窓 != null)
            {
                // Several processes can land on one window: タブ数 counts them, the lowest rank sets
                // the status, and 経過分 keeps the smallest elapsed time.
                該当窓.タブ数++;
                if (rank < 該当窓.順位) { 該当窓.順位 = rank; 該当窓.状態 = lab; 該当窓.ランプ色 = rgb; }
                if (経過 < 該当窓.経過分) 該当窓.経過分 = 経過;
            }
        }

        // VS Code windows that received no process get rank 6.
        foreach (var w in 窓)
            if (w.種 == 種別.VSCode && w.タブ数 == 0) { w.状態 = "Claude無"; w.ランプ色 = "#FF55555E"; w.順位 = 6; }
    }

    private static 窓行? 対応する窓(List<窓行> 窓, string cwd)
    {
        if (string.IsNullOrEmpty(cwd)) return null;
        // A cwd equal to the home folder matches the first VS Code window without a folder, whose
        // 照合 is empty.
        if (正規化(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) == 正規化(cwd))
            return 窓.FirstOrDefault(w => w.種 == 種別.VSCode && string.IsNullOrEmpty(w.照合));
        // Uses the last path segment: C:\work\my-app gives "myapp". An exact match wins; otherwise
        // the first window where either string ends with the other, so a 照合 of "app" would also
        // match.
        var 鍵 = 正規化(Path.GetFileName(cwd.TrimEnd('\\')));
        if (string.IsNullOrEmpty(鍵)) return null;
        return 窓.FirstOrDefault(w => w.種 == 種別.VSCode && w.照合 == 鍵) ??
               窓.FirstOrDefault(w => w.種 == 種別.VSCode && !string.IsNullOrEmpty(w.照合) && (鍵.EndsWith(w.照合) || w.照合.EndsWith(鍵)));
    }

    private static string? 作業フォルダ(FileInfo f)
    {
        // Returns the first top-level string "cwd" found in the first 8 lines; lines that fail to
        // parse are skipped, and null results when none has it.
        foreach (var line in 保管.先頭行(f.FullName, 8))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("cwd", out var c) && c.ValueKind == JsonValueKind.String)
                    return c.GetString();
            }
            catch { }
        }
        return null;
    }

    private static bool 最終行が道具呼び(FileInfo f)
    {
        var line = 保管.最終行(f.FullName);
        if (string.IsNullOrEmpty(line)) return false;
        try
        {
            // True only when message.content is an array holding an element whose type is
            // "tool_use"; a last line cut short by the 64 KiB read fails to parse and gives false.
            using var doc = JsonDocument.Parse(line!);
            if (doc.RootElement.TryGetProperty("message", out var msg)
                && msg.TryGetProperty("content", out var cc) && cc.ValueKind == JsonValueKind.Array)
                foreach (var x in cc.EnumerateArray())
                    if (x.TryGetProperty("type", out var t) && t.GetString() == "tool_use") return true;
        }
        catch { }
        return false;
    }

    private static int 親プロセスID(int pid) => 親取得(pid);

    private static Dictionary<int, int>? 親表;
    private static DateTime 親表時刻 = DateTime.MinValue;
    private static int 親取得(int pid)
    {
        // The snapshot is reused for 2 seconds, so the many lookups in one pass share a single
        // process enumeration.
        if (親表 == null || (DateTime.Now - 親表時刻).TotalSeconds > 2)
        {
            var t = new Dictionary<int, int>();
            // Flag 0x2 requests a process snapshot; both zero and -1 are treated as failure, which
            // leaves the table empty.
            var snap = CreateToolhelp32Snapshot(0x2, 0);
            if (snap != nint.Zero && snap.ToInt64() != -1)
            {
                var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                if (Process32First(snap, ref e))
                    do { t[(int)e.th32ProcessID] = (int)e.th32ParentProcessID; }
                    while (Process32Next(snap, ref e));
                CloseHandle(snap);
            }
            親表 = t; 親表時刻 = DateTime.Now;
        }
        // Returns 0 for a pid absent from the snapshot.
        return 親表.TryGetValue(pid, out var p) ? p : 0;
    }

    public static string 所属推定(窓行 ch, IEnumerable<窓行> vs一覧, Dictionary<string, 行設定> 設定)
    {
        foreach (var vs in vs一覧)
        {
            // Uses the row's alias from settings when it is non-empty, else its key; candidates
            // shorter than 3 characters are skipped, and the first VS Code row that matches wins.
            var 別名 = 設定.TryGetValue(vs.キー名, out var s) && !string.IsNullOrEmpty(s.別名) ? s.別名 : vs.キー名;
            // Tries the normalized name without a leading "www", then as-is: key "my-site" gives
            // "mysite", which is contained in the 照合 of a tab titled "MySite dashboard - Google
            // Chrome".
            foreach (var c in new[] { Regex.Replace(正規化(別名), "^www", ""), 正規化(別名) })
                if (c.Length >= 3 && ch.照合.Contains(c)) return vs.キー名;
        }
        return "";
    }
}
