/*
 * Applies a requested startup setting to a packaged task and reports whether it ends up enabled.
 */
namespace CrossInput.Windows;

internal static class StartupTaskPolicy
{
	internal static async Task<bool> SetAsync(IPackagedStartupTask task, bool enabled)
	{
		var state = await task.ReadAsync();
		// Only plain Disabled is asked to enable and only plain Enabled is disabled; user- or
		// policy-set states stay as they are, so DisabledByUser with enabled true returns false.
		if (enabled && state == PackagedStartupState.Disabled)
		{
			var requested = await task.RequestEnableAsync();
			return requested is PackagedStartupState.Enabled or PackagedStartupState.EnabledByPolicy;
		}
		if (!enabled && state == PackagedStartupState.Enabled)
		{
			await task.DisableAsync();
			state = await task.ReadAsync();
		}
		return state is PackagedStartupState.Enabled or PackagedStartupState.EnabledByPolicy;
	}
}
