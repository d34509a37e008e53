/*
 * Constants shared across the app: status values for items, the posting time modes and wildcard
 * patterns used as file filters.
 */
using System.Windows.Controls;

namespace TwitterAuto
{
    //====================================================================================================
    // 列挙型
    //====================================================================================================
    public static class STATUS_TYPE
    {
        public static string IDLE = "idle";
        public static string SUCCESS = "success";
        public static string ERROR = "error";
    }
    public static class TIME_TYPE
    {
        public static int NONE = -1;
        public static int INTERVAL = 0;
        public static int SCHEDULE = 1;
    }
    public static class EXTENSION
    {
        public static string[] IMAGE = { "*.png", "*.jpg", "*.jpeg", "*.pjpeg", "*.jfif", "*.pjp" };
        public static string[] VIDEO = { "*.mp4", "*.mov", "*.m4v" };
        public static string[] GIF = { "*.gif" };
        /// <summary>
        /// MEDIA repeats the IMAGE, GIF and VIDEO patterns together, so any change to those lists
        /// must be repeated here.
        /// </summary>
        public static string[] MEDIA = { "*.png", "*.jpg", "*.jpeg", "*.pjpeg", "*.jfif", "*.pjp", "*.gif", "*.mp4", "*.mov", "*.m4v" };
    }
}
