/*
 * One row of a per-question result view; StatusBrush picks a colour from the Status text.
 */
using System.Windows.Media;

namespace TORLANIX.Models
{
    public class TestAnswerRow
    {
        public int Sl { get; set; }
        public string Question { get; set; } = "";
        public string RecognizedValue { get; set; } = "";
        public string FillPercentageText { get; set; } = "";
        public string CorrectAnswer { get; set; } = "";
        public string Status { get; set; } = "";

        /// <summary>
        /// Uses an exact, case-sensitive match: "Correct" is green, "Wrong" is red, and anything
        /// else, empty included, is dark gray.
        /// </summary>
        public Brush StatusBrush =>
            Status == "Correct" ? Brushes.Green :
            Status == "Wrong" ? Brushes.Red :
            Brushes.DarkGray;
    }
}
