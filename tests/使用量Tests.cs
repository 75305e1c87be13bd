/*
 * Tests 使用量 against cache files written into a temporary HOME: 読込 turning usage_cache.json into
 * labelled rows, 残り表記 formatting the time left to a reset, and 枠を追う estimating the next five-hour
 * reset from session activity logs. Times are written with 時 as round-trip strings and compared
 * after ToLocalTime.
 */
using System;
using System.Linq;
using Xunit;

namespace Watchtower.Tests;

public class 使用量Tests
{
    private static string 時(DateTime utc) => utc.ToString("o");

    [Fact]
    public void 読込は見出しと率とリセットを出す()
    {
        using var 家 = new 仮の家();
        DateTime a = DateTime.UtcNow.AddHours(2), b = DateTime.UtcNow.AddDays(3), c = DateTime.UtcNow.AddDays(4);
        家.書く("usage_cache.json", $$"""
            {"ok":true,"fetched_at":1700000000.5,"items":[
              {"kind":"session","label":"セッション","percent":42,"resets_at":"{{時(a)}}"},
              {"kind":"weekly_all","label":"週","percent":71,"resets_at":"{{時(b)}}"},
              {"kind":"weekly_model","label":"Opus","percent":12,"resets_at":"{{時(c)}}"}]}
            """);
        使用量.読込();
        Assert.Equal(new[] { "現在のセッション", "週の使用量", "Opus" }, 使用量.一覧.Select(x => x.見出し));
        Assert.Equal(new[] { 42, 71, 12 }, 使用量.一覧.Select(x => x.率));
        Assert.Equal(new DateTime?[] { a.ToLocalTime(), b.ToLocalTime(), c.ToLocalTime() }, 使用量.一覧.Select(x => x.リセット));
        Assert.Equal(new[] { true, true, false }, 使用量.一覧.Select(x => x.残要));
        // fetched_at is Unix seconds with a fraction, so 1700000000.5 is expected to equal
        // 1700000000500 milliseconds, shown as local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000500).LocalDateTime, 使用量.取得時刻);
        Assert.False(使用量.前回値);
        Assert.Equal("", 使用量.障害);

        // A cache with ok false is expected to set 前回値 and to pass its error string through 障害.
        家.書く("usage_cache.json", """{"ok":false,"error":"トークン切れ。再認証が必要","items":[]}""");
        使用量.読込();
        Assert.True(使用量.前回値);
        Assert.Equal("トークン切れ。再認証が必要", 使用量.障害);
    }

    [Fact]
    public void 残り表記の各分かれ道()
    {
        // The 30-second margin stops the time spent running the test from pulling a span below the
        // whole minutes, hours or days that are expected.
        var 今 = DateTime.Now.AddSeconds(30);
        Assert.Equal("", 使用量.残り表記(null));
        Assert.Equal("更新待ち", 使用量.残り表記(DateTime.Now.AddMinutes(-1)));
        Assert.Equal("30分後にリセット", 使用量.残り表記(今.AddMinutes(30)));
        Assert.Equal("5時間20分後にリセット", 使用量.残り表記(今.AddHours(5).AddMinutes(20)));
        Assert.Equal("2日3時間後にリセット", 使用量.残り表記(今.AddDays(2).AddHours(3)));
    }

    [Fact]
    public void 五時間枠は過ぎたリセットから五時間ずつ数えて推定する()
    {
        using var 家 = new 仮の家();
        var 今 = DateTime.UtcNow;
        var 前回 = 今.AddHours(-7);   // 枠の境は 今-2h、次は 今+3h
        void 枠を置く(DateTime リセット, params DateTime[] 活動)
        {
            家.書く("usage_cache.json", $$"""{"ok":true,"items":[{"kind":"session","percent":5,"resets_at":"{{時(リセット)}}"}]}""");
            家.書く("projects/C--src-myapp/abc.jsonl", string.Concat(活動.Select(t => $$"""{"type":"user","timestamp":"{{時(t)}}"}""" + "\n")));
            使用量.読込();
            使用量.枠を追う();
        }

        var 最近 = new[] { 今.AddHours(-4), 今.AddMinutes(-90), 今.AddHours(-1) };
        枠を置く(前回, 最近);
        // The last reset was 7 hours ago and windows advance in 5-hour steps. 前回+5h, two hours
        // ago, starts the current window and 前回+10h, three hours ahead, ends it. Activity at -90
        // and -60 minutes falls inside it, so 前回+10h is expected.
        Assert.Equal(前回.AddHours(10).ToLocalTime(), 使用量.推定リセット);

        // API の値がまだ先なら推定しない
        枠を置く(今.AddHours(1), 最近);
        Assert.Null(使用量.推定リセット);

        // 今の枠に活動が無ければ推定しない
        枠を置く(前回, 最近);
        Assert.NotNull(使用量.推定リセット);
        // Activity only at -4h and -3h lies before the window start at -2h, so no estimate is
        // expected.
        枠を置く(前回, 今.AddHours(-4), 今.AddHours(-3));
        Assert.Null(使用量.推定リセット);
    }
}
