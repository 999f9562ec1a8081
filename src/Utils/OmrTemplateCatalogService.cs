/*
 * Keeps the list of OMR templates a school can choose from and records which one is its default.
 * LoadTemplatesAsync tries the school's own server (school IDs 1 to 4999), then the central
 * catalog, the local SQLite OmrTemplates cache and finally a built-in list. It then merges the
 * built-ins in, marks the default and sorts. SetDefaultTemplateAsync and TrackOmrProcessAsync
 * write to the local database first and then notify the school server and the central API.
 * Failures of each remote call and database step are caught and ignored, so an unreachable
 * endpoint just moves on to the next step. School IDs of 5000 and above are handled as
 * subscription schools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORLANIX.Config;
using TORLANIX.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace TORLANIX.Utils
{
    public static class OmrTemplateCatalogService
    {
        /// <summary>
        /// Each name's index equals its value, covering 0 through 12; FormatTemplateCode falls back
        /// to digits outside that range.
        /// </summary>
        private static readonly string[] NumberWords =
        {
            "Zero", "One", "Two", "Three", "Four", "Five",
            "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve"
        };

        /// <summary>
        /// Turns codes like termOMRTempN or topicOMRTempN (any case, surrounding spaces ignored)
        /// into titles. For example, "termOMRTemp3" gives "Term OMR Template Three" and
        /// "topicOMRTemp15" gives "Topic OMR Template 15". Null or blank gives an empty string, and
        /// any other text is returned as passed, untrimmed.
        /// </summary>
        public static string FormatTemplateCode(string? refName)
        {
            if (string.IsNullOrWhiteSpace(refName))
            {
                return string.Empty;
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                refName.Trim(),
                @"^(term|topic)OMRTemp(\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                string prefix = match.Groups[1].Value.Equals("topic", StringComparison.OrdinalIgnoreCase)
                    ? "Topic OMR Template"
                    : "Term OMR Template";

                if (int.TryParse(match.Groups[2].Value, out int number) && number >= 0 && number < NumberWords.Length)
                {
                    return $"{prefix} {NumberWords[number]}";
                }

                // Reached for numbers above 12 or too large for an int; the digits are shown as
                // written.
                return $"{prefix} {match.Groups[2].Value}";
            }

            return refName;
        }

        /// <summary>
        /// Resolved from the application's service container on every access rather than held in a
        /// field.
        /// </summary>
        private static IDatabaseService Db => App.AppHost.Services.GetRequiredService<IDatabaseService>();

        /// <summary>
        /// A positive argument wins. Otherwise the session's school ID is used if it parses to a
        /// positive number, else 0. With 0 the school-server and central-server steps are skipped,
        /// but database queries still run with ID 0.
        /// </summary>
        private static int ResolveSchoolId(int schoolId)
        {
            if (schoolId > 0)
            {
                return schoolId;
            }

            if (int.TryParse(Session.SchoolId, out int sessionSchoolId) && sessionSchoolId > 0)
            {
                return sessionSchoolId;
            }

            return 0;
        }

        /// <summary>
        /// Nine hard-coded templates, used when no source returns any and merged into every loaded
        /// list. Ids and SortOrder differ: topicOMRTemp1 has Id 7 but SortOrder 10, so it sorts
        /// after the term templates. There is no termOMRTemp6 entry.
        /// </summary>
        public static List<OmrTemplateItem> GetBuiltInFallbackTemplates()
        {
            // Trailing slashes are removed so the termOMRTemp9 link gets exactly one slash before
            // /images.
            string webLocalBase = ApiEndpoints.OmrServiceBase.TrimEnd('/');

            return new List<OmrTemplateItem>
            {
                new OmrTemplateItem { Id = 1, RefName = "termOMRTemp1", Description = "Term OMR Template One", RefLink = "https://templates.example/1001/1001.jpg", SortOrder = 1 },
                new OmrTemplateItem { Id = 2, RefName = "termOMRTemp2", Description = "Term OMR Template Two", RefLink = "https://templates.example/1007/1007.png", SortOrder = 2 },
                new OmrTemplateItem { Id = 3, RefName = "termOMRTemp3", Description = "Term OMR Template Three", RefLink = "https://templates.example/1012/WhatsApp%20Image%202026-02-18%20at%206.50.08%20PM.jpeg", SortOrder = 3 },
                new OmrTemplateItem { Id = 4, RefName = "termOMRTemp4", Description = "Term OMR Template Four", RefLink = "https://templates.example/5011/100%20MCQ-02-01.jpg", SortOrder = 4 },
                new OmrTemplateItem { Id = 5, RefName = "termOMRTemp5", Description = "Term OMR Template Five", RefLink = "https://templates.example/1016/1016-01.jpg", SortOrder = 5 },
                new OmrTemplateItem { Id = 6, RefName = "termOMRTemp7", Description = "Term OMR Template Seven", RefLink = "https://templates.example/1017/1017-termomr7.png", SortOrder = 7 },
                new OmrTemplateItem { Id = 8, RefName = "termOMRTemp8", Description = "Term OMR Template Eight", RefLink = "https://templates.example/1009/1009-termomr8.png", SortOrder = 8 },
                new OmrTemplateItem { Id = 9, RefName = "termOMRTemp9", Description = "Term OMR Template Nine", RefLink = $"{webLocalBase}/images/termOMRTemp9.png", SortOrder = 9 },
                new OmrTemplateItem { Id = 7, RefName = "topicOMRTemp1", Description = "Topic OMR Template One", RefLink = "https://templates.example/621/final%20621-01/final%20621-01.jpg", SortOrder = 10 }
            };
        }

        /// <summary>
        /// Reads the stored default from SubscriptionInfo for the resolved school. Schools flagged
        /// as subscription, or with ID 5000 and above, use the subscriptiontemp column; others use
        /// traditionaltemp. The column name comes only from these two literals, while the ID is
        /// bound as a parameter. A missing row, a blank value or any exception yields termOMRTemp1.
        /// </summary>
        public static string GetCurrentTemplateName(int schoolId, bool isSubscription)
        {
            int effectiveSchoolId = ResolveSchoolId(schoolId);
            try
            {
                string column = isSubscription || effectiveSchoolId >= 5000 ? "subscriptiontemp" : "traditionaltemp";
                string? value = Db.ExecuteScalar($"SELECT {column} FROM SubscriptionInfo WHERE SchoolId = @SchoolId", new List<SqliteParameter>
                {
                    new SqliteParameter("@SchoolId", effectiveSchoolId)
                })?.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            catch
            {
            }

            return "termOMRTemp1";
        }

        /// <summary>
        /// Chooses the school server's base URL in order: the configured LocalServerUrl, then the
        /// BaseUrl application property, then a fixed default. A failure at one step moves to the
        /// next. Trailing slashes are stripped from the first two, so endpoint paths are appended
        /// with a single slash.
        /// </summary>
        private static string GetSchoolBaseUrl(int schoolId)
        {
            try
            {
                var apiOpts = App.AppHost?.Services.GetService<IOptions<ApiSettingsOptions>>();
                var local = apiOpts?.Value.LocalServerUrl?.Trim();
                if (!string.IsNullOrEmpty(local))
                {
                    return local.TrimEnd('/');
                }
            }
            catch
            {
            }

            try
            {
                var baseUrl = System.Windows.Application.Current?.Properties["BaseUrl"]?.ToString()?.TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(baseUrl))
                {
                    return baseUrl;
                }
            }
            catch
            {
            }

            return "https://school-portal.example";
        }

        /// <summary>
        /// Reads MobileAppKey from the WPF application properties for the school-server requests.
        /// Gives an empty string when the key is absent or can't be read.
        /// </summary>
        private static string GetAppSecret()
        {
            try
            {
                return System.Windows.Application.Current?.Properties["MobileAppKey"]?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the template list shown to the user. Sources are tried in order until one gives a
        /// non-empty data array: the school-server bridge, the school-server dropdown bridge, the
        /// central catalog, the local cache, then the built-ins. Each successful remote result is
        /// written to the local cache. The list is then patched against the built-ins, the default
        /// is marked, and the result is sorted by SortOrder, then Id.
        /// </summary>
        public static async Task<List<OmrTemplateItem>> LoadTemplatesAsync(int schoolId, bool isSubscription)
        {
            int effectiveSchoolId = ResolveSchoolId(schoolId);
            string currentTemplate = GetCurrentTemplateName(effectiveSchoolId, isSubscription);
            List<OmrTemplateItem> templates = new List<OmrTemplateItem>();
            string? remoteDefault = null;

            // Traditional schools: ask the school's own server first.
            if (effectiveSchoolId > 0 && effectiveSchoolId < 5000)
            {
                // Only schools with IDs 1 to 4999 query a school server. Subscription schools and
                // unresolved IDs go straight to the central catalog.
                string baseUrl = GetSchoolBaseUrl(effectiveSchoolId);

                if (!string.IsNullOrWhiteSpace(baseUrl))
                {
                    // 1) Primary bridge endpoint
                    try
                    {
                        // A blank response, JSON that fails to parse, or an empty data array all
                        // leave templates empty and fall through to the dropdown endpoint.
                        var response = await ApiService.GetAsync($"{baseUrl}/api/v2/getOmrTemplateSetting?schoolId={effectiveSchoolId}", useCache: false);
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<OmrTemplatesApiResponse>(response);
                            if (parsed?.Data != null && parsed.Data.Count > 0)
                            {
                                templates = parsed.Data;
                                remoteDefault = parsed.DefaultTemplate;
                                SaveTemplatesToLocalCache(templates);
                            }
                        }
                    }
                    catch
                    {
                    }

                    // 2) Fallback dropdown bridge endpoint
                    if (templates.Count == 0)
                    {
                        try
                        {
                            // Expects the same response shape as the primary endpoint; the school
                            // ID is sent as a string here.
                            var fallbackResponse = await ApiService.PostAsync(baseUrl + "/api/v2/getOmrDropdownMaster",
                                new
                                {
                                    schoolId = effectiveSchoolId.ToString(),
                                    action = "GET_OMR_TEMPLATE_SETTING",
                                    appSecret = GetAppSecret()
                                }, useCache: false);

                            if (!string.IsNullOrWhiteSpace(fallbackResponse))
                            {
                                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<OmrTemplatesApiResponse>(fallbackResponse);
                                if (parsed?.Data != null && parsed.Data.Count > 0)
                                {
                                    templates = parsed.Data;
                                    remoteDefault = parsed.DefaultTemplate;
                                    SaveTemplatesToLocalCache(templates);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Fall back to the central catalog only when the school server returns nothing.
            if (templates.Count == 0)
            {
                try
                {
                    var response = await ApiService.GetAsync($"{ApiEndpoints.OmrTemplates}?schoolId={effectiveSchoolId}", useCache: false);
                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<OmrTemplatesApiResponse>(response);
                        if (parsed?.Data != null && parsed.Data.Count > 0)
                        {
                            templates = parsed.Data;
                            // The central catalog's default is used only when no default has been
                            // picked up yet.
                            if (string.IsNullOrWhiteSpace(remoteDefault) && !string.IsNullOrWhiteSpace(parsed.DefaultTemplate))
                            {
                                remoteDefault = parsed.DefaultTemplate;
                            }
                            SaveTemplatesToLocalCache(templates);
                        }
                    }
                }
                catch
                {
                    // Ignore this route and try fallback below.
                }
            }

            // The local cache is read only when every remote route came back empty, so it supplies
            // whatever list an earlier successful load stored.
            if (templates.Count == 0)
            {
                templates = LoadTemplatesFromLocalCache();
            }

            if (templates.Count == 0)
            {
                templates = GetBuiltInFallbackTemplates();
                // Saving the built-ins means the next offline load finds them at the cache step.
                SaveTemplatesToLocalCache(templates);
            }

            // Ensure built-in fallback templates exist in UI when those refs are missing from state/API payload.
            var fallbackTemplates = GetBuiltInFallbackTemplates();
            // Set whenever the merge adds or edits an entry, so the patched list is written back
            // to the cache once, after the loop.
            bool refreshedLocalCache = false;
            foreach (var fb in fallbackTemplates)
            {
                // Matching is by RefName, ignoring case. Built-ins missing from the loaded list
                // are appended unchanged.
                var existing = templates.FirstOrDefault(t => string.Equals(t.RefName, fb.RefName, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    templates.Add(fb);
                    refreshedLocalCache = true;
                    continue;
                }

                // Replace missing or outdated image links with the built-in ones.
                if (string.Equals(fb.RefName, "termOMRTemp7", StringComparison.OrdinalIgnoreCase))
                {
                    // For termOMRTemp7, a blank link or one ending in 1017-01.jpg is replaced by
                    // the built-in link; any other link from the source is kept.
                    if (string.IsNullOrWhiteSpace(existing.RefLink)
                        || existing.RefLink.EndsWith("1017-01.jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        existing.RefLink = fb.RefLink;
                        refreshedLocalCache = true;
                    }
                }

                if (string.Equals(fb.RefName, "termOMRTemp9", StringComparison.OrdinalIgnoreCase))
                {
                    // For termOMRTemp9, any link not starting with http, including a relative
                    // path, is replaced by the built-in link built from OmrServiceBase.
                    if (string.IsNullOrWhiteSpace(existing.RefLink) || !existing.RefLink.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        existing.RefLink = fb.RefLink;
                        refreshedLocalCache = true;
                    }
                }

                if (string.Equals(fb.RefName, "topicOMRTemp1", StringComparison.OrdinalIgnoreCase))
                {
                    // Keep the topic template after the term templates.
                    if (existing.SortOrder <= 9)
                    {
                        // A topicOMRTemp1 entry with SortOrder 9 or lower moves to 10, after
                        // termOMRTemp9; higher values are left alone.
                        existing.SortOrder = fb.SortOrder;
                        refreshedLocalCache = true;
                    }
                }
            }

            if (refreshedLocalCache)
            {
                SaveTemplatesToLocalCache(templates);
            }

            // A default reported by a remote source overrides the one read from the database. It
            // is stored back in the column chosen by the same subscription rule
            // GetCurrentTemplateName uses.
            if (!string.IsNullOrWhiteSpace(remoteDefault))
            {
                currentTemplate = remoteDefault.Trim();
                try
                {
                    if (isSubscription || effectiveSchoolId >= 5000)
                    {
                        await Db.SetSubscriptionTemplateAsync(effectiveSchoolId, currentTemplate);
                    }
                    else
                    {
                        await Db.SetTraditionalTemplateAsync(effectiveSchoolId, currentTemplate);
                    }
                }
                catch
                {
                }
            }

            foreach (var item in templates)
            {
                // Every item whose RefName equals the current template, ignoring case, is flagged;
                // if none matches, no item is flagged.
                item.IsDefault = string.Equals(item.RefName, currentTemplate, StringComparison.OrdinalIgnoreCase);
                // Display description from FriendlyCodeLabel when available
                if (!string.IsNullOrEmpty(item.FriendlyCodeLabel))
                {
                    // FriendlyCodeLabel is non-empty for any non-blank RefName, so those items
                    // take its text. A recognised code becomes its title, and any other name
                    // replaces the description with the RefName itself. This runs after the cache
                    // writes, so the cache keeps the source descriptions.
                    item.Description = item.FriendlyCodeLabel;
                }
            }

            // Ties on SortOrder fall back to Id. With only the built-ins, the order is term
            // templates 1 to 9 followed by topicOMRTemp1.
            return templates.OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToList();
        }

        /// <summary>
        /// Stores the chosen default locally. For schools 1 to 4999 it then tells the school
        /// server, and for any positive school ID it tells the central API. Each step swallows its
        /// own failure, so a failed local write doesn't stop the remote calls.
        /// </summary>
        public static async Task SetDefaultTemplateAsync(int schoolId, string refName, bool isSubscription)
        {
            int effectiveSchoolId = ResolveSchoolId(schoolId);
            try
            {
                if (isSubscription || effectiveSchoolId >= 5000)
                {
                    await Db.SetSubscriptionTemplateAsync(effectiveSchoolId, refName);
                }
                else
                {
                    await Db.SetTraditionalTemplateAsync(effectiveSchoolId, refName);
                }
            }
            catch
            {
            }

            if (effectiveSchoolId > 0 && effectiveSchoolId < 5000)
            {
                string baseUrl = GetSchoolBaseUrl(effectiveSchoolId);
                bool erpUpdated = false;

                // Try the primary bridge; use the dropdown bridge when it returns nothing.
                try
                {
                    var response = await ApiService.PostAsync(
                        baseUrl + "/api/v2/setOmrTemplate",
                        new { schoolId = effectiveSchoolId, refName = refName, appSecret = GetAppSecret() }, useCache: false);
                    // Any non-blank body counts as success and its content isn't inspected. Only a
                    // blank body or an exception triggers the dropdown fallback.
                    erpUpdated = !string.IsNullOrWhiteSpace(response);
                }
                catch
                {
                }

                if (!erpUpdated)
                {
                    try
                    {
                        await ApiService.PostAsync(
                            baseUrl + "/api/v2/getOmrDropdownMaster",
                            new
                            {
                                schoolId = effectiveSchoolId.ToString(),
                                action = "SET_OMR_TEMPLATE",
                                refName = refName,
                                appSecret = GetAppSecret()
                            }, useCache: false);
                    }
                    catch
                    {
                    }
                }
            }

            // Also runs for subscription schools, as long as the school ID resolved to a positive
            // value.
            if (effectiveSchoolId > 0)
            {
                try
                {
                    await ApiService.PostAsync(
                        ApiEndpoints.OmrSelectDefaultTemplate,
                        new
                        {
                            schoolId = effectiveSchoolId,
                            refName,
                            source = "OMR_DESKTOP",
                            deviceInfo = "DESKTOP_APP"
                        }, useCache: false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tracks OMR processing count on OmrTemplates (local + ERP bridge + server API).
        /// Call after a successful scan / PDF export batch with how many sheets were processed.
        /// </summary>
        public static async Task TrackOmrProcessAsync(int schoolId, string? refName, int sheetCount, bool isTopic = false)
        {
            // Zero or negative counts record nothing, locally or remotely.
            if (sheetCount <= 0)
            {
                return;
            }

            int effectiveSchoolId = ResolveSchoolId(schoolId);
            // Subscription status here comes only from the ID, while the other public methods also
            // accept an explicit flag.
            bool isSubscription = effectiveSchoolId >= 5000;
            // The target is the trimmed refName when given. Topic scans without one use
            // topicOMRTemp1; others use the school's current default from the database.
            string targetRef = !string.IsNullOrWhiteSpace(refName)
                ? refName.Trim()
                : isTopic ? "topicOMRTemp1" : GetCurrentTemplateName(effectiveSchoolId, isSubscription);

            // Local catalog
            try
            {
                // Adds one run and sheetCount sheets to the matching row, treating NULL counts as
                // 0: counts 3 and 120 with sheetCount 40 become 4 and 160. The match ignores case,
                // and if no row has that RefName, nothing is inserted.
                Db.ExecuteNonQuery(@"
                    UPDATE OmrTemplates
                    SET ProcessCount = COALESCE(ProcessCount, 0) + 1,
                        ProcessedSheetCount = COALESCE(ProcessedSheetCount, 0) + @SheetCount
                    WHERE RefName = @RefName COLLATE NOCASE",
                    new List<SqliteParameter>
                    {
                        new SqliteParameter("@SheetCount", sheetCount),
                        new SqliteParameter("@RefName", targetRef)
                    });
            }
            catch
            {
            }

            if (effectiveSchoolId > 0 && effectiveSchoolId < 5000)
            {
                string baseUrl = GetSchoolBaseUrl(effectiveSchoolId);
                bool erpTracked = false;

                try
                {
                    var response = await ApiService.PostAsync(
                        baseUrl + "/api/v2/trackOmrProcess",
                        new
                        {
                            schoolId = effectiveSchoolId,
                            refName = targetRef,
                            sheetCount,
                            appSecret = GetAppSecret()
                        }, useCache: false);
                    // Same success rule as in SetDefaultTemplateAsync. A blank body or an
                    // exception falls back to the dropdown endpoint, where sheetCount is sent as a
                    // string.
                    erpTracked = !string.IsNullOrWhiteSpace(response);
                }
                catch
                {
                }

                if (!erpTracked)
                {
                    try
                    {
                        await ApiService.PostAsync(
                            baseUrl + "/api/v2/getOmrDropdownMaster",
                            new
                            {
                                schoolId = effectiveSchoolId.ToString(),
                                action = "TRACK_OMR_PROCESS",
                                refName = targetRef,
                                sheetCount = sheetCount.ToString(),
                                appSecret = GetAppSecret()
                            }, useCache: false);
                    }
                    catch
                    {
                    }
                }
            }

            // Central server
            if (effectiveSchoolId > 0)
            {
                try
                {
                    // The central count is sent for any positive school ID, whether or not the
                    // school server accepted it.
                    await ApiService.PostAsync(
                        ApiEndpoints.OmrTrackProcess,
                        new
                        {
                            schoolId = effectiveSchoolId,
                            refName = targetRef,
                            sheetCount,
                            source = "OMR_DESKTOP"
                        }, useCache: false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Upserts each item by RefName. On conflict, Description, RefLink, SortOrder and SchoolId
        /// are overwritten. Counts are replaced only when the incoming value is above 0: local 5
        /// with incoming 0 stays 5, and incoming 7 becomes 7. RefType and RefTypeSub are set only
        /// on insert. One try wraps the whole loop, so a failure on one item skips the rest.
        /// </summary>
        private static void SaveTemplatesToLocalCache(List<OmrTemplateItem> items)
        {
            try
            {
                foreach (var item in items)
                {
                    // ON CONFLICT(RefName) needs a unique index or constraint on RefName in
                    // OmrTemplates; SQLite rejects the statement otherwise.
                    Db.ExecuteNonQuery(@"
                        INSERT INTO OmrTemplates (RefName, Description, RefLink, RefType, RefTypeSub, SortOrder, SchoolId, ProcessCount, ProcessedSheetCount)
                        VALUES (@RefName, @Description, @RefLink, @RefType, @RefTypeSub, @SortOrder, @SchoolId, @ProcessCount, @ProcessedSheetCount)
                        ON CONFLICT(RefName) DO UPDATE SET
                            Description = excluded.Description,
                            RefLink = excluded.RefLink,
                            SortOrder = excluded.SortOrder,
                            SchoolId = excluded.SchoolId,
                            ProcessCount = CASE WHEN excluded.ProcessCount > 0 THEN excluded.ProcessCount ELSE OmrTemplates.ProcessCount END,
                            ProcessedSheetCount = CASE WHEN excluded.ProcessedSheetCount > 0 THEN excluded.ProcessedSheetCount ELSE OmrTemplates.ProcessedSheetCount END",
                        new List<SqliteParameter>
                        {
                            new SqliteParameter("@RefName", item.RefName ?? ""),
                            new SqliteParameter("@Description", item.Description ?? ""),
                            new SqliteParameter("@RefLink", item.RefLink ?? ""),
                            new SqliteParameter("@RefType", item.RefType ?? "omrTemplate"),
                            new SqliteParameter("@RefTypeSub", item.RefTypeSub ?? "0"),
                            new SqliteParameter("@SortOrder", item.SortOrder),
                            new SqliteParameter("@SchoolId", item.SchoolId),
                            new SqliteParameter("@ProcessCount", item.ProcessCount),
                            new SqliteParameter("@ProcessedSheetCount", item.ProcessedSheetCount)
                        });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the cached catalog in SortOrder, Id order. Any failure, including a NULL in an
        /// integer column that isn't coalesced, ends the read and returns the rows converted so
        /// far, possibly none.
        /// </summary>
        private static List<OmrTemplateItem> LoadTemplatesFromLocalCache()
        {
            var list = new List<OmrTemplateItem>();
            try
            {
                var dt = Db.ExecuteQuery("SELECT Id, RefName, Description, RefLink, RefType, RefTypeSub, SortOrder, SchoolId, COALESCE(ProcessCount, 0) AS ProcessCount, COALESCE(ProcessedSheetCount, 0) AS ProcessedSheetCount FROM OmrTemplates ORDER BY SortOrder ASC, Id ASC", null);
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    list.Add(new OmrTemplateItem
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        RefName = row["RefName"]?.ToString() ?? "",
                        Description = row["Description"]?.ToString() ?? "",
                        RefLink = row["RefLink"]?.ToString() ?? "",
                        RefType = row["RefType"]?.ToString() ?? "omrTemplate",
                        RefTypeSub = row["RefTypeSub"]?.ToString() ?? "0",
                        SortOrder = Convert.ToInt32(row["SortOrder"]),
                        SchoolId = Convert.ToInt32(row["SchoolId"]),
                        ProcessCount = Convert.ToInt32(row["ProcessCount"]),
                        ProcessedSheetCount = Convert.ToInt32(row["ProcessedSheetCount"])
                    });
                }
            }
            catch
            {
            }
            return list;
        }
    }
}
