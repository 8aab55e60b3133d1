namespace WordCard
{
    /// <summary>
    /// Command bytes sent in the frame's cmd position. The reply must echo the same value.
    /// </summary>
    public enum Cmd:int
    {
        FIND_CARD = 0x20,
        READ_SECTION = 0X21,
        WRITE_SECTION = 0x23,
        CONTINUOUS_READ_SECTION = 0X22,
        CONTINUOUS_WRITE_SECTION = 0x2E,
		
		/// <summary>
        /// 设置设备标签
        /// </summary>
        SET_TAG =0x13,
        /// <summary>
        /// 控制蜂鸣器
        /// </summary>
        BUZZING=0x65,
		/// <summary>
        /// 设置设备信息
        /// </summary>
        SET_INFO = 0x90,
		/// <summary>
        /// 获取设备信息
        /// </summary>
        GET_INFO=0x91,
    }

    /// <summary>
    /// Result codes returned by the send, receive and decode paths. Error.GetErrorMsg turns them
    /// into text.
    /// </summary>
    public enum RETCODE
    {
        /// <summary>
        /// 成功
        /// </summary>
        SUCCESS=0,
        /// <summary>
        /// 串口打开失败
        /// </summary>
        OPENERROR = 1,
        /// <summary>
        /// 串口关闭失败
        /// </summary>
        CLOSEERROR = 2,
        /// <summary>
        /// 发送数据包不成功
        /// </summary>
        SENDERROR = 3,
        /// <summary>
        /// 接收数据包时,分析数据包出错
        /// </summary>
        PACKDATAERROR =4,
        /// <summary>
        /// 校验字节错误
        /// </summary>
        XORERROR = 5,
        /// <summary>
        /// 回应字节命令字不对
        /// </summary>
        ACKERROR = 6,
        /// <summary>
        /// 没有指定时间收到数据
        /// </summary>
        NORETURNERROR = 7
    }
}
