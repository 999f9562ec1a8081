using System.Collections.ObjectModel;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Implementations;
using TORLANIX.Interfaces;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Views.Traditional;
using Microsoft.Win32;
using Serilog;

namespace TORLANIX.ViewModels.Traditional
{
    /// <summary>
    /// <para>The ViewModel class for the Result Process view, responsible for handling the workflow of scanning, processing, and reviewing exam responses.</para>
    /// </summary>
    public partial class ResultProcessViewModel : ObservableObject
    {
        [ObservableProperty]
        private ProcessedResult? _selectedInvalidEntry;

        [ObservableProperty]
        private string _totalCountText;

        [ObservableProperty]
        private string _errorCountText;

        [ObservableProperty]
        private double _progressValue;

        [ObservableProperty]
        private bool _isProgressVisible;

        [ObservableProperty]
        private bool _isProgressCardVisible;

        [ObservableProperty]
        private string _progressText;

        [ObservableProperty]
        private bool _isFixPanelVisible;

        [ObservableProperty]
        private string _fixStudentId;

        [ObservableProperty]
        private string _fixRollNo;

        [ObservableProperty]
        private string _fixSetCode;

        [ObservableProperty]
        private ImageSource? _selectedImageSource;

        [ObservableProperty]
        private bool _isBrowseEnabled;

        [ObservableProperty]
        private int _identityType;

        [ObservableProperty]
        private ObservableCollection<AnswerEditRow> _fixAnswersList;

        [ObservableProperty]
        private string _correctionToolTitle;

        [ObservableProperty]
        private bool _isComparisonModalOpen;

        [ObservableProperty]
        private string _comparisonExamTitle;

        [ObservableProperty]
        private bool _isSummaryViewVisible;

        [ObservableProperty]
        private int _summaryTotalProcessed;

        [ObservableProperty]
        private int _summaryValidCount;

        [ObservableProperty]
        private int _summaryErrorCount;

        [ObservableProperty]
        private string _summaryHighestMark;

        [ObservableProperty]
        private string _summaryLowestMark;

        [ObservableProperty]
        private string _summaryAverageMark;

        [ObservableProperty]
        private string _summaryExamInfoText;

        [ObservableProperty]
        private string _summarySetACountText;

        [ObservableProperty]
        private string _summarySetBCountText;

        [ObservableProperty]
        private string _summarySetCCountText;

        [ObservableProperty]
        private string _summarySetDCountText;

        [ObservableProperty]
        private int _compareTotalRegistered;

        [ObservableProperty]
        private int _compareTotalScanned;

        [ObservableProperty]
        private int _compareTotalMatched;

        [ObservableProperty]
        private int _compareTotalAbsent;

        [ObservableProperty]
        private int _compareTotalUnmatched;

        [ObservableProperty]
        private ObservableCollection<string> _compareSections;
    }
}
