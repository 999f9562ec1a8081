/*
 * Finds OMR template files in a per-user folder under local application data. The first use of the
 * type creates the folder and copies in every embedded resource with the template prefix.
 * GetTemplateForExam matches the exam name against the available template names, falls back to
 * termOMRTemp1.omr, and remembers the resolved path for each exam, class and subject key.
 * SaveTemplate, DeleteTemplate and RefreshTemplateCache empty that memo so later lookups resolve
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORLANIX.Utils
{
    public static class TemplateManager
    {
        public static string TemplateDirectory;
        /// <summary>
        /// Maps keys built in GetTemplateForExam to full paths; entries are only ever removed by
        /// clearing the whole dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> TemplateCache;

        /// <summary>
        /// Runs once before the first member access; errors are swallowed, so if the folder could
        /// not be created GetAvailableTemplates later returns an empty list.
        /// </summary>
        static TemplateManager()
        {
            TemplateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIDAVIO",
                "template"
            );
            TemplateCache = new Dictionary<string, string>();

            // Ensure template directory exists and auto-extract built-in templates
            try
            {
                if (!Directory.Exists(TemplateDirectory))
                {
                    Directory.CreateDirectory(TemplateDirectory);
                }

                // Runs on every process start, and File.Create truncates, so same-named files on
                // disk are overwritten by the embedded copies.
                ExtractEmbeddedTemplates();
            }
            catch (Exception) { /* Silently ignore */ }
        }

        private static void ExtractEmbeddedTemplates()
        {
            try
            {
                var assembly = typeof(TemplateManager).Assembly;
                var resourcePrefix = "TORLANIX.template.";

                foreach (var resourceName in assembly.GetManifestResourceNames())
                {
                    if (resourceName.StartsWith(resourcePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // A resource named TORLANIX.template.termOMRTemp1.omr becomes the file
                        // termOMRTemp1.omr; the prefix match above ignores case.
                        var fileName = resourceName.Substring(resourcePrefix.Length);
                        string destPath = Path.Combine(TemplateDirectory, fileName);
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream != null)
                            {
                                using (var fileStream = File.Create(destPath))
                                {
                                    resourceStream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* Silently ignore */ }
        }

        public static string GetTemplateForExam(int examId, string examName, string className, string subject)
        {
            // Check cache first
            string cacheKey = $"{examId}_{examName}_{className}_{subject}";
            if (TemplateCache.ContainsKey(cacheKey))
            {
                return TemplateCache[cacheKey];
            }

            // Determine template based on exam configuration
            string templateName = DetermineTemplateName(examName, className, subject);
            string fullPath = Path.Combine(TemplateDirectory, templateName);

            if (File.Exists(fullPath))
            {
                TemplateCache[cacheKey] = fullPath;
                return fullPath;
            }

            // Fallback to default template
            string defaultPath = Path.Combine(TemplateDirectory, "termOMRTemp1.omr");
            if (File.Exists(defaultPath))
            {
                TemplateCache[cacheKey] = defaultPath;
                return defaultPath;
            }

            // Thrown when neither file exists, for example when the folder is empty.
            throw new FileNotFoundException($"No template found for exam: {examName}, Class: {className}, Subject: {subject}");
        }

        private static string DetermineTemplateName(string examName, string className, string subject)
        {
            // Get available templates
            var availableTemplates = GetAvailableTemplates();

            // Try to match by exam name first
            string lowerExamName = examName.ToLower();
            foreach (var template in availableTemplates)
            {
                string templateBase = Path.GetFileNameWithoutExtension(template).ToLower();
                // Templates are scanned in sorted order and the first base name contained in the
                // exam name wins; with ssc.omr and sscfinal.omr, "SSC Final" matches ssc.omr
                // first.
                if (lowerExamName.Contains(templateBase))
                {
                    return template;
                }
            }

            // Try to match by exam level
            if (lowerExamName.Contains("ssc"))
            {
                return "termOMRTemp1.omr"; // SSC uses termOMRTemp1
            }
            else if (lowerExamName.Contains("hsc"))
            {
                return "termOMRTemp1.omr"; // HSC uses termOMRTemp1
            }

            return "termOMRTemp1.omr";
        }

        public static List<string> GetAvailableTemplates()
        {
            if (!Directory.Exists(TemplateDirectory))
            {
                return new List<string>();
            }

            // Lists only top-level *.omr files, as bare file names sorted with the default string
            // comparer.
            return Directory.GetFiles(TemplateDirectory, "*.omr")
                .Select(Path.GetFileName)
                .Where(name => name != null)
                .Cast<string>()
                .OrderBy(name => name)
                .ToList();
        }

        public static void SaveTemplate(string sourcePath, string templateName)
        {
            try
            {
                string destPath = Path.Combine(TemplateDirectory, templateName);
                // Overwrites an existing file of the same name; a name without the .omr extension
                // is saved but never listed by GetAvailableTemplates.
                File.Copy(sourcePath, destPath, true);
                TemplateCache.Clear(); // Clear cache as templates changed
            }
            catch (Exception ex)
            {
                // Only the original message is carried over; the inner exception is not attached.
                throw new Exception("Failed to save template: " + ex.Message);
            }
        }

        public static void DeleteTemplate(string templateName)
        {
            try
            {
                string fullPath = Path.Combine(TemplateDirectory, templateName);
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    // The cache is cleared only when a file was actually deleted.
                    TemplateCache.Clear(); // Clear cache as templates changed
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to delete template: " + ex.Message);
            }
        }

        public static bool TemplateExists(string templateName)
        {
            return File.Exists(Path.Combine(TemplateDirectory, templateName));
        }

        public static string GetTemplateInfo(string templateName)
        {
            string fullPath = Path.Combine(TemplateDirectory, templateName);
            if (!File.Exists(fullPath))
            {
                return "Template not found";
            }

            var fileInfo = new FileInfo(fullPath);
            // Size comes in bytes and the time is the file's local last-write time.
            return $"Size: {fileInfo.Length} bytes, Modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
        }

        public static void RefreshTemplateCache()
        {
            TemplateCache.Clear();
        }
    }
}
