/// <summary>
/// Modifier policies as ci_map_source_modifier takes them: 0 keeps shortcuts natural to the source
/// keyboard, 1 sends modifiers as they are physically pressed.
/// </summary>
internal static class DisplayContracts
{
    internal const byte DefaultWindowsModifierPolicy = 0;

    internal static string ModifierPolicyValue(byte policy) => policy == 0 ? "natural" : "physical";
}
