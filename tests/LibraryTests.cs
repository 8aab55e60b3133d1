/*
 * Checks the library's helpers that need no serial port: error text, request framing, hex parsing,
 * MD5 strings, timestamps, the log file and deep cloning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WordCard;
using Xunit;

// The library's jobs that need no reader.
public class LibraryTests
{
    [Fact]
    public void ErrorGivesTheTextOfACodeAndNothingForSuccess()
    {
        Assert.Equal("校验字节错误", Error.GetErrorMsg((int)RETCODE.XORERROR));
        Assert.Equal("", Error.GetErrorMsg((int)RETCODE.SUCCESS));
    }

    [Fact]
    public void EncodeData1FramesACommandWithAndWithoutData()
    {
        var device = new SerialPortDevice();
        // len is the data length + 2, and xor covers len, cmd and data: 03 ^ 20 ^ 00 = 23, and
        // with no data 02 ^ 65 = 67.
        Assert.Equal(new byte[] { 0x00, 0x00, 0x03, 0x20, 0x00, 0x23 }, device.EncodeData1(0x20, new byte[] { 0x00 }));
        Assert.Equal(new byte[] { 0x00, 0x00, 0x02, 0x65, 0x67 }, device.EncodeData1(0x65, null));
    }

    [Fact]
    public void HexStringsParseToBytes()
    {
        Assert.Equal(new byte[] { 0xFF, 0x07, 0x80, 0x69 }, Utils.Get16BytesByUnderline("FF-07-80-69"));
        // With an odd length, the last character is dropped.
        Assert.Equal(new byte[] { 0xAB }, Utils.Get16BytesBy32String("ABC"));
    }

    [Fact]
    public void Md5HashesGiveTheirTwoForms()
    {
        Assert.Equal("54-ec-a0-67-47-ff-38-c2-f1-4b-38-ee-e6-b7-d5-64", Utils.GetMd5("读卡器"));
        Assert.Equal("fdccb9f8762cf2962c345e7183fa53ff", Utils.ToMD5String("读卡器"));
    }

    [Fact]
    public void TimeStampIsMillisecondsSinceTheEpoch()
    {
        var local = new DateTime(2020, 1, 1, 0, 0, 1, 500, DateTimeKind.Utc).ToLocalTime();
        // The input is a local time, and the constant is the same instant in milliseconds from the
        // Unix epoch, so the test holds in any time zone.
        Assert.Equal(1577836801500L, Utils.ConvertDataTimeToLong(local));
    }

    [Fact]
    public void SaveLogAppendsEachLineToTheDaysFile()
    {
        // The day's file gets the "01" suffix from 14:00 on, since the check is Hour > 13.
        string file = Path.Combine(System.Windows.Forms.Application.StartupPath, "Log", DateTime.Today.ToString("yyyyMM"),
            "Data_" + DateTime.Now.ToString("yyyyMMdd") + (DateTime.Now.Hour > 13 ? "01" : "") + ".log");
        // Log calls close together, each appended on its own thread.
        var lines = Enumerable.Range(0, 500).Select(i => "test " + Guid.NewGuid()).ToList();
        lines.ForEach(Utils.SaveLog);
        // SaveLog returns before its thread writes the line, so the test waits before reading.
        Thread.Sleep(1000);
        // FileShare.ReadWrite lets the read open the file while a writer may still hold it.
        using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            string text = reader.ReadToEnd();
            Assert.Empty(lines.Where(line => !text.Contains(" " + line + Environment.NewLine)));
        }
    }

    [Fact]
    public void DeepCloneCopiesACardInfoAndGivesNullForWhatIsNotSerializable()
    {
        var card = new CardInfo { chipCode = "1", InitPass = new byte[] { 0xFF }, OldPassByte = new List<byte> { 1 } };
        var copy = ObjClone<CardInfo>.DeepClone(card);
        // Changing the original afterwards shows that the copy shares neither the array nor the
        // list.
        card.InitPass[0] = 0;
        card.OldPassByte.Add(2);
        Assert.Equal("1", copy.chipCode);
        Assert.Equal(new byte[] { 0xFF }, copy.InitPass);
        Assert.Equal(new List<byte> { 1 }, copy.OldPassByte);
        // Thread is not serializable, so DeepClone returns null rather than throwing.
        Assert.Null(ObjClone<Thread>.DeepClone(Thread.CurrentThread));
    }
}
