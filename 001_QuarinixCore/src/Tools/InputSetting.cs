/*
 * Describes one input-related setting, its current value and whether it is optimal.
 */
namespace Quarinix.Core.Tools;

public sealed record InputSetting(string Id, string Name, string Value, bool Optimal, string Detail);
