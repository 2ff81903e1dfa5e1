namespace ZYAPPShareLibrary.Data
{
    public class AddTabData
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
        /// 等待 APP 说明。
        /// </summary>
        public string WaitDesc { get; set; }
    }

    public class CreateTabResult
    {
        /// <summary>
        /// 窗口句柄
        /// </summary>
        public int HandlePtr { get; set; }

        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }
    }
}
