/*
 * Declares per-school, per-exam-type settings for the mark threshold and multiple fills, each with
 * a getter and setter. It also declares a processed-sheet counter kept per type only.
 */
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface ISettingsRepository
{
    Task<int> GetOmrThresholdAsync(int schoolId, string examType);
    Task SetOmrThresholdAsync(int schoolId, string examType, int value);
    Task<int> GetProcessedOmrCountAsync(string type);
    Task IncrementProcessedOmrCountAsync(string type, int count);
    Task<bool> GetAllowMultipleFillsAsync(int schoolId, string examType);
    Task SetAllowMultipleFillsAsync(int schoolId, string examType, bool value);
    Task<string> GetMultipleFillsBehaviorAsync(int schoolId, string examType);
    Task SetMultipleFillsBehaviorAsync(int schoolId, string examType, string value);
}
