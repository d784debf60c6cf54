/*
 * Data holder pairing a browser's process name, executable path, ProgId and Process.
 */
using System.Diagnostics;

public class BrowserInfo
{
    public string ProcessName { get; set; }
    public string ExecutablePath { get; set; }
    public string ProgId { get; set; }
    public Process Process { get; set; }
}
