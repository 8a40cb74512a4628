/*
 * Immutable result pairing a DuplicateImportChoice with an ApplyToAll flag, both set only at
 * initialization.
 */
using CommunityToolkit.Maui.Views;
using ObnoZa.Helpers;
using System.Runtime.CompilerServices;

namespace ObnoZa.Popups;

public class DuplicateImportResult
{
    public DuplicateImportChoice Choice { get; init; }
    public bool ApplyToAll { get; init; }
}
