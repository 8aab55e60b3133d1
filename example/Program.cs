// WordCard's example: reads the reader's info, checks that a blank card is on the reader, and
// issues it with keys of its own. Usage: mono Example.exe [PORT] (else WORDCARD_PORT).
using System;
using System.Linq;
using System.Text;
using WordCard;

class Example
{
    static void Main(string[] args)
    {
        var device = new SerialPortDevice { PortName = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WORDCARD_PORT") };
        string msg;
        byte[] info = device.ReadInfo(out msg);
        Console.WriteLine("ReadInfo: " + (info == null ? "" : Encoding.Default.GetString(info)) + " | msg: " + msg);

        Console.WriteLine("OpenPortDevice: " + device.OpenPortDevice());
        Console.WriteLine("FindCard: " + device.FindCard(out msg) + " | msg: " + msg);
        device.ReadSectorByFirstBlock(out msg, 1);
        Console.WriteLine("ReadSectorByFirstBlock | msg: " + msg);
        device.Close();

        var cardInfo = new CardInfo
        {
            InitPass = Utils.Get16BytesByUnderline("FF-FF-FF-FF-FF-FF"),
            CardPass = Utils.Get16BytesByUnderline("A1-B2-C3-D4-E5-F6"),
            OldPassByte = Utils.Get16BytesByUnderline("FF-FF-FF-FF-FF-FF-FF-07-80-69-FF-FF-FF-FF-FF-FF").ToList(),
            NewPassByte = Utils.Get16BytesByUnderline("A1-B2-C3-D4-E5-F6-FF-07-80-69-A1-B2-C3-D4-E5-F6").ToList(),
        };
        device.CreateCard(out msg, cardInfo);
        Console.WriteLine("CreateCard: " + cardInfo.chipCode + " | msg: " + msg);
    }
}
