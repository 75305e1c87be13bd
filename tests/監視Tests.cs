/*
 * Tests 監視's matching rules: 正規化, which row a Chrome window is assigned to, which VS Code window a
 * working folder maps to, reading the working folder from the head of a session log, and whether a
 * log's last line is a tool call. Private static methods are called through 呼ぶ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Watchtower.Tests;

public class 監視Tests
{
    // 状態を決める規則は非公開で、公開の入口は Windows を要るので、反射で呼ぶ
    private static T 呼ぶ<T>(string 名, params object[] 引数) =>
        (T)typeof(監視).GetMethod(名, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, 引数)!;

    private static 窓行 VS(string 場) =>
        new() { 種 = 種別.VSCode, キー名 = 場, 表示名 = 場, 照合 = 監視.正規化(場) };

    [Fact]
    public void 正規化は空白と記号を落として小文字にする()
    {
        // Surrounding spaces, including the full-width one, are dropped, as are underscores and
        // hyphens, and letters are lowered; null gives an empty string.
        Assert.Equal("myapptool", 監視.正規化(" My_App-Tool　"));
        Assert.Equal("", 監視.正規化(null));
    }

    [Fact]
    public void 所属推定の規則()
    {
        var ch = new 窓行 { 種 = 種別.Chrome, キー名 = "Ch:Billing Dashboard", 照合 = 監視.正規化("Billing Dashboard - Shop Admin - Google Chrome") };
        var 設定 = new Dictionary<string, 行設定> { ["dashboard"] = new() { 別名 = "経理" }, ["proj2"] = new() { 別名 = "Billing" } };
        // 別名があれば鍵より別名で照らす
        Assert.Equal("proj2", 監視.所属推定(ch, new[] { VS("dashboard"), VS("proj2") }, 設定));
        // 頭の www は落として照らす
        Assert.Equal("www_shop", 監視.所属推定(ch, new[] { VS("www_shop") }, new()));
        // 3 文字未満の候補は飛ばす
        Assert.Equal("", 監視.所属推定(ch, new[] { VS("ad"), VS("www-bi") }, new()));
    }

    [Fact]
    public void 対応する窓は完全一致を先に_家はフォルダ無しの窓()
    {
        using var 家 = new 仮の家();
        var 窓 = new List<窓行> { VS("myapp"), VS("web-myapp"), new() { 種 = 種別.VSCode, キー名 = "(フォルダ無し)", 照合 = "" } };
        // web-myapp matches exactly, so it wins over myapp, which also occurs in the folder name.
        // old_myapp has no exact match and falls back to myapp.
        Assert.Same(窓[1], 呼ぶ<窓行>("対応する窓", 窓, "/src/web-myapp"));
        Assert.Same(窓[0], 呼ぶ<窓行>("対応する窓", 窓, "/src/old_myapp"));
        Assert.Same(窓[2], 呼ぶ<窓行>("対応する窓", 窓, 家.道));
        Assert.Null(呼ぶ<窓行>("対応する窓", 窓, "/src/other"));
    }

    [Fact]
    public void 作業フォルダは先頭8行から探し_JSONでない行は飛ばす()
    {
        using var 家 = new 仮の家();
        var 行 = new List<string> { "not json", """{"type":"summary"}""", """{"cwd":"/src/myapp"}""" };
        var f = 家.書く("projects/a.jsonl", string.Join("\n", 行));
        Assert.Equal("/src/myapp", 呼ぶ<string>("作業フォルダ", new FileInfo(f)));
        // Six leading {} lines push the cwd line to ninth place, past the eight lines searched, so
        // null is expected.
        行.InsertRange(0, Enumerable.Repeat("{}", 6));
        f = 家.書く("projects/a.jsonl", string.Join("\n", 行));
        Assert.Null(呼ぶ<string>("作業フォルダ", new FileInfo(f)));
    }

    [Fact]
    public void 最終行が道具呼びかを尻から読む()
    {
        using var 家 = new 仮の家();
        var 長い = string.Concat(Enumerable.Repeat($$"""{"message":{"content":"{{new string('x', 1000)}}"} }""" + "\n", 80));
        var 道具 = """{"message":{"content":[{"type":"text"},{"type":"tool_use","name":"Bash"}]}}""";
        var f = 家.書く("projects/b.jsonl", 長い + 道具 + "\n\n");
        // Eighty lines of about 1 KB push the file past 65536 bytes. 最終行 is expected to return the
        // tool line read from the end, skipping the trailing blank lines.
        Assert.True(new FileInfo(f).Length > 65536);
        Assert.Equal(道具, 保管.最終行(f));
        Assert.True(呼ぶ<bool>("最終行が道具呼び", new FileInfo(f)));
        f = 家.書く("projects/b.jsonl", 道具 + "\n" + """{"message":{"content":[{"type":"text"}]}}""");
        Assert.False(呼ぶ<bool>("最終行が道具呼び", new FileInfo(f)));
    }
}
