/*
 * Gathers the API credentials and endpoint addresses used by the app in one static class. Some
 * addresses are read from Config.ApiEndpoints, and the rest are fixed strings.
 */
namespace TORLANIX.Utils;

public static class ApiSettings
{
    public const string PrilevexApiSecret = "";
    public const string OmrServiceApiKey = "";

    // Endpoints
    public static string SubscriptionCheckUrl => TORLANIX.Config.ApiEndpoints.SubscriptionCheck;
    /// <summary>
    /// Like SubscriptionCheckUrl above, these expression-bodied properties read Config.ApiEndpoints
    /// on every access rather than storing a value, so callers get whatever that class returns at
    /// the time of the call.
    /// </summary>
    public static string SchoolInfoApiUrl => TORLANIX.Config.ApiEndpoints.SchoolInfo;
    public static string RegisterInstituteUrl => TORLANIX.Config.ApiEndpoints.RegisterInstitute;
    public static string OmrTemplatesUrl => TORLANIX.Config.ApiEndpoints.OmrTemplates;
    public static string OmrSelectDefaultTemplateUrl => TORLANIX.Config.ApiEndpoints.OmrSelectDefaultTemplate;
    public static string OmrTrackProcessUrl => TORLANIX.Config.ApiEndpoints.OmrTrackProcess;

    /// <summary>
    /// Unlike the properties above, these are const strings, which C# copies into calling code at
    /// compile time. All of them except CheckInstituteUrl are paths starting with a slash rather
    /// than full addresses.
    /// </summary>
    public const string LoginApiEndpoint = "/api/v2/loginApi";
    public const string DropdownListEndpoint = "/api/v2/itemDropDownList";
    public const string DropdownMasterEndpoint = "/api/v2/getOmrDropdownMaster";
    public const string StudentListEndpoint = "/api/v2/getOmrStudentList";
    public const string PostOmrEntryEndpoint = "/api/v2/postOmrEntry";
    public const string PostTopicOmrEntryEndpoint = "/api/v2/postTopicOmrEntry";
    public const string CheckInstituteUrl = "https://app.school-portal.example/api/v2/checkInstituteApi";
    public const string SetOmrTemplateEndpoint = "/api/v2/setOmrTemplate";
    public const string TrackOmrProcessEndpoint = "/api/v2/trackOmrProcess";
    public const string GetOmrTemplateSettingEndpoint = "/api/v2/getOmrTemplateSetting";
}
