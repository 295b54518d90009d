using System.Diagnostics;
using GalneRen.Interfaces;

namespace GalneRen.Services
{
    public class NetstatService: INetstatService
    {
        public string GetNetStatProcessOutput(string protocol, string address)
        {
            string output;
            using (var netstatProcess = new Process())
            {
                netstatProcess.StartInfo.FileName = "netstat.exe";
                netstatProcess.StartInfo.ArgumentList.Add("-a");
                netstatProcess.StartInfo.ArgumentList.Add("-n");
                netstatProcess.StartInfo.ArgumentList.Add("-o");
                netstatProcess.StartInfo.ArgumentList.Add("-p");
                // A null protocol is passed as an empty argument, so -p is always followed by a
                // value.
                netstatProcess.StartInfo.ArgumentList.Add(protocol ?? string.Empty);
                netstatProcess.StartInfo.CreateNoWindow = true;
                netstatProcess.StartInfo.UseShellExecute = false;
                netstatProcess.StartInfo.RedirectStandardOutput = true;
                netstatProcess.StartInfo.RedirectStandardError = true;

                netstatProcess.Start();
                var allLines = netstatProcess.StandardOutput.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                output = string.Join(Environment.NewLine,
                    allLines.Where(line => !string.IsNullOrEmpty(address) && line.Contains(address))).Trim();
            }

            return output;
        }

    }
}
