/*
 * Holds four public fields, with TweetID starting empty rather than null.
 */
namespace TwitterAuto
{
    public class TweetRTInfo
    {
        public long TweetModelTimestamp;
        public int Interval;
        public int Count;
        public string TweetID = "";
    }
}
