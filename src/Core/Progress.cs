/*
 * An immutable progress report: a stage name, a percent value and optional detail text.
 */
namespace ZenbeTra.Core;

public sealed record Progress(string Stage, double Percent, string Detail = "");
