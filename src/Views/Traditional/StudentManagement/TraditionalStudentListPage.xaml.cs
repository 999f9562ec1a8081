/*
 * Student list page that binds a TraditionalStudentListViewModel and initializes it with the
 * school id and a subscription flag, false unless given; the shorter constructor resolves the view
 * model from the application host's services.
 */
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.StudentManagement
{
    public partial class TraditionalStudentListPage : UserControl
    {
        private readonly TraditionalStudentListViewModel _viewModel;

        public TraditionalStudentListPage(int schoolId, bool isSubscription = false) : this(App.AppHost.Services.GetRequiredService<TraditionalStudentListViewModel>(), schoolId, isSubscription)
        {
        }

        public TraditionalStudentListPage(TraditionalStudentListViewModel viewModel, int schoolId, bool isSubscription = false)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            // Initialization happens once, in the constructor.
            viewModel.Initialize(schoolId, isSubscription);
        }
    }
}
