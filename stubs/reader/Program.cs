// Stand-in for the MIFARE card reader, a device that is not rebuilt here: it answers the frames
// of SerialPortDevice on a serial port, for one MIFARE Classic 1K card held in a card file
// (64 blocks of 16 bytes; no file means no card on the reader). For the tests and the example.
// Usage: mono Reader.exe PORT CARDFILE UID MODEL (writes a blank card with that UID, in hex).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

class Reader
{
    const byte FindCard = 0x20, ReadBlock = 0x21, ReadThree = 0x22, WriteBlock = 0x23, WriteThree = 0x2E;
    const byte Buzzing = 0x65, GetInfo = 0x91;

    static string cardFile;
    static byte[] info;

    static void Main(string[] args)
    {
        var port = new SerialPort(args[0], 19200, Parity.Mark, 8, StopBits.One);
        port.Open();
        cardFile = args[1];
        info = Encoding.ASCII.GetBytes(args[3]);
        File.WriteAllBytes(cardFile, BlankCard(args[2]));
        var request = new List<byte>();
        while (true)
        {
            request.Add((byte)port.ReadByte());
            // Request: 00 00 len cmd data xor, with len = data length + 2.
            if (request.Count < 3 || request.Count < request[2] + 3)
                continue;
            byte[] frame = request.ToArray();
            request.Clear();
            byte cmd = frame.Length > 3 ? frame[3] : (byte)0;
            byte[] payload = null;
            if (frame.Length > 4 && frame.Skip(2).Aggregate((x, y) => (byte)(x ^ y)) == 0)
                payload = Answer(cmd, frame.Skip(4).Take(frame.Length - 5).ToArray());
            byte[] reply = payload == null ? Reply((byte)~cmd, new byte[0]) : Reply(cmd, payload);
            port.Write(reply, 0, reply.Length);
            Console.WriteLine(BitConverter.ToString(frame) + " -> " + BitConverter.ToString(reply));
        }
    }

    // The reply's payload, or null for a failure.
    static byte[] Answer(byte cmd, byte[] data)
    {
        switch (cmd)
        {
            case GetInfo:
                return info;
            case Buzzing:
                return new byte[0];
        }
        if (!File.Exists(cardFile))
            return null;
        byte[] card = File.ReadAllBytes(cardFile);
        if (cmd == FindCard)
            return card.Take(4).ToArray();
        // Block commands: mode, block, the 6-byte key, then the bytes to write.
        int length = cmd == ReadThree || cmd == WriteThree ? 48 : 16;
        if (data.Length < 8 || data[1] * 16 + length > card.Length)
            return null;
        int start = data[1] * 16, keyA = (data[1] / 4 * 4 + 3) * 16;
        if (!data.Skip(2).Take(6).SequenceEqual(card.Skip(keyA).Take(6)))
            return null;
        switch (cmd)
        {
            case ReadBlock:
            case ReadThree:
                return card.Skip(start).Take(length).ToArray();
            case WriteBlock:
            case WriteThree:
                if (data.Length != 8 + length)
                    return null;
                Array.Copy(data, 8, card, start, length);
                File.WriteAllBytes(cardFile, card);
                return new byte[0];
        }
        return null;
    }

    // Reply: AA 55 len cmd payload xor, len = payload length + 2; each AA in the payload is
    // followed by a 00 that neither len nor xor counts.
    static byte[] Reply(byte cmd, byte[] payload)
    {
        var reply = new List<byte> { 0xAA, 0x55, (byte)(payload.Length + 2), cmd };
        byte xor = (byte)(reply[2] ^ cmd);
        foreach (byte b in payload)
        {
            reply.Add(b);
            if (b == 0xAA)
                reply.Add(0x00);
            xor ^= b;
        }
        reply.Add(xor);
        return reply.ToArray();
    }

    // Zero data, the UID at the start of block 0, and every trailer FF×6, FF 07 80 69, FF×6.
    static byte[] BlankCard(string uid)
    {
        var card = new byte[64 * 16];
        for (int i = 0; i < uid.Length / 2; i++)
            card[i] = Convert.ToByte(uid.Substring(i * 2, 2), 16);
        byte[] trailer = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        for (int block = 3; block < 64; block += 4)
            trailer.CopyTo(card, block * 16);
        return card;
    }
}
