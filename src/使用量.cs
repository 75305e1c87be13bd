using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Watchtower;

/// <summary>
/// OAuth の使用量 API を叩いて制限枠と消費率を取り、保管に書く。
///
/// 叩き方の約束
/// - 間隔は 60 秒から始め、変化が無ければ 60 秒ずつ延ばして 180 秒までにする
/// - 429 なら Retry-After を尊重して待つ（最低 60 秒、続くほど延ばし最大 300 秒）
/// - 別のツールが取得中の印（60 秒以内）があれば取らない
/// - 通信は 30 秒以内に重ねない
/// </summary>
internal static class 使用量
{
    private const int 最短間隔秒 = 60;

    private const int 最長間隔秒 = 180;

    private const int 既定待機秒 = 60;

    private const int 最大待機秒 = 300;

    private const int 手動最短秒 = 30;

    private const int 枠時間 = 5;

    public static DateTime? 取得時刻 { get; private set; }
    public static bool 前回値 { get; private set; }
    private static bool    取得中 = false;
    private static double  最終様子見秒 = 0;
    private static double  最終通信秒 = 0;

    public static List<使用量項目> 一覧 { get; private set; } = new List<使用量項目>();
    public static string 障害 { get; private set; } = "";
    public static string 取得状況 { get; private set; } = "";

    private static readonly HttpClient 通信 = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    private static DateTime 最終手動 = DateTime.MinValue;
    private static int 現在の間隔秒 = 最短間隔秒;
    private static string 前回の中身 = "";
    private static readonly object 錠 = new object();
    private static readonly Regex 時刻抽出 = new Regex("\"timestamp\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);

    /// <summary>保管から使用量を読み込む</summary>
    public static void 読込()
    {
        try
        {
            if (!File.Exists(保管.使用量ファイル)) { 障害 = "キャッシュ無し"; return; }
            using var 文書 = JsonDocument.Parse(File.ReadAllText(保管.使用量ファイル, Encoding.UTF8));
            var 根 = 文書.RootElement;
            var 項目列 = new List<使用量項目>();
            if (根.TryGetProperty("items", out var 列) && 列.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in 列.EnumerateArray())
                {
                    string? 件類 = x.TryGetProperty("kind", out var 件) ? 件.GetString() : "";
                    string? 札 = x.TryGetProperty("label", out var 名) ? 名.GetString() : 件類;
                    int 率 = x.TryGetProperty("percent", out var 割合) && 割合.TryGetInt32(out var 値) ? 値 : 0;
                    DateTime? リセット = null;
                    if (x.TryGetProperty("resets_at", out var 時) && 時.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(時.GetString(), out var 時刻))
                    {
                        リセット = 時刻.ToLocalTime();
                    }
                    string? 見出し = 件類 switch { "session" => "現在のセッション", "weekly_all" => "週の使用量", _ => 札 };
                    項目列.Add(new 使用量項目
                    {
                        見出し = 見出し,
                        率 = 率,
                        リセット = リセット,
                        残要 = 件類 == "session" || 件類 == "weekly_all",
                    });
                }
            }
            一覧 = 項目列;
            if (根.TryGetProperty("fetched_at", out var 取得) && 取得.TryGetDouble(out var 秒) && 秒 > 0)
                取得時刻 = DateTimeOffset.FromUnixTimeMilliseconds((long)(秒 * 1000)).LocalDateTime;
            前回値 = !根.TryGetProperty("ok", out var 成否) || 成否.ValueKind != JsonValueKind.True;
            障害 = 根.TryGetProperty("error", out var 誤り) && 誤り.ValueKind == JsonValueKind.String ? 誤り.GetString() ?? "" : "";
        }
        catch (Exception ex) { 保管.記録("使用量の読込に失敗: " + ex.Message); 障害 = "読込失敗"; }
    }

    public static bool 再読込要求 { get; set; }

