// Stand-in for the networking library's Tools: the documents folder, file reading, writing and searching, and this machine's network addresses.
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TNet
{
/// <summary>
/// File and address helpers.
/// The documents folder is "&lt;documents root&gt;/&lt;applicationDirectory&gt;", where the root is the
/// folder named by the GAME_DOCUMENTS_PATH environment variable when it is set (tests and CI point it
/// at a scratch folder) and the user's documents folder otherwise.
/// Files ending in ".config" are read and written only when the caller passes allowConfigAccess.
/// Addresses come from this machine's network interfaces; nothing here contacts another machine.
/// </summary>

static public class Tools
{
	/// <summary>
	/// Name of the game's folder inside the documents root. Starts as the running program's name;
	/// the game sets its own.
	/// </summary>

	static public string applicationDirectory = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

	/// <summary>
	/// The game's documents folder, or the given relative path inside it (forward slashes).
	/// </summary>

	static public string GetDocumentsPath (string path = null)
	{
		string root = Environment.GetEnvironmentVariable("GAME_DOCUMENTS_PATH");
		if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		root = Path.Combine(root, applicationDirectory).Replace('\\', '/');
		return string.IsNullOrEmpty(path) ? root : root + "/" + path.Replace('\\', '/');
	}

	/// <summary>
	/// Create the folders of a path. When its last part has an extension it names a file, and the
	/// folder holding it is created.
	/// </summary>

	static public void CreatePath (string path)
	{
		string dir = Path.HasExtension(path) ? Path.GetDirectoryName(path) : path;
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
	}

	/// <summary>
	/// Full path of an existing file: the path as given, or (for a relative path) inside the documents
	/// folder; with inMyDocuments a relative path is only looked for there. Null if there is no such file.
	/// </summary>

	static public string FindFile (string path, bool inMyDocuments = false)
	{
		if (string.IsNullOrEmpty(path)) return null;
		if (!inMyDocuments && File.Exists(path)) return path;
		if (Path.IsPathRooted(path)) return null;
		path = GetDocumentsPath(path);
		return File.Exists(path) ? path : null;
	}

	/// <summary>
	/// Path of the first file with this name in the folder or its subfolders, or null.
	/// </summary>

	static public string FindFile (string folder, string fileName)
	{
		string[] files = FindFiles(folder, fileName);
		return (files != null && files.Length != 0) ? files[0] : null;
	}

	/// <summary>
	/// Files matching the pattern ("*.cs") in the folder and its subfolders; null if the folder does
	/// not exist. With inMyDocuments a relative folder is
	/// taken inside the documents folder.
	/// </summary>

	static public string[] FindFiles (string folder, string pattern, bool inMyDocuments = false)
	{
		if (inMyDocuments && !Path.IsPathRooted(folder)) folder = GetDocumentsPath(folder);
		if (!Directory.Exists(folder)) return null;
		string[] result = Directory.GetFiles(folder, pattern, SearchOption.AllDirectories);
		for (int i = 0; i < result.Length; ++i) result[i] = result[i].Replace('\\', '/');
		return result;
	}

	/// <summary>
	/// Contents of a file (found as FindFile does), or null if there is none or it is a ".config"
	/// file and allowConfigAccess is not set.
	/// </summary>

	static public byte[] ReadFile (string path, bool allowConfigAccess = false)
	{
		if (!allowConfigAccess && IsConfig(path)) return null;
		path = FindFile(path);
		return (path != null) ? File.ReadAllBytes(path) : null;
	}

	/// <summary>
	/// Write the data to a file, creating its folder. With inMyDocuments a relative path is taken inside
	/// the documents folder. Returns false for a ".config" file without allowConfigAccess.
	/// </summary>

	static public bool WriteFile (string path, byte[] data, bool inMyDocuments = false, bool allowConfigAccess = false)
	{
		if (!allowConfigAccess && IsConfig(path)) return false;
		if (inMyDocuments && !Path.IsPathRooted(path)) path = GetDocumentsPath(path);
		CreatePath(Path.GetDirectoryName(Path.GetFullPath(path)));
		File.WriteAllBytes(path, data);
		return true;
	}

	/// <summary>
	/// Write the stream's contents to a file (see WriteFile(byte[])).
	/// </summary>

	static public bool WriteFile (string path, MemoryStream data, bool inMyDocuments = false, bool allowConfigAccess = false)
	{
		return WriteFile(path, data.ToArray(), inMyDocuments, allowConfigAccess);
	}

	/// <summary>
	/// Delete a file if it exists. Returns whether one was deleted.
	/// </summary>

	static public bool DeleteFile (string path)
	{
		if (!File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	static bool IsConfig (string path) { return path != null && path.EndsWith(".config", StringComparison.OrdinalIgnoreCase); }

	/// <summary>
	/// Whether two values differ by more than the threshold.
	/// </summary>

	static public bool IsNotEqual (float a, float b, float threshold) { return Math.Abs(a - b) > threshold; }

	/// <summary>
	/// This machine's address on its local network: the first private-range IPv4 address of an active
	/// interface, else the first other IPv4 address, else loopback.
	/// </summary>

	static public IPAddress localAddress { get { return FindAddress(true); } }

	/// <summary>
	/// The address others reach this machine at: the first public IPv4 address of an active interface,
	/// else the local address.
	/// </summary>

	static public IPAddress externalAddress { get { return FindAddress(false); } }

	static IPAddress FindAddress (bool preferPrivate)
	{
		IPAddress other = null;

		foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

			foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
			{
				IPAddress ip = info.Address;
				if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
				byte[] b = ip.GetAddressBytes();
				bool isPrivate = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
				if (isPrivate == preferPrivate) return ip;
				if (other == null) other = ip;
			}
		}
		return other ?? IPAddress.Loopback;
	}

	/// <summary>
	/// End point for an address (an IP or a host name, resolved through the system's resolver) and
	/// port; null if it can't be resolved.
	/// </summary>

	static public IPEndPoint ResolveEndPoint (string address, int port)
	{
		IPAddress ip;
		if (IPAddress.TryParse(address, out ip)) return new IPEndPoint(ip, port);

		try
		{
			foreach (IPAddress a in Dns.GetHostAddresses(address))
				if (a.AddressFamily == AddressFamily.InterNetwork) return new IPEndPoint(a, port);
		}
		catch (Exception) { }
		return null;
	}
}
}
