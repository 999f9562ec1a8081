/*
 * Plain data row pairing a set code and question number with its correct answer; string properties
 * start empty rather than null.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using TORLANIX.Data.Repositories;
using Microsoft.Win32;
using TORLANIX.Utils;
using TORLANIX.Config;
using TORLANIX.Views.Traditional.TestOmr;

namespace TORLANIX.Views.Traditional.TopicAnswerSheet
{
    public class AnswerRow
    {
        public string SetCode { get; set; } = "";
        public int QuestionNumber { get; set; }
        public string CorrectAnswer { get; set; } = "";
    }
}
