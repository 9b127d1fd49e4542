/*
 * Abstracts a packaged app's startup task, letting callers read its state, request enabling or
 * disable it asynchronously.
 */
namespace CrossInput.Windows;

internal interface IPackagedStartupTask
{
    Task<PackagedStartupState> ReadAsync();

    Task<PackagedStartupState> RequestEnableAsync();

    Task DisableAsync();
}

internal enum PackagedStartupState
{
    Disabled,
    Enabled,
    DisabledByUser,
    DisabledByPolicy,
    EnabledByPolicy
}
