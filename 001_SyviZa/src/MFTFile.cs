using System;
using System.IO;

namespace SyviZa
{
    /// <summary>
    /// Both properties are fixed at construction; only code inside this class can change them.
    /// </summary>
    public class MFTFile
    {       
        /// <summary>
        /// Leaves Name null and Filetime at default(DateTime); the private setters mean such an
        /// instance can never be filled in afterwards.
        /// </summary>
        public MFTFile() { }

        /// <summary>
        /// Create a new file.
        /// </summary>
        /// <param name="name">Full file path (folder and filename)</param>
        /// <param name="filetime">File's filetime</param>
        public MFTFile(string name, DateTime filetime)
        {
            Name = name;
            Filetime = filetime;
        }

        /// <summary>
        /// File's filetime
        /// </summary>
        public DateTime Filetime { get; private set; }

        /// <summary>
        /// Full file path (folder and filename)
        /// </summary>
        public String Name { get; private set; }
    }
}
