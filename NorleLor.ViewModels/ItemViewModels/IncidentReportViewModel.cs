/*
 * Wraps one IncidentReport so a view can show and edit it, then hands the edited report back. The
 * constructor copies the report's four category ids into bindable Guid properties.
 * GetReportDetailsAsync fills in the name, the formatted date and time, the incident and lead-up
 * details, the comments, and the physical-restraint data, using IGetIncidentDetails for the event
 * lookups and for unpacking the single comment string. GetReport writes ids, involved students,
 * packed comments and restraint data back into the same report object and returns it. GetReport
 * saves whatever the comment and student properties hold at that moment, so if it runs before
 * GetReportDetailsAsync those unset values replace the report's stored ones. Deletion goes through
 * the callback given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.Reporting;
using NorleLor.ViewModels.Base;

namespace NorleLor.ViewModels.ItemViewModels
{
    public class IncidentReportViewModel : BaseViewModel
    {
        // Manager
        private IncidentReport _report;
        /// <summary>
        /// Fetches incident and lead-up details and converts the packed comment string in both
        /// directions; GetReportDetailsAsync and GetReport both depend on it.
        /// </summary>
        private readonly IGetIncidentDetails _detailsManager;
        private readonly Action<IncidentReportViewModel> _deleteReport;


        // Report
        private int _completeReportId;
        /// <summary>
        /// This value has its own field and is not tied to the wrapped report, unlike
        /// CompletedReportId below.
        /// </summary>
        public int CompleteReportId
        {
            get => _completeReportId;
            set
            {
                // Each setter in this class returns early on an unchanged value, so
                // OnPropertyChanged fires only on a real change.
                if (_completeReportId == value)
                {
                    return;
                }

                _completeReportId = value;
                OnPropertyChanged();
            }
        }

        public Guid ReportId => _report.Id;
        /// <summary>
        /// Read straight from the wrapped report on each access; it raises no change notification
        /// of its own.
        /// </summary>
        public int CompletedReportId => _report.CompletedId;

        private EventLogReport _eventLogReport;
        public EventLogReport EventLogReport
        {
            get => _eventLogReport;
            set
            {
                // Equals(object, object) decides here, so whether a new instance counts as a
                // change depends on EventLogReport's own Equals.
                if (Equals(_eventLogReport, value))
                {
                    return;
                }

                _eventLogReport = value;
                OnPropertyChanged();
            }
        }

        private ImageSource _image;
        public ImageSource Image
        {
            get => _image;
            set
            {
                if (Equals(_image, value))
                {
                    return;
                }

                _image = value;
                OnPropertyChanged();
            }
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // string.Equals(string, string) is ordinal and case-sensitive, so a change of
                // letter case alone still notifies.
                if (string.Equals(_name, value))
                {
                    return;
                }

                _name = value;
                OnPropertyChanged();
            }
        }

        private string _teacherName;
        public string TeacherName
        {
            get => _teacherName;
            set
            {
                if (string.Equals(_teacherName, value))
                {
                    return;
                }

                _teacherName = value;
                OnPropertyChanged();
            }
        }

        private string _dateOfIncident;
        public string DateOfIncident
        {
            get => _dateOfIncident;
            set
            {
                if (string.Equals(_dateOfIncident, value))
                {
                    return;
                }

                _dateOfIncident = value;
                OnPropertyChanged();
            }
        }

        private string _timeOfIncident;
        public string TimeOfIncident
        {
            get => _timeOfIncident;
            set
            {
                if (string.Equals(_timeOfIncident, value))
                {
                    return;
                }

                _timeOfIncident = value;
                OnPropertyChanged();
            }
        }

        private Guid _locationId;
        public Guid LocationId
        {
            get => _locationId;
            set
            {
                // Guids compare by value, so assigning the same id again raises nothing.
                if (EqualityComparer<Guid>.Default.Equals(_locationId, value))
                {
                    return;
                }

                _locationId = value;
                OnPropertyChanged();
            }
        }

        private Guid _triggerId;
        public Guid TriggerId
        {
            get => _triggerId;
            set
            {
                if (EqualityComparer<Guid>.Default.Equals(_triggerId, value))
                {
                    return;
                }

                _triggerId = value;
                OnPropertyChanged();
            }
        }

        private Guid _motiveId;
        public Guid MotiveId
        {
            get => _motiveId;
            set
            {
                if (EqualityComparer<Guid>.Default.Equals(_motiveId, value))
                {
                    return;
                }

                _motiveId = value;
                OnPropertyChanged();
            }
        }

        private Guid _actionId;
        public Guid ActionId
        {
            get => _actionId;
            set
            {
                if (EqualityComparer<Guid>.Default.Equals(_actionId, value))
                {
                    return;
                }

                _actionId = value;
                OnPropertyChanged();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged();
            }
        }

        private bool _isCompletedReport;
        public bool IsCompletedReport
        {
            get => _isCompletedReport;
            set
            {
                if (_isCompletedReport == value)
                {
                    return;
                }

                _isCompletedReport = value;
                OnPropertyChanged();
            }
        }


        private bool _restraintUsed;
        /// <summary>
        /// Private wrapper over _restraintUsed. A real change raises PhysicalRestraintUsed's
        /// notification here as well as its own.
        /// </summary>
        private bool _physicalRestraintUsed
        {
            get => _restraintUsed;
            set
            {
                if (_restraintUsed == value)
                {
                    return;
                }

                _restraintUsed = value;
                OnPropertyChanged(nameof(PhysicalRestraintUsed));
                OnPropertyChanged(nameof(_physicalRestraintUsed));
            }
        }
        /// <summary>
        /// This is the public restraint flag. Turning it on also makes sure a PhysicalReport exists
        /// for the view to edit.
        /// </summary>
        public bool PhysicalRestraintUsed
        {
            get => _physicalRestraintUsed;
            set
            {
                // Compares through the getter, which reads _restraintUsed via the private wrapper.
                if (PhysicalRestraintUsed == value)
                {
                    return;
                }

                _physicalRestraintUsed = value;
                // A new empty PhysicalReport is created only when the flag turns on and none
                // exists. Turning the flag off keeps the current PhysicalReport in memory, so
                // switching back on shows the earlier details again.
                if (PhysicalReport == null && value)
                {
                    PhysicalReport = new PhysicalReport();
                }
                // This second notification comes after the PhysicalReport step, so a listener
                // reacting to it already finds the report in place.
                OnPropertyChanged(nameof(PhysicalRestraintUsed));
            }
        }

        private PhysicalReport _physicalReport;
        /// <summary>
        /// Only this class can set it: through the restraint flag, or when GetReportDetailsAsync
        /// loads the first stored physical report.
        /// </summary>
        public PhysicalReport PhysicalReport
        {
            get => _physicalReport;
            private set
            {
                if (Equals(_physicalReport, value))
                {
                    return;
                }

                _physicalReport = value;
                OnPropertyChanged();
            }
        }


        private string _involvedStudents;
        public string InvolvedStudents
        {
            get => _involvedStudents;
            set
            {
                if (string.Equals(_involvedStudents, value))
                {
                    return;
                }

                // The limit is 160 + 20 = 180 characters, looser than the per-field comment cap. A
                // 200-character list keeps its first 180 characters, minus any trailing
                // whitespace.
                _involvedStudents = trimComment(value, _maxCommentLength + 20);
                OnPropertyChanged();
            }
        }

        private IEnumerable<EventDetails> _leadUp;
        public IEnumerable<EventDetails> LeadUp
        {
            get => _leadUp;
            set
            {
                // For the ordered sequence that GetReportDetailsAsync assigns, Equals is a
                // reference check, so each fresh assignment notifies even when the items are the
                // same.
                if (Equals(_leadUp, value))
                {
                    return;
                }

                _leadUp = value;
                OnPropertyChanged();
            }
        }

        private EventDetails _incident;
        public EventDetails Incident
        {
            get => _incident;
            set
            {
                if (Equals(_incident, value))
                {
                    return;
                }

                _incident = value;
                OnPropertyChanged();
            }
        }

        // Comments
        private string trimComment(string value, int maxLength)
        {
            // Values within maxLength come back unchanged. Longer ones are cut to maxLength and
            // then lose trailing whitespace, so the result can be shorter. For example, 158
            // characters, then five spaces, then more text is cut at 160 and ends up 158
            // characters long.
            if (value.Length <= maxLength)
            {
                return value;
            }
            else
            {
                return value.Substring(0, maxLength).TrimEnd();
            }
        }

        /// <summary>
        /// This is the cap for the six category and event comments. GeneralComment uses 5000
        /// characters and InvolvedStudents uses 180 instead.
        /// </summary>
        private const int _maxCommentLength = 160;
        private string _generalComment;
        public string GeneralComment
        {
            get => _generalComment;
            set
            {
                if (string.Equals(_generalComment, value))
                {
                    return;
                }

                // The general comment gets a much larger cap of 5000 characters.
                _generalComment = trimComment(value, 5000);
                OnPropertyChanged();
            }
        }

        private string _locationComment;
        public string LocationComment
        {
            get => _locationComment;
            set
            {
                if (string.Equals(_locationComment, value))
                {
                    return;
                }

                _locationComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }

        private string _triggerComment;
        public string TriggerComment
        {
            get => _triggerComment;
            set
            {
                if (string.Equals(_triggerComment, value))
                {
                    return;
                }

                _triggerComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }

        private string _motiveComment;
        public string MotiveComment
        {
            get => _motiveComment;
            set
            {
                if (string.Equals(_motiveComment, value))
                {
                    return;
                }

                _motiveComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }

        private string _actionComment;
        public string ActionComment
        {
            get => _actionComment;
            set
            {
                if (string.Equals(_actionComment, value))
                {
                    return;
                }

                _actionComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }

        private string _leadUpComment;
        public string LeadUpComment
        {
            get => _leadUpComment;
            set
            {
                if (string.Equals(_leadUpComment, value))
                {
                    return;
                }

                _leadUpComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }

        private string _incidentComment;
        public string IncidentComment
        {
            get => _incidentComment;
            set
            {
                if (string.Equals(_incidentComment, value))
                {
                    return;
                }

                _incidentComment = trimComment(value, _maxCommentLength);
                OnPropertyChanged();
            }
        }


        // Constructor
        public IncidentReportViewModel(IncidentReport report, IGetIncidentDetails detailsManager, Action<IncidentReportViewModel> deleteReport)
        {
            // The report's category ids are read right below, so the report must be non-null at
            // construction.
            _report = report;
            _detailsManager = detailsManager;
            _deleteReport = deleteReport;

            // Only non-empty ids are copied; an empty id in the report leaves the property at its
            // default of Guid.Empty.
            if (_report.Location != Guid.Empty)
            {
                LocationId = _report.Location;
            }

            if (_report.Trigger != Guid.Empty)
            {
                TriggerId = _report.Trigger;
            }

            if (_report.PossibleMotive != Guid.Empty)
            {
                MotiveId = _report.PossibleMotive;
            }

            if (_report.ActionTaken != Guid.Empty)
            {
                ActionId = _report.ActionTaken;
            }

            // The command is built once here, and its setter is private, so the binding target
            // never changes after construction.
            DeleteReportCommand = new Command(() =>
            {
                // The callback receives this instance and does the removal; a null callback makes
                // the command do nothing.
                _deleteReport?.Invoke(this);
            });
        }


        // Commands
        private ICommand _deleteReportCommand;
        public ICommand DeleteReportCommand
        {
            get => _deleteReportCommand;
            private set
            {
                if (Equals(_deleteReportCommand, value))
                {
                    return;
                }

                _deleteReportCommand = value;
                OnPropertyChanged();
            }
        }


        // Public Methods
        public async Task GetReportDetailsAsync()
        {
            // With no report, every display property stays at its default.
            if (_report == null)
            {
                return;
            }

            Name = _report.Name;
            // Formatted with the current culture. The day has no zero padding and the month is the
            // abbreviated name.
            DateOfIncident = _report.DateOfIncident.ToString("d MMM yyyy");
            // HH:mm is a zero-padded 24-hour clock, so a quarter past three in the afternoon shows
            // as 15:15.
            TimeOfIncident = _report.DateOfIncident.ToString($"HH:mm");

            TeacherName = _report.TeacherName;

            // Incident details are awaited before lead-up details, so the two requests run one
            // after the other.
            Incident = await _detailsManager.GetIncidentDetails(_report);

            var leadUp = await _detailsManager.GetLeadUpDetails(_report);
            // When no lead-up events come back, LeadUp keeps its previous value (null on a fresh
            // instance). Otherwise it gets a deferred sequence sorted by Time, earliest first,
            // which sorts again on each enumeration.
            if (leadUp.Any())
            {
                LeadUp = leadUp.OrderBy(l => l.Time);
            }

            InvolvedStudents = _report.OthersInvolved;

            // The comments pass through the trimming setters, so a stored comment longer than its
            // cap is cut on load; GetReport then saves the cut version.
            var comments = _detailsManager.DeserialiseComments(_report.Comment);
            GeneralComment = comments.GeneralComment;
            LocationComment = comments.LocationComment;
            TriggerComment = comments.TriggerComment;
            MotiveComment = comments.MotiveComment;
            ActionComment = comments.ActionComment;
            LeadUpComment = comments.LeadUpComment;
            IncidentComment = comments.IncidentComment;

            // Setting the flag first may create an empty PhysicalReport. If the stored list has
            // entries, the first one replaces it and the rest are ignored.
            PhysicalRestraintUsed = _report.PhysicalRestraintUsed;
            if (PhysicalRestraintUsed && _report.PhysicalReports != null && _report.PhysicalReports.Any())
            {
                PhysicalReport = _report.PhysicalReports.First();
            }
        }

        public IncidentReport GetReport()
        {
            // The same report instance is updated in place and returned. Name, teacher, date and
            // time are not written back.
            _report.Location = LocationId;
            _report.PossibleMotive = MotiveId;
            _report.Trigger = TriggerId;
            _report.ActionTaken = ActionId;

            _report.OthersInvolved = InvolvedStudents;
            // All seven comments are packed into one string through the details manager, the
            // reverse of the unpacking in GetReportDetailsAsync.
            _report.Comment = _detailsManager.SerialiseComments(new IncidentReportComments()
            {
                GeneralComment = GeneralComment,
                IncidentComment = IncidentComment,
                LeadUpComment = LeadUpComment,
                LocationComment = LocationComment,
                TriggerComment = TriggerComment,
                MotiveComment = MotiveComment,
                ActionComment = ActionComment
            });

            // With restraint on, the stored list becomes just the current PhysicalReport. With it
            // off, the stored list is replaced by an empty array, while this view model still
            // holds its PhysicalReport.
            if (PhysicalRestraintUsed)
            {
                _report.PhysicalRestraintUsed = PhysicalRestraintUsed;
                _report.PhysicalReports = new[]
                {
                    PhysicalReport
                };
            }
            else
            {
                _report.PhysicalRestraintUsed = false;
                _report.PhysicalReports = new PhysicalReport[]
                {
                };
            }
            return _report;
        }
    }
}
