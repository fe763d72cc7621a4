/*
 * Plain data types shared with the scanner: a severity level, a finding tagged with a section and
 * text, and the options that choose which scan steps run.
 */
using System.Collections.Generic;

namespace BrivoLio
{
    enum Level { Info, Suspicious, Found }

    sealed class Finding
    {
        public Level Level { get; set; }
        public string Section { get; set; }
        public string Text { get; set; }
    }

    sealed class ScanOptions
    {
        public List<string> ExtraDirs { get; set; } = new List<string>();
        public bool Fixture { get; set; }
        public bool Memory { get; set; } = true;
        public bool Disks { get; set; } = true;
        public bool History { get; set; } = true;
        public bool Usb { get; set; } = true;
        public bool Dns { get; set; } = true;
        public bool Weak { get; set; } = true;
        public bool AutoSave { get; set; } = true;
        /// <summary>
        /// CLI mode in Program sets only ExtraDirs and Fixture, so every other option keeps these
        /// defaults there.
        /// </summary>
        public int DiskSeconds { get; set; } = 120;
    }
}
