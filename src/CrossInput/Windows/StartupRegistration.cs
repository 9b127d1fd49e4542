/*
 * Registers the current executable under the per-user Run key as a value holding its quoted path
 * plus --background, and reads it back by exact string comparison.
 */
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CrossInput.Windows;

internal static class StartupRegistration
{
	private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string Name = "CrossInput";

	internal static string Command(string executable)
	{
		// A path containing a quote is rejected because the path is wrapped in quotes; empty or
		// whitespace paths are rejected too.
		if (string.IsNullOrWhiteSpace(executable) || executable.Contains('"'))
			throw new ArgumentException("Invalid application path");
		return "\"" + executable + "\" --background";
	}

	[SupportedOSPlatform("windows")]
	public static bool IsRegistered
	{
		get
		{
			using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
			return key?.GetValue(Name) as string == Command(Environment.ProcessPath!);
		}
	}

	[SupportedOSPlatform("windows")]
	public static void Set(bool enabled)
	{
		using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true)
			?? throw new IOException("Startup registration unavailable");
		if (enabled)
			key.SetValue(Name, Command(Environment.ProcessPath!), RegistryValueKind.String);
		else key.DeleteValue(Name, false);
	}
}
