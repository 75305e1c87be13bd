/*
 * Round-trips 保管's row settings and window placement through their JSON files under a temporary
 * HOME. It also checks the defaults returned when the files are absent, and checks that unparsable
 * files fall back to defaults while adding one line each to the log read by 仮の家.記録.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Watchtower.Tests;

public class 保管Tests
{
    [Fact]
    public void 行設定と配置を保存して読み戻す()
    {
        using var 家 = new 仮の家();
        保管.行設定保存(new Dictionary<string, 行設定>
        {
            ["myapp"] = new() { 順 = 2, 色 = "#FF2E86D8", 別名 = "本番", 展開 = false },
            ["Ch:GitHub"] = new() { 順 = 3, 親 = "myapp" },
        });
        保管.配置保存(new 配置設定 { Left = 10, Top = 20, Width = 400, Height = 300, Topmost = false, 倍率 = 1.3 });

        var 行 = 保管.行設定読込();
        Assert.Equal((2, "#FF2E86D8", "本番", false), (行["myapp"].順, 行["myapp"].色, 行["myapp"].別名, 行["myapp"].展開));
        Assert.Equal("myapp", 行["Ch:GitHub"].親);
        // 日本語の鍵はそのまま書かれる
        var 文 = File.ReadAllText(保管.行設定ファイル);
        // The space after each colon means the expected output is indented JSON, so a compact
        // writer would fail these checks.
        Assert.Contains("\"別名\": \"本番\"", 文);
        Assert.Contains("\"展開\": false", 文);
        var 配 = 保管.配置読込();
        Assert.Equal((10.0, 20.0, 400.0, 300.0, false, 1.3), (配.Left, 配.Top, 配.Width, 配.Height, 配.Topmost, 配.倍率));
        Assert.Contains("\"倍率\": 1.3", File.ReadAllText(保管.配置ファイル));
    }

    [Fact]
    public void ファイルが無ければ既定値()
    {
        using var 家 = new 仮の家();
        Assert.Empty(保管.行設定読込());
        var 配 = 保管.配置読込();
        // NaN, not 0, marks Left and Top as never saved.
        Assert.True(double.IsNaN(配.Left) && double.IsNaN(配.Top));
        Assert.Equal((580.0, 700.0, true, 1.0), (配.Width, 配.Height, 配.Topmost, 配.倍率));
        Assert.Equal("", 家.記録);
    }

    [Fact]
    public void 壊れたファイルは既定値と記録の一行()
    {
        using var 家 = new 仮の家();
        家.書く("tools/vscode_panel_config.json", "{ 壊れ");
        家.書く("tools/vscode_panel_place.json", "[1,2");
        Assert.Empty(保管.行設定読込());
        var 配 = 保管.配置読込();
        Assert.Equal((580.0, true), (配.Width, 配.Topmost));
        Assert.Contains("行設定の読込に失敗", 家.記録);
        Assert.Contains("配置の読込に失敗", 家.記録);
    }
}