    private static double 今秒 => DateTimeOffset.Now.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// 必要なら使用量を取りに行く。
    /// 返事を待つ間は固まらないように別の仕事に回してある。
    /// </summary>
    public static void 必要なら取得(bool 手動 = false)
    {
        if (取得中) return;
        if (今秒 - 最終通信秒 < 30) return; // 通信緩和：最低30秒

        try
        {
            var 中身 = File.Exists(保管.使用量ファイル)
                ? JsonNode.Parse(File.ReadAllText(保管.使用量ファイル, Encoding.UTF8))?.AsObject()
                : null;
            var 取得時刻 = (double?)中身?["fetched_at"] ?? 0;
            var 混雑まで = (double?)中身?["backoff_until"] ?? 0;
            var 取得中印 = (double?)中身?["fetching_at"] ?? 0;

            if (手動)
            {
                if ((DateTime.Now - 最終手動).TotalSeconds < 手動最短秒) return;
                最終手動 = DateTime.Now;
            }
            else
            {
                if (今秒 - 取得中印 < 60) return;          // 別のツールが取っている途中
                if (混雑まで > 今秒)                        // 混雑中
                {
                    if (今秒 - 取得時刻 < 現在の間隔秒 * 3) return;  // 混雑中は通常の 3 倍空ける
                    if (今秒 - 最終様子見秒 < 120) return;            // 様子見は 120 秒ごと
                    最終様子見秒 = 今秒;
                }
                else if (今秒 - 取得時刻 < 現在の間隔秒) return;
            }

            取得中 = true;
            Task.Run(() => 取得実行(手動));
        }
        catch (Exception ex) { 保管.記録("取得判断で失敗: " + ex.Message); }
    }

    private static async Task 取得実行(bool 手動)
    {
        最終通信秒 = 今秒;
        try
        {
            印を書く("fetching_at", 今秒);
            var 鍵 = 合鍵();
            if (鍵 == null) { 状況を書く(false, "", 0); return; }

            using var 申込 = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("WATCHTOWER_USAGE_URL") ?? "https://api.anthropic.com/api/oauth/usage");
            申込.Headers.TryAddWithoutValidation("Authorization", "Bearer " + 鍵);
            申込.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            申込.Headers.TryAddWithoutValidation("Accept", "application/json");
            申込.Headers.TryAddWithoutValidation("User-Agent", "claude-code-watchtower/1.0");
            var 返答 = await 通信.SendAsync(申込);

            if (返答.StatusCode == System.Net.HttpStatusCode.OK)
            {
                string 中身 = await 返答.Content.ReadAsStringAsync();
                var 要約 = 書き込む成功(中身);
                if (要約 != 前回の中身) { 現在の間隔秒 = 最短間隔秒; 保管.記録($"使用量を取得{(手動 ? "（手動）" : "")}: {要約} → 次は{現在の間隔秒}秒後"); }
                else { 現在の間隔秒 = Math.Min(最長間隔秒, 現在の間隔秒 + 最短間隔秒); 保管.記録($"使用量を取得{(手動 ? "（手動）" : "")}: 変化なし → 次は{現在の間隔秒}秒後"); }
                前回の中身 = 要約;
            }
            else if (返答.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            { int 秒 = 既定待機秒; if (返答.Headers.RetryAfter?.Delta != null) 秒 = (int)返答.Headers.RetryAfter.Delta.Value.TotalSeconds; else if (返答.Headers.RetryAfter?.Date != null) 秒 = (int)(返答.Headers.RetryAfter.Date.Value - DateTimeOffset.Now).TotalSeconds; 秒 = Math.Max(既定待機秒, 秒); 状況を書く(false, null, 秒); 現在の間隔秒 = 既定待機秒; 保管.記録($"使用量の取得が 429。{秒}秒待機"); }
            else if (返答.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            { 状況を書く(false, "トークン切れ。再認証が必要", 0); }
            else
            { 状況を書く(false, $"取得できません（HTTP {(int)返答.StatusCode}）", 0); }
        }
        catch (Exception ex) { 保管.記録("使用量の取得に失敗: " + ex.Message); 状況を書く(false, "取得できません", 0); }
        finally { 印を書く("fetching_at", 0); 取得中 = false; 再読込要求 = true; }
    }

    /// <summary>Windows の資格ファイルからアクセストークンを直接読む</summary>
    private static string? 合鍵()
    {
        try
        {
            var 保管ファイル = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".claude", ".credentials.json");
            if (!File.Exists(保管ファイル)) return null;
            JsonNode? 首 = JsonNode.Parse(File.ReadAllText(保管ファイル, Encoding.UTF8));
            return (string?)首?["claudeAiOauth"]?["accessToken"];
        }
        catch { return null; }
    }

