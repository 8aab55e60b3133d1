/*
 * Maps an int return code from the serial reader steps to its Chinese message text by matching it
 * against the listed RETCODE members.
 */
namespace WordCard
{
    /// <summary>
    /// Turns a RETCODE into its text. SUCCESS, and a code that is no RETCODE, give "".
    /// </summary>
    public class Error
    {
        public static string GetErrorMsg(int code)
        {
            switch (code)
            {
                case (int)RETCODE.OPENERROR:
                    return "串口打开失败";
                case (int)RETCODE.CLOSEERROR:
                    return "串口关闭失败";
                case (int)RETCODE.SENDERROR:
                    return "发送数据包不成功";
                case (int)RETCODE.PACKDATAERROR:
                    return "接收数据包时,分析数据包出错";
                case (int)RETCODE.XORERROR:
                    return "校验字节错误";
                case (int)RETCODE.ACKERROR:
                    return "回应字节命令字不对";
                case (int)RETCODE.NORETURNERROR:
                    return "没有指定时间收到数据";
                // The empty text alone does not tell a caller whether the code was SUCCESS or one
                // that is not listed, so a caller needing that difference must check the code
                // itself.
                default:
                    return "";
            }
        }
    }
}
