/*
 * Two immutable records carrying one easy-mode step and the overall advice result.
 */
using System.Collections.Generic;

namespace Quarinix.Core.Tools;

/// <summary>
/// Callers may pass only Id and Status; Number and Text then default.
/// </summary>
public sealed record EasyStep(string Id, string Status, int Number = 0, string Text = "");

public sealed record EasyAdvice(
    string Profile,
    string ReasonId,
    int Score,
    string Grade,
    int Percent,
    int Issues,
    List<string> TopIssues,
    bool OnBattery);
