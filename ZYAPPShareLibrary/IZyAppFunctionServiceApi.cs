namespace ZYAPPShareLibrary
{
    /// <summary>
    /// 系列APP的功能服务API。
    /// </summary>
    public interface IZyAppFunctionServiceApi
    {
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="command">指令</param>
        /// <param name="data">数据</param>
        /// <returns>返回从应用反馈的数据</returns>
        string SendCommand(string command, string data);
    }
}
