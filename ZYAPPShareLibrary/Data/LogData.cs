using System;

namespace ZYAPPShareLibrary.Data
{
    public class LogData
    {
        /// <summary>
        /// 日志等级
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// APP 名称
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 日志文本
        /// </summary>
        public string Log { get; set; }

        /// <summary>
        /// 日志时间
        /// </summary>
        public DateTime AddTime { get; set; }
    }
}
