/*
 * Holds a database password, empty by default; Position names its section.
 */
namespace TORLANIX.Config;

public class DatabaseSettingsOptions
{
    public const string Position = "DatabaseSettings";

    public string Password { get; set; } = string.Empty;
}