    // 読めない（別のツールが書きかけ等）なら null。空で上書きして控えを消さないため
    private static JsonObject? 文通読み()
    {
        try { return File.Exists(保管.使用量ファイル) ? JsonNode.Parse(File.ReadAllText(保管.使用量ファイル, Encoding.UTF8))?.AsObject() ?? new JsonObject() : new JsonObject(); } catch { return null; }
    }
    private static void 文通書き(JsonObject o)
    {
        try { File.WriteAllText(保管.使用量ファイル, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8); } catch (Exception ex) { 保管.記録("キャッシュ書き込みに失敗: " + ex.Message); }
    }

    private static void 印を書く(string 名, double 値)
    { lock (錠)
    {
        var o = 文通読み();
        if (o == null) return;
        o[名] = 値;
        文通書き(o);
    } }

    private static void 状況を書く(bool 成功, string? 文, int 待機秒)
    { lock (錠)
    {
        var o = 文通読み();
        if (o == null) return;
        o["ok"] = 成功;
        if (待機秒 > 0)
        {
            int 連続 = ((int?)o["backoff_streak"] ?? 0) + 1;
            int 段階 = Math.Min(最大待機秒, 待機秒 * Math.Min(5, 連続));
            o["backoff_streak"] = 連続;
            o["backoff_until"] = 今秒 + 段階;
            o["error"] = 段階 >= 60 ? $"混雑中(429)・約{(段階 + 59) / 60}分待機" : $"混雑中(429)・{段階}秒待機";
        }
        else if (文 != null) { o["error"] = 文; }
        文通書き(o);
    } }

    /// <summary>返事を受けて保管に書き込み、記録用の要約を返す</summary>
    private static string 書き込む成功(string 本文)
    { lock (錠)
    {
        var 返事 = JsonNode.Parse(本文)?.AsObject();
        var o = 文通読み() ?? new JsonObject();
        var 項目列 = new JsonArray();
        foreach (var x in 返事?["limits"]?.AsArray() ?? new JsonArray())
        {
            if (x == null) continue;
            string 件類 = (string?)x["kind"] ?? "";
            string? 部品名 = (string?)x["scope"]?["model"]?["display_name"];  // 個別表示用の部品名
            項目列.Add(new JsonObject
            {
                ["kind"] = 件類,
                ["label"] = 部品名 ?? 名札(件類),
                ["percent"] = (int?)x["percent"] ?? 0,
                ["resets_at"] = (string?)x["resets_at"],
                ["severity"] = (string?)x["severity"] ?? "normal",
            });
        }
        if (項目列.Count > 0) o["items"] = 項目列;
        o["ok"] = true;
        o["error"] = null;
        o["fetched_at"] = 今秒;
        o["backoff_until"] = 0;
        o["backoff_streak"] = 0;
        文通書き(o);
        return string.Join(" ", 項目列.Select(x => $"{(string?)x?["kind"]}={(int?)x?["percent"]}%"));
    } }

    private static string 名札(string 件類) => 件類 switch { "session" => "セッション", "weekly_all" => "週", _ => 件類 };

    public static string 残り表記(DateTime? リセット)
    {
        if (リセット == null) return "";
        var 残り = リセット.Value - DateTime.Now;
        if (残り.TotalSeconds <= 0) return "更新待ち";
        if (残り.TotalHours < 1) return $"{(int)残り.TotalMinutes}分後にリセット";
        if (残り.TotalHours < 24) return $"{(int)残り.TotalHours}時間{残り.Minutes}分後にリセット";
        return $"{(int)残り.TotalDays}日{残り.Hours}時間後にリセット";
    }

    // ---------------------------------------------------------
    // 5 時間枠の先見
    //
    // API が返すリセット時刻だけだと、5時間枠が進んだあとも古い値を出し続ける。
    // ツールが補って進める：経過したら枠を 5 時間足していき、今の枠の中に
    // 入力の履歴の活動があれば、その枠のリセット時刻を推定の値とする。
    // 枠の中に活動が無ければ推定しない。
    // ---------------------------------------------------------

