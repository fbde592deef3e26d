// Stand-in for SelbeDexAssistant.exe, VALBEZA's remote-support tool, which is a host program of its own and
// not rebuilt here. It only records that it was started, as a line in SelbeDexAssistant.log beside itself,
// and ends.
using System;
using System.IO;

namespace SelbeDex.Stubs
{
    static class Assistant
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeDexAssistant.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " started" + Environment.NewLine);
        }
    }
}
