// Stand-in for the state and the work of the school's web API and its identity server: it holds in memory the
// school of school.json (loaded at start), the tokens it has issued, the uploads, the incident reports, the sync
// times and the usage log, and answers each call from them for the teacher who holds the token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.Reporting;
using NorleLor.Models.StandardModels;
using NorleLor.Models.User;
using NorleLor.Models.WebModels;

namespace NorleLor.WebApi.StandIn
{
    /// <summary>
    /// The stand-in's school and all it does with it; every member is safe to call from concurrent requests
    /// </summary>
    public class SchoolStore
    {
        /// <summary>
        /// The report section of the positive category; 0 is all categories, 1 to 3 the negative category of that Order
        /// </summary>
        public const int POSITIVE_SECTION = 4;

        private readonly object _lock = new object();
        private readonly string _dataFile;
        private SchoolData _data;
        private Dictionary<string, Tuple<SchoolUser, DateTime>> _accessTokens;
        private Dictionary<string, SchoolUser> _refreshTokens;
        private Dictionary<Guid, DateTime> _syncTimes;
        private HashSet<Guid> _temporaryLinks;
        private List<StoredIncidentReport> _incidentReports;
        private List<LoginLogEntry> _loginLog;

        /// <summary>
        /// Loads the school from the data file (default: school.json beside the stand-in)
        /// </summary>
        public SchoolStore(string dataFile = null)
        {
            _dataFile = dataFile ?? Path.Combine(AppContext.BaseDirectory, "school.json");
            Reset();
        }

