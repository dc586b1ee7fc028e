using TweakDeck.Services;

namespace TweakDeck.Models;

/// <summary>
/// Publisher and version take the description and category slots.
/// </summary>
public sealed class ProgramItem(InstalledProgram program)
    : SelectableItem(program.DisplayName, program.Publisher, program.Version)
{
    public InstalledProgram Program { get; } = program;
}
