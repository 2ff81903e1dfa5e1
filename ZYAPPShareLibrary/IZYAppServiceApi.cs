using System.Collections.Generic;
using ZYAPPShareLibrary.Data;

namespace ZYAPPShareLibrary
{
    /// <summary>
    /// 系列APP的API。
    /// </summary>
    public interface IZYAppServiceApi
    {
        /// <summary>
        /// 动态创建选项卡
        /// </summary>
        /// <param name="data">创建选项卡的相关数据</param>
        /// <returns>句柄ptr和选项卡对应的窗口宽高</returns>
        CreateTabResult CreateTab(AddTabData data);

        /// <summary>
        /// 删除选项卡
        /// </summary>
        /// <param name="id">选项卡的唯一ID</param>
        /// <returns>是否移除成功</returns>
        bool RemoveTab(string id);

        /// <summary>
        /// 显示日志
        /// </summary>
        /// <param name="logData">日志数据</param>
        void SetLog(LogData logData);

        /// <summary>
        /// 获取可用升级的应用数据
        /// </summary>
        List<VersionUpdateData> GetVersionUpdateDatas();

        /// <summary>
        /// 升级所有可升级的应用
        /// </summary>
        string UpdateAllApp();

        /// <summary>
        /// 升级应用
        /// </summary>
        string UpdateApp(string id);

        bool IsItUpdating();

        /// <summary>
        /// 获取可升级状态
        /// </summary>
        UpdatingStateData GetUpdatingState();


        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="command">指令</param>
        /// <param name="data">数据</param>
        /// <returns>返回从应用反馈的数据</returns>
        string SendCommand(string command, string data);
    }
}
