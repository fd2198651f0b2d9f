namespace Quarinix.Core.Tools;

/// <summary>
/// One audio output (or input) device as Windows' audio stack describes it.
/// </summary>
/// <param name="Id">The device's stable, machine-unique identifier.</param>
/// <param name="Name">The device's friendly name, e.g. "Headphones (USB Audio)".</param>
/// <param name="FormFactor">Headphones, Speakers, or whatever Windows classifies the device as.</param>
/// <param name="SampleRateHz">The rate Windows currently delivers this endpoint at.</param>
/// <param name="BitDepth">Valid bits per sample.</param>
/// <param name="Channels">Channel count.</param>
/// <param name="IsDefault">True when this was the system's default endpoint at the time it was enumerated.</param>
public sealed record AudioEndpoint(string Id, string Name, string FormFactor, int SampleRateHz, int BitDepth, int Channels, bool IsDefault);
