// Stand-in for the servers TORLANIX calls, which are not served: the institute check, the school server (teacher login,
// master data, students, result sync, template settings) and the OMR service (school info, subscription check, registration,
// templates, SMS). It answers the calls TORLANIX makes to them from school.json beside it; posted results and sent SMS are
// appended to files beside it. It grants no subscription and no trial: those calls always refuse.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
var dir = AppContext.BaseDirectory;
var db = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "school.json")))!;
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"SchoolServer stand-in listening on {prefix}");
while (true)
{
    var ctx = listener.GetContext();
    var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
    var req = body.TrimStart().StartsWith('{') ? JsonNode.Parse(body)!.AsObject() : new JsonObject();
    foreach (var k in ctx.Request.QueryString.AllKeys.OfType<string>()) req[k] = ctx.Request.QueryString[k];
    var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
    var (status, reply) = Answer(path, req);
    Console.WriteLine($"{ctx.Request.HttpMethod} {path} -> {status}");
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.ToJsonString()));
    ctx.Response.Close();
}

(int, JsonNode) Answer(string path, JsonObject r)
{
    string Q(params string[] keys) => keys.Select(k => Str(r[k]).Trim()).FirstOrDefault(v => v != "") ?? "";
    var tail = Path.GetFileName(path);
    var school = SchoolBy("schoolId", Q("schoolId"));
    var exam = List("exams").FirstOrDefault(e => Str(e!["id"]) == Q("examId"));
    var classes = List("classes").Where(c => Is(Q("classNameId", "classId", "filterClass", "className"), Str(c!["id"]), Str(c["name"]))
        && (Q("examId") == "" || In(exam?["classIds"], c["id"]))).ToList();
    var subjects = List("subjects").Where(s => classes.Any(c => In(c!["subjectIds"], s!["id"])));
    switch (path)
    {
        case "/api/v2/checkInstituteApi":
            var inst = SchoolBy("code", Q("institute_code"));
            return inst == null || (int)inst["schoolId"]! >= 5000 ? Fail("Unknown institute code.") : Ok(new JsonObject
            {
                ["schoolId"] = inst["schoolId"]!.DeepClone(), ["baseUrl"] = prefix.TrimEnd('/'),
                ["mobileAppKey"] = inst["mobileAppKey"]!.DeepClone(), ["bannerUrl"] = ""
            });
        case "/api/v2/loginApi":
            var teacher = school?["teachers"]?.AsArray()
                .FirstOrDefault(t => Str(t!["mobileNo"]) == Q("mobileNo") && Str(t["pinNumber"]) == Q("pinNumber"));
            if (teacher == null) return (401, new JsonObject { ["status"] = 401, ["message"] = "Wrong mobile number or PIN." });
            var session = One(teacher, "userNo", "objectId", "objectType", "objectName", "designation", "mobileNo");
            session["status"] = 200;
            session["schoolId"] = school!["schoolId"]!.DeepClone();
            session["schoolName"] = school["name"]!.DeepClone();
            session["omrTempName"] = school["template"]!.DeepClone();
            return (200, session);
        case var p when p.StartsWith("/api/schools/info/"):
            var enrolled = SchoolBy("code", tail);
            return enrolled == null || (int)enrolled["schoolId"]! < 5000
                ? (404, new JsonObject { ["message"] = $"School {tail} is not enrolled." })
                : (200, One(enrolled, "schoolId", "name", "marketBy"));
        case "/api/auth/check-subscription":
            return (200, school?["expireDate"] is { } expired
                ? new JsonObject { ["status"] = "EXPIRED", ["expireDate"] = expired.DeepClone(), ["message"] = "The subscription has expired." }
                : new JsonObject { ["status"] = "FAILED", ["message"] = "No subscription for this school." });
        case "/api/v2/registerInstituteApi":
            return Fail($"Registration of {Q("schoolName")} is closed: no trial is granted.");
        case "/api/v2/getOmrTemplateSetting" or "/api/omr-templates":
        case "/api/v2/getOmrDropdownMaster" when Q("action") == "GET_OMR_TEMPLATE_SETTING":
            return school == null ? Fail("Unknown school.") : Ok(new JsonObject
            {
                ["defaultTemplate"] = school["template"]!.DeepClone(),
                ["data"] = new JsonArray(List("templates")
                    .Select(t => { var c = t!.DeepClone(); c["schoolId"] = school["schoolId"]!.DeepClone(); return c; }).ToArray())
            });
        case "/api/v2/setOmrTemplate" or "/api/omr-templates/select-default":
        case "/api/v2/getOmrDropdownMaster" when Q("action") == "SET_OMR_TEMPLATE":
            if (school == null || Template(Q("refName")) is not { } chosen) return Fail("Unknown school or template.");
            school["template"] = chosen["refName"]!.DeepClone();
            return Ok(new JsonObject { ["defaultTemplate"] = chosen["refName"]!.DeepClone() });
        case "/api/v2/trackOmrProcess" or "/api/omr-templates/track-process":
        case "/api/v2/getOmrDropdownMaster" when Q("action") == "TRACK_OMR_PROCESS":
            if (school == null || Template(Q("refName")) is not { } used || !int.TryParse(Q("sheetCount"), out var sheets))
                return Fail("Unknown school or template.");
            used["processCount"] = (int)used["processCount"]! + 1;
            used["processedSheetCount"] = (int)used["processedSheetCount"]! + sheets;
            return Ok(One(used, "refName", "processCount", "processedSheetCount"));
        case "/api/v2/getOmrDropdownMaster":
            if (school == null) return Fail("Unknown school.");
            var what = Q("itemType");
            var years = List("years").Where(y => Is(Q("filterYear", "academicYear"), Str(y!["name"]))).ToList();
            var master = new JsonObject();
            if (Is(what, "YEAR")) master["academicYears"] = new JsonArray(years.Select(y => y!["name"]!.DeepClone()).ToArray());
            if (Is(what, "EXAM")) master["examNames"] = new JsonArray(Exams(Q("filterYear", "academicYear"), Q("filterClass", "className"), "")
                .Select(e => Str(e!["name"])).Distinct().Select(n => (JsonNode?)n).ToArray());
            if (Is(what, "CLASS")) master["classDetails"] = Pick(classes, "name", "sortOrder");
            if (Is(what, "SECTION")) master["sectionDetails"] = new JsonArray((from y in years from c in classes from s in c!["sections"]!.AsArray()
                where Is(Q("sectionName"), Str(s)) select (JsonNode?)new JsonObject
                { ["sectionName"] = Str(s), ["className"] = Str(c["name"]), ["academicYear"] = Str(y!["name"]) }).ToArray());
            if (Is(what, "SUBJECT")) master["subjects"] = new JsonArray(subjects.Select(s => s!["name"]!.DeepClone()).ToArray());
            return Ok(master);
        case "/api/v2/itemDropDownList":
            if (school == null) return Fail("Unknown school.");
            var (key, items) = Q("dropdownFor", "purpose", "itemType") switch
            {
                "YEAR_LIST" => ("itemList", Pick(List("years"), "id", "name")),
                "CLASS_LIST" or "EXAM_CLASS_LIST" => ("itemList", Pick(classes, "id", "name")),
                "SECTION_LIST" => ("itemList", new JsonArray(classes.SelectMany(c => c!["sections"]!.AsArray()).Select(Str).Distinct()
                    .Select(s => (JsonNode?)new JsonObject { ["name"] = s }).ToArray())),
                "SUBJECT_LIST" => ("itemList", Pick(subjects, "id", "name")),
                "EXAM_SECTION_LIST" => ("subjectList", Pick(subjects, "id", "name")),
                "EXAM_LIST" => ("itemList", Pick(Exams(Q("academicYearId", "academicYear"), Q("className"), Q("examType", "listFor")),
                    "id", "name", "numberOfCt")),
                "EXAM_TOPICNO_LIST" => ("topicNoList", Pick(List("topics")
                    .Where(t => Str(t!["examId"]) == Q("examId") && Str(t["classId"]) == Q("classId")), "id", "name", "topicNo", "subjectId")),
                _ => ((string?)null, new JsonArray())
            };
            return key == null ? Fail("Unknown list.") : Ok(new JsonObject { [key] = items });
        case "/api/v2/getOmrStudentList":
            return school == null ? Fail("Unknown school.") : Ok(new JsonObject
            {
                ["students"] = new JsonArray(List("students").Where(s => Is(Q("academicYear"), Str(s!["academicYear"]))
                    && Is(Q("className"), Str(s["className"])) && Is(Q("sectionName"), Str(s["sectionName"]))).Select(s => s!.DeepClone()).ToArray())
            });
        case "/api/v2/postOmrEntry" or "/api/v2/postTopicOmrEntry":
            if (school == null) return Fail("Unknown school.");
            File.AppendAllText(Path.Combine(dir, tail + ".jsonl"), r.ToJsonString() + "\n");
            return Ok(new JsonObject { ["status"] = 200, ["message"] = $"Entries saved: {r["entries"]?.AsArray().Count ?? 0}." });
        case var p when p.StartsWith("/api/sms/balance/"):
            return SchoolBy("schoolId", tail)?["smsBalance"] is { } balance
                ? Ok(new JsonObject { ["balance"] = balance.DeepClone() }) : Fail("No SMS account.");
        case "/api/sms/send":
            var left = (int?)school?["smsBalance"] ?? 0;
            if (left <= 0) return Fail("No SMS balance.");
            school!["smsBalance"] = left - 1;
            File.AppendAllText(Path.Combine(dir, "sms.jsonl"), r.ToJsonString() + "\n");
            return Ok(new JsonObject { ["balance"] = left - 1 });
    }
    return (404, new JsonObject { ["success"] = 0, ["message"] = $"No call {path}." });
}

