/*
 * Reads and changes whether the app starts at login, choosing a path by whether the process has
 * package identity. Without identity, both methods fall back to StartupRegistration and its
 * per-user registry value. With identity, they look up the Windows StartupTask named by TaskId.
 * Changes then go through StartupTaskPolicy, which sees the task only through the PackagedTask
 * adapter, so its decisions never touch the WinRT types.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Win32;
using WinRT;

namespace CrossInput.Windows;

internal static class DesktopStartupRegistration
{
	internal const string TaskId = "GCmeshStartup";
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetCurrentPackageFullName(ref uint length, nint name);

	/// <summary>
	/// Probes GetCurrentPackageFullName with zero length and no buffer: result 122 is read as
	/// having identity, 15700 as having none, and any other code throws a Win32Exception carrying
	/// that code.
	/// </summary>
	private static bool HasPackageIdentity()
	{
		uint length = default;
		var result = GetCurrentPackageFullName(ref length, nint.Zero);
		return result switch
		{
			122 => true,
			15700 => false,
			_ => throw new Win32Exception(result, "Package identity unavailable"),
		};
	}

	/// <summary>
	/// Enabled and EnabledByPolicy count as registered; every disabled state, including user- or
	/// policy-disabled, returns false.
	/// </summary>
	internal static async Task<bool> IsRegisteredAsync()
	{
		if (!HasPackageIdentity()) return StartupRegistration.IsRegistered;
		var task = await global::Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
		var state = task.State;
		return state is global::Windows.ApplicationModel.StartupTaskState.Enabled or global::Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
	}

	internal static async Task<bool> SetAsync(bool enabled)
	{
		if (!HasPackageIdentity())
		{
			StartupRegistration.Set(enabled);
			return StartupRegistration.IsRegistered;
		}
		var task = await global::Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
		return await StartupTaskPolicy.SetAsync(new PackagedTask(task), enabled);
	}

	private sealed class PackagedTask(global::Windows.ApplicationModel.StartupTask task) : IPackagedStartupTask
	{
		/// <summary>
		/// Maps each WinRT state one-to-one; an unlisted value throws IOException rather than being
		/// guessed.
		/// </summary>
		private static PackagedStartupState Convert(
			global::Windows.ApplicationModel.StartupTaskState state)
		{
			return state switch
			{
				global::Windows.ApplicationModel.StartupTaskState.Disabled =>
					PackagedStartupState.Disabled,
				global::Windows.ApplicationModel.StartupTaskState.Enabled =>
					PackagedStartupState.Enabled,
				global::Windows.ApplicationModel.StartupTaskState.DisabledByUser =>
					PackagedStartupState.DisabledByUser,
				global::Windows.ApplicationModel.StartupTaskState.DisabledByPolicy =>
					PackagedStartupState.DisabledByPolicy,
				global::Windows.ApplicationModel.StartupTaskState.EnabledByPolicy =>
					PackagedStartupState.EnabledByPolicy,
				_ => throw new IOException("Unknown Windows startup state"),
			};
		}

		public Task<PackagedStartupState> ReadAsync() => Task.FromResult(Convert(task.State));

		public async Task<PackagedStartupState> RequestEnableAsync()
			=> Convert(await task.RequestEnableAsync());

		public Task DisableAsync()
		{
			task.Disable();
			return Task.CompletedTask;
		}
	}
}