    /// <summary>ローカル側で推定した「今の枠のリセット時刻」。無ければ null。</summary>
    public static DateTime? 推定リセット { get; private set; }

    /// <summary>
    /// API のリセット時刻が期限切れのとき、ローカル側で今の枠のリセット時刻を推定する。
    /// API の値がまだ先なら推定は持たない。
    /// </summary>
    public static void 枠を追う()
    {
        var 項目 = 一覧.FirstOrDefault(x => x.見出し == "現在のセッション");
        if (項目 == null || 項目.リセット == null)
        {
            推定リセット = null;
            return;
        }
        if (項目.リセット.Value > DateTime.Now)
        {
            推定リセット = null;
            return;
        }
        var 前回 = 項目.リセット.Value;
        var 次 = 今の枠のリセット(前回);
        if (次 != 推定リセット && 次 != null)
            保管.記録($"5時間枠を推定: {次:MM/dd HH:mm} にリセット（API の値 {前回:MM/dd HH:mm} は期限切れ）");
        推定リセット = 次;
    }

    private static DateTime? 今の枠のリセット(DateTime 前回リセット)
    {
        var 境 = 前回リセット;
        int 反復 = 0;
        // 境を追い越すたびに 5 時間を足す
        while (境 <= DateTime.Now && 反復++ < 200)
        {
            境 = 境.AddHours(枠時間);
        }
        if (境 <= DateTime.Now) return null;

        // 今の枠の起点＝直近の 5 時間窓内の最初の活動
        var 起点 = 最初の活動(境.AddHours(-枠時間));
        return 起点 == null ? null : 境;
    }

    /// <summary>
    /// 入力の履歴から引いた「以降で最初の活動の時刻」
    /// </summary>
    private static DateTime? 最初の活動(DateTime 以降)
    {
        DateTime? 最初 = null;
        try
        {
            var 入力の履歴置き場 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".claude", "projects");
            foreach (var f in new DirectoryInfo(入力の履歴置き場).GetFiles("*.jsonl", SearchOption.AllDirectories))
            {
                if (f.LastWriteTime <= 以降) continue; // この中に以降の行は無い
                var 時刻 = 枠内の最初の時刻(f, 以降);
                if (時刻 != null && (最初 == null || 時刻 < 最初)) 最初 = 時刻;
            }
        }
        catch (Exception ex) { 保管.記録("枠の起点探しに失敗: " + ex.Message); }
        return 最初;
    }

    /// <summary>入力の履歴の末尾から読み、以降より新しい最初の活動の時刻を返す</summary>
    private static DateTime? 枠内の最初の時刻(FileInfo f, DateTime 以降)
    {
        try
        {
            using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long 位置 = fs.Length;
            DateTime? 見つけ = null;
            string 繰越 = "";
            const int 区切り = 128 * 1024;
            while (位置 > 0)
            {
                int 大きさ = (int)Math.Min(区切り, 位置);
                位置 -= 大きさ;
                fs.Seek(位置, SeekOrigin.Begin);
                var 帯 = new byte[大きさ];
                int 読めた = fs.Read(帯, 0, 大きさ);
                var 片 = (Encoding.UTF8.GetString(帯, 0, 読めた) + 繰越).Split('\n');
                繰越 = 位置 > 0 ? 片[0] : "";
                for (int i = 片.Length - 1; i >= (位置 > 0 ? 1 : 0); i--)
                {
                    var m = 時刻抽出.Match(片[i]);
                    if (m.Success
                        && DateTime.TryParse(m.Groups[1].Value, null,
                            System.Globalization.DateTimeStyles.AdjustToUniversal
                            | System.Globalization.DateTimeStyles.AssumeUniversal, out var 時刻))
                    {
                        var 現地 = 時刻.ToLocalTime();
                        if (現地 > 以降) 見つけ = 現地;
                        else return 見つけ;
                    }
                }
            }
            return 見つけ;
        }
        catch { return null; }
    }
}
