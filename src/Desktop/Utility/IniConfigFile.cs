using System.Text;

namespace IXVEVO.Desktop.Utility
{
    /// <summary>
    /// A wrapper object around reading INI configuration files in the windows/unix supported INI format
    /// </summary>
    public class IniConfigFile
    {        
        private string _defaultSection;

        /// <summary>
        /// Gets the name (and path) of the config file
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the IniConfigFile class
        /// </summary>
        /// <param name="fileName">The full name (and path) of the config file</param>
        /// <param name="defSection">The section that will be default if section is not passed to read or write operations</param>
        public IniConfigFile(string fileName, string defSection)
        {
            // Passed unchanged to the profile APIs, which look in the Windows directory when the
            // name has no path.
            Name = fileName;
            _defaultSection = defSection;
        }

        #region Public Methods

        /// <summary>
        /// Writes a string value to the default section
        /// </summary>
        /// <param name="key">The key to write</param>   
        /// <param name="value">The value to associate with the key</param>
        public void WriteValue(string key, string value)
        {
            WriteValue(_defaultSection, key, value);
        }

        /// <summary>
        /// Writes a string value to a specific section
        /// </summary>
        /// <param name="section">The section to write to</param>
        /// <param name="key">The key to write</param>   
        /// <param name="value">The value to associate with the key</param>
        public void WriteValue(string section, string key, string value)
        {
            // A null key deletes the whole section, and a null value deletes the key.
            NativeMethods.WritePrivateProfileString(section, key, value, Name);
        }

        /// <summary>
        /// Reads a string value from the default section
        /// </summary>
        /// <param name="key">The key to read the value from</param>
        /// <returns>Returns the value associated with the key to read or an empty string on failure</returns>
        public string ReadValue(string key)
        {
            return ReadValue(_defaultSection, key);
        }

        /// <summary>
        /// Reads a string value from a specified section
        /// </summary>
        /// <param name="section">The section to read from</param>
        /// <param name="key">The key to read the value from</param>
        /// <returns>Returns the value associated with the key to read or an empty string on failure</returns>
        public string ReadValue(string section, string key)
        {
            // The buffer holds 1024 characters including the terminator, so values longer than
            // 1023 characters are truncated.
            var tempResult = new StringBuilder(1024);

            // A missing section or key yields the empty default, so absent and empty values read
            // the same.
            NativeMethods.GetPrivateProfileString(section, key, string.Empty, tempResult, 1024, Name);

            // Leading and trailing whitespace is removed from the result, so padded values do not
            // round-trip exactly.
            return tempResult.ToString().Trim();
        }

        /// <summary>
        /// Flushes any cached writes out of memory and to the actual file (called when all reads and writes are completed)
        /// </summary>
        public void Flush()
        {
            // Passing null for section, key and value asks the system to flush its cached copy of
            // this file.
            NativeMethods.WritePrivateProfileString(null, null, null, Name);
        }

        #endregion
    }
}
