using System;

namespace Facilities.classes
{
    public static class FileNameFacilities
    {
        /// <summary>
        /// A file name from the current date and time down to the tick, so names made one after
        /// another differ.
        /// </summary>
        public static string FileNameFromCurrentDateTime()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }
    }
}
