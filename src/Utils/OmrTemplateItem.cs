/*
 * Data shapes for the OMR template catalog. OmrTemplateItem maps one template's camelCase JSON
 * fields and adds read-only display properties derived from RefName, IsDefault and the counts.
 * OmrTemplatesApiResponse wraps a list of them with an optional default template name, as returned
 * by the template endpoints.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace TORLANIX.Utils
{
    public class OmrTemplateItem
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("refName")]
        public string RefName { get; set; } = string.Empty;

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("refLink")]
        public string RefLink { get; set; } = string.Empty;

        [JsonProperty("refType")]
        public string RefType { get; set; } = "omrTemplate";

        [JsonProperty("refTypeSub")]
        public string RefTypeSub { get; set; } = "0";

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// Keeps -100 when the JSON has no schoolId.
        /// </summary>
        [JsonProperty("schoolId")]
        public int SchoolId { get; set; } = -100;

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("processCount")]
        public int ProcessCount { get; set; }

        [JsonProperty("processedSheetCount")]
        public int ProcessedSheetCount { get; set; }

        // --- UI helper properties ---
        public bool IsTopicOmr
        {
            // A template is a topic template when its RefName starts with "topic", ignoring case;
            // everything else, including a blank name, is a term template.
            get => !string.IsNullOrWhiteSpace(RefName) && RefName.StartsWith("topic", StringComparison.OrdinalIgnoreCase);
        }

        public string CategoryLabel => IsTopicOmr ? "Topic OMR" : "Term OMR";
        public string CategoryBadgeColor => IsTopicOmr ? "#059669" : "#4F46E5";

        /// <summary>
        /// Recomputed from RefName on each read via FormatTemplateCode; for example, termOMRTemp8
        /// gives Term OMR Template Eight.
        /// </summary>
        public string FriendlyCodeLabel => OmrTemplateCatalogService.FormatTemplateCode(RefName);

        public string DisplayTitle => FriendlyCodeLabel;

        /// <summary>
        /// For example, counts 4 and 160 read "Processed: 4 times (160 sheets)".
        /// </summary>
        public string UsageSummaryText => $"Processed: {ProcessCount} times ({ProcessedSheetCount} sheets)";

        public string DefaultButtonText => IsDefault ? "✓ Default Selected" : "Set as Default";
        /// <summary>
        /// The selected default uses the topic badge colour; other templates use their category
        /// colour.
        /// </summary>
        public string DefaultButtonBg => IsDefault ? "#059669" : CategoryBadgeColor;
    }

    public class OmrTemplatesApiResponse
    {
        [JsonProperty("success")]
        public int Success { get; set; }

        [JsonProperty("defaultTemplate")]
        public string? DefaultTemplate { get; set; }

        /// <summary>
        /// Null when the payload has no data field, which is why callers check for null and an
        /// empty list before use.
        /// </summary>
        [JsonProperty("data")]
        public List<OmrTemplateItem> Data { get; set; }
    }
}
