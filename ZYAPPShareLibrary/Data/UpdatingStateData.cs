namespace ZYAPPShareLibrary.Data
{
    public class UpdatingStateData
    {
        /// <summary>
        /// 升级状态
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Error { get; set; }
    }
}