JsonArray List(string key) => db[key]!.AsArray();
JsonNode? SchoolBy(string key, string value) => List("schools").FirstOrDefault(s => Str(s![key]) == value);
JsonNode? Template(string refName) => List("templates").FirstOrDefault(t => Str(t!["refName"]).Equals(refName, StringComparison.OrdinalIgnoreCase));
IEnumerable<JsonNode?> Exams(string year, string cls, string type) => List("exams").Where(e => Is(type, Str(e!["type"]))
    && List("years").Any(y => Str(y!["id"]) == Str(e["yearId"]) && Is(year, Str(y["id"]), Str(y["name"])))
    && List("classes").Any(c => In(e["classIds"], c!["id"]) && Is(cls, Str(c["id"]), Str(c["name"]))));

static string Str(JsonNode? n) => n?.ToString() ?? "";
static bool In(JsonNode? list, JsonNode? x) => list?.AsArray().Any(i => Str(i) == Str(x)) ?? false;
static bool Is(string want, params string[] have) => want == "" || want.Equals("ALL", StringComparison.OrdinalIgnoreCase)
    || have.Contains(want, StringComparer.OrdinalIgnoreCase);
static JsonObject One(JsonNode x, params string[] keys) => new(keys.Select(k => KeyValuePair.Create(k, x[k]?.DeepClone())));
static JsonArray Pick(IEnumerable<JsonNode?> xs, params string[] keys) => new(xs.Select(x => (JsonNode?)One(x!, keys)).ToArray());
static (int, JsonNode) Ok(JsonObject o) { o["success"] = 1; return (200, o); }
static (int, JsonNode) Fail(string message) => (200, new JsonObject { ["success"] = 0, ["message"] = message });
