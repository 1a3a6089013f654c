/*
 * Runs UpData.exe under mono as a user would. A background thread serves fixed byte arrays from a
 * local HttpListener and records each requested path in a shared queue, while xdotool presses
 * Return to answer the dialogs. Each test starts the program with name,url pairs, then checks the
 * requests, the process state and the downloaded file contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace UpData.Tests
{
    // 像用户一样用 mono 运行 UpData.exe：本机的 HTTP 服务器提供文件，xdotool 按回车应答对话框
    public class UpDataTests
    {
        /// <summary>
        /// The two 50000-byte arrays follow different patterns, so a file swapped with the other
        /// fails the equality checks.
        /// </summary>
        static readonly byte[] Helper = Bytes(1), Data = Bytes(2);
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory and
        /// server.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// The server thread writes requested paths here and the tests read them, so the queue must
        /// be thread-safe.
        /// </summary>
        readonly ConcurrentQueue<string> asked = new ConcurrentQueue<string>();
        readonly string url;

        public UpDataTests()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped right away so
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            var files = new Dictionary<string, byte[]> { { "/Helper.exe", Helper }, { "/data.bin", Data }, { "/cut.bin", Data } };
            new Thread(() =>
            {
                while (true)
                {
                    // Blocks until the next request arrives.
                    var c = http.GetContext();
                    asked.Enqueue(c.Request.Url.AbsolutePath);
                    if (files.TryGetValue(c.Request.Url.AbsolutePath, out var body))
                    {
                        // data.bin 不给长度（分块传输），cut.bin 只发一半就断开
                        if (c.Request.Url.AbsolutePath == "/data.bin") c.Response.SendChunked = true;
                        else c.Response.ContentLength64 = body.Length;
                        // cut.bin declares 50000 bytes but sends only 25000 and then aborts, so
                        // the client sees a truncated download. The continue skips Close.
                        var cut = c.Request.Url.AbsolutePath == "/cut.bin";
                        c.Response.OutputStream.Write(body, 0, cut ? body.Length / 2 : body.Length);
                        if (cut) { c.Response.Abort(); continue; }
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void ClosesProgramAsksThenDownloadsEachFile()
        {
            var work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
            var sleepers = new[] { "MainApp", "Helper" }.Select(name =>
            {
                // The copies of sleep carry the names MainApp and Helper and run for 300 seconds.
                File.Copy("/bin/sleep", Path.Combine(dir, name));
                return Run(Path.Combine(dir, name), "300", dir);
            }).ToArray();
            var up = UpData(work, "Helper.exe", "data.bin");
            Assert.All(sleepers, s => Assert.True(s.WaitForExit(20000)));
            // After two seconds the program must still be waiting and must not have written any
            // file.
            Thread.Sleep(2000);
            Assert.False(up.HasExited);
            Assert.Empty(Directory.GetFiles(work));
            PressReturnUntil(() => up.HasExited);
            Assert.Equal(Helper, File.ReadAllBytes(Path.Combine(work, "Helper.exe")));
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(work, "data.bin")));
        }

        [Fact]
        public void FailedDownloadShowsErrorThenGoesOn()
        {
            // cut.bin already holds Helper's bytes, and the test expects it unchanged after the
            // truncated download.
            File.WriteAllBytes(Path.Combine(dir, "cut.bin"), Helper);
            var up = UpData(dir, "lost.bin", "cut.bin", "data.bin");
            PressReturnUntil(() => asked.Contains("/lost.bin"));
            Thread.Sleep(2000);
            Assert.False(up.HasExited);
            // cut.bin must not be requested yet, so the program is still stopped at a dialog after
            // the 404 for lost.bin.
            Assert.DoesNotContain("/cut.bin", asked);
            PressReturnUntil(() => up.HasExited);
            Assert.False(File.Exists(Path.Combine(dir, "lost.bin")));
            Assert.Equal(Helper, File.ReadAllBytes(Path.Combine(dir, "cut.bin")));
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(dir, "data.bin")));
        }

        Process UpData(string work, params string[] names) =>
            Run("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpData.exe")}\" MainApp.exe " + string.Join(" ", names.Select(n => $"{n},{url}{n}")), work);

        static Process Run(string file, string args, string work) =>
            Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = work, UseShellExecute = false });

        // 按回车应答对话框，直到条件成立
        static void PressReturnUntil(Func<bool> done)
        {
            // Allows at most 30 presses, each followed by up to two seconds of waiting.
            for (int i = 0; i < 30 && !done(); i++)
            {
                Run("xdotool", "key Return", "/").WaitForExit();
                SpinWait.SpinUntil(done, 2000);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Each byte is i*seed mod 251. For example, seed 2 and i 200 give 400 % 251 = 149.
        /// </summary>
        static byte[] Bytes(int seed) => Enumerable.Range(0, 50000).Select(i => (byte)(i * seed % 251)).ToArray();
    }
}
