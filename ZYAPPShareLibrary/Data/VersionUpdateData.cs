namespace ZYAPPShareLibrary.Data
{
    public class VersionUpdateData
    {
        /// <summary>
        /// APP 的唯一 ID。
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// APP 的名称。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 当前版本号
        /// </summary>
        public string CurrentVersion { get; set; }
    }
}
