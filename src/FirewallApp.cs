namespace ValdaLia;

// One firewalled app entry: its name, the rule-name functions that embed its
// slot, the patterns used to find its rules, its process names, and the list
// file the app reads its allow-list from.
internal sealed class FirewallApp
{
  public required string Name { get; init; }
  /// <summary>
  /// Maps a slot number to that slot's rule name.
  /// </summary>
  public required Func<int, string> RuleName { get; init; }
  public required string RulePrefix { get; init; }
  /// <summary>
  /// Stays null unless set, despite the non-nullable type; invoking it when unset throws.
  /// </summary>
  public Func<int, string> OldRuleName { get; init; } = null!;
  public string OldRulePrefix { get; init; } = null!;
  public string OldName { get; init; } = "";              // "" = none
  public required string RuleNamePattern { get; init; }
  public required string ExeNamePattern { get; init; }
  public required string[] ProcessNames { get; init; }
  public required string OwnExe { get; init; }
  public string ElevatedArgsPrefix { get; init; } = "";     // "" = none
  public required Func<string, string> PortProblem { get; init; }
  public required string ListFile { get; init; }
  /// <summary>
  /// The default returns null, so an entry without a service program yields null here.
  /// </summary>
  public Func<string> ServiceExe { get; init; } = () => null!;
  public Func<int?> PortInUse { get; init; } = () => null;          // null if none
}
