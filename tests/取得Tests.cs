/*
 * Drives 使用量.必要なら取得(true) against a local 使用量窓口 server on a free loopback port. The server is
 * reached through WATCHTOWER_USAGE_URL, and credentials and limits are written into a temporary
 * HOME. After each fetch the test reads the JSON file at 保管.使用量ファイル for four cases: success, a
 * rejected token, a 429 with Retry-After, and no credentials file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using UsageApi;
using Xunit;

namespace Watchtower.Tests;

/// <summary>見出しのクリックと同じく 使用量.必要なら取得(true) で、代役の使用量 API から取る。</summary>
public class 取得Tests
{
    private const string 合鍵 = "test-token-123";

    private sealed class 場 : IDisposable
    {
        public readonly 仮の家 家 = new();
        public readonly 使用量窓口 窓口;

        public 場(int 間隔秒)
        {
            var 枠 = 家.書く("limits.json", $$"""
                [{"kind":"session","percent":42,"resets_at":"{{DateTime.UtcNow.AddHours(2):o}}"},
                 {"kind":"weekly_all","percent":71,"resets_at":"{{DateTime.UtcNow.AddDays(3):o}}","severity":"warning"},
                 {"kind":"weekly_model","percent":12,"resets_at":"{{DateTime.UtcNow.AddDays(3):o}}","scope":{"model":{"display_name":"Opus"} } }]
                """);
            // Port 0 makes the OS pick a free loopback port, and stopping this listener lets 使用量窓口
            // bind the same number.
            var 空き = new TcpListener(IPAddress.Loopback, 0);
            空き.Start();
            int 番号 = ((IPEndPoint)空き.LocalEndpoint).Port;
            空き.Stop();
            窓口 = new 使用量窓口(番号, 合鍵, TimeSpan.FromSeconds(間隔秒), 枠);
            Environment.SetEnvironmentVariable("WATCHTOWER_USAGE_URL", $"http://127.0.0.1:{番号}/api/oauth/usage");
        }

        /// <summary>
        /// Puts the token in .credentials.json in the temporary .claude folder, where the fetch is
        /// expected to read it.
        /// </summary>
        public void 鍵を置く(string 鍵) => 家.書く(".credentials.json", $$"""{"claudeAiOauth":{"accessToken":"{{鍵}}"} }""");

        public JsonObject 控え => JsonNode.Parse(File.ReadAllText(保管.使用量ファイル))!.AsObject();

        public void Dispose()
        {
            窓口.Dispose();
            Environment.SetEnvironmentVariable("WATCHTOWER_USAGE_URL", null);
            家.Dispose();
        }
    }

    private static double 今秒 => DateTimeOffset.Now.ToUnixTimeMilliseconds() / 1000.0;

    private static void 取りに行く()
    {
        // 30 秒以内の通信を抑える時計を戻す（使用量そのものは変えない）
        const BindingFlags 非公開 = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(使用量).GetField("最終通信秒", 非公開)!.SetValue(null, 0.0);
        typeof(使用量).GetField("最終手動", 非公開)!.SetValue(null, DateTime.MinValue);
        // The result is awaited by polling 再読込要求. It is cleared first and is expected to turn true
        // once the fetch has written its outcome, and the loop fails the test after 20 seconds.
        使用量.再読込要求 = false;
        使用量.必要なら取得(true);
        var 限り = DateTime.Now.AddSeconds(20);
        while (!使用量.再読込要求)
        {
            Assert.True(DateTime.Now < 限り, "取得が終わらない");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void 成功すれば控えに項目が入り読込で見出しと率が出る()
    {
        using var 場 = new 場(0);
        場.鍵を置く(合鍵);
        var 前 = 今秒;
        取りに行く();
        var o = 場.控え;
        Assert.True((bool)o["ok"]!);
        Assert.True((double)o["fetched_at"]! >= 前);
        Assert.Equal(3, o["items"]!.AsArray().Count);
        使用量.読込();
        Assert.Equal(new[] { "現在のセッション", "週の使用量", "Opus" }, 使用量.一覧.Select(x => x.見出し));
        Assert.Equal(new[] { 42, 71, 12 }, 使用量.一覧.Select(x => x.率));
        Assert.False(使用量.前回値);
    }

    [Fact]
    public void 認証切れは障害を書き前回の項目を残す()
    {
        using var 場 = new 場(0);
        場.鍵を置く(合鍵);
        取りに行く();
        場.鍵を置く("expired-token");
        取りに行く();
        var o = 場.控え;
        Assert.Equal("トークン切れ。再認証が必要", (string?)o["error"]);
        Assert.False((bool)o["ok"]!);
        使用量.読込();
        Assert.True(使用量.前回値);
        Assert.Equal(3, 使用量.一覧.Count);
        // Both requests reached the server. The second, carrying the wrong token, got 401, yet the
        // three items from the first are kept.
        Assert.Equal(2, 場.窓口.受付数);
    }

    [Fact]
    public void 混雑ならRetryAfterだけ待つ()
    {
        using var 場 = new 場(120);
        場.鍵を置く(合鍵);
        取りに行く();
        var 前 = 今秒;
        取りに行く();
        var o = 場.控え;
        // With a 120-second interval the second request gets 429 with Retry-After near 120.
        // backoff_until is expected 119 to 130 seconds after the request, and the error text
        // rounds this to about two minutes.
        Assert.InRange((double)o["backoff_until"]!, 前 + 119, 前 + 130);
        Assert.Equal(1, (int)o["backoff_streak"]!);
        Assert.Equal("混雑中(429)・約2分待機", (string?)o["error"]);
        Assert.False((bool)o["ok"]!);
    }

    [Fact]
    public void 資格ファイルが無ければ通信しない()
    {
        using var 場 = new 場(0);
        取りに行く();
        // Without .credentials.json no request reaches the server, yet the file is still written
        // with ok false.
        Assert.Equal(0, 場.窓口.受付数);
        Assert.False((bool)場.控え["ok"]!);
    }
}
