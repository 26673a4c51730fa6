// Stand-in for the scanner, a device reached through Windows' WIA: each acquired page is the next image of the
// folder SCANNER_PAGES (default: stubs/pages), in name order, starting again after the last.
using System;
using System.IO;
using System.Linq;

namespace WIA
{
    public class CommonDialog
    {
        private static int mNext;

        public ImageFile ShowAcquireImage()
        {
            string[] pages = Directory.GetFiles(Environment.GetEnvironmentVariable("SCANNER_PAGES")
                ?? Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath) + "/pages").OrderBy(p => p).ToArray();
            return new ImageFile { mSource = pages[mNext++ % pages.Length] };
        }
    }

    public class ImageFile
    {
        internal string mSource;

        public void SaveFile(string path)
        {
            File.Copy(mSource, path);
        }
    }
}
