/*
 * Points HOME at a new temporary folder for one test and writes files under its .claude subfolder.
 * Dispose puts the earlier HOME value back and deletes the folder. Parallel test runs are turned
 * off for the whole assembly because HOME is shared by the process.
 */
using System;
using System.IO;
using Xunit;

// HOME を変え、静的な状態にも触るので、並行には走らせない。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Watchtower.Tests;

/// <summary>HOME を一時フォルダへ向け、終われば戻して消す。本当の家には触らない。</summary>
public sealed class 仮の家 : IDisposable
{
    private readonly string? 元 = Environment.GetEnvironmentVariable("HOME");
    public string 道 { get; } = Path.Combine(Path.GetTempPath(), "watchtower-test-" + Guid.NewGuid().ToString("N"));
    public string Claude => Path.Combine(道, ".claude");

    public 仮の家()
    {
        Directory.CreateDirectory(道);
        Environment.SetEnvironmentVariable("HOME", 道);
        // Throws when UserProfile does not follow HOME, so no test goes on against the real
        // profile folder.
        if (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) != 道)
            throw new InvalidOperationException("UserProfile が HOME を読まない");
    }

    /// <summary>.claude の下へ書く。フォルダは作る。</summary>
    public string 書く(string 相対, string 中身)
    {
        var p = Path.Combine(Claude, 相対);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, 中身);
        return p;
    }

    public string 記録 => File.Exists(保管.記録ファイル) ? File.ReadAllText(保管.記録ファイル) : "";

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", 元);
        try { Directory.Delete(道, true); } catch { }
    }
}
