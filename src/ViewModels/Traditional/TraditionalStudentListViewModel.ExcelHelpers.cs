/*
 * Helpers for turning spreadsheet and table data into student lookups. Cell text is read with
 * fallbacks, header keys are matched against a normalized column map, and table rows are indexed
 * by normalized id and roll so later lookups can recover a student's name and the other
 * identifier.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalStudentListViewModel : ObservableObject
    {
        /// <summary>
        /// Returns the index of the first key found in the column map, after stripping spaces and
        /// underscores and lowercasing, so "Roll No" and "roll_no" both match "rollno".
        /// </summary>
        private static int FindColumnIndex(string[] keys, int defaultIndex, ref ColumnLookup columns)
        {
            foreach (var key in keys)
            {
                var normalized = key.Replace(" ", "").Replace("_", "").ToLowerInvariant();
                if (columns.colMap.TryGetValue(normalized, out int idx))
                    return idx;
            }
            // With no key found, the fallback index is used only if it lies within the column
            // count; for example, default 5 with 4 columns gives -1.
            return defaultIndex <= columns.colCount ? defaultIndex : -1;
        }

        internal static string GetCellText(global::ClosedXML.Excel.IXLCell cell)
        {
            if (cell == null || cell.IsEmpty()) return string.Empty;
            // If reading the value throws, the formatted string and then the raw string are tried
            // in turn.
            try { return cell.Value.ToString().Trim(); }
            catch
            {
                try { return cell.GetFormattedString(null).Trim(); }
                catch { return cell.GetString().Trim(); }
            }
        }

        private static void BuildStudentMaps(System.Data.DataTable table, ref StudentMaps maps)
        {
            foreach (System.Data.DataRow row in table.Rows)
            {
                string sid = row["StudentId"]?.ToString()?.Trim() ?? "";
                string roll = row["RollNo"]?.ToString()?.Trim() ?? "";
                string name = row["StudentName"]?.ToString()?.Trim() ?? "";
                // Rows without a name are skipped entirely, even when they carry an id or roll.
                if (string.IsNullOrEmpty(name)) continue;

                var normId = NormalizeId(sid);
                // When ids or rolls repeat, the first row keeps the entry and later rows are
                // ignored.
                if (!string.IsNullOrEmpty(normId) && !maps.mapById.ContainsKey(normId))
                    maps.mapById[normId] = (name, roll);

                var normRoll = NormalizeId(roll);
                if (!string.IsNullOrEmpty(normRoll) && !maps.mapByRoll.ContainsKey(normRoll))
                    maps.mapByRoll[normRoll] = (name, sid);
            }
        }


        private class ServerSectionDetail
        {
            public string SectionName { get; set; } = string.Empty;
            public string ClassName { get; set; } = string.Empty;
            public string AcademicYear { get; set; } = string.Empty;
        }

        private struct ColumnLookup { public Dictionary<string, int> colMap; public int colCount; }
        private struct StudentMaps { public Dictionary<string, (string, string)> mapById; public Dictionary<string, (string, string)> mapByRoll; }
    }
}
