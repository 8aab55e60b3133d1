using System;
using System.Collections.Generic;

namespace WordCard
{
    /// <summary>
    /// Card data that the caller fills for CreateCard. Serializable, so ObjClone can copy it.
    /// </summary>
    [Serializable]
    public class CardInfo
    {
        //卡片芯片号，由CreateCard寻卡后填入
        public string chipCode { get; set; }

        //为true时用CardPass认证，否则用InitPass
        public bool IsReset { get; set; }

        //空白卡的6字节密码
        public byte[] InitPass { get; set; }

        //发卡后的6字节密码
        public byte[] CardPass { get; set; }

        //空白卡的16字节控制块
        public List<byte> OldPassByte { get; set; }

        //发卡后的16字节控制块
        public List<byte> NewPassByte { get; set; }
    }
}
