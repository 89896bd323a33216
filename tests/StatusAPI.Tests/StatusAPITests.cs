/*
 * Exercises StatusAPI end to end against a temporary folder that OpenMonPrinter accepts as the
 * printer. Each test seeds files in that folder, such as status, reply, answer, type, capability.N
 * or counter.N. It then opens a session, calls one group of methods and checks both the returned
 * ErrorCode and what the call wrote back, mostly to the received file. Dispose closes the session
 * so the next test can open one again. A second StatusAPI instance is refused while one session is
 * open, which is why tests must not overlap.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// StatusAPI keeps its session in a static field: one session per process, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreTec.Tests
{
    // Each test opens a printer folder of its own on the stand-in (stubs/SiiRpd1Api.c).
    public class StatusAPITests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// randomly named folder.
        /// </summary>
        private readonly string printer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StatusAPI statusAPI = new StatusAPI();

        public StatusAPITests()
        {
            Directory.CreateDirectory(printer);
        }

        /// <summary>
        /// The result of CloseMonPrinter is ignored because some tests never open a session or have
        /// already closed it. The recursive delete removes every seeded and written file.
        /// </summary>
        public void Dispose()
        {
            statusAPI.CloseMonPrinter();
            Directory.Delete(printer, true);
        }

        private void Open()
        {
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.OpenMonPrinter(OpenType.TYPE_PRINTER, printer));
        }

        private void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(printer, name), text);
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(printer, name));
        }

        [Fact]
        public void OpenAndClose()
        {
            Open();
            Assert.True(statusAPI.IsValid);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.CloseMonPrinter());
            Assert.False(statusAPI.IsValid);
        }

        [Fact]
        public void OpenFails()
        {
            // An OpenType value of 1 gives ERR_TYPE. A path with no folder behind it gives
            // ERR_NO_TARGET, and LastError still holds that code after the call.
            Assert.Equal(ErrorCode.ERR_TYPE, statusAPI.OpenMonPrinter((OpenType)1, printer));
            Assert.Equal(ErrorCode.ERR_NO_TARGET, statusAPI.OpenMonPrinter(OpenType.TYPE_PRINTER, printer + "/none"));
            Assert.Equal(ErrorCode.ERR_NO_TARGET, statusAPI.LastError);
            Assert.False(statusAPI.IsValid);
            Open();
            // A fresh StatusAPI gets ERR_OPENED while the first instance holds the session.
            Assert.Equal(ErrorCode.ERR_OPENED, new StatusAPI().OpenMonPrinter(OpenType.TYPE_PRINTER, printer));
        }

        [Fact]
        public void Status()
        {
            // Reading Status with no session open returns 0 and records ERR_HANDLE in LastError
            // instead of throwing.
            Assert.Equal((ASB)0, statusAPI.Status);
            Assert.Equal(ErrorCode.ERR_HANDLE, statusAPI.LastError);
            // The status file holds the status as hex text. 0x90 is 0x80 plus 0x10, and the
            // callback test maps those two values to cover open and receipt end, so both flags
            // come back.
            Write("status", "0x90");
            Open();
            Assert.Equal(ASB.ASB_RECEIPT_END | ASB.ASB_COVER_OPEN, statusAPI.Status);
        }

        [Fact]
        public void StatusCallback()
        {
            ASB seen = 0;
            // The callback arrives asynchronously, so each check below polls for up to 2000 ms
            // instead of asserting at once.
            StatusAPI.StatusCallbackHandler handler = status => seen = status;
            Write("status", "0x10");
            Open();
            // SetStatusBack needs a handler on StatusCallback first. With none attached it returns
            // ERR_PARAM.
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.SetStatusBack());
            statusAPI.StatusCallback += handler;
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.SetStatusBack());
            Assert.True(SpinWait.SpinUntil(() => seen == ASB.ASB_RECEIPT_END, 2000));
            Write("status", "0x80");
            Assert.True(SpinWait.SpinUntil(() => seen == ASB.ASB_COVER_OPEN, 2000));
            // Calling SetStatusBack again while a watch is active returns ERR_EXIST.
            Assert.Equal(ErrorCode.ERR_EXIST, statusAPI.SetStatusBack());
            statusAPI.StatusCallback -= handler;
            // This status change happens after the handler is removed but while the watch is still
            // active, and it gets 300 ms before the watch is cancelled.
            Write("status", "0x10");
            Thread.Sleep(300);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.CancelStatusBack());
            // The first cancel succeeds. The second finds no callback and returns ERR_WITHOUT_CB.
            Assert.Equal(ErrorCode.ERR_WITHOUT_CB, statusAPI.CancelStatusBack());
        }

        [Fact]
        public void SendDataFile()
        {
            string file = Path.Combine(printer, "data");
            Write("data", "receipt\x1b@");
            Open();
            // The data file's bytes, escape byte included, reach the received file unchanged. A
            // missing source file gives ERR_PARAM, not a not-found code.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.SendDataFile(file));
            Assert.Equal("receipt\x1b@", Read("received"));
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.SendDataFile(file + ".none"));
        }

        [Fact]
        public void LockAndUnlock()
        {
            Open();
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.LockPrinter(1000));
            Assert.Equal(ErrorCode.ERR_LOCKED, statusAPI.LockPrinter(1000));
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.UnlockPrinter());
            Assert.Equal(ErrorCode.ERR_UNLOCKED, statusAPI.UnlockPrinter());
        }

        [Fact]
        public void DirectIOEx()
        {
            byte[] cmd = { 0x10, 0x04, 0x01 };
            byte[] data = new byte[16];
            string text;
            Open();
            Write("reply", "AB");
            // The byte overload replaces data with the reply's length, so the 16-byte buffer comes
            // back holding only the two bytes of AB.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectIOEx(cmd, ref data, 1000, true, 0));
            Assert.Equal(Encoding.ASCII.GetBytes("AB"), data);
            Write("reply", "A\x02" + "B");
            // The string overload returns the reply as text, with the 0x02 byte shown as an
            // underscore.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectIOEx(cmd, out text, 1000, 0));
            Assert.Equal("A_B", text);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectIOEx(cmd, 1000));
            // Every send appends to received, so the three calls leave the command there three
            // times in a row. That includes the call that reads no reply.
            Assert.Equal("\x10\x04\x01\x10\x04\x01\x10\x04\x01", Read("received"));
        }

        [Fact]
        public void DirectSendRead()
        {
            byte[] data = new byte[16];
            string text;
            Write("cmd", "\x10\x04");
            Open();
            Write("answer", "OK");
            // The first two arguments name files in the printer folder: the contents of cmd are
            // sent and answer is read back.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectSendRead("cmd", "answer", ref data, 1000, true));
            Assert.Equal(Encoding.ASCII.GetBytes("OK"), data);
            Write("answer", "NG");
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectSendRead("cmd", "answer", out text, 1000));
            Assert.Equal("NG", text);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.DirectSendRead("cmd", "answer", 1000));
            Assert.Equal("\x10\x04\x10\x04\x10\x04", Read("received"));
            // A command name with no matching file gives ERR_NOT_FOUND.
            Assert.Equal(ErrorCode.ERR_NOT_FOUND, statusAPI.DirectSendRead("none", "answer", 1000));
        }

        [Fact]
        public void OpenDrawer()
        {
            Open();
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.OpenDrawer(Drawer.SII_RP_DRAWER_2, Pulse.SII_RP_PULSE_200));
            // Drawer 2 with the 200 pulse must produce exactly these five bytes. A drawer value of
            // 3 or a pulse value of 9 gives ERR_PARAM.
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x01, 0x64, 0x64 }, File.ReadAllBytes(Path.Combine(printer, "received")));
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.OpenDrawer((Drawer)3, Pulse.SII_RP_PULSE_100));
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.OpenDrawer(Drawer.SII_RP_DRAWER_1, (Pulse)9));
        }

        [Fact]
        public void ResetPrinterDropsTheReply()
        {
            string text;
            Open();
            Write("reply", "AB");
            // The reply seeded before the reset is discarded, so the next read waits its 200 ms
            // and fails with ERR_TIMEOUT.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.ResetPrinter());
            Assert.Equal(ErrorCode.ERR_TIMEOUT, statusAPI.DirectIOEx(new byte[] { 0x10 }, out text, 200, 0));
            Assert.Equal(ErrorCode.ERR_TIMEOUT, statusAPI.LastError);
        }

        [Fact]
        public void PowerOff()
        {
            Open();
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.PowerOff());
            // After PowerOff the status reads as no response, and sends fail with ERR_OFFLINE.
            Assert.Equal(ASB.ASB_NO_RESPONSE, statusAPI.Status);
            Assert.Equal(ErrorCode.ERR_OFFLINE, statusAPI.DirectIOEx(new byte[] { 0x10 }, 1000));
        }

        [Fact]
        public void TypeAndCapability()
        {
            byte typeId, font, exrom, special;
            byte[] data;
            string text;
            Write("type", "1 2 3 4");
            Write("capability.5", "RP-E10");
            Open();
            // The four numbers in the type file come back in the order of the out parameters.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetType(out typeId, out font, out exrom, out special));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new[] { typeId, font, exrom, special });
            // Capability 5 is read from capability.5, both as bytes and as text. Capability 6 has
            // no file and gives ERR_PARAM.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetPrnCapability(5, out data));
            Assert.Equal(Encoding.ASCII.GetBytes("RP-E10"), data);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetPrnCapability(5, out text));
            Assert.Equal("RP-E10", text);
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.GetPrnCapability(6, out data));
        }

        [Fact]
        public void Counters()
        {
            int value;
            Write("counter.50", "7");
            Write("counter.178", "90");
            Write("counter.20", "5");
            Open();
            // The flag picks the file: PAPER_CUT reads counter.50, giving 7, when false and
            // counter.178, giving 90, when true. The byte overload reads counter.20 directly.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetCounter(CounterIndex.PAPER_CUT, false, out value));
            Assert.Equal(7, value);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetCounter(CounterIndex.PAPER_CUT, true, out value));
            Assert.Equal(90, value);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetCounter((byte)20, out value));
            Assert.Equal(5, value);
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.ResetCounter(CounterIndex.PAPER_CUT));
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.ResetCounter((byte)20));
            // ResetCounter zeroes counter.50 and counter.20 but leaves counter.178 at 90. Counter
            // 99 has no file and gives ERR_PARAM.
            Assert.Equal("0 90 0", Read("counter.50") + " " + Read("counter.178") + " " + Read("counter.20"));
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.GetCounter((byte)99, out value));
        }

        [Fact]
        public void Properties()
        {
            byte[] property = { 9, 8, 7 };
            UInt32 size = 0;
            Open();
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.SetProperty(IntPtr.Zero, 3, property, 3));
            // GetProperty is used in two calls. An empty buffer still returns SUCCESS and sets
            // size to the stored length 3, and then a buffer of that size receives the bytes.
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetProperty(IntPtr.Zero, 3, new byte[0], ref size));
            Assert.Equal(3u, size);
            byte[] data = new byte[size];
            Assert.Equal(ErrorCode.SUCCESS, statusAPI.GetProperty(IntPtr.Zero, 3, data, ref size));
            Assert.Equal(property, data);
            size = 2;
            // A size of 2, below the stored length of 3, gives ERR_PARAM.
            Assert.Equal(ErrorCode.ERR_PARAM, statusAPI.GetProperty(IntPtr.Zero, 3, new byte[2], ref size));
        }
    }
}
