/*
 * Gives static code one entry point to the database layer. Each member passes its arguments
 * unchanged to an IDatabaseService taken from the application's dependency-injection host and
 * returns that service's result. Callers need no service reference, and the service alone decides
 * results, exceptions and parameter handling.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using TORLANIX.Services;

namespace TORLANIX.Utils
{
    public static class DatabaseHelper
    {
        private static IDatabaseService _service;
        /// <summary>
        /// The service is looked up on first access and cached in _service, so App.AppHost must
        /// already be built by then; GetRequiredService throws if no IDatabaseService is
        /// registered.
        /// </summary>
        private static IDatabaseService Service => _service ??= App.AppHost.Services.GetRequiredService<IDatabaseService>();

        public static string DatabasePath => Service.DatabasePath;

        public static void InitializeDatabase()
        {
            Service.InitializeDatabase();
        }

        public static int GetOrCreateMasterId(string table, string columnName, string name, int schoolId)
        {
            return Service.GetOrCreateMasterId(table, columnName, name, schoolId);
        }

        /// <summary>
        /// A null parameters list is passed on as is, so the service decides what it means.
        /// </summary>
        public static DataTable ExecuteQuery(string query, List<SqliteParameter> parameters = null)
        {
            return Service.ExecuteQuery(query, parameters);
        }

        public static int ExecuteNonQuery(string query, List<SqliteParameter> parameters = null)
        {
            return Service.ExecuteNonQuery(query, parameters);
        }

        public static object ExecuteScalar(string query, List<SqliteParameter> parameters = null)
        {
            return Service.ExecuteScalar(query, parameters);
        }

        public static bool CheckAllSetCodesExist(int examId, int schoolId)
        {
            return Service.CheckAllSetCodesExist(examId, schoolId);
        }

        public static void SetSubscriptionTemplate(int schoolId, string templateName)
        {
            Service.SetSubscriptionTemplate(schoolId, templateName);
        }

        public static void SetTraditionalTemplate(int schoolId, string templateName)
        {
            Service.SetTraditionalTemplate(schoolId, templateName);
        }
    }
}
