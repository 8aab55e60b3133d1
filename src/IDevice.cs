/*
 * Contract for a byte link: open, close, send, read a given count and query pending bytes.
 */
namespace WordCard
{
    interface IDevice
    {
        //打开通信端口
        bool OpenPort();

        //关闭通信端口
        void Close();

        //发送数据

        bool SendData(byte[] data);

        //读取数据

        bool GetByteData(ref byte[] buf, int bytesCount);

        int GetEnableReadBytesCount();
     
    }
}
