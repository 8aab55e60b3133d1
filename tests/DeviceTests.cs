/*
 * Drives SerialPortDevice over the serial port named by WORDCARD_PORT against the reader program,
 * which keeps its one card in the file named by WORDCARD_CARD. Every test starts from the blank
 * card, because the constructor rewrites that file before each test runs. Tests of single steps
 * open the port before them and close it after, while ReadInfo and CreateCard are called on a
 * closed device. A test changes what the reader sees only by rewriting or deleting the card file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WordCard;
using Xunit;

// SerialPortDevice's jobs against the stand-in reader that stubs/with-reader starts.
public class DeviceTests
{
    static readonly string CardFile = Environment.GetEnvironmentVariable("WORDCARD_CARD");
    /// <summary>
    /// Read once, before any test writes the file, so it holds the blank card that the reader wrote
    /// when it started.
    /// </summary>
    static readonly byte[] BlankCard = File.ReadAllBytes(CardFile);
    /// <summary>
    /// A sector trailer is key A (6 bytes), access bytes FF 07 80 69, then key B; blank cards use
    /// FF×6 for both keys.
    /// </summary>
    static readonly List<byte> BlankTrailer = Utils.Get16BytesByUnderline("FF-FF-FF-FF-FF-FF-FF-07-80-69-FF-FF-FF-FF-FF-FF").ToList();
    static readonly List<byte> IssuedTrailer = Utils.Get16BytesByUnderline("11-22-33-44-55-66-FF-07-80-69-11-22-33-44-55-66").ToList();

    readonly SerialPortDevice device = new SerialPortDevice { PortName = Environment.GetEnvironmentVariable("WORDCARD_PORT") };

    public DeviceTests()
    {
        File.WriteAllBytes(CardFile, BlankCard);
    }

    static CardInfo NewCardInfo()
    {
        // The 6-byte keys are the first six trailer bytes, the key A that the reader compares
        // against on each block command.
        return new CardInfo { InitPass = BlankTrailer.Take(6).ToArray(), CardPass = IssuedTrailer.Take(6).ToArray(), OldPassByte = BlankTrailer, NewPassByte = IssuedTrailer };
    }

    /// <summary>
    /// The bytes of a block start at block × 16, so block 7 gives bytes 112 to 127.
    /// </summary>
    static byte[] Block(byte[] card, int block, int count = 16)
    {
        return card.Skip(block * 16).Take(count).ToArray();
    }

    [Fact]
    public void ReadInfoGivesTheReadersInfoOrThePortError()
    {
        string msg;
        Assert.Equal("WordCard stand-in reader", System.Text.Encoding.ASCII.GetString(device.ReadInfo(out msg)));
        Assert.Equal("", msg);
        Assert.Null(new SerialPortDevice { PortName = "/dev/no-such-port" }.ReadInfo(out msg));
        Assert.Equal("串口打开失败", msg);
    }

    [Fact]
    public void FindCardGivesTheCardNumberOrAskForACard()
    {
        string msg;
        Assert.Equal((int)RETCODE.SUCCESS, device.OpenPortDevice());
        Assert.Equal("305419896", device.FindCard(out msg));
        Assert.Equal("", msg);
        // With no card file, the reader answers FindCard with a failure reply.
        File.Delete(CardFile);
        Assert.Equal("", device.FindCard(out msg));
        Assert.Equal("读卡失败，请将卡片放在读卡器的读卡区", msg);
        device.Close();
    }

    [Fact]
    public void CreateCardClearsTheDataAndIssuesTheKeysAgainAndAgain()
    {
        var dirty = (byte[])BlankCard.Clone();
        // The check i % 64 < 48 keeps only the three data blocks of sectors 1 to 3 (blocks 4–6,
        // 8–10 and 12–14), so the trailers stay blank; for example, i = 112 (block 7) gives 48 and
        // is skipped.
        for (int i = 4 * 16; i < 15 * 16; i++)
            if (i % 64 < 48)
                dirty[i] = 0x5A;
        File.WriteAllBytes(CardFile, dirty);
        var cardInfo = NewCardInfo();
        string msg;
        device.CreateCard(out msg, cardInfo);
        Assert.Equal("", msg);
        Assert.Equal("305419896", cardInfo.chipCode);
        byte[] card = File.ReadAllBytes(CardFile);
        foreach (int block in new[] { 4, 8, 12 })
            Assert.Equal(new byte[48], Block(card, block, 48));
        // Sector 0 keeps its blank trailer, while sectors 1 to 15 get the issued one.
        Assert.Equal(BlankTrailer, Block(card, 3));
        for (int trailer = 7; trailer < 64; trailer += 4)
            Assert.Equal(IssuedTrailer, Block(card, trailer));

        device.CreateCard(out msg, NewCardInfo());
        Assert.Equal("", msg);
        // A second run on the issued card reports no error and leaves every byte as the first run
        // wrote it.
        Assert.Equal(card, File.ReadAllBytes(CardFile));

        // Keyed 00×6, with sectors 1 to 3 already clear and data in sector 4: each data write
        // fails under the caller's keys but reads back as written, so only the keys step fails.
        var keyed = (byte[])BlankCard.Clone();
        for (int trailer = 3; trailer < 64; trailer += 4)
            Utils.Get16BytesByUnderline("00-00-00-00-00-00-FF-07-80-69-00-00-00-00-00-00").CopyTo(keyed, trailer * 16);
        // Bytes 256 to 303 are blocks 16 to 18, the data blocks of sector 4.
        for (int i = 16 * 16; i < 19 * 16; i++)
            keyed[i] = 0x5A;
        File.WriteAllBytes(CardFile, keyed);
        device.CreateCard(out msg, NewCardInfo());
        // This is the ACKERROR text followed by the packet label with nothing after it, and it
        // shows only the keys step failed.
        Assert.Equal("回应字节命令字不对，数据包：", msg);
    }

    [Fact]
    public void ReadSectorByFirstBlockOpensABlankCardButNotAnIssuedOne()
    {
        string msg;
        device.OpenPortDevice();
        device.ReadSectorByFirstBlock(out msg, 1);
        Assert.Equal("", msg);
        device.Close();

        device.CreateCard(out msg, NewCardInfo());
        device.OpenPortDevice();
        device.ReadSectorByFirstBlock(out msg, 1);
        device.Close();
        // Once the card is issued, the blank key no longer matches, so the reader sends a failure
        // reply.
        Assert.StartsWith("回应字节命令字不对", msg);
    }

    [Fact]
    public void WriteSectorByEndBlockStopsAtTheFirstSectorItCannotOpen()
    {
        var card = (byte[])BlankCard.Clone();
        // Only sector 2's trailer (block 11) carries the issued keys, so the blank key cannot open
        // that sector.
        IssuedTrailer.CopyTo(card, 11 * 16);
        File.WriteAllBytes(CardFile, card);
        string msg;
        device.OpenPortDevice();
        device.WriteSectorByEndBlock(out msg, 7, IssuedTrailer, NewCardInfo());
        device.Close();
        Assert.StartsWith("回应字节命令字不对", msg);
        card = File.ReadAllBytes(CardFile);
        // Block 7 lies before the sector that fails and is written, while block 15 lies after it
        // and stays blank.
        Assert.Equal(IssuedTrailer, Block(card, 7));
        Assert.Equal(BlankTrailer, Block(card, 15));
    }

    [Fact]
    public void SendDataAndSendAndGetDataPassStuffedAndEmptyPayloads()
    {
        byte[] key = BlankTrailer.Take(6).ToArray();
        // The values 0xA0 to 0xAF include 0xAA, which the reader's reply follows with a stuffed
        // 00, so the equality below shows that byte comes back unstuffed.
        byte[] data = Enumerable.Range(0xA0, 16).Select(i => (byte)i).ToArray();
        byte[] reply;
        device.OpenPortDevice();
        Assert.Equal(0, device.SendData((byte)Cmd.WRITE_SECTION, new byte[] { 0, 4 }.Concat(key).Concat(data).ToArray(), out reply));
        // SendAndGetData takes a request already framed by EncodeData1, while SendData is given
        // only the payload.
        Assert.Equal(0, device.SendAndGetData((byte)Cmd.READ_SECTION,
            device.EncodeData1((byte)Cmd.READ_SECTION, new byte[] { 0, 4 }.Concat(key).ToArray()), out reply));
        Assert.Equal(data, reply);
        // BUZZING gets an empty payload back, which reaches the caller as a null reply.
        Assert.Equal(0, device.SendData((byte)Cmd.BUZZING, null, out reply));
        Assert.Null(reply);
        device.Close();
    }
}
