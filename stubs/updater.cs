// Stand-in for the separate updater tool that FormMain downloads and starts: it installs nothing,
// it only writes to selletia.ESign.Update.log in the temp folder that it was started.
using System;
using System.IO;

class Updater
{
    static void Main()
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "selletia.ESign.Update.log"), DateTime.Now.ToString("s") + " started\n");
    }
}
