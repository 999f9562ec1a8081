/*
 * Carries two service keys and two server URLs, each empty unless set; Position names the
 * configuration section.
 */
namespace TORLANIX.Config;

public class ApiSettingsOptions
{
    public const string Position = "ApiSettings";

    public string PrilevexApiSecret { get; set; } = string.Empty;
    public string OmrServiceApiKey { get; set; } = string.Empty;
    public string LocalServerUrl { get; set; } = string.Empty;
    public string OmrServiceUrl { get; set; } = string.Empty;
}
