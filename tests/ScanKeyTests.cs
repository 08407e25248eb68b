using System;
using System.IO;
using System.Threading;
using ScannerKey;
using Xunit;

namespace ScannerKey.Tests
{
    // One class, so its tests run one at a time: GPIO_ROOT is process-wide.
    public class ScanKeyTests : IDisposable
    {
        static readonly TimeSpan EventTimeout = TimeSpan.FromSeconds(5);
        // Several polls of the listening thread.
        static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random directory,
        /// events and counters.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly ManualResetEventSlim down = new ManualResetEventSlim();
        readonly ManualResetEventSlim up = new ManualResetEventSlim();
        int downs;
        int ups;
        bool downOnBackgroundThread;
        ScanKey scanKey;

        public ScanKeyTests()
        {
            // Both lines start at level 1, so listening begins with no press.
            SetLevel(115, 1);
            SetLevel(116, 1);
            Environment.SetEnvironmentVariable("GPIO_ROOT", root);
        }

        public void Dispose()
        {
            if (scanKey != null)
            {
                scanKey.stopListen();
            }
            Directory.Delete(root, true);
        }

        void SetLevel(int gpio, int level)
        {
            string line = Path.Combine(root, "gpio" + gpio);
            Directory.CreateDirectory(line);
            File.WriteAllText(Path.Combine(line, "value"), level.ToString());
        }

        void Listen()
        {
            scanKey = new ScanKey();
            // Handlers run on the listening thread, hence the Interlocked counts and the recorded
            // thread kind.
            scanKey.OnScannerDown += (sender, e) => { downOnBackgroundThread = Thread.CurrentThread.IsBackground; Interlocked.Increment(ref downs); down.Set(); };
            scanKey.OnScannerUp += (sender, e) => { Interlocked.Increment(ref ups); up.Set(); };
        }

        [Fact]
        public void HeldPressRaisesDownOnce()
        {
            Listen();
            SetLevel(116, 0);
            Assert.True(down.Wait(EventTimeout));
            Thread.Sleep(Settle);
            Assert.Equal(1, downs);
            Assert.Equal(0, ups);
            // A background listening thread lets the process exit without stopListen.
            Assert.True(downOnBackgroundThread);
        }

        [Fact]
        public void ReleaseNeedsBothLinesHigh()
        {
            SetLevel(115, 0);
            SetLevel(116, 0);
            Listen();
            Assert.True(down.Wait(EventTimeout));
            SetLevel(115, 1);
            // Only one line is high here, so no up event may arrive within Settle.
            Assert.False(up.Wait(Settle));
            SetLevel(116, 1);
            Assert.True(up.Wait(EventTimeout));
            Thread.Sleep(Settle);
            Assert.Equal(1, ups);
        }

        [Theory]
        [InlineData("direction")] // line 116 can't be set as input
        [InlineData("value")] // line 116's level can't be read
        public void BrokenLineRaisesNothing(string file)
        {
            string path = Path.Combine(root, "gpio116", file);
            // File.Delete does not throw when the file is absent; the directory of the same name
            // then makes opening that path as a file fail.
            File.Delete(path);
            Directory.CreateDirectory(path);
            Listen();
            SetLevel(115, 0);
            Assert.False(down.Wait(Settle));
        }

        [Fact]
        public void StopListenEndsEvents()
        {
            Listen();
            scanKey.stopListen();
            SetLevel(115, 0);
            Assert.False(down.Wait(Settle));
        }
    }
}
