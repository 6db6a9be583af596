/*
 * Drives an admin screen for incident reports. It loads option lists and outstanding reports from
 * a local report manager, and completed reports from a remote source, then lets the user edit,
 * save, complete, update or delete them. Setting SelectedReport is the hub: it saves the report
 * being left, loads details for the new one and pushes that report's ids into the Location,
 * Trigger, Motive and Action selections, whose setters then write ids back onto whichever report
 * is selected. SetupAsync must run before anything else, because selecting a report looks its ids
 * up in the option lists that SetupAsync fills. After a completion, update or deletion, a
 * ViewModelMessage goes through the message centre so other composite view models can react.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.Reporting;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;
using Action = NorleLor.Models.IncidentReporting.Action;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// Commands are built once in the constructor and most handlers are async void, so callers
    /// cannot await them. The IsBusy flag from the base class is the shared guard: SelectReport and
    /// UpdateReportAsync skip their work while it is set.
    /// </summary>
    public class AdminViewModel : BaseViewModel, IAdminViewModel
    {
        #region privates

        /// <summary>
        /// Source of outstanding reports and option lists, and target of the save, complete, delete
        /// and completed-report update calls.
        /// </summary>
        private readonly IGetIncidentReports _reportManager;
        private readonly IGetIncidentDetails _incidentDetails;
        /// <summary>
        /// Only used to fetch completed reports, with _verbs passed through.
        /// </summary>
        private readonly IGetCompletedIncidentReports _completedReportsManager;
        /// <summary>
        /// Handed unchanged to every remote call on completed reports; this class never calls it
        /// itself.
        /// </summary>
        private readonly IHttpVerbs _verbs;
        /// <summary>
        /// Obtained from MessageCentreFactory in the constructor rather than passed in with the
        /// other dependencies.
        /// </summary>
        private readonly ISend _sendMessage;
        /// <summary>
        /// Report waiting for delete confirmation. DeleteReport sets it, ExecuteDeleteReportAsync
        /// consumes it, and the cancel command clears it.
        /// </summary>
        private IncidentReportViewModel _reportViewModelToDelete;
        /// <summary>
        /// Both report lists are replaced whole, never mutated, so bindings see a change only when
        /// a new list instance is assigned.
        /// </summary>
        private IEnumerable<IncidentReportViewModel> _outstandingReports;
        private IEnumerable<IncidentReportViewModel> _completedReports;
        private IncidentReportViewModel _selectedReport;
        private bool _viewEnabled;
        private bool _showPhysicalValidationError;
        private bool _showMessage;
        private bool _loadingData;
        private bool _showDeleteIncidentReportMessage;
        private string _message;
        private int _outstandingCount;
        private int _completedCount;
        private bool _showOffline;
        private IEnumerable<Location> _locations;
        /// <summary>
        /// The selected dropdown values mirror the ids on SelectedReport; their setters copy a
        /// non-null choice back onto that report.
        /// </summary>
        private Location _selectedLocation;
        private IEnumerable<Trigger> _triggers;
        private Trigger _selectedTrigger;
        private IEnumerable<Motive> _motives;
        private Motive _selectedMotive;
        private IEnumerable<Action> _actions;
        private Action _selectedAction;
        /// <summary>
        /// Holds all five physical-restraint dropdowns in one list; the public views below split it
        /// by DropDownId.
        /// </summary>
        private IEnumerable<PhysicalRestraintDropdownItem> _physicalDropdowns;
        private PhysicalRestraintDropdownItem _selectedRestraintUsed;
        private PhysicalRestraintDropdownItem _selectedReasonForRestraint;
        private PhysicalRestraintDropdownItem _selectedDeescalationsUsed;
        private PhysicalRestraintDropdownItem _selectedParentInformedVias;
        private PhysicalRestraintDropdownItem _selectedTreatmentsGiven;

        private ICommand _updateReportCommand;
        private ICommand _saveReportCommand;
        private ICommand _completeReportCommand;
        private ICommand _hideMessageCommand;
        private ICommand _executeDeleteReportCommand;
        private ICommand _cancelDeleteReportCommand;
        private ICommand _viewIncidentReportOnWebsiteCommand;
        private ICommand _hidePhysicalRestraintValidationCommand;

        #endregion

        #region Public Properties

        /// <summary>
        /// Equals on the List instances built here is reference equality, so assigning the same
        /// list again raises nothing.
        /// </summary>
        public IEnumerable<IncidentReportViewModel> OutstandingReports
        {
            get => _outstandingReports;
            private set
            {
                if (Equals(_outstandingReports, value))
                    return;
                _outstandingReports = value;
                OnPropertyChanged("OutstandingReports");
            }
        }

        public IEnumerable<IncidentReportViewModel> CompletedReports { get => _completedReports; 
            private set
            {
                if (Equals(_completedReports, value))
                    return;
                _completedReports = value;
                OnPropertyChanged("CompletedReports");
            }
        }

        /// <summary>
        /// SelectReport is async void, so this setter returns at its first await. Dropdown
        /// selections and details for the new report may still be loading when the setter has
        /// returned.
        /// </summary>
        public IncidentReportViewModel SelectedReport
        {
            get => _selectedReport;
            set
            {
                // prevent reselection of same item
                if (Equals(_selectedReport, value))
                    return;

                // set previous item to not selected

                if (_selectedReport != null)
                    _selectedReport.IsSelected = false;

                // Captured before the field is overwritten so SelectReport can still save the
                // report being left.
                var previousSelectedReport = _selectedReport;

                _selectedReport = value;

                OnPropertyChanged("SelectedReport");

                // Runs after the field is updated, so when SelectReport sets SelectedLocation and
                // the others, their setters write ids onto the new report and not the old one.
                SelectReport(value, previousSelectedReport);
            }
        }

        /// <summary>
        /// Free versions always read false whatever is stored here; SetupAsync also returns early
        /// for them, so nothing loads.
        /// </summary>
        public bool ViewEnabled
        {
            get
            {
                if (IsFreeVersion) return false;
                return _viewEnabled;
            }
            private set
            {
                if (_viewEnabled == value) return;
                _viewEnabled = value;
                OnPropertyChanged("ViewEnabled");
            }
        }

        public bool ShowPhysicalValidationError
        {
            get => _showPhysicalValidationError;
            private set
            {
                if (_showPhysicalValidationError == value) return;
                _showPhysicalValidationError = value;
                OnPropertyChanged("ShowPhysicalValidationError");
            }
        }

        public bool ShowMessage
        {
            get => _showMessage;
            private set
            {
                if (_showMessage == value)
                    return;
                _showMessage = value;
                OnPropertyChanged("ShowMessage");
            }
        }

        public bool LoadingData
        {
            get => _loadingData;
            private set
            {
                if (_loadingData == value) return;
                _loadingData = value;
                OnPropertyChanged("LoadingData");
            }
        }

        public bool ShowDeleteIncidentReportMessage
        {
            get => _showDeleteIncidentReportMessage;
            private set
            {
                if (_showDeleteIncidentReportMessage == value) return;
                _showDeleteIncidentReportMessage = value;
                OnPropertyChanged("ShowDeleteIncidentReportMessage");
            }
        }

        /// <summary>
        /// Ordinal comparison means only an exact text change raises a notification; the
        /// constructor sets it to empty so bindings start from a string and not null.
        /// </summary>
        public string Message
        {
            get => _message; private set
            {
                if (string.Equals(_message, value, StringComparison.Ordinal))
                    return;

                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public int OutstandingCount
        {
            get => _outstandingCount;
            private set
            {
                if (_outstandingCount == value) return;
                _outstandingCount = value;
                OnPropertyChanged("OutstandingCount");
            }
        }

        public int CompletedCount
        {
            get => _completedCount;
            private set
            {
                if (_completedCount == value) return;
                _completedCount = value;
                OnPropertyChanged("CompletedCount");
            }
        }

        public bool ShowOffline
        {
            get => _showOffline;
            private set
            {
                if (_showOffline == value)
                    return;
                _showOffline = value;
                OnPropertyChanged("ShowOffline");
            }
        }


        public IEnumerable<Location> Locations
        {
            get => _locations; private set
            {
                if (Equals(_locations, value))
                    return;

                _locations = value;
                OnPropertyChanged("Locations");
            }
        }

        /// <summary>
        /// The change is raised even with no report selected, but only a non-null choice is written
        /// back. Setting null leaves the report's LocationId untouched, so a report keeps its old
        /// id when the list has no match.
        /// </summary>
        public Location SelectedLocation
        {
            get => _selectedLocation;
            set
            {
                if (Equals(_selectedLocation, value))
                    return;

                _selectedLocation = value;
                OnPropertyChanged("SelectedLocation");

                if (SelectedReport == null || value == null)
                    return;

                SelectedReport.LocationId = value.Id;
            }
        }

        public IEnumerable<Trigger> Triggers
        {
            get => _triggers; private set
            {
                if (Equals(_triggers, value))
                    return;

                _triggers = value;
                OnPropertyChanged("Triggers");
            }
        }

        /// <summary>
        /// Same write-back rule as SelectedLocation: a non-null trigger copies its Id to the
        /// selected report's TriggerId, and null changes nothing on the report.
        /// </summary>
        public Trigger SelectedTrigger
        {
            get => _selectedTrigger;
            set
            {
                if (Equals(_selectedTrigger, value))
                    return;

                _selectedTrigger = value;
                OnPropertyChanged("SelectedTrigger");

                if (SelectedReport == null || value == null)
                    return;

                SelectedReport.TriggerId = value.Id;
            }
        }

        public IEnumerable<Motive> Motives
        {
            get => _motives; private set
            {
                if (Equals(_motives, value))
                    return;

                _motives = value;
                OnPropertyChanged("Motives");
            }
        }

        public Motive SelectedMotive
        {
            get => _selectedMotive;
            set
            {
                if (Equals(_selectedMotive, value))
                    return;

                _selectedMotive = value;
                OnPropertyChanged("SelectedMotive");

                if (SelectedReport == null || value == null)
                    return;

                SelectedReport.MotiveId = value.Id;
            }
        }

        public IEnumerable<Action> Actions
        {
            get => _actions; private set
            {
                if (Equals(_actions, value))
                    return;

                _actions = value;
                OnPropertyChanged("Actions");
            }
        }

        public Action SelectedAction
        {
            get => _selectedAction;
            set
            {
                if (Equals(_selectedAction, value))
                    return;

                _selectedAction = value;
                OnPropertyChanged("SelectedAction");

                if (SelectedReport == null || value == null)
                    return;

                SelectedReport.ActionId = value.Id;
            }
        }

        /// <summary>
        /// Private because the view binds the five filtered properties below. Those are recomputed
        /// on each read, so this setter raises a change for each of them as well as for itself.
        /// </summary>
        private IEnumerable<PhysicalRestraintDropdownItem> PhysicalDropdowns
        {
            get => _physicalDropdowns; set
            {
                if (Equals(_physicalDropdowns, value))
                    return;
                _physicalDropdowns = value;
                OnPropertyChanged("RestraintsUsed");
                OnPropertyChanged("ReasonForRestraints");
                OnPropertyChanged("DeescalationsUsed");
                OnPropertyChanged("ParentInformedVias");
                OnPropertyChanged("TreatmentsGiven");
                OnPropertyChanged("PhysicalDropdowns");
            }
        }

        /// <summary>
        /// Filters on every read, and needs GetOptions to have run first. For example, DropDownId
        /// values 1, 1, 2 and 5 give two items here, one in ReasonForRestraints, one in
        /// TreatmentsGiven and none in the other two views.
        /// </summary>
        public IEnumerable<PhysicalRestraintDropdownItem> RestraintsUsed => PhysicalDropdowns.Where(d => d.DropDownId == 1);

        /// <summary>
        /// The five physical selections write only when the selected report has a PhysicalReport.
        /// SelectReport never sets them, so they keep the last choice when the user switches
        /// reports.
        /// </summary>
        public PhysicalRestraintDropdownItem SelectedRestraintUsed
        {
            get => _selectedRestraintUsed;
            set
            {
                if (Equals(_selectedRestraintUsed, value))
                    return;

                _selectedRestraintUsed = value;
                OnPropertyChanged("SelectedRestraintUsed");

                if (SelectedReport == null || value == null || SelectedReport.PhysicalReport == null)
                    return;

                SelectedReport.PhysicalReport.RestraintUsedId = value.Id;
            }
        }

        public IEnumerable<PhysicalRestraintDropdownItem> ReasonForRestraints => PhysicalDropdowns.Where(d => d.DropDownId == 2);

        public PhysicalRestraintDropdownItem SelectedReasonForRestraint
        {
            get => _selectedReasonForRestraint;
            set
            {
                if (Equals(_selectedReasonForRestraint, value))
                    return;

                _selectedReasonForRestraint = value;
                OnPropertyChanged("SelectedReasonForRestraint");

                if (SelectedReport == null || value == null || SelectedReport.PhysicalReport == null)
                    return;

                SelectedReport.PhysicalReport.ReasonUsedId = value.Id;
            }
        }

        public IEnumerable<PhysicalRestraintDropdownItem> DeescalationsUsed => PhysicalDropdowns.Where(d => d.DropDownId == 3);

        public PhysicalRestraintDropdownItem SelectedDeescalationsUsed
        {
            get => _selectedDeescalationsUsed;
            set
            {
                if (Equals(_selectedDeescalationsUsed, value))
                    return;

                _selectedDeescalationsUsed = value;
                OnPropertyChanged("SelectedDeescalationsUsed");

                if (SelectedReport == null || value == null || SelectedReport.PhysicalReport == null)
                    return;

                SelectedReport.PhysicalReport.DeescelationId = value.Id;
            }
        }

        public IEnumerable<PhysicalRestraintDropdownItem> ParentInformedVias => PhysicalDropdowns.Where(d => d.DropDownId == 4);

        public PhysicalRestraintDropdownItem SelectedParentInformedVias
        {
            get => _selectedParentInformedVias;
            set
            {
                if (Equals(_selectedParentInformedVias, value))
                    return;

                _selectedParentInformedVias = value;
                OnPropertyChanged("SelectedParentInformedVias");

                if (SelectedReport == null || value == null || SelectedReport.PhysicalReport == null)
                    return;

                SelectedReport.PhysicalReport.ParentInformedVia = value.Id;
            }
        }

        public IEnumerable<PhysicalRestraintDropdownItem> TreatmentsGiven => PhysicalDropdowns.Where(d => d.DropDownId == 5);

        public PhysicalRestraintDropdownItem SelectedTreatmentsGiven
        {
            get => _selectedTreatmentsGiven;
            set
            {
                if (Equals(_selectedTreatmentsGiven, value))
                    return;

                _selectedTreatmentsGiven = value;
                OnPropertyChanged("SelectedTreatmentsGiven");

                if (SelectedReport == null || value == null || SelectedReport.PhysicalReport == null)
                    return;

                SelectedReport.PhysicalReport.TreatmentGivenId = value.Id;
            }
        }

        #endregion

        #region Commands

        public ICommand UpdateReportCommand
        {
            get => _updateReportCommand;
            private set
            {
                if (Equals(_updateReportCommand, value)) return;
                _updateReportCommand = value;
                OnPropertyChanged("UpdateReportCommand");
            }
        }

        public ICommand SaveReportCommand
        {
            get => _saveReportCommand;
            private set
            {
                if (Equals(_saveReportCommand, value))
                    return;
                _saveReportCommand = value;
                OnPropertyChanged("SaveReportCommand");
            }
        }

        public ICommand CompleteReportCommand
        {
            get => _completeReportCommand;
            private set
            {
                if (Equals(_completeReportCommand, value)) return;
                _completeReportCommand = value;
                OnPropertyChanged("CompleteReportCommand");
            }
        }

        public ICommand HideMessageCommand
        {
            get => _hideMessageCommand;
            private set
            {
                if (Equals(_hideMessageCommand, value))
                    return;

                _hideMessageCommand = value;
                OnPropertyChanged("HideMessageCommand");
            }
        }

        public ICommand ExecuteDeleteReportCommand
        {
            get => _executeDeleteReportCommand;
            private set
            {
                if (Equals(_executeDeleteReportCommand, value))
                    return;

                _executeDeleteReportCommand = value;
                OnPropertyChanged("ExecuteDeleteReportCommand");
            }
        }

        public ICommand CancelDeleteReportCommand
        {
            get => _cancelDeleteReportCommand;
            private set
            {
                if (Equals(_cancelDeleteReportCommand, value))
                    return;

                _cancelDeleteReportCommand = value;
                OnPropertyChanged("CancelDeleteReportCommand");
            }
        }

        public ICommand ViewIncidentReportOnWebsiteCommand
        {
            get => _viewIncidentReportOnWebsiteCommand;
            private set
            {
                if (Equals(_viewIncidentReportOnWebsiteCommand, value))
                    return;
                _viewIncidentReportOnWebsiteCommand = value;
                OnPropertyChanged("ViewIncidentReportOnWebsiteCommand");
            }
        }


        public ICommand HidePhysicalRestraintValidationCommand
        {
            get => _hidePhysicalRestraintValidationCommand;
            private set
            {
                if (Equals(_hidePhysicalRestraintValidationCommand, value))
                    return;
                _hidePhysicalRestraintValidationCommand = value;
                OnPropertyChanged("HidePhysicalRestraintValidationCommand");
            }
        }

        /// <summary>
        /// Only completed reports have a page to open; their CompletedReportId goes into the path
        /// under a fixed base address.
        /// </summary>
        private void OnViewIncidentReportOnWebsite()
        {
            if (SelectedReport == null)
                return;

            if (SelectedReport.IsCompletedReport == false)
                return;

            var reportId = SelectedReport.CompletedReportId;
            // UseShellExecute true makes the operating system open the address with its default
            // handler; on .NET Core and later Process.Start does not do that by default.
            Process.Start(new ProcessStartInfo(string.Format("{0}/reporting/incidentreport/{1}", "https://incident-portal.example", reportId)) { UseShellExecute = true });
        }

        #endregion

        /// <summary>
        /// Every command is built here once, so the view can bind to the command properties at
        /// once. Report data only arrives after SetupAsync.
        /// </summary>
        public AdminViewModel(IGetIncidentReports reportManager, IGetIncidentDetails incidentDetails, IGetCompletedIncidentReports completedReportsManager, IHttpVerbs verbs)
        {
            _reportManager = reportManager;
            _incidentDetails = incidentDetails;
            _completedReportsManager = completedReportsManager;
            _verbs = verbs;
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            SaveReportCommand = new DelegateCommand.Command(OnSaveReportFireAndForget);
            CompleteReportCommand = new DelegateCommand.Command(OnCompleteReportFireAndForget);
            // When the message is dismissed and both lists are empty, the close message is also
            // sent. This relies on OutstandingReports having been set by GetReportsAsync.
            HideMessageCommand = new DelegateCommand.Command(() =>
            {
                Message = string.Empty;
                ShowMessage = false;
                if (!OutstandingReports.Any() && (CompletedReports == null || !CompletedReports.Any()))
                    SendCloseMessageFireAndForget();
            });
            ExecuteDeleteReportCommand = new DelegateCommand.Command(ExecuteDeleteReportAsync);
            // Clearing the staged report means the next delete must start again from a
            // DeleteReport call.
            CancelDeleteReportCommand = new DelegateCommand.Command(() =>
            {
                ShowDeleteIncidentReportMessage = false;
                _reportViewModelToDelete = null;
            });
            UpdateReportCommand = new DelegateCommand.Command(UpdateReportAsync);
            ViewIncidentReportOnWebsiteCommand = new DelegateCommand.Command(OnViewIncidentReportOnWebsite);
            HidePhysicalRestraintValidationCommand = new DelegateCommand.Command(() =>
            {
                ShowPhysicalValidationError = false;
            });
            Message = string.Empty;
        }

        /// <summary>
        /// Order matters here. Lists are cleared, CompletedCount is reset, options load, then
        /// outstanding and then completed reports load.
        /// </summary>
        public async Task SetupAsync()
        {
            if (IsFreeVersion)
                return;

            // Clearing first means a repeat call shows empty lists while the data reloads.
            if (OutstandingReports != null)
                OutstandingReports = null;

            if (CompletedReports != null)
                CompletedReports = null;

            // Reset before GetReportsAsync, because that method computes ViewEnabled from
            // OutstandingCount + CompletedCount. A stale count would enable the view with no
            // outstanding reports.
            CompletedCount = 0;

            // Options must load first: GetReportsAsync selects the newest report, and SelectReport
            // looks its ids up in Locations, Triggers, Motives and Actions.
            await GetOptions();
            await GetReportsAsync();
            await GetCompletedReportsAsync();
        }

        /// <summary>
        /// Only a true result shows the confirmation; a false result gives no message.
        /// </summary>
        private async void OnSaveReportFireAndForget()
        {
            if (SelectedReport == null)
                return;

            var result = await OnSaveReportAsync(SelectedReport);

            if (result)
            {
                Message = "Your report has been saved for you to come back later and complete it.";
                ShowMessage = true;
            }
        }

        /// <summary>
        /// Shared by the save command, report switching and CloseAsync; returns false without
        /// calling the manager when there is no report. IsBusy wraps the call so SelectReport and
        /// UpdateReportAsync skip their work meanwhile.
        /// </summary>
        private async Task<bool> OnSaveReportAsync(IncidentReportViewModel report)
        {
            if (report == null)
                return false;

            IsBusy = true;
            var result = await _reportManager.SaveIncidentReportAsync(report.GetReport());
            IsBusy = false;
            return result;
        }



        private async void OnCompleteReportFireAndForget()
        {
            await OnCompleteReportAsync();
        }

        /// <summary>
        /// Completes only an outstanding report that has a location; comments are not checked. The
        /// current edits are saved first so the completion covers the latest data, then the report
        /// is completed by its Id.
        /// </summary>
        private async Task OnCompleteReportAsync()
        {
            if (SelectedReport == null)
                return;

            if (SelectedReport.IsCompletedReport)
                return;

            // Reached when the report has no location, for instance when SelectReport found no
            // default location to assign.
            if (SelectedReport.LocationId == Guid.Empty)
            {
                Message = "Not all of the fields have been completed, please make sure a location has been selected. Comments are optional.";
                ShowMessage = true;
                return;
            }

            IsBusy = true;
            // Saves before completing; the result of this save is not checked.
            await _reportManager.SaveIncidentReportAsync(SelectedReport.GetReport());
            var result = await _reportManager.CompleteIncidentReport(SelectedReport.GetReport().Id);
            IsBusy = false;

            if (result)
            {
                Message = "Your report has been completed. The report will be sent to the Brarivan Lights server on the next sync; where you may view the report";
                ShowMessage = true;
                // Both composite view models receive a value of 0 from this view model once the
                // completion succeeds.
                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    To = typeof(IExtendedCompositeViewModel),
                    From = typeof(IAdminViewModel),
                    Value = 0
                });

                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    To = typeof(IPrimaryCompositeViewModel),
                    From = typeof(IAdminViewModel),
                    Value = 0
                });
            }

            // Runs whatever the result. Clearing the selection and reloading both lists moves a
            // completed report out of the outstanding list and reselects the newest outstanding
            // one.
            SelectedReport = null;
            await GetReportsAsync();
            await GetCompletedReportsAsync();
        }

        /// <summary>
        /// Works in two passes over the incomplete reports. The first deletes reports whose pupil
        /// no longer exists. The second builds view models newest first and deletes any report that
        /// yields no event log.
        /// </summary>
        private async Task GetReportsAsync()
        {
            var allReports = await _reportManager.GetIncidentReportsAsync();
            // Only incomplete reports are listed here; completed ones come from
            // GetCompletedReportsAsync.
            var outstandingReports = allReports.Where(r => r.IsComplete == false).ToList();

            var hasReportsDeleted = false;

            foreach (var outstanding in outstandingReports)
            {
                if (await _reportManager.PupilExists(outstanding) == false)
                {
                    await _reportManager.DeleteReportAsync(outstanding.Id);
                    // Flagging the model lets the second pass skip it without building a separate
                    // list.
                    outstanding.IsDeleted = true;

                    if (!hasReportsDeleted)
                        hasReportsDeleted = true;
                }
            }

            var outstandingViewModels = new List<IncidentReportViewModel>();

            // Newest first, so the First() selected below is the most recent incident. For
            // example, incidents at 09:00, 11:30 and 10:15 come out as 11:30, 10:15, 09:00.
            foreach (var outstanding in outstandingReports.Where(o => o.IsDeleted == false).OrderByDescending(o => o.DateOfIncident))
            {
                // A report for which no event log can be generated is deleted rather than shown.
                var eventLogReport = await _reportManager.GenerateEventLog(outstanding);
                if (eventLogReport == null)
                {
                    await _reportManager.DeleteReportAsync(outstanding.Id);

                    if (!hasReportsDeleted)
                        hasReportsDeleted = true;
                }
                else
                {
                    // DeleteReport is passed in as the callback, so each item's delete action goes
                    // through the confirmation flow in this class.
                    var viewModel = new IncidentReportViewModel(outstanding, _incidentDetails, DeleteReport)
                    {
                        EventLogReport = eventLogReport
                    };

                    outstandingViewModels.Add(viewModel);
                }
            }

            // One message covers any number of deletions from either pass.
            if (hasReportsDeleted)
            {
                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    From = typeof(IAdminViewModel),
                    To = typeof(IExtendedCompositeViewModel),
                    Value = 0
                });
            }

            OutstandingReports = outstandingViewModels;

            // Selecting the first report triggers SelectReport, which saves whatever outstanding
            // report was selected before.
            if (OutstandingReports.Any())
                SelectedReport = OutstandingReports.First();

            OutstandingCount = OutstandingReports.Count();

            // While a message is showing, the view is enabled even when both counts are 0.
            // Otherwise it is enabled only when either count is positive: 0 outstanding and 2
            // completed gives true.
            if (ShowMessage)
                ViewEnabled = true;
            else
                ViewEnabled = OutstandingCount + CompletedCount > 0;
        }

        /// <summary>
        /// Does not delete anything. It stages the report and shows the confirmation, leaving the
        /// real delete to ExecuteDeleteReportAsync.
        /// </summary>
        private void DeleteReport(IncidentReportViewModel reportViewModel)
        {
            if (reportViewModel == null)
                return;
            _reportViewModelToDelete = reportViewModel;
            ShowDeleteIncidentReportMessage = true;
        }

        /// <summary>
        /// Deletes by ReportId, then reloads only the outstanding list; the completed list is left
        /// as it is.
        /// </summary>
        private async void ExecuteDeleteReportAsync()
        {
            IsBusy = true;
            await _reportManager.DeleteReportAsync(_reportViewModelToDelete.ReportId);
            IsBusy = false;

            ShowDeleteIncidentReportMessage = false;
            SelectedReport = null;
            await GetReportsAsync();
            await _sendMessage.SendAsync(new ViewModelMessage<int>
            {
                From = typeof(IAdminViewModel),
                To = typeof(IExtendedCompositeViewModel),
                Value = 0
            });
        }

        /// <summary>
        /// Saves the report being left if it is outstanding, loads details for an outstanding new
        /// report, then syncs the four main dropdown selections from the new report's ids. Because
        /// SelectedReport already holds the new report, each selection setter writes back onto it.
        /// </summary>
        private async void SelectReport(IncidentReportViewModel selectedReport, IncidentReportViewModel previousSelectedReport)
        {
            if (previousSelectedReport != null)
            {
                // Leaving an outstanding report saves it, so edits persist without an explicit
                // save; completed reports are not saved locally here.
                if (previousSelectedReport.IsCompletedReport == false)
                    await OnSaveReportAsync(previousSelectedReport);

                previousSelectedReport.IsSelected = false;
            }

            if (selectedReport == null)
                return;

            // If a save or load is still running, the new report becomes SelectedReport, but its
            // details and dropdowns are not refreshed and it is not marked selected.
            if (IsBusy)
                return;

            // Completed reports were filled from remote data in GetCompletedReportsAsync, so only
            // outstanding ones load details here.
            if (!selectedReport.IsCompletedReport)
            {
                IsBusy = true;
                await selectedReport.GetReportDetailsAsync();

                IsBusy = false;
            }

            // Set to null first so the next assignment always raises a change, even if it is the
            // same Location object as before.
            SelectedLocation = null;

            if (selectedReport.LocationId != Guid.Empty)
            {
                SelectedLocation = Locations.FirstOrDefault(l => l.Id == selectedReport.LocationId);
            }
            else
            {
                // With no stored location, a location found by its exact name becomes the default.
                // The SelectedLocation setter then writes that default's Id into the report.
                var classroom = Locations.FirstOrDefault(l => l.Name == "Classroom (in lesson)");
                if (classroom != null)
                    SelectedLocation = classroom;
                else
                    SelectedLocation = null;
            }

            // Trigger, motive and action share one rule: a stored id selects the matching option,
            // and an empty or unmatched id clears the selection. No default is applied, and
            // clearing leaves the report's id as it was.
            if (selectedReport.TriggerId != Guid.Empty)
            {
                SelectedTrigger = Triggers.FirstOrDefault(l => l.Id == selectedReport.TriggerId);
            }
            else
            {
                SelectedTrigger = null;
            }

            if (selectedReport.MotiveId != Guid.Empty)
            {
                SelectedMotive = Motives.FirstOrDefault(l => l.Id == selectedReport.MotiveId);
            }
            else
            {
                SelectedMotive = null;
            }

            if (selectedReport.ActionId != Guid.Empty)
            {
                SelectedAction = Actions.FirstOrDefault(l => l.Id == selectedReport.ActionId);
            }
            else
            {
                SelectedAction = null;
            }

            // Marked selected last, after the details and dropdowns are in place.
            selectedReport.IsSelected = true;
        }

        /// <summary>
        /// Saves the selected report on close; with none selected, OnSaveReportAsync returns false
        /// without calling the manager.
        /// </summary>
        public async Task CloseAsync()
        {
            await OnSaveReportAsync(SelectedReport);
        }

        /// <summary>
        /// Sends a value of 1 to the extended composite view model, unlike the 0 sent after
        /// completions, updates and deletions.
        /// </summary>
        private async void SendCloseMessageFireAndForget()
        {
            await _sendMessage.SendAsync(new ViewModelMessage<int>
            {
                From = typeof(IAdminViewModel),
                To = typeof(IExtendedCompositeViewModel),
                Value = 1
            });
        }

        /// <summary>
        /// Fetches the five lists one after another and assigns them only after all have arrived,
        /// so this call never leaves a partial set in the view.
        /// </summary>
        private async Task GetOptions()
        {
            var locations = await _reportManager.GetLocationsAsync();
            var triggers = await _reportManager.GetTriggersAsync();
            var motives = await _reportManager.GetMotivesAsync();
            var actions = await _reportManager.GetActionsAsync();
            var physicalDropdowns = await _reportManager.GetPhysicalDropdownsAsync();
            Locations = locations;
            Triggers = triggers;
            Motives = motives;
            Actions = actions;
            PhysicalDropdowns = physicalDropdowns;
        }

        /// <summary>
        /// Builds view models for completed reports from the remote data, skipping any whose
        /// incident time or colour cannot be parsed, and then updates the selection, count and
        /// ViewEnabled.
        /// </summary>
        private async Task GetCompletedReportsAsync()
        {
            LoadingData = true;

            // LoadingData covers only the remote fetch; the view models below are built after it
            // is cleared.
            var reports = await _completedReportsManager.GetCompletedIncidentReportsAsync(_verbs);

            LoadingData = false;

            // A null result is treated as offline: ShowOffline is raised and the existing
            // completed list and count are kept.
            if (reports == null)
            {
                ShowOffline = true;
                return;
            }
            ShowOffline = false;

            // An empty result also returns early and leaves CompletedReports, CompletedCount and
            // ViewEnabled unchanged; after SetupAsync that means a null list and a count of 0.
            if (!reports.Any())
                return;

            if (CompletedReports != null)
                CompletedReports = null;

            var incidentReportViewModels = new List<IncidentReportViewModel>();

            foreach (var report in reports)
            {
                // A bare IncidentReport carries the completed id, date and setting ids, so the
                // item view model is built with the same constructor as for outstanding reports.
                var generalIncidentReport = new IncidentReport();
                generalIncidentReport.CompletedId = report.Id;
                generalIncidentReport.DateOfIncident = report.DateOfIncident;
                generalIncidentReport.Location = report.Settings.LocationId;
                generalIncidentReport.PossibleMotive = report.Settings.MotiveId;
                generalIncidentReport.Trigger = report.Settings.TriggerId;
                generalIncidentReport.ActionTaken = report.Settings.ActionId;

                var incidentReportViewModel = new IncidentReportViewModel(generalIncidentReport, _incidentDetails, DeleteReport);

                DateTime time;

                // Reports whose incident time cannot be parsed are skipped entirely, so
                // CompletedCount can be lower than the number of reports returned.
                if (report == null || report.Incident == null || !DateTime.TryParse(report.Incident.Time, out time))
                    continue;

                incidentReportViewModel.IsCompletedReport = true;
                incidentReportViewModel.Name = report.Incident.Name;
                incidentReportViewModel.TeacherName = report.Teacher.Name;
                incidentReportViewModel.CompleteReportId = report.Id;
                // Times use the 24-hour clock and dates put the day first; 9:05 PM becomes 21:05.
                incidentReportViewModel.TimeOfIncident = time.ToString("HH:mm");
                incidentReportViewModel.DateOfIncident = time.ToString("dd/MM/yyyy");

                incidentReportViewModel.Incident = new EventDetails
                {
                    Time = generalIncidentReport.DateOfIncident,
                    TimeOfEvent = time.ToString("HH:mm"),
                    BehaviourName = report.Incident.Name,
                    CategoryName = report.Incident.CategoryName
                };

                uint colour;

                // The first character of the colour text is dropped and FF is put in front, then
                // the result is read as hex. A six-digit value such as #3A7BD5 becomes 0xFF3A7BD5,
                // with FF in the top byte. Text that does not parse skips the report, as an
                // unparsable time does.
                if (uint.TryParse("FF" + report.Incident.Colour.Remove(0, 1), NumberStyles.HexNumber,
                        NumberFormatInfo.CurrentInfo,
                        out colour) == false)
                    continue;

                // The event log date is converted to local time and formatted with the current
                // culture's short date and short time patterns, joined by a space.
                incidentReportViewModel.EventLogReport = new EventLogReport
                {
                    Colour = colour,
                    StudentName = report.Name,
                    BehaviourName = report.Incident.Name,
                    Date = report.DateOfIncident.ToLocalTime().ToShortDateString() + " " +
                           report.DateOfIncident.ToLocalTime().ToShortTimeString()
                };

                // Comments arrive as one JSON value and are split into the seven comment fields.
                var comments = _reportManager.GetCommentsFromJson(report.Comments);

                incidentReportViewModel.LocationComment = comments.LocationComment;
                incidentReportViewModel.MotiveComment = comments.MotiveComment;
                incidentReportViewModel.ActionComment = comments.ActionComment;
                incidentReportViewModel.TriggerComment = comments.TriggerComment;
                incidentReportViewModel.GeneralComment = comments.GeneralComment;
                incidentReportViewModel.IncidentComment = comments.IncidentComment;
                incidentReportViewModel.LeadUpComment = comments.LeadUpComment;
                incidentReportViewModel.InvolvedStudents = report.OthersInvolved;
                incidentReportViewModel.LocationId = report.Settings.LocationId;
                incidentReportViewModel.MotiveId = report.Settings.MotiveId;
                incidentReportViewModel.TriggerId = report.Settings.TriggerId;
                incidentReportViewModel.ActionId = report.Settings.ActionId;

                // Lead-up events with unparsable times are dropped one by one; a null LeadUp
                // leaves the item's LeadUp as the constructor built it.
                if (report.LeadUp != null)
                {

                    var details = new List<EventDetails>();

                    foreach (var leadUp in report.LeadUp)
                    {
                        DateTime leadUpTime;
                        if (DateTime.TryParse(leadUp.Time, out leadUpTime))
                        {
                            details.Add(new EventDetails
                            {
                                BehaviourName = leadUp.Name,
                                CategoryName = leadUp.CategoryName,
                                TimeOfEvent = leadUpTime.ToString("HH:mm")
                            });
                        }

                    }

                    incidentReportViewModel.LeadUp = details;
                }

                incidentReportViewModels.Add(incidentReportViewModel);
            }

            CompletedReports = incidentReportViewModels;

            // A completed report is selected automatically only when there are no outstanding
            // reports, so a selection made by GetReportsAsync is kept.
            if (!OutstandingReports.Any() && CompletedReports.Any())
                SelectedReport = CompletedReports.First();

            CompletedCount = CompletedReports.Count();

            // Unlike GetReportsAsync, this ignores ShowMessage.
            ViewEnabled = OutstandingCount + CompletedCount > 0;
        }

        /// <summary>
        /// Edits reach the server only for completed reports; outstanding ones go through save and
        /// complete instead.
        /// </summary>
        private async void UpdateReportAsync()
        {
            if (IsBusy) return;
            if (SelectedReport == null || SelectedReport.IsCompletedReport == false) return;

            // When restraint was used, all four core dropdown ids and a non-blank Length are
            // required. A pupil injury also needs a treatment and a description, and staff injury,
            // risk-assessment changes and property damage each need their text. Every check runs
            // into one flag, so PupilInjured with a treatment chosen but a blank description still
            // fails and nothing is sent.
            if (SelectedReport.PhysicalRestraintUsed)
            {
                var isValid = true;
                var physicalReport = SelectedReport.PhysicalReport;
                if (physicalReport.DeescelationId == Guid.Empty || physicalReport.ParentInformedVia == Guid.Empty ||
                    physicalReport.ReasonUsedId == Guid.Empty || physicalReport.RestraintUsedId == Guid.Empty)
                {
                    isValid = false;
                }

                if (physicalReport.PupilInjured)
                {
                    if (physicalReport.TreatmentGivenId == Guid.Empty ||
                        string.IsNullOrWhiteSpace(physicalReport.PupilInjuryDescription))
                    {
                        isValid = false;
                    }
                }

                if (physicalReport.StaffInjured && string.IsNullOrWhiteSpace(physicalReport.StaffInjuryDescription))
                    isValid = false;

                if (physicalReport.ChangesMadeToRiskAssessment &&
                    string.IsNullOrWhiteSpace(physicalReport.RiskAssessmentInformed))
                    isValid = false;

                if (physicalReport.PropertyDamaged &&
                    string.IsNullOrWhiteSpace(physicalReport.PropertyDamageDescription))
                    isValid = false;

                if (string.IsNullOrWhiteSpace(physicalReport.Length)) isValid = false;

                if (!isValid)
                {
                    ShowPhysicalValidationError = true;
                    return;
                }
            }

            // The update reuses the merged report from GetReport but addresses it by
            // CompleteReportId, the remote id set in GetCompletedReportsAsync.
            var report = SelectedReport.GetReport();

            IsBusy = true;
            var result = await _reportManager.UpdateCompletedIncidentReportAsync(_verbs,
                new UpdateIncidentReport
                {
                    Id = SelectedReport.CompleteReportId,
                    Comments = report.Comment,
                    ActionId = report.ActionTaken,
                    LocationId = report.Location,
                    MotiveId = report.PossibleMotive,
                    TriggerId = report.Trigger,
                    OthersInvolved = report.OthersInvolved,
                    PhysicalRestraintUsed = report.PhysicalRestraintUsed,
                    PhysicalReports = report.PhysicalReports
                });
            IsBusy = false;

            // On success the report leaves the completed list. The list is rebuilt as a new array
            // so the reference check in the setter raises a change; 3 completed reports become 2,
            // and the first remaining one is selected.
            if (result)
            {
                // The selection is cleared before removal so the removed item is not left
                // selected; SelectReport does not save it because it is a completed report.
                var currentEditReport = SelectedReport;
                SelectedReport = null;
                var completedReports = CompletedReports.ToList();
                completedReports.Remove(currentEditReport);
                CompletedReports = completedReports.ToArray();
                CompletedCount = CompletedReports.Count();

                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    To = typeof(IExtendedCompositeViewModel),
                    From = typeof(IAdminViewModel),
                    Value = 0
                });

                ShowMessage = true;
                Message = "The report has been completed.";

                if (CompletedReports.Any())
                    SelectedReport = CompletedReports.First();
            }
            else
            {
                // On failure the report stays selected with its edits in place.
                ShowMessage = true;
                Message = "There was a problem completing this report.";
            }

        }
    }
}
