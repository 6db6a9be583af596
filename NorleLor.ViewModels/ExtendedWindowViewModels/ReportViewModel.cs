/*
 * Drives a report screen for one class or for selected pupils over a date range. Changing the date
 * range or the whole-class flag sends a tuple with a code, From, To and the flag to
 * IClassViewModel. A message from IStudentViewModel carrying the pupils and class triggers a
 * reload. GetReportAsync queries the pie, bar, spline and event-log services, counts events per
 * category and builds the logged-event items. The _isReporting flag is set when a report message
 * goes out and cleared by ClearReports, and it gates every reload. Printing passes the charts and
 * an injected document generator to the print service, which writes the XPS file through
 * SaveXpsDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Input;
using BarGraphs.Models;
using DelegateCommand;
using PieArc.Models;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.Printing.Interfaces;
using NorleLor.Logic.Reporting.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// Reports over a date range for the class selected in the class list, or for pupils of it: the pie, bar and spline charts,
    /// the logged events and the count of each behaviour category; printed to PDF, and a star certificate asked of the main window.
    /// The class list is told the date range and whether the whole class is reported; it hands the class to the pupils,
    /// which send the class with the pupils selected (a Tuple of IEnumerable of StudentItemViewModel and Class) to this report;
    /// from the report's first message to the class list until the reports are cleared, the report follows them.
    /// </summary>
    public class ReportViewModel : BaseViewModel, IReportViewModel, IMessageSubscriber
    {
        #region Fields
        private readonly IPieReport _pieReport;
        private readonly IChartReport _chartReport;
        private readonly ISplineReport _splineReport;
        private readonly IEventLog _eventLog;
        private readonly IGetBehaviourCategories _behaviourManager;
        private readonly IGetImage _getImage;
        private readonly ICreatePrintReport _printReport;
        private readonly ISend _sendMessage;
        /// <summary>
        /// Null until XpsReportGenerator is called; while it is null, OnPrintReport does nothing.
        /// </summary>
        private Func<string, string, DateTime, DateTime, IEnumerable<PieArcItem>, IEnumerable<IEnumerable<DuplexBarItem>>, FixedDocument> _reportGenerator;
        /// <summary>
        /// The last pupil list received. It is ignored while WholeClass is true, because
        /// GetReportPupils then returns an empty set.
        /// </summary>
        private IEnumerable<StudentItemViewModel> _pupils;
        private Class _selectedClass;
        private string _pupilName;
        private DateTime _from;
        private DateTime _to;
        /// <summary>
        /// Starts true, so before any choice GetReportPupils is empty and reports cover the whole
        /// class.
        /// </summary>
        private bool _wholeClass = true;
        /// <summary>
        /// Set by SendReportMessage and cleared by ClearReports. GetReportAsync returns at once
        /// while it is false, so a pupil message arriving after the reports are cleared does not
        /// refill them.
        /// </summary>
        private bool _isReporting;
        private IEnumerable<StandardComboBoxViewModel> _dateRanges;
        private StandardComboBoxViewModel _selectedDateRange;
        private IEnumerable<ReportBehaviourCategoryItemViewModel> _categories;
        private IEnumerable<PieArcItem> _pieItems;
        private IEnumerable<DuplexBarItemGroup> _barItems;
        private IEnumerable<Tuple<string, string, double>> _splineItems;
        private IEnumerable<LoggedEventItemViewModel> _loggedEvents;
        private ICommand _selectCategoryCommand;
        private ICommand _studentCellDoubleClickedCommand;
        private ICommand _printReportCommand;
        private ICommand _printCertificateCommand;
        #endregion

        #region Properties
        public Class SelectedClass
        {
            get
            {
                return _selectedClass;
            }
            private set
            {
                if (Equals(_selectedClass, value))
                    return;

                _selectedClass = value;
                OnPropertyChanged("SelectedClass");
            }
        }

        /// <summary>
        /// The names of the pupils reported; empty for the whole class.
        /// </summary>
        public string PupilName
        {
            get
            {
                return _pupilName;
            }
            private set
            {
                if (string.Equals(_pupilName, value, StringComparison.Ordinal))
                    return;

                _pupilName = value;
                OnPropertyChanged("PupilName");
            }
        }

        public DateTime From
        {
            get
            {
                return _from;
            }
            private set
            {
                if (_from == value)
                    return;

                _from = value;
                OnPropertyChanged("From");
            }
        }

        public DateTime To
        {
            get
            {
                return _to;
            }
            private set
            {
                if (_to == value)
                    return;

                _to = value;
                OnPropertyChanged("To");
            }
        }

        /// <summary>
        /// Whether the whole class is reported rather than the pupils chosen; the class list is told.
        /// </summary>
        public bool WholeClass
        {
            get
            {
                return _wholeClass;
            }
            set
            {
                if (_wholeClass == value)
                    return;

                _wholeClass = value;
                OnPropertyChanged("WholeClass");
                // SendReportMessage sets _isReporting first, so the reload that follows runs
                // whenever a class is already selected, using the pupils already held.
                SendReportMessage(2);
                GetReportFireAndForget();
            }
        }

        public IEnumerable<StandardComboBoxViewModel> DateRanges
        {
            get
            {
                return _dateRanges;
            }
            private set
            {
                if (Equals(_dateRanges, value))
                    return;

                _dateRanges = value;
                OnPropertyChanged("DateRanges");
            }
        }

        /// <summary>
        /// The date range reported (today, this week, this month, this year); the class list is told.
        /// </summary>
        public StandardComboBoxViewModel SelectedDateRange
        {
            get
            {
                return _selectedDateRange;
            }
            set
            {
                // A null value is ignored, so clearing the combo box selection keeps the previous
                // range and dates.
                if (Equals(_selectedDateRange, value) || value == null)
                    return;

                _selectedDateRange = value;
                OnPropertyChanged("SelectedDateRange");
                // From and To are recomputed before the message, so it carries the new range. No
                // reload starts here; GetReportAsync runs only when a pupil message arrives,
                // WholeClass changes or a category is picked.
                SetDateRange();
                SendReportMessage(0);
            }
        }

        public IEnumerable<ReportBehaviourCategoryItemViewModel> Categories
        {
            get
            {
                return _categories;
            }
            private set
            {
                if (Equals(_categories, value))
                    return;

                _categories = value;
                OnPropertyChanged("Categories");
            }
        }

        public IEnumerable<PieArcItem> PieItems
        {
            get
            {
                return _pieItems;
            }
            private set
            {
                if (Equals(_pieItems, value))
                    return;

                _pieItems = value;
                OnPropertyChanged("PieItems");
            }
        }

        public IEnumerable<DuplexBarItemGroup> BarItems
        {
            get
            {
                return _barItems;
            }
            private set
            {
                if (Equals(_barItems, value))
                    return;

                _barItems = value;
                OnPropertyChanged("BarItems");
            }
        }

        public IEnumerable<Tuple<string, string, double>> SplineItems
        {
            get
            {
                return _splineItems;
            }
            private set
            {
                if (Equals(_splineItems, value))
                    return;

                _splineItems = value;
                OnPropertyChanged("SplineItems");
            }
        }

        public IEnumerable<LoggedEventItemViewModel> LoggedEvents
        {
            get
            {
                return _loggedEvents;
            }
            private set
            {
                if (Equals(_loggedEvents, value))
                    return;

                _loggedEvents = value;
                OnPropertyChanged("LoggedEvents");
            }
        }
        #endregion

        #region Constructor
        public ReportViewModel(IPieReport pieReport, IChartReport chartReport, ISplineReport splineReport, IEventLog eventLog,
            IGetBehaviourCategories behaviourManager, IGetImage getImage, ICreatePrintReport printReport)
        {
            _pieReport = pieReport;
            _chartReport = chartReport;
            _splineReport = splineReport;
            _eventLog = eventLog;
            _behaviourManager = behaviourManager;
            _getImage = getImage;
            _printReport = printReport;
            // Subscribes under IReportViewModel, the type this view model names as From in its own
            // messages.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IReportViewModel));

            // Each Value is the case number that SetDateRange switches on.
            DateRanges = new List<StandardComboBoxViewModel>
            {
                new StandardComboBoxViewModel { Text = "Today", Value = 0 },
                new StandardComboBoxViewModel { Text = "This week", Value = 1 },
                new StandardComboBoxViewModel { Text = "This month", Value = 2 },
                new StandardComboBoxViewModel { Text = "This year", Value = 3 }
            };

            SelectCategoryCommand = new Command(OnSelectCategory);
            StudentCellDoubleClickedCommand = new Command(OnStudentCellDoubleClickedFireAndForget);
            PrintReportCommand = new Command(OnPrintReport);
            PrintCertificateCommand = new Command(OnPrintCertificate);
        }
        #endregion

        #region Command Properties
        /// <summary>
        /// Reports one behaviour category, or all again; the parameter is the category's item.
        /// </summary>
        public ICommand SelectCategoryCommand
        {
            get
            {
                return _selectCategoryCommand;
            }
            private set
            {
                if (Equals(_selectCategoryCommand, value))
                    return;

                _selectCategoryCommand = value;
                OnPropertyChanged("SelectCategoryCommand");
            }
        }

        public ICommand StudentCellDoubleClickedCommand
        {
            get
            {
                return _studentCellDoubleClickedCommand;
            }
            private set
            {
                if (Equals(_studentCellDoubleClickedCommand, value))
                    return;

                _studentCellDoubleClickedCommand = value;
                OnPropertyChanged("StudentCellDoubleClickedCommand");
            }
        }

        public ICommand PrintReportCommand
        {
            get
            {
                return _printReportCommand;
            }
            private set
            {
                if (Equals(_printReportCommand, value))
                    return;

                _printReportCommand = value;
                OnPropertyChanged("PrintReportCommand");
            }
        }

        /// <summary>
        /// Asks the main window for the star certificate of the one pupil reported; the parameter is true for the star of the day, false for the week.
        /// </summary>
        public ICommand PrintCertificateCommand
        {
            get
            {
                return _printCertificateCommand;
            }
            private set
            {
                if (Equals(_printCertificateCommand, value))
                    return;

                _printCertificateCommand = value;
                OnPropertyChanged("PrintCertificateCommand");
            }
        }
        #endregion

        #region Command Methods
        private void OnSelectCategory(object category)
        {
            var typedCategory = category as ReportBehaviourCategoryItemViewModel;
            if (typedCategory == null)
                return;

            // The new state is captured before every item is cleared. Clicking the selected
            // category therefore deselects all, and the report covers every category again.
            // Clicking another category leaves it as the only one selected.
            var isSelected = !typedCategory.IsSelected;
            foreach (var item in Categories)
                item.IsSelected = false;
            typedCategory.IsSelected = isSelected;

            GetReportFireAndForget();
        }

        private async void OnStudentCellDoubleClickedFireAndForget()
        {
            // Sends code 1 with the current range and flag. The command does not wait for the send
            // to finish.
            await _sendMessage.SendAsync(new ViewModelMessage<Tuple<int, DateTime, DateTime, bool>>
            {
                To = typeof(IClassViewModel),
                Value = new Tuple<int, DateTime, DateTime, bool>(1, From, To, WholeClass),
                From = typeof(IReportViewModel)
            });
        }

        private void OnPrintReport()
        {
            // The IsBusy check stops a second print starting while one is running. A class and a
            // generator are both needed to build the document.
            if (IsBusy || SelectedClass == null || _reportGenerator == null)
                return;

            IsBusy = true;
            // The call is synchronous, so IsBusy is reset only after it returns. SaveXpsDocument
            // is the callback that turns the generated FixedDocument into a file path.
            _printReport.CreateReport(SelectedClass.Name, PupilName, From, To, PieItems, BarItems, _reportGenerator, SaveXpsDocument);
            IsBusy = false;
        }

        private void OnPrintCertificate(object isDay)
        {
            // Whole-class mode gives no pupils, and so does having several pupils selected; in
            // those cases no certificate message is sent.
            var pupils = GetReportPupils();
            if (SelectedClass == null || pupils.Count() != 1)
                return;

            // The parse ignores case, so "True" or "true" gives the day certificate. A null or any
            // other parameter gives false, which means the week certificate.
            bool.TryParse(isDay?.ToString(), out var typedIsDay);
            var pupil = pupils.Single();

            // The date sent is To, written as the day number, the full month name and a four-digit
            // year in the current culture.
            _sendMessage.Send(new ViewModelMessage<Tuple<bool, string, string, string>>
            {
                To = typeof(IPrimaryCompositeViewModel),
                Value = new Tuple<bool, string, string, string>(typedIsDay, $"{pupil.FirstName} {pupil.LastName}", SelectedClass.Name, To.ToString("d MMMM yyyy")),
                From = typeof(IReportViewModel)
            });
        }
        #endregion

        #region Setup
        /// <summary>
        /// Reports the whole class today.
        /// </summary>
        public void GetDefaultClassReport()
        {
            // Sets the backing fields directly, which skips the setters' side effects: the
            // WholeClass setter would send code 2 and reload. This way a single code 0 message is
            // sent.
            _wholeClass = true;
            OnPropertyChanged("WholeClass");
            _selectedDateRange = DateRanges.First();
            OnPropertyChanged("SelectedDateRange");
            SetDateRange();

            SendReportMessage(0);
        }

        public void ClearReports(bool clearLoggedEvents = true)
        {
            // Categories are kept, so their selection and totals survive. Until a new report
            // message goes out, pupil messages cannot refill the charts.
            _isReporting = false;
            PieItems = null;
            BarItems = null;
            SplineItems = null;

            // Passing false keeps the event list on screen while the charts are emptied.
            if (clearLoggedEvents)
                LoggedEvents = null;
        }

        /// <summary>
        /// Takes the generator of the report's document from the program, which prints the report with it.
        /// </summary>
        public void XpsReportGenerator(Func<string, string, DateTime, DateTime, IEnumerable<PieArcItem>, IEnumerable<IEnumerable<DuplexBarItem>>, FixedDocument> reportGenerator)
        {
            _reportGenerator = reportGenerator;
        }

        private void SetDateRange()
        {
            // To is always today; each case only moves From back.
            var today = DateTime.Today;
            To = today;

            // A Value outside 0 to 3 leaves From unchanged.
            switch (SelectedDateRange.Value)
            {
                case 0:
                    From = today;
                    break;
                case 1:
                    // Weeks start on Monday. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives
                    // the days since Monday. Wednesday (3) gives 2 days back, Monday (1) gives 0,
                    // and Sunday (0) gives 6.
                    From = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                    break;
                case 2:
                    From = new DateTime(today.Year, today.Month, 1);
                    break;
                case 3:
                    From = new DateTime(today.Year, 1, 1);
                    break;
            }
        }

        private void SendReportMessage(int code)
        {
            // Set before sending, so a reply handled during Send already passes the gate in
            // GetReportAsync.
            _isReporting = true;
            _sendMessage.Send(new ViewModelMessage<Tuple<int, DateTime, DateTime, bool>>
            {
                To = typeof(IClassViewModel),
                Value = new Tuple<int, DateTime, DateTime, bool>(code, From, To, WholeClass),
                From = typeof(IReportViewModel)
            });
        }

        private IEnumerable<Student> GetReportPupils()
        {
            // An empty result means whole class: GetReportAsync then uses the class-level
            // overloads, and OnPrintCertificate refuses.
            if (WholeClass || _pupils == null)
                return new Student[0];

            return _pupils.Select(p => p.Student).ToList();
        }
        #endregion

        #region Async Methods
        /// <summary>
        /// Callers cannot await this method. An exception from GetReportAsync goes to the
        /// synchronization context, not to the caller.
        /// </summary>
        private async void GetReportFireAndForget()
        {
            await GetReportAsync();
        }

        private async Task GetReportAsync()
        {
            if (SelectedClass == null || !_isReporting)
                return;

            IsBusy = true;

            // Categories are loaded once and reused by every later report. Their IsSelected and
            // TotalCount are kept on these items, sorted by Order.
            if (Categories == null)
            {
                var categories = await _behaviourManager.GetCategoriesAsync();
                Categories = categories.OrderBy(c => c.Order).Select(c => new ReportBehaviourCategoryItemViewModel
                {
                    Id = c.Id,
                    Colour = c.Colour,
                    IsPositive = c.IsPositive,
                    Order = c.Order
                }).ToList();
            }

            var selectedCategory = Categories.FirstOrDefault(c => c.IsSelected);
            // With nothing selected, Guid.Empty is passed together with singleCategory set to
            // false, which asks for all categories.
            var categoryId = selectedCategory?.Id ?? Guid.Empty;
            var singleCategory = selectedCategory != null;
            var studentIds = GetReportPupils().Select(p => p.Id).ToList();

            // Selected pupils are reported by their ids. Otherwise the pie and bar charts use the
            // overloads that take the whole class.
            if (studentIds.Any())
            {
                PieItems = await _pieReport.GetPieReport(From, To, studentIds, categoryId, singleCategory);
                BarItems = await _chartReport.GetBarChart(From, To, studentIds, categoryId, singleCategory);
            }
            else
            {
                PieItems = await _pieReport.GetPieReport(From, To, SelectedClass, categoryId, singleCategory);
                BarItems = await _chartReport.GetBarChart(From, To, SelectedClass, categoryId, singleCategory);
            }

            // The spline query always gets both the class and the pupil ids, which may be empty.
            SplineItems = await _splineReport.GenerateSplineChartData(From, To, SelectedClass, studentIds, true, categoryId, singleCategory);

            // Events are read for the class and range, narrowed to the pupil ids when there are
            // any.
            var eventLogs = await _eventLog.GetEventLogAsync(From, To, SelectedClass.Id, studentIds);

            // Totals count every event regardless of the category selected, so the other
            // categories still show their counts while one is filtered.
            foreach (var category in Categories)
                category.TotalCount = eventLogs.Count(e => e.CategoryId == category.Id);

            var loggedEvents = new List<LoggedEventItemViewModel>();
            // Only the event list is filtered to the selected category. For example, 5 events with
            // 2 in the chosen category give 2 rows, while the totals still add up to 5.
            foreach (var eventLog in eventLogs.Where(e => !singleCategory || e.CategoryId == categoryId))
            {
                var loggedEvent = new LoggedEventItemViewModel { EventLogReport = eventLog };
                // An image is loaded only for events with an icon name; the others keep no image.
                if (!string.IsNullOrWhiteSpace(eventLog.IconName))
                    SetIcon(loggedEvent);

                loggedEvents.Add(loggedEvent);
            }

            LoggedEvents = loggedEvents;
            IsBusy = false;
        }

        /// <summary>
        /// Loads the icon of the logged behaviour (a WPF image, so apart from the report's figures).
        /// </summary>
        private void SetIcon(LoggedEventItemViewModel loggedEvent)
        {
            loggedEvent.Image = _getImage.GetBehaviourIcon(loggedEvent.EventLogReport.IconName);
        }
        #endregion

        #region Printing
        private static string SaveXpsDocument(FixedDocument document)
        {
            // A null document gives a null path and no file is written.
            if (document == null) return null;

            // A fixed file name in the user's Personal folder, so every print reuses the same
            // path.
            var documentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "tempBrarivanReportXPSDocument.xps");

            // The old file is deleted first, so each print writes a new package rather than
            // opening the previous one.
            if (File.Exists(documentPath)) File.Delete(documentPath);

            var xpsDoc = new System.Windows.Xps.Packaging.XpsDocument(documentPath, FileAccess.ReadWrite);
            var xpsDocWriter = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xpsDoc);
            xpsDocWriter.Write(document);
            // Closing the package flushes it and releases the file before the path is handed back
            // for printing.
            xpsDoc.Close();
            return documentPath;
        }
        #endregion

        #region Messages
        public void Receive<T>(IMessage<T> message)
        {
            // Receive starts the reload without waiting for it, while ReceiveAsync awaits the same
            // reload.
            if (SetReportPupils(message))
                GetReportFireAndForget();
        }

        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            if (SetReportPupils(message))
                await GetReportAsync();
        }

        private bool SetReportPupils<T>(IMessage<T> message)
        {
            // Only messages from IStudentViewModel change the report; every other sender is
            // ignored, and false means no reload.
            if (message.From != typeof(IStudentViewModel))
                return false;

            // The value must be exactly this tuple type and carry a class; the pupil list itself
            // may be null, which GetReportPupils treats as whole class.
            if (!(message.Value is Tuple<IEnumerable<StudentItemViewModel>, Class> messageArgs) || messageArgs.Item2 == null)
                return false;

            _pupils = messageArgs.Item1;
            SelectedClass = messageArgs.Item2;
            // Names are joined with ", ", so two pupils give "First Last, First Last". In
            // whole-class mode the result is an empty string.
            PupilName = string.Join(", ", GetReportPupils().Select(p => $"{p.FirstName} {p.LastName}"));
            return true;
        }
        #endregion
    }
}
