/*
 * Persists two JSON settings files under the user's .claude/tools folder (per-row settings keyed
 * by string, and window placement), appends timestamped lines to a log there, and reads the first
 * or last lines of other files. Loads fall back to a fresh default object, and both load and save
 * failures are written to the log instead of thrown. The log writer itself swallows every error,
 * and the line readers open files with FileShare.ReadWrite so files another process is still
 * writing can be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Watchtower;

/// <summary>
/// Values of the dictionary written by 行設定保存; properties missing from the JSON keep these
/// initializers, so 展開 defaults to true.
/// </summary>
public sealed class 行設定
{
    [JsonPropertyName("順")] public int 順 { get; set; }
    [JsonPropertyName("色")] public string 色 { get; set; } = "";
    [JsonPropertyName("別名")] public string 別名 { get; set; } = "";
    [JsonPropertyName("展開")] public bool 展開 { get; set; } = true;
    [JsonPropertyName("親")] public string 親 { get; set; } = "";
}

public sealed class 配置設定
{
    [JsonPropertyName("Left")] public double Left { get; set; } = double.NaN;
    [JsonPropertyName("Top")] public double Top { get; set; } = double.NaN;
    [JsonPropertyName("Width")] public double Width { get; set; } = 580;
    [JsonPropertyName("Height")] public double Height { get; set; } = 700;
    [JsonPropertyName("Topmost")] public bool Topmost { get; set; } = true;
    [JsonPropertyName("倍率")] public double 倍率 { get; set; } = 1.0;
    [JsonPropertyName("常駐")] public bool 常駐 { get; set; } = true;
}

internal static class 保管
{
    public static string 道具入れ =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "tools");
    public static string 行設定ファイル => Path.Combine(道具入れ, "vscode_panel_config.json");
    public static string 配置ファイル => Path.Combine(道具入れ, "vscode_panel_place.json");
    public static string 記録ファイル => Path.Combine(道具入れ, "監視塔.log");
    public static string 使用量ファイル =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "usage_cache.json");

    public static void 記録(string 文)
    {
        // Records time of day only, with milliseconds; the folder is created first so the first
        // write succeeds, and any error is dropped so logging never throws.
        try { Directory.CreateDirectory(道具入れ); File.AppendAllText(記録ファイル, $"{DateTime.Now:HH:mm:ss.fff} {文}{Environment.NewLine}", Encoding.UTF8); }
        catch { }
    }

    /// <summary>
    /// UnsafeRelaxedJsonEscaping writes non-ASCII text such as Japanese keys as-is rather than as
    /// escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions 書式 = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Dictionary<string, 行設定> 行設定読込()
    {
        try
        {
            if (File.Exists(行設定ファイル))
                return JsonSerializer.Deserialize<Dictionary<string, 行設定>>(File.ReadAllText(行設定ファイル, Encoding.UTF8)) ?? new();
        }
        catch (Exception e) { 記録($"行設定の読込に失敗: {e.Message}"); }
        return new();
    }

    public static void 行設定保存(Dictionary<string, 行設定> d)
    {
        try { Directory.CreateDirectory(道具入れ); File.WriteAllText(行設定ファイル, JsonSerializer.Serialize(d, 書式), Encoding.UTF8); }
        catch (Exception e) { 記録($"行設定の保存に失敗: {e.Message}"); }
    }

    public static 配置設定 配置読込()
    {
        try
        {
            if (File.Exists(配置ファイル))
                return JsonSerializer.Deserialize<配置設定>(File.ReadAllText(配置ファイル, Encoding.UTF8)) ?? new();
        }
        catch (Exception e) { 記録($"配置の読込に失敗: {e.Message}"); }
        return new();
    }

    public static void 配置保存(配置設定 p)
    {
        try { Directory.CreateDirectory(道具入れ); File.WriteAllText(配置ファイル, JsonSerializer.Serialize(p, 書式), Encoding.UTF8); }
        catch (Exception e) { 記録($"配置の保存に失敗: {e.Message}"); }
    }

    // ---- ログは数メガあるので、最終行は尻から探す
    public static string? 最終行(string 道)
    {
        try
        {
            using var fs = new FileStream(道, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length == 0) return null;
            // Reads at most the last 65536 bytes; for a 3 MB log it seeks 65536 bytes back from
            // the end, so a final line longer than that returns only its tail.
            var 戻る = (int)Math.Min(65536, fs.Length);
            fs.Seek(-戻る, SeekOrigin.End);
            var buf = new byte[戻る];
            var n = fs.Read(buf, 0, 戻る);
            var 行たち = Encoding.UTF8.GetString(buf, 0, n).Split('\n').Where(x => x.Trim().Length > 0).ToArray();
            return 行たち.Length > 0 ? 行たち[^1] : null;
        }
        catch { return null; }
    }

    public static IEnumerable<string> 先頭行(string 道, int 本数)
    {
        var 出 = new List<string>();
        try
        {
            using var fs = new FileStream(道, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var rd = new StreamReader(fs, Encoding.UTF8);
            // Stops early at end of file; if reading fails midway, the lines already collected are
            // still returned.
            for (int i = 0; i < 本数; i++) { var l = rd.ReadLine(); if (l == null) break; 出.Add(l); }
        }
        catch { }
        return 出;
    }
}
