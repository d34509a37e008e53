/*
 * Holds the path length cap used when shortening downloaded file names.
 */
namespace RQLib
{
    public static class CONST
    {
        public const int MAX_PATH_LENGTH = 255;
    }
}
