// Stand-in for the OAuth usage API that the usage panel fetches (GET /api/oauth/usage). The real
// account service can't be had here and is not rebuilt: this is a small local replacement that
// listens on 127.0.0.1 at the given port and
// - answers 401 unless the Bearer token equals the one it was started with;
// - answers 429 with Retry-After (seconds) when asked again sooner than the given interval;
// - else answers 200 with {"limits":[…]}, the array read on each request from the given JSON file.
// 使い方: dotnet run --project stubs/UsageApi -- <port> <token> <interval seconds> <limits file>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace UsageApi;

public sealed class 使用量窓口 : IDisposable
{
    private readonly HttpListener 聞き手 = new();
    private readonly string 合鍵;
    private readonly TimeSpan 間隔;
    private readonly string 枠ファイル;
    private DateTime? 前回;
    private int 受付;

    /// <summary>届いた要求の数。</summary>
    public int 受付数 => Volatile.Read(ref 受付);

    public 使用量窓口(int 番号, string 合鍵, TimeSpan 間隔, string 枠ファイル)
    {
        this.合鍵 = 合鍵;
        this.間隔 = 間隔;
        this.枠ファイル = 枠ファイル;
        聞き手.Prefixes.Add($"http://127.0.0.1:{番号}/");
        聞き手.Start();
        _ = Task.Run(受け続ける);
    }

    private async Task 受け続ける()
    {
        while (聞き手.IsListening)
        {
            HttpListenerContext 文脈;
            try { 文脈 = await 聞き手.GetContextAsync(); } catch { return; }
            Interlocked.Increment(ref 受付);
            try { 答える(文脈.Request, 文脈.Response); }
            catch (Exception ex) { Console.Error.WriteLine("答えられない: " + ex.Message); 文脈.Response.StatusCode = 500; }
            finally { 文脈.Response.Close(); }
        }
    }

    private void 答える(HttpListenerRequest 要求, HttpListenerResponse 返答)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {要求.HttpMethod} {要求.Url?.AbsolutePath}");
        if (要求.HttpMethod != "GET" || 要求.Url?.AbsolutePath != "/api/oauth/usage") { 返答.StatusCode = 404; return; }
        if (要求.Headers["Authorization"] != "Bearer " + 合鍵) { 返答.StatusCode = 401; return; }
        var 今 = DateTime.UtcNow;
        if (前回 is DateTime 前 && 今 - 前 < 間隔)
        {
            返答.StatusCode = 429;
            返答.AddHeader("Retry-After", ((int)Math.Ceiling((間隔 - (今 - 前)).TotalSeconds)).ToString());
            return;
        }
        前回 = 今;
        var 枠 = JsonNode.Parse(File.ReadAllText(枠ファイル, Encoding.UTF8))?.AsArray() ?? new JsonArray();
        var 中身 = Encoding.UTF8.GetBytes(new JsonObject { ["limits"] = 枠 }.ToJsonString());
        返答.ContentType = "application/json";
        返答.ContentLength64 = 中身.Length;
        返答.OutputStream.Write(中身);
    }

    public void Dispose() => 聞き手.Close();

    public static int Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out var 番号) || !double.TryParse(args[2], out var 秒))
        {
            Console.Error.WriteLine("使い方: UsageApi <port> <token> <interval seconds> <limits file>");
            return 2;
        }
        using var 窓口 = new 使用量窓口(番号, args[1], TimeSpan.FromSeconds(秒), args[3]);
        Console.WriteLine($"待ち受け中: http://127.0.0.1:{番号}/api/oauth/usage");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
