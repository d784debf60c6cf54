/*
 * Finds the process at the other end of a connected client pipe and compares its executable path
 * with an expected one. On Windows the server's process ID comes from GetNamedPipeServerProcessId;
 * elsewhere it comes from the socket's peer credentials. The path comes from the process's main
 * module or its /proc exe link. Any step that cannot answer makes the check return false, and the
 * summary records how far it got.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// Checks that the process serving the client pipe runs the expected executable (by default the relay's own).
	/// </summary>
	public static class ExtensionSsoPeer
	{
		private const int SolSocket = 1;
		private const int SoPeerCred = 17;

		/// <summary>
		/// Matches the credential structure that the peer-credential option fills: process, user
		/// and group IDs, in that order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct UCred
		{
			public int Pid;
			public uint Uid;
			public uint Gid;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

		[DllImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
		private static extern int GetSockOpt(int socket, int level, int optionName, ref UCred optionValue, ref uint optionLength);

		public static bool IsTrustedServer(NamedPipeClientStream pipe, out string summary, string expectedPeerPath)
		{
			// With no expected path the relay's own executable is the reference, so only another
			// instance of the same binary passes.
			string expected = expectedPeerPath ?? Environment.ProcessPath;
			int pid = GetServerProcessId(pipe);
			if (pid <= 0)
			{
				summary = "server process unknown";
				return false;
			}
			// The summary grows as checks proceed, for example "server pid 4321, another
			// executable" when the image differs.
			summary = "server pid " + pid;
			string path = GetProcessPath(pid);
			if (path == null || expected == null)
			{
				summary += ", image unknown";
				return false;
			}
			// Both paths are normalized with GetFullPath first; Windows compares them
			// case-insensitively and other systems ordinally.
			bool trusted = string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected),
				OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
			if (!trusted)
			{
				summary += ", another executable";
			}
			return trusted;
		}

		private static int GetServerProcessId(NamedPipeClientStream pipe)
		{
			// Off Windows the pipe is a Unix domain socket and this handle is its file descriptor,
			// hence the int cast for getsockopt.
			IntPtr handle = pipe.SafePipeHandle.DangerousGetHandle();
			if (OperatingSystem.IsWindows())
			{
				return GetNamedPipeServerProcessId(handle, out uint serverProcessId) ? (int)serverProcessId : -1;
			}
			UCred credentials = new UCred();
			uint length = (uint)Marshal.SizeOf<UCred>();
			return GetSockOpt((int)handle, SolSocket, SoPeerCred, ref credentials, ref length) == 0 ? credentials.Pid : -1;
		}

		/// <summary>
		/// Any failure, such as an exited process or unreadable modules, yields null, which the
		/// caller reports as an unknown image.
		/// </summary>
		private static string GetProcessPath(int pid)
		{
			try
			{
				if (OperatingSystem.IsWindows())
				{
					using (Process process = Process.GetProcessById(pid))
					{
						return process.MainModule?.FileName;
					}
				}
				return File.ResolveLinkTarget("/proc/" + pid + "/exe", false)?.FullName;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