        public static string IconFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "icons"); }
        }

        public SchoolData Data
        {
            get { return _data; }
        }

        public IEnumerable<LoginLogEntry> LoginLog
        {
            get { lock (_lock) return _loginLog.ToArray(); }
        }

        /// <summary>
        /// Starts again from the data file: no tokens, uploads, reports, sync times or log
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _data = JsonSerializer.Deserialize<SchoolData>(File.ReadAllText(_dataFile));
                _accessTokens = new Dictionary<string, Tuple<SchoolUser, DateTime>>();
                _refreshTokens = new Dictionary<string, SchoolUser>();
                _syncTimes = new Dictionary<Guid, DateTime>();
                _temporaryLinks = new HashSet<Guid>();
                _incidentReports = new List<StoredIncidentReport>();
                _loginLog = new List<LoginLogEntry>();
            }
        }

        #region Identity

        /// <summary>
        /// Password grant: the token response, or null when the user name or password is wrong
        /// </summary>
        public object SignIn(string userName, string password)
        {
            lock (_lock)
            {
                var user = _data.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
                return user == null || user.Password != password ? null : IssueTokens(user);
            }
        }

        /// <summary>
        /// Refresh grant: new tokens for a refresh token that is known (each one is used once), otherwise null
        /// </summary>
        public object Refresh(string refreshToken)
        {
            lock (_lock)
            {
                if (refreshToken == null || !_refreshTokens.TryGetValue(refreshToken, out var user))
                {
                    return null;
                }

                _refreshTokens.Remove(refreshToken);
                return IssueTokens(user);
            }
        }

        /// <summary>
        /// The user who holds this access token, or null when it is unknown or expired
        /// </summary>
        public SchoolUser GetUser(string accessToken)
        {
            lock (_lock)
            {
                return accessToken != null && _accessTokens.TryGetValue(accessToken, out var entry) && entry.Item2 > DateTime.UtcNow
                    ? entry.Item1 : null;
            }
        }

        /// <summary>
        /// The teacher id and name; the id is empty for a user who is not an active teacher
        /// </summary>
        public UserDetails GetTeacherDetails(SchoolUser user)
        {
            return new UserDetails { UserId = user.IsActiveTeacher ? user.TeacherId.ToString("D") : string.Empty, UserName = user.Name };
        }

        private object IssueTokens(SchoolUser user)
        {
            var accessToken = NewToken();
            var refreshToken = NewToken();
            _accessTokens[accessToken] = Tuple.Create(user, DateTime.UtcNow.AddSeconds(_data.TokenLifetimeSeconds));
            _refreshTokens[refreshToken] = user;

            return new
            {
                access_token = accessToken,
                token_type = "Bearer",
                expires_in = _data.TokenLifetimeSeconds,
                refresh_token = refreshToken,
                scope = "brarivanapi offline_access openid profile",
            };
        }

        private static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        #endregion

        #region Classes and pupils

        /// <summary>
        /// The teacher's classes, permanent and temporary; IsTemp for a temporary class or a temporary assignment
        /// </summary>
        public IEnumerable<SchoolClass> GetTeacherClasses(Guid teacherId)
        {
            lock (_lock)
            {
                return (from t in _data.TeacherClasses
                        where t.TeacherId == teacherId
                        join c in _data.Classes on t.ClassId equals c.Id
                        where !c.IsMarkedForDelete
                        select new SchoolClass
                        {
                            Id = c.Id, Name = c.Name, YearId = c.YearId, IsRegGroup = c.IsRegGroup, CreadedOn = c.CreadedOn,
                            CohortId = c.CohortId, IsXporterClass = c.IsXporterClass, IsTemp = c.IsTemp || t.IsTemp,
                        }).ToList();
            }
        }

        public IEnumerable<SchoolClass> GetAllClasses()
        {
            lock (_lock) return _data.Classes.Where(c => !c.IsMarkedForDelete).ToList();
        }

        public IEnumerable<ClassStudent> GetTeacherClassPupils(Guid teacherId)
        {
            lock (_lock)
            {
                var classIds = TeacherClassIds(teacherId);
                return _data.ClassStudents.Where(l => classIds.Contains(l.ClassId) && !l.IsMarkedForDelete).ToList();
            }
        }

        public IEnumerable<Student> GetTeacherPupils(Guid teacherId)
        {
            lock (_lock) return PupilsOf(TeacherClassIds(teacherId));
        }

        public IEnumerable<Student> GetClassPupils(Guid classId)
        {
            lock (_lock) return PupilsOf(new HashSet<Guid> { classId });
        }

        public IEnumerable<Student> GetYearPupils(Guid yearId)
        {
            lock (_lock) return PupilsOf(_data.Classes.Where(c => c.YearId == yearId).Select(c => c.Id).ToHashSet());
        }

        /// <summary>
        /// The school's pupils whose first, last or full name holds the text, whatever the case
        /// </summary>
        public IEnumerable<Student> SearchPupils(string text)
        {
            text = (text ?? string.Empty).Trim();
            lock (_lock)
            {
                return _data.Students
                    .Where(s => !s.IsMarkedForDelete && text.Length > 0 &&
                                (s.FirstName + " " + s.LastName).Contains(text, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToList();
            }
        }

        public bool AssignPupilTemporarily(Guid classId, Guid pupilId)
        {
            lock (_lock)
            {
                if (!_data.Classes.Any(c => c.Id == classId) || !_data.Students.Any(s => s.Id == pupilId))
                {
                    return false;
                }

                AddLink(classId, pupilId);
                return true;
            }
        }

        public bool RemoveTemporaryPupil(Guid classId, Guid pupilId)
        {
            lock (_lock)
            {
                var link = _data.ClassStudents.FirstOrDefault(l => l.ClassId == classId && l.StudentId == pupilId && _temporaryLinks.Contains(l.Id));
                return link != null && _data.ClassStudents.Remove(link) && _temporaryLinks.Remove(link.Id);
            }
        }

        public bool AssignClassTemporarily(Guid teacherId, Guid classId)
        {
            lock (_lock)
            {
                if (!_data.Classes.Any(c => c.Id == classId))
                {
                    return false;
                }

                if (!_data.TeacherClasses.Any(t => t.TeacherId == teacherId && t.ClassId == classId))
                {
                    _data.TeacherClasses.Add(new TeacherClass { TeacherId = teacherId, ClassId = classId, IsTemp = true });
                }

                return true;
            }
        }

        public bool RemoveTemporaryClass(Guid teacherId, Guid classId)
        {
            lock (_lock) return _data.TeacherClasses.RemoveAll(t => t.TeacherId == teacherId && t.ClassId == classId && t.IsTemp) > 0;
        }

        /// <summary>
        /// Creates a temporary class in the year (the cohort of the year's classes), gives it to the teacher and adds the pupils
        /// </summary>
        public bool CreateTemporaryClass(Guid teacherId, string className, Guid yearId, IEnumerable<Guid> pupilIds)
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(className) || !_data.Years.Any(y => y.Id == yearId))
                {
                    return false;
                }

                var created = new SchoolClass
                {
                    Id = Guid.NewGuid(),
                    Name = className,
                    YearId = yearId,
                    CreadedOn = DateTime.UtcNow,
                    CohortId = _data.Classes.Where(c => c.YearId == yearId).Select(c => c.CohortId).FirstOrDefault(),
                    IsTemp = true,
                };
                _data.Classes.Add(created);
                _data.TeacherClasses.Add(new TeacherClass { TeacherId = teacherId, ClassId = created.Id, IsTemp = true });

                foreach (var pupilId in (pupilIds ?? new Guid[0]).Where(id => _data.Students.Any(s => s.Id == id)))
                {
                    AddLink(created.Id, pupilId);
                }

                return true;
            }
        }

        private void AddLink(Guid classId, Guid pupilId)
        {
            if (_data.ClassStudents.Any(l => l.ClassId == classId && l.StudentId == pupilId))
            {
                return;
            }

            var link = new ClassStudent { Id = Guid.NewGuid(), ClassId = classId, StudentId = pupilId, CreadedOn = DateTime.UtcNow };
            _data.ClassStudents.Add(link);
            _temporaryLinks.Add(link.Id);
        }

        private HashSet<Guid> TeacherClassIds(Guid teacherId)
        {
            return _data.TeacherClasses.Where(t => t.TeacherId == teacherId).Select(t => t.ClassId).ToHashSet();
        }

        private List<Student> PupilsOf(HashSet<Guid> classIds)
        {
            var pupilIds = _data.ClassStudents.Where(l => classIds.Contains(l.ClassId) && !l.IsMarkedForDelete).Select(l => l.StudentId).ToHashSet();
            return _data.Students.Where(s => pupilIds.Contains(s.Id) && !s.IsMarkedForDelete).ToList();
        }

        #endregion

        #region Settings, icons and detentions

        public T Read<T>(Func<SchoolData, T> read)
        {
            lock (_lock) return read(_data);
        }

        public IEnumerable<string> GetIconNames()
        {
            return Directory.GetFiles(IconFolder, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// The bytes of a listed icon, null for any other name
        /// </summary>
        public byte[] GetIcon(string name)
        {
            return GetIconNames().Contains(name) ? File.ReadAllBytes(Path.Combine(IconFolder, name)) : null;
        }

        /// <summary>
        /// The days (midnight) on which these pupils already have a detention of the group
        /// </summary>
        public IEnumerable<DateTime> GetBookedDetentionDates(Guid detentionGroupId, IEnumerable<Guid> pupilIds)
        {
            var pupils = (pupilIds ?? new Guid[0]).ToHashSet();
            lock (_lock)
            {
                return _data.AppliedDetentions.Where(d => d.DetentionGroupId == detentionGroupId && pupils.Contains(d.StudentId))
                    .Select(d => d.SelectedDate.Date).Distinct().OrderBy(d => d).ToList();
            }
        }

        #endregion

        #region Events and uploads

        /// <summary>
        /// The events the teacher sees since the time: those of the teacher's classes, and with the consolidate flag
        /// also those of the teacher's pupils in other classes
        /// </summary>
        public IEnumerable<Event> GetEvents(Guid teacherId, DateTime since)
        {
            lock (_lock) return VisibleEvents(teacherId, since);
        }

        public IEnumerable<AppliedBehaviour> GetAppliedBehaviours(Guid teacherId, DateTime since)
        {
            lock (_lock)
            {
                var eventIds = VisibleEvents(teacherId, since).Select(e => e.Id).ToHashSet();
                return _data.AppliedBehaviours.Where(a => eventIds.Contains(a.EventId)).ToList();
            }
        }

        public IEnumerable<AppliedDetention> GetAppliedDetentions(Guid teacherId)
        {
            lock (_lock)
            {
                var eventIds = VisibleEvents(teacherId, DateTime.MinValue).Select(e => e.Id).ToHashSet();
                return _data.AppliedDetentions.Where(a => eventIds.Contains(a.EventId)).ToList();
            }
        }

        public DownloadModel GetApplicationData(Guid teacherId)
        {
            return new DownloadModel
            {
                Behaviours = Read(d => d.Behaviours.ToList()),
                ClassBehaviours = Read(d => d.ClassBehaviours.ToList()),
                Classes = GetTeacherClasses(teacherId),
                ClassStudents = GetTeacherClassPupils(teacherId),
                Students = GetTeacherPupils(teacherId),
                Events = GetEvents(teacherId, DateTime.MinValue),
                AppliedBehaviours = GetAppliedBehaviours(teacherId, DateTime.MinValue),
                AppliedDetentions = GetAppliedDetentions(teacherId),
                Triggers = Read(d => d.Triggers.ToList()),
                Motives = Read(d => d.Motives.ToList()),
                Locations = Read(d => d.Locations.ToList()),
                Actions = Read(d => d.Actions.ToList()),
                PhysicalRestraintDropdownItems = Read(d => d.PhysicalRestraintDropdownItems.ToList()),
            };
        }

        /// <summary>
        /// Stores the uploaded rows (by id); a newly applied behaviour adds its points to the pupil
        /// </summary>
        public void Upload(IEnumerable<Event> events, IEnumerable<AppliedBehaviour> appliedBehaviours, IEnumerable<AppliedDetention> appliedDetentions)
        {
            lock (_lock)
            {
                Upsert(_data.Events, events, e => e.Id);
                Upsert(_data.AppliedDetentions, appliedDetentions, a => a.Id);

                foreach (var applied in Upsert(_data.AppliedBehaviours, appliedBehaviours, a => a.Id))
                {
                    var pupil = _data.Students.FirstOrDefault(s => s.Id == applied.StudentId);
                    var behaviour = _data.Behaviours.FirstOrDefault(b => b.Id == applied.BehaviourId);

                    if (pupil != null && behaviour != null)
                    {
                        pupil.Points += behaviour.Points;
                    }
                }
            }
        }

        /// <summary>
        /// The bulk upload: stores the rows and takes the time as the teacher's last sync
        /// </summary>
        public void UploadApplicationData(Guid teacherId, UploadModel model)
        {
            Upload(model.AppEvents, model.AppAppliedBehaviours, model.AppAppliedDetentions);
            lock (_lock) _syncTimes[teacherId] = DateTime.UtcNow;
        }

        public TeacherLastSyncTime GetLastSyncTime(Guid teacherId)
        {
            lock (_lock) return new TeacherLastSyncTime { Time = _syncTimes.TryGetValue(teacherId, out var time) ? time : DateTime.MinValue };
        }

        /// <summary>
        /// Takes only the pupils' current (step-down) behaviour
        /// </summary>
        public void UploadCurrentBehaviours(IEnumerable<Student> pupils)
        {
            lock (_lock)
            {
                foreach (var uploaded in pupils ?? new Student[0])
                {
                    var pupil = _data.Students.FirstOrDefault(s => s.Id == uploaded.Id);
                    if (pupil != null)
                    {
                        pupil.AppliedBehaviourId = uploaded.AppliedBehaviourId;
                    }
                }
            }
        }

        private List<Event> VisibleEvents(Guid teacherId, DateTime since)
        {
            var classIds = TeacherClassIds(teacherId);
            var eventIds = new HashSet<Guid>();

            if (_data.School.IsConsolidateAllPupilEvents)
            {
                var pupilIds = PupilsOf(classIds).Select(p => p.Id).ToHashSet();
                eventIds.UnionWith(_data.AppliedBehaviours.Where(a => pupilIds.Contains(a.StudentId)).Select(a => a.EventId));
                eventIds.UnionWith(_data.AppliedDetentions.Where(a => pupilIds.Contains(a.StudentId)).Select(a => a.EventId));
            }

            return _data.Events.Where(e => e.Time >= since && (classIds.Contains(e.ClassId) || eventIds.Contains(e.Id))).ToList();
        }

        private static List<T> Upsert<T>(List<T> rows, IEnumerable<T> uploaded, Func<T, Guid> id)
        {
            var added = new List<T>();
            foreach (var row in uploaded ?? new T[0])
            {
                var index = rows.FindIndex(r => id(r) == id(row));
                if (index < 0)
                {
                    rows.Add(row);
                    added.Add(row);
                }
                else
                {
                    rows[index] = row;
                }
            }

            return added;
        }

        #endregion

        #region Incident reports

        /// <summary>
        /// Stores the uploaded incident reports (by id); a new one gets the next number
        /// </summary>
        public void UploadIncidentReports(IEnumerable<IncidentReport> reports)
        {
            lock (_lock)
            {
                foreach (var report in reports ?? new IncidentReport[0])
                {
                    var stored = _incidentReports.FirstOrDefault(r => r.Report.Id == report.Id);
                    if (stored == null)
                    {
                        _incidentReports.Add(new StoredIncidentReport { CompletedId = _incidentReports.Count + 1, Report = report });
                    }
                    else
                    {
                        stored.Report = report;
                    }
                }
            }
        }

        /// <summary>
        /// The teacher's uploaded reports that are not yet completed on the server
        /// </summary>
        public IEnumerable<CompletedIncidentReport> GetCompletedIncidentReports(Guid teacherId)
        {
            lock (_lock)
            {
                return _incidentReports.Where(r => r.Report.TeacherId == teacherId && !r.IsFinalised).Select(ToCompleted).ToList();
            }
        }

        /// <summary>
        /// Takes the teacher's changes to a report and completes it; false for a report that is not the teacher's or is already done
        /// </summary>
        public bool UpdateIncidentReport(Guid teacherId, UpdateIncidentReport update)
        {
            lock (_lock)
            {
                var stored = _incidentReports.FirstOrDefault(r => r.CompletedId == update.Id && r.Report.TeacherId == teacherId && !r.IsFinalised);
                if (stored == null)
                {
                    return false;
                }

                var report = stored.Report;
                report.Comment = update.Comments;
                report.OthersInvolved = update.OthersInvolved;
                report.PhysicalRestraintUsed = update.PhysicalRestraintUsed;
                report.PhysicalReports = update.PhysicalReports;
                report.Location = update.LocationId;
                report.PossibleMotive = update.MotiveId;
                report.ActionTaken = update.ActionId;
                report.Trigger = update.TriggerId;
                stored.IsFinalised = true;
                return true;
            }
        }

        private CompletedIncidentReport ToCompleted(StoredIncidentReport stored)
        {
            var report = stored.Report;
            var incident = ReadJson<EventDetails>(report.Incident) ?? new EventDetails();
            var leadUps = ReadJson<List<EventDetails>>(report.LeadUpJson) ?? new List<EventDetails>();
            var look = Look(incident);

            return new CompletedIncidentReport
            {
                Id = stored.CompletedId,
                Name = report.Name,
                DateOfIncident = report.DateOfIncident,
                Incident = new Incident
                {
                    Id = stored.CompletedId, Name = incident.BehaviourName, Time = incident.Time.ToString("s"),
                    CategoryName = incident.CategoryName, Colour = look.Item1, Icon = look.Item2,
                },
                LeadUp = leadUps.Select((l, i) => new LeadUp
                {
                    Id = i + 1, Name = l.BehaviourName, CategoryName = l.CategoryName, Time = l.Time.ToString("s"),
                    Colour = Look(l).Item1, Icon = Look(l).Item2,
                }).ToList(),
                OthersInvolved = report.OthersInvolved,
                Comments = string.IsNullOrEmpty(report.Comment) ? "{}" : report.Comment,
                Settings = new Settings { LocationId = report.Location, MotiveId = report.PossibleMotive, ActionId = report.ActionTaken, TriggerId = report.Trigger },
                Teacher = new IncidentTeacher { Name = report.TeacherName },
                PhysicalRestraintUsed = report.PhysicalRestraintUsed,
                PhysicalReports = report.PhysicalReports ?? new PhysicalReport[0],
            };
        }

        /// <summary>
        /// The colour (#RRGGBB) of the named category and the icon of the named behaviour in it
        /// </summary>
        private Tuple<string, string> Look(EventDetails details)
        {
            var category = _data.BehaviourCategories.FirstOrDefault(c => c.Name == details.CategoryName);
            var behaviour = _data.Behaviours.FirstOrDefault(b => b.Name == details.BehaviourName && b.BehaviourCategoryId == category?.Id);
            return Tuple.Create(Hex(category?.Colour ?? 0), behaviour?.Icon ?? string.Empty);
        }

        private static T ReadJson<T>(string json) where T : class
        {
            try
            {
                return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #endregion

        #region Usage log

        public void Log(string kind, string userName, string email, string machineId)
        {
            lock (_lock)
            {
                _loginLog.Add(new LoginLogEntry { Kind = kind, UserName = userName, Email = email, MachineId = machineId, Time = DateTime.UtcNow });
            }
        }

        #endregion

        #region Overview reports

        // A report's section picks the categories it counts: 0 = all categories, 1, 2, 3 = the negative category
        // of that Order, POSITIVE_SECTION (4) = the positive category. The event-log calls take the same number as text.
        // Dates are whole days: from the start of 'from' to the end of 'to'. Points are the behaviours' points.

        /// <summary>
        /// The overview of a class: its events, or (consolidated) everything logged on its pupils in any class
        /// </summary>
        public IEnumerable<YearOverView> GetClassOverview(Guid classId, int section, DateTime from, DateTime to, bool consolidated)
        {
            lock (_lock)
            {
                var schoolClass = _data.Classes.FirstOrDefault(c => c.Id == classId);
                if (schoolClass == null)
                {
                    return null;
                }

                var rows = Logged(from, to, section, ClassFilter(classId, Guid.Empty, consolidated));
                return YearOverview(schoolClass, classId, schoolClass.Name, rows, section);
            }
        }

        /// <summary>
        /// The overview of a pupil in a class (any class when the class id is empty)
        /// </summary>
        public IEnumerable<YearOverView> GetPupilOverview(Guid pupilId, int section, Guid classId, DateTime from, DateTime to)
        {
            lock (_lock)
            {
                var pupil = _data.Students.FirstOrDefault(s => s.Id == pupilId);
                if (pupil == null)
                {
                    return null;
                }

                var rows = Logged(from, to, section, ClassFilter(classId, pupilId, classId == Guid.Empty));
                return YearOverview(_data.Classes.FirstOrDefault(c => c.Id == classId), pupilId, pupil.FirstName + " " + pupil.LastName, rows, section);
            }
        }

        public IEnumerable<ServiceEventLogReport> GetEventLogs(int section, DateTime from, DateTime to, Guid classId, Guid pupilId, bool consolidated)
        {
            lock (_lock)
            {
                return Logged(from, to, section, ClassFilter(classId, pupilId, consolidated)).OrderByDescending(r => r.Event.Time).Select(r => new ServiceEventLogReport
                {
                    StudentName = r.Pupil.FirstName + " " + r.Pupil.LastName,
                    IconName = r.Behaviour.Icon,
                    CategoryId = r.Category.Id,
                    BehaviourId = r.Behaviour.Id,
                    IsPositive = r.Category.IsPositive,
                    Colour = Hex(r.Category.Colour),
                    TrueColour = r.Behaviour.ShowTrueColour,
                    BehaviourName = r.Behaviour.Name,
                    BehaviourOrder = r.Behaviour.Order,
                    CategoryOrder = r.Category.Order,
                    Date = r.Event.Time.ToString("s"),
                    TeacherName = _data.Users.Where(u => u.TeacherId == r.Event.TeacherId).Select(u => u.Name).FirstOrDefault() ?? string.Empty,
                }).ToList();
            }
        }

        /// <summary>
        /// The class's pupil with the most points in the class, the class's total, a pupil's total in a class
        /// (pupilId given) or in all classes (classId empty)
        /// </summary>
        public PupilScore GetScore(DateTime from, DateTime to, Guid classId, Guid pupilId, bool topScorer)
        {
            lock (_lock)
            {
                var schoolClass = _data.Classes.FirstOrDefault(c => c.Id == classId);
                var rows = Logged(from, to, 0, ClassFilter(classId, pupilId, classId == Guid.Empty));
                var score = new PupilScore { Name = schoolClass?.Name ?? string.Empty, ClassName = schoolClass?.Name ?? string.Empty };

                if (pupilId != Guid.Empty || topScorer)
                {
                    var best = rows.GroupBy(r => r.Pupil).Select(g => Tuple.Create(g.Key, g.Sum(r => r.Behaviour.Points)))
                        .OrderByDescending(t => t.Item2).FirstOrDefault();
                    var pupil = best?.Item1 ?? _data.Students.FirstOrDefault(s => s.Id == pupilId);
                    score.Name = pupil == null ? string.Empty : pupil.FirstName + " " + pupil.LastName;
                    score.Total = best?.Item2 ?? 0;
                }
                else
                {
                    score.Total = rows.Sum(r => r.Behaviour.Points);
                }

                return score;
            }
        }

        public ClassMetaViewModel GetClassMeta(Guid classId)
        {
            lock (_lock)
            {
                var schoolClass = _data.Classes.FirstOrDefault(c => c.Id == classId);
                return schoolClass == null ? null : new ClassMetaViewModel
                {
                    IsSecondarySchool = _data.School.IsSecondarySchool,
                    IsRegGroup = schoolClass.IsRegGroup,
                    IsTemporaryClass = schoolClass.IsTemp,
                    IsXporterClass = schoolClass.IsXporterClass,
                };
            }
        }

        private class LoggedRow
        {
            public Event Event;
            public Student Pupil;
            public Behaviour Behaviour;
            public BehaviourCategory Category;
        }

        /// <summary>
        /// Events of the class (classId empty: any class) or, consolidated, of its pupils in any class; of one pupil when pupilId is given
        /// </summary>
        private Func<Event, AppliedBehaviour, bool> ClassFilter(Guid classId, Guid pupilId, bool consolidated)
        {
            var pupilIds = PupilsOf(new HashSet<Guid> { classId }).Select(p => p.Id).ToHashSet();
            return (e, a) => (pupilId == Guid.Empty || a.StudentId == pupilId) &&
                             (consolidated ? classId == Guid.Empty || pupilIds.Contains(a.StudentId) : e.ClassId == classId);
        }

        private List<LoggedRow> Logged(DateTime from, DateTime to, int section, Func<Event, AppliedBehaviour, bool> filter)
        {
            var categories = _data.BehaviourCategories.Where(c => section == 0 ||
                (section == POSITIVE_SECTION ? c.IsPositive : !c.IsPositive && c.Order == section)).ToDictionary(c => c.Id);
            var start = from.Date;
            var end = to.Date.AddDays(1);

            return (from e in _data.Events
                    where e.Time >= start && e.Time < end
                    join a in _data.AppliedBehaviours on e.Id equals a.EventId
                    where filter(e, a)
                    join b in _data.Behaviours on a.BehaviourId equals b.Id
                    where categories.ContainsKey(b.BehaviourCategoryId)
                    join p in _data.Students on a.StudentId equals p.Id
                    select new LoggedRow { Event = e, Pupil = p, Behaviour = b, Category = categories[b.BehaviourCategoryId] }).ToList();
        }

        /// <summary>
        /// One year (the class's) holding one report: the pie (per category, or per behaviour of the one category), a bar
        /// group per day, the three most logged behaviours, the event log and a line of the counts per day
        /// </summary>
        private IEnumerable<YearOverView> YearOverview(Class schoolClass, Guid id, string name, List<LoggedRow> rows, int section)
        {
            var year = _data.Years.FirstOrDefault(y => y.Id == schoolClass?.YearId);
            var days = rows.GroupBy(r => r.Event.Time.Date).OrderBy(g => g.Key).ToList();
            var pie = section == 0
                ? _data.BehaviourCategories.OrderBy(c => c.Order).Select(c => new PieItem { Colour = Hex(c.Colour), Title = c.Name, Order = c.Order, Value = rows.Count(r => r.Category == c) })
                : rows.GroupBy(r => r.Behaviour).OrderBy(g => g.Key.Order).Select(g => new PieItem { Colour = Hex(g.First().Category.Colour), Title = g.Key.Name, Order = g.Key.Order, Value = g.Count() });

            var report = new OverViewReport
            {
                Id = id,
                Name = name,
                PieItems = pie.ToList(),
                BarItemGroups = days.Select(d => new BarItemGroup { Title = d.Key.ToString("d MMM"), BarItems = new[] { Bar(d.Key.ToString("ddd"), string.Empty, d) } }).ToList(),
                Top3BarItemsGroups = new[]
                {
                    new BarItemGroup
                    {
                        Title = "Top 3",
                        BarItems = rows.GroupBy(r => r.Behaviour).OrderByDescending(g => g.Count()).Take(3).Select(g => Bar(g.Key.Name, g.Key.Icon, g)).ToList(),
                    },
                },
                EventLogs = rows.OrderByDescending(r => r.Event.Time).Select(r => new EventLogReport
                {
                    StudentName = r.Pupil.FirstName + " " + r.Pupil.LastName, IconName = r.Behaviour.Icon, CategoryId = r.Category.Id,
                    IsPositive = r.Category.IsPositive, Colour = r.Category.Colour, TrueColour = r.Behaviour.ShowTrueColour, BehaviourId = r.Behaviour.Id,
                    BehaviourName = r.Behaviour.Name, BehaviourOrder = r.Behaviour.Order, CategoryOrder = r.Category.Order, Date = r.Event.Time.ToString("s"),
                }).ToList(),
                LineItems = days.Select(d => new LineItem { Title = d.Key.ToString("d MMM"), SubTitle = d.Key.ToString("dddd"), Value = d.Count() }).ToList(),
            };

            return new[] { new YearOverView { Id = year?.Id.ToString() ?? string.Empty, Name = year?.Name ?? string.Empty, Reports = new[] { report } } };
        }

        /// <summary>
        /// A bar: the positive count and the counts of the negative categories by Order, with their colours
        /// </summary>
        private BarItem Bar(string title, string icon, IEnumerable<LoggedRow> rows)
        {
            var negatives = _data.BehaviourCategories.Where(c => !c.IsPositive).OrderBy(c => c.Order).ToList();
            return new BarItem
            {
                Title = title,
                IconName = icon,
                Positive = new[] { rows.Count(r => r.Category.IsPositive) },
                PColours = _data.BehaviourCategories.Where(c => c.IsPositive).Select(c => Hex(c.Colour)).ToList(),
                Negative = negatives.Select(c => rows.Count(r => r.Category.Id == c.Id)).ToList(),
                NColours = negatives.Select(c => Hex(c.Colour)).ToList(),
            };
        }

        #endregion

        private static string Hex(uint colour)
        {
            return "#" + (colour & 0xFFFFFF).ToString("X6");
        }
    }
}
