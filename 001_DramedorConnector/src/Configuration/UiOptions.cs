/*
 * Holds a switch that is on by default and a required address that defaults to port 5098 on
 * loopback 127.0.0.1.
 */
using System.ComponentModel.DataAnnotations;

namespace Dramedor.Connector.Configuration;

/// <summary>Configuration for the embedded management UI.</summary>
public sealed class UiOptions
{
    public const string SectionName = "Ui";

    public bool Enabled { get; init; } = true;

    [Required]
    public string Url { get; init; } = "http://127.0.0.1:5098";
}
