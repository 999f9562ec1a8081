/*
 * Supplies the web addresses the app calls. The constants are fixed at compile time: the first
 * block is built from PrilevexBase, CheckInstitute sits on its own host, and the relative paths
 * carry no host. The computed properties instead read OmrServiceBase on every access. Assigning
 * that property at run time therefore redirects all of them for later reads, while every constant
 * stays as it was.
 */
namespace TORLANIX.Config;

/// <summary>
/// Centralized API endpoint configuration
/// </summary>
public static class ApiEndpoints
{
    public const string PrilevexBase = "https://portal.example";
    public const string CheckInstitute = "https://school-portal.example/api/v2/checkInstituteApi";
    
    /// <summary>
    /// A constant interpolated string compiles only because every part is itself constant, so
    /// editing PrilevexBase moves every path in this block.
    /// </summary>
    public const string SubscriptionLogin = $"{PrilevexBase}/api/v2/subscriptionCheckApi"; 
    public const string TraditionalLogin = $"{PrilevexBase}/api/v2/teacherLogin";
    public const string ItemDropDownList = $"{PrilevexBase}/api/v2/itemDropDownList";
    public const string SaveMcqAnswerKey = $"{PrilevexBase}/api/v2/saveMcqAnswerKeyFromApp";
    public const string SaveTopicMcqAnswerKey = $"{PrilevexBase}/api/v2/saveTopicMcqAnswerKeyFromApp";
    public const string GetStudentResult = $"{PrilevexBase}/api/v2/getStudentResultForOmrApp";
    public const string ProcessOmrResult = $"{PrilevexBase}/api/v2/processOmrResult";
    public const string PostOmrEntry = $"{PrilevexBase}/api/v2/postOmrEntry";
    public const string PostTopicOmrEntry = $"{PrilevexBase}/api/v2/postTopicOmrEntry";

    // OMR Service Paths
    public const string DefaultOmrServiceBase = "https://omrservice.example";
    /// <summary>
    /// These are paths with a leading slash that need a base address joined in front before use.
    /// </summary>
    public const string LoginRelative = "/api/v2/loginApi";
    public const string DropdownRelative = "/api/v2/itemDropDownList";
    public const string DropdownMasterRelative = "/api/v2/getOmrDropdownMaster";
    public const string StudentListRelative = "/api/v2/getOmrStudentList";
    public const string PostOmrRelative = "/api/v2/postOmrEntry";
    public const string PostTopicOmrRelative = "/api/v2/postTopicOmrEntry";
    public const string SetOmrTemplateRelative = "/api/v2/setOmrTemplate";
    public const string TrackOmrProcessRelative = "/api/v2/trackOmrProcess";
    public const string GetOmrTemplateSettingRelative = "/api/v2/getOmrTemplateSetting";
    
    // URL Builder Helpers
    public static string RegisterInstitute => $"{OmrServiceBase.TrimEnd('/')}/api/v2/registerInstituteApi";

    /// <summary>
    /// TrimEnd drops trailing slashes from the base first, so a base saved with a final slash still
    /// yields a single slash before the path.
    /// </summary>
    public static string SubscriptionCheck => $"{OmrServiceBase.TrimEnd('/')}/api/auth/check-subscription";
    public static string SchoolInfo => $"{OmrServiceBase.TrimEnd('/')}/api/schools/info/";
    public static string SmsBalance => $"{OmrServiceBase.TrimEnd('/')}/api/sms/balance/";
    public static string SmsSend => $"{OmrServiceBase.TrimEnd('/')}/api/sms/send";

    public static string OmrTemplates => $"{OmrServiceBase.TrimEnd('/')}/api/omr-templates";
    public static string OmrSelectDefaultTemplate => $"{OmrServiceBase.TrimEnd('/')}/api/omr-templates/select-default";
    public static string OmrTrackProcess => $"{OmrServiceBase.TrimEnd('/')}/api/omr-templates/track-process";

    /// <summary>
    /// Defaults to DefaultOmrServiceBase and accepts any string without checks. Its place after the
    /// builders does not matter, because they read it only when accessed.
    /// </summary>
    public static string OmrServiceBase { get; set; } = DefaultOmrServiceBase;
}
