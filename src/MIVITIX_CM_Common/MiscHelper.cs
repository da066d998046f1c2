namespace MIVITIX_CM_Common
{
    using System.IO;
    using System.Linq;

    public static class MiscHelper
    {
        /// <summary>
        /// Each character that a file name may not hold becomes '_'.
        /// </summary>
        public static string MakeSafeFileName(string name)
        {
            return Path.GetInvalidFileNameChars().Aggregate(name, (safe, c) => safe.Replace(c, '_'));
        }
    }
}
