/*
 * Declares reading an exam's answer keys, grouped by set code then question number, and saving one
 * set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface IAnswerRepository
{
    Task<Dictionary<string, Dictionary<int, string>>> GetAnswerKeysAsync(int examId, int schoolId);
    Task SaveAnswerKeysAsync(int examId, int schoolId, string setCode, Dictionary<int, string> answers);
}
