/*
 * Immutable width and height pair of doubles, compared by value.
 */
namespace CrossInput.Windows;

internal readonly record struct DeskSize(double Width, double Height);
