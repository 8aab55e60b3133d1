/*
 * Drives a card reader over a serial port with a framed request and reply protocol. EncodeData and
 * EncodeDataByBlock build requests as two address bytes, a length, the command, the data and an
 * XOR check byte. SendData and SendAndGetData write a request, poll until the reply stops growing,
 * and hand it to DecodeData, which checks the AA 55 header, the echoed command and the XOR and
 * returns the payload. The card operations (FindCard, CreateCard, ReadInfo and the sector reads
 * and writes) build on these and report RETCODE values or error text in msg. CreateCard and
 * ReadInfo open the port themselves and close it in finally; the other card methods need a port
 * that is already open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace WordCard
{
    public class SerialPortDevice : IDevice
    {
        /// <summary>
        /// Created anew by each OpenPort and set to null by Close, so the I/O members need OpenPort
        /// to have succeeded first.
        /// </summary>
        private SerialPort serialPort;//定义串口
        //端口号名称
        public String PortName
        {
            get;
            set;
        }
        //波特率
        private int BaudRate
        {
            get;
            set;
        } = 19200;
        /// <summary>
        /// Line settings that OpenPort passes to SerialPort: 19200 baud, 8 data bits and one stop
        /// bit, held in private properties with these defaults.
        /// </summary>
        private int DataBits
        {
            get;
            set;
        } = 8;
        private StopBits StopBits
        {
            get;
            set;
        } = StopBits.One;
        
        //打开串口
        public bool OpenPort()
        {
            try
            {
                // Mark parity is set here directly, while the other line settings come from the
                // properties; a bad or busy port name throws inside this try, and OpenPort returns
                // false.
                serialPort = new SerialPort(PortName, BaudRate, Parity.Mark, DataBits, StopBits); //初始化端口
                // Reads time out after 5 s and writes after 1 s; the reply loops only read bytes
                // that are already buffered.
                serialPort.ReadTimeout = 5000;
                serialPort.WriteTimeout = 1000;
                serialPort.Open();//打开端口
            }
            catch (Exception ex)
            {
                return false;
            }

            return serialPort.IsOpen;
        }
        /// <summary>
        /// Maps OpenPort's bool onto RETCODE values, OPENERROR (1) on failure and SUCCESS (0)
        /// otherwise, for the int-returning card methods.
        /// </summary>
        public int OpenPortDevice()
        {
            if (!OpenPort())
                return (int)RETCODE.OPENERROR;
            return (int)RETCODE.SUCCESS;
        }
        //关闭串口，释放资源
        public void Close()
        {
            // Null when the port was never opened or is already closed, so Close can be called
            // more than once.
            if (serialPort != null)
            {
                serialPort.Close();
                //资源的释放
                Utils.SaveLog("端口正常关闭");
            }
            // Waits 50 ms whether or not a port was open, then drops the instance so the next
            // OpenPort builds a new one.
            System.Threading.Thread.Sleep(50);
            serialPort = null;
        }

        //发数据
        public bool SendData(byte[] data)
        {
            try
            {
                // Writes the whole buffer; any exception, including a write timeout or a null
                // port, is turned into false.
                serialPort.Write(data, 0, data.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        //接受数据
        public bool GetByteData(ref byte[] buf, int bytesCount)
        {
            try
            {
                // Reads up to bytesCount bytes into buf from index 0; the count actually read is
                // not returned, so callers ask only for bytes already reported by BytesToRead.
                serialPort.Read(buf, 0, bytesCount);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Bytes waiting in the receive buffer; the reply loops poll this to tell when a reply has
        /// arrived and stopped growing.
        /// </summary>
        public int GetEnableReadBytesCount()
        {
            return serialPort.BytesToRead;
        }


        /// <summary>
        /// Frames cmd and data with EncodeData, sends them and waits for the reply, returning a
        /// RETCODE as int; outBytes stays null unless the reply carries a payload. SENDERROR means
        /// the write failed, NORETURNERROR means nothing arrived in time, and the other codes come
        /// from DecodeData.
        /// </summary>
        public int SendData(byte cmd, byte[] data, out byte[] outBytes)
        {
            outBytes = null;
            var sendBytes = EncodeData(cmd, data);
            if (!SendData(sendBytes))
            {
                return (int)RETCODE.SENDERROR;
            }
            int iBufLen = 0;
            int nTemp = 0;
            byte[] chBuf;
            int iDelayInitial = 0;
            int iDelay = 30;
            // iDelay is a count of 20 ms polls to wait for the first reply byte: 30 polls, about
            // 0.6 s, for quick commands, and 100 polls, about 2 s, for block and info commands.
            switch (cmd)
            {
                case (byte)Cmd.FIND_CARD:
				case (byte)Cmd.SET_TAG:
                case (byte)Cmd.BUZZING:
                    iDelay = 30;
                    break;
                case (byte)Cmd.READ_SECTION:
                case (byte)Cmd.WRITE_SECTION:
				case (byte)Cmd.SET_INFO:
                case (byte)Cmd.GET_INFO:
                    iDelay = 100;
                    break;
                case (byte)Cmd.CONTINUOUS_READ_SECTION:
                case (byte)Cmd.CONTINUOUS_WRITE_SECTION:
                    iDelay = 100;
                    break;
                default:
                    iDelay = 30;
                    break;
            }


            // Polls every 20 ms. While nothing has arrived it counts toward iDelay and gives up at
            // the limit; once bytes arrive, it waits until two polls in a row see the same count,
            // so a reply still streaming in is not cut short. Example: counts 0, 5, 12, 12 end the
            // loop on the fourth poll.
            while (true)
            {
                iBufLen = GetEnableReadBytesCount();
                if (iBufLen != 0)
                {
                    if (iBufLen != nTemp)
                    {
                        nTemp = iBufLen;
                        // A change in size restarts the idle count at 1; the timeout is not
                        // checked on this path, so a reply that keeps growing keeps the loop
                        // going.
                        iDelayInitial = 0;
                        iDelayInitial++;
                        System.Threading.Thread.Sleep(20);
                        continue;
                    }
                    else
                        break;
                }
                
                iDelayInitial++;
                System.Threading.Thread.Sleep(20);
                if (iDelayInitial >= iDelay)
                    break;
            }

            // Count is read again after the loop, so bytes that came in after the last poll are
            // included; zero here means the wait ran out.
            iBufLen = GetEnableReadBytesCount();
            if (iBufLen == 0)
                return (int)RETCODE.NORETURNERROR;
            chBuf = new byte[iBufLen];
            // DecodeData checks this reply against cmd, so a reply that echoes a different command
            // gives ACKERROR.
            GetByteData(ref chBuf, iBufLen);
            return DecodeData(cmd, chBuf, out outBytes);
        }

        /// <summary>
        /// Mode byte placed right after the command in every block-level request built here.
        /// </summary>
        private static byte PassMode
        {
            get;
            set;
        } = 0x00;

        /// <summary>
        /// Six-byte key placed before the data by ReadSectorByFirstBlock; it is static, so all
        /// instances share it.
        /// </summary>
        private static byte[] InitPass
        {
            get;
            set;
        } = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

        /// <summary>
        /// Six bytes appended after the block number in each readSector request.
        /// </summary>
        private static byte[] PasswordB
        {
            get;
            set;
        } = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };//设置的卡片密码

        /// <summary>
        /// Single data byte sent with FIND_CARD.
        /// </summary>
        private static byte FindMode
        {
            get;
            set;
        } = 0x00;

        /// <summary>
        /// Frames for device address 0x00; EncodeData1 below is the same call made public and is
        /// used to rebuild a request for error messages.
        /// </summary>
        private byte[] EncodeData(byte cmd, byte[] data)
        {
            return EncodeData(0x00, cmd, data);
        }

        public byte[] EncodeData1(byte cmd, byte[] data)
        {
            return EncodeData(0x00, cmd, data);
        }

        /// <summary>
        /// Builds icDev, icDev, length, cmd, data, XOR. The length counts cmd, data and the XOR
        /// byte, and the XOR covers length, cmd and data. Example: FIND_CARD with data { 0x00 }
        /// gives 00 00 03 20 00 23, since 03 ^ 20 ^ 00 = 23.
        /// </summary>
        private byte[] EncodeData(byte icDev, byte cmd, byte[] data)
        {
            List<byte> listData = new List<byte>();
            int nLen = 2;
            // With null data nLen stays 2 and no data bytes are added.
            if (BytesNotBlank(data))
                nLen += data.Length;

            listData.AddRange(new byte[] { icDev, icDev, (byte)nLen, cmd });

            if (BytesNotBlank(data))
                listData.AddRange(data);
            // GetRange(2, …) skips the two address bytes, so they never affect the check.
            listData.Add(ToXOR(listData.GetRange(2, listData.Count - 2).ToArray()));

            return listData.ToArray();
        }


        /// <summary>
        /// XOR of all bytes, or 0x00 for null or empty input; the same routine builds request
        /// checks and verifies reply checks.
        /// </summary>
        private byte ToXOR(byte[] data)
        {
            byte cData = 0x00;
            if (BytesNotBlank(data))
            {
                foreach (byte item in data)
                {
                    cData ^= item;
                }
            }
            return cData;
        }

        /// <summary>
        /// First header byte of a reply; inside a payload this value must be followed by a 0x00
        /// stuffing byte.
        /// </summary>
        private static byte SOH_DAT
        {
            get;
            set;
        } = 0XAA;
        /// <summary>
        /// Second header byte; any other value right after SOH_DAT rejects the reply.
        /// </summary>
        private static byte STX_DAT
        {
            get;
            set;
        } = 0X55;

        /// <summary>
        /// Parses one reply frame as a state machine: step 0 skips bytes until SOH_DAT, 1 needs
        /// STX_DAT, 2 takes the length, 3 needs the echoed cmd, 4 copies length − 2 payload bytes
        /// and 5 compares the XOR of length, cmd and payload. The frame is accepted only if step 6
        /// is reached; bytes after the check byte are ignored. Example: AA 55 03 20 01 22 gives
        /// payload { 01 }, since 03 ^ 20 ^ 01 = 22.
        /// </summary>
        private int DecodeData(byte cmd, byte[] vs, out byte[] listBytes)
        {
            listBytes = null;
            int nStep = 0;
            int nLen = 0;
            List<byte> ltBuffer = new List<byte>();
            List<byte> payload = new List<byte>();
            for (int j = 0; j < vs.Length; j++)
            {
                var tmp = vs[j];
                switch (nStep)
                {
                    case 0:
                        if (tmp != SOH_DAT)
                            continue;
                        nStep++;
                        break;
                    case 1:
                        if (tmp == STX_DAT)
                        {
                            nStep++;
                            break;
                        }
                        return (int)RETCODE.PACKDATAERROR;
                    case 2:
                        // Length counts cmd, payload and check byte, so the payload has tmp − 2
                        // bytes; a length of 2 means no payload.
                        nLen = tmp - 2;
                        ltBuffer.Add(tmp);
                        nStep++;
                        break;
                    case 3:
                        if (cmd != tmp)
                            return (int)RETCODE.ACKERROR;
                        ltBuffer.Add(tmp);
                        nStep++;
                        break;
                    case 4:
                        // Reads the payload in place and advances j itself. A SOH_DAT byte is kept
                        // in payload and in the XOR, while the 0x00 after it is skipped and left
                        // out of both. j ends on the last payload byte, so the outer loop's j++
                        // reaches the check byte.
                        for (int i = 0; i < nLen; i++)
                        {
                            ltBuffer.Add(vs[j]);
                            payload.Add(vs[j]);
                            if (vs[j] == SOH_DAT)
                            {
                                if (vs[j + 1] == 0x00)
                                {
                                    j++;
                                }
                                else
                                    return (int)RETCODE.PACKDATAERROR;
                            }

                            if(i<nLen-1)
                                j++;
                        }
                        // With no payload, j already sits on the check byte, so it is stepped back
                        // to let the outer j++ land on it again.
                        if (nLen == 0) { j--; }
                        nStep++;
                        break;
                    case 5:
                        if (ToXOR(ltBuffer.ToArray()) != tmp)
                            return (int)RETCODE.XORERROR;
                        nStep++;
                        break;
                    default:
                        break;
                }
            }
            // A reply that is too short, or that has no SOH_DAT, ends before step 6 and is
            // rejected.
            if (nStep != 6)
                return (int)RETCODE.PACKDATAERROR;
            // An empty payload leaves listBytes null rather than an empty array.
            if (payload.Count > 0)
                listBytes = payload.ToArray();
            return (int)RETCODE.SUCCESS;
        }

        /// <summary>
        /// True only for a non-null array with at least one byte.
        /// </summary>
        public static bool BytesNotBlank(byte[] bytes)
        {
            return bytes != null && bytes.Length > 0;
        }


        /// <summary>
        /// Sends FIND_CARD with FindMode and turns the first four payload bytes into a decimal
        /// string in the machine's byte order. It returns an empty string with msg set when the
        /// exchange fails, and an empty string with msg empty when the reply has no payload. Needs
        /// an open port.
        /// </summary>
        public String FindCard(out String msg)
        {
            msg = "";
            byte[] data;
            String CardId = "";
            int temp = SendData((byte)Cmd.FIND_CARD, new byte[] { FindMode }, out data);
            if (temp != (int)RETCODE.SUCCESS)
            {
                msg = "读卡失败，请将卡片放在读卡器的读卡区";
                return CardId;
            }
            if (BytesNotBlank(data))
            {
                // ToInt32 needs at least four payload bytes; the value is signed, so an id can
                // print as a negative number.
                CardId = BitConverter.ToInt32(data, 0).ToString();
            }
            return CardId;
        }
        
        //读块，块号从0开始
        private byte[] readSector(out String msg, bool isNew, int sector)
        {
            msg = "";
            int temp = 0;
            byte[] data = null;
            List<byte> datas = new List<byte>();
            // Request data is PassMode, then the first block of the sector (sector × 4, so sector
            // 2 gives block 8), then the six PasswordB bytes.
            datas.Add(PassMode);
            datas.Add((byte)(sector * 4));
            datas.AddRange(PasswordB);
            // Continuous read of the sector from that block; data is the decoded payload, or null
            // when the exchange fails or the reply is empty.
            temp = SendData((byte)Cmd.CONTINUOUS_READ_SECTION, datas.ToArray(), out data);

            // When isNew is set, a failed read is sent once more with the same request.
            if (isNew && temp!= (int)RETCODE.SUCCESS)
            {
                datas.Clear();
                datas.Add(PassMode);
                datas.Add((byte)(sector * 4));
                datas.AddRange(PasswordB);
                temp = SendData((byte)Cmd.CONTINUOUS_READ_SECTION, datas.ToArray(), out data);
            }

            // On failure msg gets the error text for temp, and the data returned is null.
            if (temp != (int)RETCODE.SUCCESS)
            {
                var str = "";
                var encode = EncodeData1((byte)Cmd.CONTINUOUS_READ_SECTION, datas.ToArray());
                foreach (var item in encode)
                {
                    str += item.ToString("X2") + " ";
                }
                msg = Error.GetErrorMsg(temp) + "，数据包：" + str;
                msg = Error.GetErrorMsg(temp);
            }

            return data;

        }
        
        //仅用于新建卡,数据块写入程序
        public void CreateCard(out String msg,CardInfo cardInfo)
        {
            msg = "";
            int temp =(int)RETCODE.SUCCESS;
            // Opens the port itself; the finally below closes it on every path, including the
            // early returns.
            temp = OpenPortDevice();
            try
            {
                if (temp != (int)RETCODE.SUCCESS)
                {
                    msg = "串口打开失败!请检查设备是否已经连接!";
                    return;
                }
                // The current second (0–59) is sent as the one GET_INFO data byte.
                byte dsecond = Convert.ToByte(DateTime.Now.Second);
                byte[] recData;
                temp = SendData((byte)Cmd.GET_INFO, new byte[] { dsecond }, out recData);
                // A failed FindCard leaves text in msg and ends creation before anything is
                // written; the id string is stored on cardInfo even when it is empty.
                var cardId = FindCard(out msg);
                cardInfo.chipCode = cardId;

                if (msg != "")
                    return;

                try
                {
                    // Trailer blocks of all sectors are first written with OldPassByte, with
                    // isReset true so that cardInfo.CardPass is the key in each request; any error
                    // from this step is cleared.
                    cardInfo.IsReset = true;
                    if (cardInfo.IsReset)
                    {
                        WriteSectorByEndBlock(out msg, EndBlockIndex, cardInfo.OldPassByte, cardInfo, true);
                        msg = "";
                    }
                }
                catch
                { }

                // Static block pointer shared with other instances; it is reset to 4 and advanced
                // by 4, so the sectors starting at blocks 4, 8 and 12 are zeroed with 48 bytes
                // each.
                CardNoBlockIndex = 4;
                List<byte> c = new List<byte>(); ;
                for (int i = 0; i < 48; i++)
                {
                    c.Add(0);
                }
                byte[] data = c.ToArray();
                WriteSector(out msg, CardNoBlockIndex, data, cardInfo);
                if (msg != "")
                    return;

                List<byte> s = new List<byte>();
                for (int i = 0; i < 48; i++)
                {
                    s.Add(0);
                }
                data = s.ToArray();
                CardNoBlockIndex += 4;
                WriteSector(out msg, CardNoBlockIndex, data, cardInfo);
                if (msg != "")
                    return;

                List<byte> d = new List<byte>();
                for (int i = 0; i < 48; i++)
                {
                    d.Add(0);
                }
                data = d.ToArray();
                CardNoBlockIndex += 4;
                WriteSector(out msg, CardNoBlockIndex, data, cardInfo);
                if (msg != "")
                    return;

                // The last step rewrites all trailers with NewPassByte, this time using
                // cardInfo.InitPass as the key.
                cardInfo.IsReset = false;
                if (!cardInfo.IsReset)
                {
                    WriteSectorByEndBlock(out msg, EndBlockIndex, cardInfo.NewPassByte, cardInfo, false);
                    if (msg != "")
                        return;
                }
            }
            catch (Exception ex)
            {
                // On an exception msg keeps any text already set; otherwise it gets the text for
                // temp, and if that is empty, the exception message.
                if (msg == "")
                    msg = Error.GetErrorMsg(temp);
                if (msg == "")
                    msg = ex.Message;
            }
            finally
            {
                Close();
            }
            
        }
        /// <summary>
        /// Reads the first block of each sector with InitPass as the data; isNew keeps its default
        /// of true, so EncodeDataByBlock adds no cardInfo key. msg is empty only if every read
        /// succeeds.
        /// </summary>
        public void ReadSectorByFirstBlock(out String msg,int sector)
        {
            msg ="";
            int temp = 0;
            int blockIndex = BeginBlockIndex;          
            for (int j = 0; j < SectorCount; j++)
            {
                List<byte> datas = new List<byte>();
                datas.AddRange(InitPass);
                byte[] recData;
                // The loop walks blocks 4, 8, 12 and so on for SectorCount sectors, and stops at
                // the first failure.
                temp = SendAndGetData((byte)Cmd.READ_SECTION, EncodeDataByBlock((int)Cmd.READ_SECTION, datas.ToArray(), blockIndex)
                    , out recData);
                if (temp != (int)RETCODE.SUCCESS)
                {
                    String str = recData == null ? "" : System.Text.Encoding.Default.GetString(recData);
                    msg = Error.GetErrorMsg(temp) + "，数据包：" + str;
                    return;
                }
                blockIndex += 4;
            }
        }
        /// <summary>
        /// Frames a block request as 00 00 length cmd PassMode block [key] data XOR. When isNew is
        /// false, a key from cardInfo (CardPass if isReset, else InitPass) is inserted and counted
        /// as six bytes, so cardInfo must not be null. Example: 16 data bytes with a key give a
        /// length of 3 + 6 + 16 + 1 = 26.
        /// </summary>
        private byte[] EncodeDataByBlock(byte cmd, byte[] data, int block, CardInfo cardInfo = null, bool isNew = true, bool isReset = false)
        {
            List<byte> listData = new List<byte>();
            int nLen = 3 + data.Length + 1;

            // This header is built first and replaced when isNew is false, because the length then
            // also counts the key.
            listData.AddRange(new byte[] { 0x00, 0x00, (byte)nLen, cmd, PassMode, (byte)block });
            if (!isNew)
            {
                nLen = 3 + 6 + data.Length + 1;
                listData.Clear();
                listData.AddRange(new byte[] { 0x00, 0x00, (byte)nLen, cmd, PassMode, (byte)block });
                if (!isReset)
                    listData.AddRange(cardInfo.InitPass);
                else
                    listData.AddRange(cardInfo.CardPass);
            }


            listData.AddRange(data);
            // The check covers everything after the two leading zero bytes, as in EncodeData.
            listData.Add(ToXOR(listData.GetRange(2, listData.Count - 2).ToArray()));

            return listData.ToArray();
        }
        /// <summary>
        /// Same send, wait and decode cycle as SendData(cmd, data, …), but data must already be a
        /// full frame; cmd only picks the wait and is the command DecodeData expects to be echoed.
        /// </summary>
        public int SendAndGetData(byte cmd, byte[] data, out byte[] outBytes)
        {
            outBytes = null;
            if (!SendData(data))
            {
                return (int)RETCODE.SENDERROR;
            }
            int iBufLen = 0;
            int nTemp = 0;
            byte[] chBuf;
            int iDelayInitial = 0;
            int iDelay = 30;
            switch (cmd)
            {
                case (byte)Cmd.FIND_CARD:
                case (byte)Cmd.SET_TAG:
                case (byte)Cmd.BUZZING:
                    iDelay = 30;
                    break;
                case (byte)Cmd.READ_SECTION:
                case (byte)Cmd.WRITE_SECTION:
                case (byte)Cmd.SET_INFO:
                case (byte)Cmd.GET_INFO:
                    iDelay = 100;
                    break;
                case (byte)Cmd.CONTINUOUS_READ_SECTION:
                case (byte)Cmd.CONTINUOUS_WRITE_SECTION:
                    iDelay = 100;
                    break;
                default:
                    iDelay = 30;
                    break;
            }

            // Same settling wait as in SendData: up to iDelay idle polls of 20 ms, then a read
            // once the pending count holds still for one poll.
            while (true)
            {
                iBufLen = GetEnableReadBytesCount();
                if (iBufLen != 0)
                {
                    if (iBufLen != nTemp)
                    {
                        nTemp = iBufLen;
                        iDelayInitial = 0;
                        iDelayInitial++;
                        System.Threading.Thread.Sleep(20);
                        continue;
                    }
                    else
                        break;
                }

                iDelayInitial++;
                System.Threading.Thread.Sleep(20);
                if (iDelayInitial >= iDelay)
                    break;
            }

            iBufLen = GetEnableReadBytesCount();
            if (iBufLen == 0)
                return (int)RETCODE.NORETURNERROR;
            chBuf = new byte[iBufLen];
            GetByteData(ref chBuf, iBufLen);
            return DecodeData(cmd, chBuf, out outBytes);
        }

        /// <summary>
        /// Static, so the write pointer that CreateCard advances is shared by all instances.
        /// </summary>
        private static int CardNoBlockIndex
        {
            get;
            set;
        } = 4;

        private static int NameBlockIndex
        {
            get;
            set;
        } = 1;

        public static int PasswordBlockIndex
        {
            get;
            set;
        } = 2;

        /// <summary>
        /// First block after sector 0; ReadSectorByFirstBlock starts here.
        /// </summary>
        private int BeginBlockIndex
        {
            get;
            set;
        } = 4;

        /// <summary>
        /// Trailer block of that sector (block 4 + 3); WriteSectorByEndBlock starts here and steps
        /// by 4.
        /// </summary>
        private int EndBlockIndex
        {
            get;
            set;
        } = 7;


        /// <summary>
        /// Writes one 48-byte sector (three 16-byte blocks) from the given block on. If the write
        /// reports an error, the sector is read back, and a matching read counts as success.
        /// </summary>
        private void WriteSector(out String msg, int block, byte[] data, CardInfo cardInfo)
        {
            msg = "";
            // Any other length returns at once, with nothing sent.
            if (data.Length != 48)
            {
                msg = "写入数据长度错误";
                return;
            }

            int temp = 0;
            byte[] recData = null;
            // isNew false makes EncodeDataByBlock insert cardInfo.InitPass as the key; 48 data
            // bytes give a length of 3 + 6 + 48 + 1 = 58.
            temp = SendAndGetData((byte)Cmd.CONTINUOUS_WRITE_SECTION, EncodeDataByBlock((int)Cmd.CONTINUOUS_WRITE_SECTION, data, block, cardInfo, false), out recData);
            if (temp != (int)RETCODE.SUCCESS)
            {
                // Read-back of the sector that holds that block runs with msg cleared by
                // readSector; msg stays non-empty only if the data differs.
                byte[] readData = readSector(out msg, false, block / 4);
                if (readData == null || !data.SequenceEqual(readData))
                {
                    msg = Error.GetErrorMsg(temp);
                }
                else
                {
                    msg = "";
                }
            }

            // A failure message gets a dump, in decimal byte values, of a frame rebuilt from data
            // alone, without the block and key bytes that were sent.
            if (msg != "")
            {
                var str = "";
                var encode = EncodeData1((byte)Cmd.CONTINUOUS_WRITE_SECTION, data);
                foreach (var item in encode)
                {
                    str += item + " ";
                }
                msg += "，数据包：" + str;
            }
        }

        /// <summary>
        /// Writes data to the trailer block of each of SectorCount sectors: 7, 11, 15 and so on up
        /// to 63. The sector argument is not used.
        /// </summary>
        public void WriteSectorByEndBlock(out String msg, int sector, List<byte> data, CardInfo cardInfo, bool isReset = false)
        {
            msg = "";
            int temp = 0;
            int blockIndex = EndBlockIndex;
            for (int j=0; j< SectorCount; j++)
            {
                byte[] recData;
                // Each trailer write uses the key chosen by isReset: CardPass when true, InitPass
                // when false.
                temp = SendAndGetData((byte)Cmd.WRITE_SECTION, EncodeDataByBlock((int)Cmd.WRITE_SECTION, data.ToArray(), blockIndex,cardInfo,false,isReset)
                    , out recData);
                // The first failed sector stops the loop, so the trailers after it are not
                // written.
                if (temp != (int)RETCODE.SUCCESS)
                {
                    String str = recData == null ? "" : Encoding.Default.GetString(recData);
                    msg = Error.GetErrorMsg(temp) + "，数据包：" + str;
                    return;
                }
                blockIndex += 4;
            }
        }


        /// <summary>
        /// Sector count for the block walks: 15 sectors from block 4 reach the last trailer at 7 +
        /// 4 × 14 = 63.
        /// </summary>
        private int SectorCount
        {
            get;
            set;
        } = 15;

        /// <summary>
        /// Opens the port, sends GET_INFO with the current second (0–59) as its data byte and
        /// returns the decoded payload; on failure it returns null with msg set. The port is closed
        /// in finally on every path.
        /// </summary>
        public byte[] ReadInfo(out string msg)
        {
            int temp = 0;
            byte dsecond = Convert.ToByte(DateTime.Now.Second);
            msg = "";
            byte[] recData = null;
            try
            {
                temp = OpenPortDevice();
                if (temp != (int)RETCODE.SUCCESS)
                {
                    msg = Error.GetErrorMsg(temp);
                    return recData;
                }

                temp = SendData((byte)Cmd.GET_INFO, new byte[] { dsecond }, out recData);
                if (temp != (int)RETCODE.SUCCESS)
                {
                    msg = Error.GetErrorMsg(temp);
                    return recData;
                }
                return recData;
            }
            catch (System.Exception ex)
            {
                msg = ex.Message;
                return recData;
            }
            finally
            {
                Close();
            }
        }
    }
}
