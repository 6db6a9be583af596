/*
 * Builds behaviour reports for a class or for a set of students: weekly bar groups, pie arcs,
 * spline point series and a flat event log. Each public entry point runs the same pipeline of
 * short-lived repositories, each opened and disposed in its own using block. It loads the events
 * in a date window, then the applied behaviours of those events (optionally limited to given
 * students), then the behaviours they reference minus SpecialBehaviourIds, then either one
 * category or all categories. The loaded collections go to static generators that do all counting
 * in memory. No instance state is kept, so calls do not depend on each other, and rolling averages
 * live only inside a single generator call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BarGraphs.Models;
using PieArc.Models;
using NorleLor.Logic.Reporting.Interfaces;

using NorleLor.Models.Reporting;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Repository.Interfaces;


namespace NorleLor.Logic.Reporting
{
    /// <summary>
    /// Implements five report interfaces on one class with no fields; every public method creates
    /// its own repositories, so one instance can serve repeated calls in any order.
    /// </summary>
    public class ReportManager : IPieReport, IChartReport, IEventLog, ISplineReport, IGetReport
    {
        /// <summary>
        /// Builds weekly bar groups for one class. The window ends at the midnight after to,
        /// exclusive, so all of to is included. Ranges shorter than 29 days are widened to start 28
        /// days before to, giving four weeks of bars, and longer ranges start at from's midnight.
        /// Example: from = to = 12 June gives timeDifference of 1 day, so fromDate becomes 15 May
        /// and toDate 13 June.
        /// </summary>
        public async Task<IEnumerable<DuplexBarItemGroup>> GetBarChart(DateTime from, DateTime to, Class selectedClass,
            Guid categoryId, bool singleCategory = false)
        {
            var fromDate = from;
            // disabledToDate stays MinValue unless the range was widened; in that case it keeps
            // the requested start date. It is passed on to generateBarReport.
            var disabledToDate = DateTime.MinValue;

            var timeDifference = to.AddDays(1).Date - from.Date;

            if (timeDifference.Days < 29)//show at least 4 bars
            {
                 fromDate= to.AddDays(-28).Date;
                disabledToDate = from.Date;
            }
            else
            {
            fromDate = from.Date;
            }
            // toDate is the midnight after to and acts as the exclusive upper bound for both the
            // query and generateBarReport.
            var toDate = to.AddDays(1).Date;
            IEnumerable<Event> events;
            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                // The class filter runs inside the query; the time filter includes fromDate and
                // excludes toDate.
                events = await repo.FindAllAsync(e => e.Time >= fromDate && e.Time < toDate && e.ClassId == selectedClass.Id);
            }

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var ids = events.Select(e => e.Id);
                // ids is a deferred projection over the loaded events and is evaluated when this
                // query runs, so only rows of this class's events come back.
                appliedBehaviours = await repo.FindAllAsync(a => ids.Contains(a.EventId));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var ids = appliedBehaviours.Select(a => a.BehaviourId).Distinct();
                // Only behaviours actually applied in the window are loaded, and special
                // behaviours are dropped here. Their applied rows later find no category and add
                // nothing to any bar.
                behaviours = await repo.FindAllAsync(b => !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && ids.Any(id => b.Id == id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    // In single-category mode the array holds whatever FindAsync returns for
                    // categoryId, and that is the only category counted and coloured.
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    // Categories are sorted by Order here. generateBarReport fills colour slots in
                    // this order, so with several positive categories the last one by Order
                    // supplies the positive colour.
                    categories =
                        (await repo.AllAsync()).OrderBy(c => c.Order);
                }
            }
            
            return generateBarReport(fromDate, toDate, events, appliedBehaviours, categories, behaviours,
                singleCategory, disabledToDate);
        }

        /// <summary>
        /// Student variant. It uses the same window rules as the class overload, but events are not
        /// limited to a class. The student filter is applied to the applied behaviours instead, so
        /// an event contributes only the rows of the listed students.
        /// </summary>
        public async Task<IEnumerable<DuplexBarItemGroup>> GetBarChart(DateTime from, DateTime to, IEnumerable<Guid> studentIds,
            Guid categoryId, bool singleCategory = false)
        {
            var fromDate = from;
            var timeDifference = to.AddDays(1).Date - from.Date;

            var disabledToDate = DateTime.MinValue;
            if (timeDifference.Days < 29)//show at least 4 bars
            {
                fromDate = to.AddDays(-28).Date;
                disabledToDate = from.Date;
            }
            else
            {
                fromDate = from.Date;
            }

            var toDate = to.AddDays(1).Date;
            IEnumerable<Event> events;
            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                // Without a class filter this loads every event in the window; the students are
                // selected later through the applied behaviours.
                events = await repo.FindAllAsync(e => e.Time >= fromDate && e.Time < toDate);
            }

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var ids = events.Select(e => e.Id);
                // Both id lists become Any predicates inside the query. An empty studentIds
                // matches no rows, so days that have events still get bars, but with zero counts.
                appliedBehaviours = await repo.FindAllAsync(a => ids.Any(id => a.EventId == id) && studentIds.Any(id => a.StudentId == id));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var ids = appliedBehaviours.Select(a => a.BehaviourId).Distinct();
                behaviours = await repo.FindAllAsync(b => !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && ids.Any(id => b.Id == id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories =
                        (await repo.AllAsync()).OrderBy(c => c.Order);
                }
            }
            

            return generateBarReport(fromDate, toDate, events, appliedBehaviours, categories, behaviours,
                singleCategory, disabledToDate);
        }
        /// <summary>
        /// Returns the signed gap from startDate's weekday to dayOfWeek, using the enum numbering
        /// where Sunday is 0 and Saturday is 6. Example: Monday (1) measured from a Wednesday (3)
        /// gives -2.
        /// </summary>
        private static int calculateTimeDifferenceFromDay(DayOfWeek dayOfWeek, DateTime startDate)
        {
            return (int)dayOfWeek - (int)startDate.DayOfWeek;
        }

        /// <summary>
        /// Moves startDate by the gap to Monday. A Wednesday moves back two days, while a Sunday
        /// has a gap of +1 and so moves forward to the following Monday.
        /// </summary>
        private static DateTime calculateStartDateToStartOfWeek(DateTime startDate)
        {
            var difference = calculateTimeDifferenceFromDay(DayOfWeek.Monday, startDate);
            startDate = startDate.AddDays(difference);
            return startDate;
        }

        private static DateTime calculateEndDateToEndOfWeek(DateTime endDate)
        {
            //For some reason need to -1 the day to be able to get to the current week.
            var difference = DayOfWeek.Friday - endDate.AddDays(-1).DayOfWeek;
            // The result is always the Saturday of endDate's Monday-to-Sunday week. Example: for a
            // Wednesday the previous day is Tuesday, so the gap is 5 - 2 = 3 and Wednesday plus 3
            // is Saturday; for a Sunday the previous day is Saturday, the gap is -1, and the
            // result is the day before.
            endDate = endDate.AddDays(difference);
            return endDate;
        }

        /// <summary>
        /// Turns the loaded data into one DuplexBarItemGroup per Monday-to-Sunday week inside
        /// [fromDate, toDate), with one bar per weekday. A bar has a single positive slot and three
        /// negative slots, filled by counting applied behaviours whose behaviour maps to a
        /// category; the counts are occurrences, not points. Weekdays without events still get an
        /// empty bar so positions line up, and Saturdays and Sundays never get a bar.
        /// </summary>
        private static IEnumerable<DuplexBarItemGroup> generateBarReport(DateTime fromDate, DateTime toDate, IEnumerable<Event> events,
            IEnumerable<AppliedBehaviour> appliedBehaviours, IEnumerable<BehaviourCategory> categories, 
            IEnumerable<Behaviour> behaviours, bool singleCategory, DateTime disabledToDate)
        {
            // Abbreviated day names come from the current culture and are indexed by the DayOfWeek
            // number.
            var dayNames = DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames;
            var groups = new List<DuplexBarItemGroup>();

            var start = fromDate.Date;
            var end = toDate.Date;

            // Number of days in the window. The outer loop counts i down from here, so
            // end.AddDays(-i) walks from the first day towards the day before end.
            var dayDifference = (end - start).Days;

            var cats = categories.ToArray();
            var categoryBehaviourIds = new Dictionary<Guid, Guid[]>();
            var behaviourCategories = new Dictionary<Guid, BehaviourCategory>();
            var appliedBehaviourForEvent = new Dictionary<Guid, AppliedBehaviour[]>();

            foreach (var ev in events)
            {
                // Dictionary.Add throws on a repeated key, so event ids must be distinct. Each
                // event's applied rows are collected once here so the day loop does not rescan
                // them.
                appliedBehaviourForEvent.Add(ev.Id,
                    appliedBehaviours.Where(a => a.EventId == ev.Id).ToArray());
            }

            for (var i = 0; i < cats.Length; i++)
            {
                var ids = behaviours.Where(b => b.BehaviourCategoryId == cats[i].Id)
                    .Select(b => b.Id).ToArray();
                categoryBehaviourIds.Add(cats[i].Id,
                    ids);

                // Maps each behaviour id to its category. A behaviour has one BehaviourCategoryId,
                // so Add only sees a repeat if the category list contains the same category twice.
                foreach (var id in ids) behaviourCategories.Add(id, cats[i]);
            }

            for (var i = dayDifference; i > 0; i--)
            {
                var toDuplicateDate = end.AddDays(-i);
                // index is the number of days from this date through the following Sunday
                // inclusive, which sizes one week group. Examples: Monday gives 1 - 1 = 0,
                // corrected to 7; Saturday gives -5, corrected to 2; Sunday gives 1 and needs no
                // correction.
                var index = (1 - (int)toDuplicateDate.DayOfWeek);
                if (index <= 0) index = index + 7;//Monday is 1 Sunday is 0
                var group = new DuplexBarItemGroup();
                // The group title is the first date of the week group, formatted "d MMM" with the
                // current culture, e.g. "3 Jun".
                group.Title = toDuplicateDate.ToString("d MMM");
                var barItems = new List<DuplexBarItem>();
                group.BarItems = barItems;
                // Walks the days of the current week group. Every branch sets toDuplicateDate to
                // end.AddDays(-i + j + 1), the day after the j-th day, before the next pass.
                for (var j = 0; j < index; j++)
                {
                    var groupEventIds = events.Where(e => e.Time.Date == toDuplicateDate.Date).Select(e => e.Id);

                    // Days on or after the exclusive end cannot hold events and produce no bar, so
                    // a final partial week stops at the window's last day.
                    if (!groupEventIds.Any() && toDuplicateDate >= end) //Skip Empty Days
                    {
                        toDuplicateDate = end.AddDays(-i + (j + 1));

                        continue;
                    }

                    // Weekend days are stepped over without a bar, so a group holds at most five
                    // bars, Monday to Friday.
                    if (toDuplicateDate.DayOfWeek == DayOfWeek.Saturday || toDuplicateDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        toDuplicateDate = end.AddDays(-i + (j + 1));
                        continue;
                    }

                    // A weekday with no events still gets a bar with empty arrays, which keeps
                    // weekday positions stable across groups.
                    if (!groupEventIds.Any())
                    {
                        var item = new DuplexBarItem();
                        item.Positive = new int[] { };
                        item.Negative = new int[] { };
                        item.PColours = new uint[] { };
                        item.NColours = new uint[] { };

                        // Keeps only the first character of the localized abbreviation, so each
                        // bar is titled with a single letter.
                        item.Title = dayNames[(int)toDuplicateDate.DayOfWeek].First().ToString();

                        barItems.Add(item);


                        toDuplicateDate = end.AddDays(-i + (j + 1));

                        continue;
                    }

                    // Applied rows of all events on this day are joined into one array by copying
                    // into a new, larger array for each event.
                    var dayAppliedBehaviours = new AppliedBehaviour[] { };

                    foreach (Guid groupEventId in groupEventIds)
                    {
                        var eventAppliedBehaviours = appliedBehaviourForEvent[groupEventId];
                        var rv = new AppliedBehaviour[dayAppliedBehaviours.Length + eventAppliedBehaviours.Length];
                        dayAppliedBehaviours.CopyTo(rv, 0);
                        eventAppliedBehaviours.CopyTo(rv, dayAppliedBehaviours.Length);
                        dayAppliedBehaviours = rv;
                    }

                    var barItem = new DuplexBarItem();
                    var pos = new[] { 0 };
                    // One positive slot counts all positive categories together. The three
                    // negative slots are indexed by category Order minus one, so negative
                    // categories need Order 1, 2 or 3, or the index throws.
                    var neg = new[] { 0, 0, 0 };
                    var pCols = new uint[1];
                    var nCols = new uint[3];

                    // Colours are taken from every category, not only those seen on this day, so
                    // each bar carries the full palette; a later positive category overwrites an
                    // earlier one's colour.
                    for (int k = 0; k < cats.Length; k++)
                    {
                        var category = cats[k];
                        if(category.IsPositive)
                        {
                            pCols[0] = category.Colour;
                        }
                        else
                        {
                            nCols[category.Order - 1] = category.Colour;
                        }
                    }
                    
                    for (int k = 0; k < dayAppliedBehaviours.Length; k++)
                    {
                        // Applied rows whose behaviour was not loaded, such as special behaviours,
                        // have no category entry and are skipped. Example: two positive rows and
                        // one row in the negative category with Order 2 give pos [2] and neg [0,
                        // 1, 0].
                        if(behaviourCategories.ContainsKey(dayAppliedBehaviours[k].BehaviourId))
                        {
                            var category = behaviourCategories[dayAppliedBehaviours[k].BehaviourId];
                            if(category.IsPositive)
                            {
                                pos[0]++;
                            }
                            else
                            {
                                neg[category.Order-1] ++;
                            }
                        }
                    }
                    barItem.Positive = pos;
                    barItem.Negative = neg;
                    barItem.PColours = pCols;
                    barItem.NColours = nCols;
                    barItem.Title = dayNames[(int)toDuplicateDate.DayOfWeek].First().ToString();

                    barItems.Add(barItem);

                    toDuplicateDate = end.AddDays(-i + (j + 1));
                }

                // Items added above are never null, so this keeps the group only when at least one
                // weekday bar was produced. A group made only of weekend days or days past end is
                // dropped.
                if (barItems.Any(b => b != null)) groups.Add(group);

                // Together with the loop's own decrement, this lowers i by index, so the next pass
                // starts on the following Monday. Example: a group starting on Wednesday has index
                // 5, so i drops by 5 and end.AddDays(-i) lands on the next Monday.
                i = i - (index - 1);
            }
            // Returns an empty array rather than the empty list when no week produced bars.
            return groups.Any() ? groups : new DuplexBarItemGroup[] { };
        }

        /// <summary>
        /// Pie data for one class over exactly the requested days, from's midnight up to the end of
        /// to. Unlike the bar report, the window is not widened to four weeks, and events are not
        /// filtered by weekday.
        /// </summary>
        public async Task<IEnumerable<PieArcItem>> GetPieReport(DateTime from, DateTime to, Class selectedClass,
            Guid categoryId, bool singleCategory = false)
        {
            IEnumerable<Guid> eventIds;
            var fromDate = from.Date;
            var toDate = to.Date.AddDays(1);
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var query = repo.AsQueryable();
                query = query.Where(e => e.Time >= fromDate && e.Time < toDate && e.ClassId == selectedClass.Id);
                // The query is built from the repository's queryable and run by the repository;
                // only the event ids are kept for the next query.
                var res = await repo.ExecuteQueryAsync(query);
                eventIds = res.Select(r => r.Id);
            }
            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // eventIds is a deferred projection over the query result and is evaluated when
                // this query runs.
                appliedBehaviours = await repo.FindAllAsync(a => eventIds.Contains(a.EventId));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var ids = appliedBehaviours.Select(a => a.BehaviourId).Distinct();
                behaviours = await repo.FindAllAsync(b => !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && ids.Any(id => b.Id == id));
            }
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    // Categories arrive in repository order here, and that becomes the order of
                    // the arcs.
                    categories = await repo.AllAsync();
                }
            }


            return generatePieReport(categories, behaviours, appliedBehaviours, singleCategory);
        }

        /// <summary>
        /// Student pie. It reads applied behaviours directly through their Event navigation,
        /// restricted to the window, the listed students and weekdays, with no class filter.
        /// </summary>
        public async Task<IEnumerable<PieArcItem>> GetPieReport(DateTime from, DateTime to, IEnumerable<Guid> studentIds,
            Guid categoryId, bool singleCategory = false)
        {
            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var fromDate = from.Date;
                var toDate = to.Date.AddDays(1);
                appliedBehaviours = await repo.FindAllAsync(a => a.Event.Time >= fromDate
                && a.Event.Time < toDate && studentIds.Any(id => a.StudentId == id) && a.Event.Time.DayOfWeek != DayOfWeek.Saturday
                             && a.Event.Time.DayOfWeek != DayOfWeek.Sunday);
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var ids = appliedBehaviours.Select(a => a.BehaviourId).Distinct();
                behaviours = await repo.FindAllAsync(b => !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && ids.Any(id => b.Id == id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }


            return generatePieReport(categories, behaviours, appliedBehaviours, singleCategory);
        }


        /// <summary>
        /// Counts applied behaviours, not points. In single-category mode each loaded behaviour of
        /// that category becomes an arc titled with the behaviour name, all in the category's
        /// colour. Otherwise each category becomes one arc whose value sums the counts of its
        /// behaviours, and a category with no applied behaviours still gets an arc of value 0.
        /// </summary>
        private static IEnumerable<PieArcItem> generatePieReport(IEnumerable<BehaviourCategory> categories, IEnumerable<Behaviour> behaviours,
            IEnumerable<AppliedBehaviour> appliedBehaviours, bool singleCategory)
        {
            var groups = new List<PieArcItem>();

            if (singleCategory)
            {
                var category = categories.FirstOrDefault();
                // A null first element, or no element, leaves the list empty.
                if (category == null)
                {
                    return groups;
                }
                // Only behaviours applied in the window and not special were loaded, so a
                // behaviour that was never used gets no arc.
                var behavioursInCategory = behaviours.Where(b => b.BehaviourCategoryId == category.Id);

                foreach (var behaviour in behavioursInCategory)
                {
                    var item = new PieArcItem();
                    item.Colour = category.Colour;
                    item.Title = behaviour.Name;
                    // Example: three rows for one behaviour and one row for another give arcs of 3
                    // and 1.
                    item.Value += appliedBehaviours.Count(a => a.BehaviourId == behaviour.Id);
                    groups.Add(item);
                }
            }
            else
            {
                foreach (var category in categories)
                {
                    var item = new PieArcItem();
                    item.Colour = category.Colour;
                    item.Title = category.Name;
                    var behavioursInCategory = behaviours.Where(b => b.BehaviourCategoryId == category.Id);
                    foreach (var behaviour in behavioursInCategory)
                    {
                        // Example: a category whose behaviours were applied 2 and 5 times yields
                        // one arc of value 7.
                        item.Value += appliedBehaviours.Count(a => a.BehaviourId == behaviour.Id);
                    }
                    
                    groups.Add(item);
                }
            }

            return groups;
        }

        /// <summary>
        /// Spline series for one class over a date range. A range of 2 to 28 days is widened to
        /// begin 28 days before to, while a one-day range keeps its start. The end is the midnight
        /// after to, exclusive. With no events an empty list is returned before any further query,
        /// and the point spacing is then chosen from the original range length.
        /// </summary>
        private async Task<IEnumerable<Tuple<string, string, double>>> GenerateSplineChartDataByDate(DateTime from, DateTime to, Class selectedClass, Guid categoryId, bool singleCategory)
        {
            DateTime _from;
            var timeDifference = to.AddDays(1).Date - from.Date;
            if (timeDifference.Days > 1 && timeDifference.Days < 29)//show at least 4 bars
            {
                _from = to.AddDays(-28).Date;
            }
            else
            {
                _from = from.Date;
            }
            var _to = to.AddDays(1).Date;

            var data = new List<Tuple<string, string, double>>();

            IEnumerable<Event> events;
            using(var repo = new RepositoryFactory<Event>().GetRepository())
            {
                events = await repo.FindAllAsync(e => e.ClassId == selectedClass.Id && e.Time >= _from && e.Time < _to);
            }

            // Returning here skips the remaining three queries, so the generators are never called
            // without events.
            if (!events.Any())
            {
                return data;
            }

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var eventids = events.Select(e => e.Id).ToArray();
                appliedBehaviours = await repo.FindAllAsync(a => eventids.Any(id => a.EventId == id));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var behaviourIds = appliedBehaviours.Select(a => a.BehaviourId).Distinct().ToArray();
                behaviours = await repo.FindAllAsync(b =>
                    !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && behaviourIds.Any(id => b.Id == id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }

           // months counts whole 30-day periods between the original from (not the widened start)
           // and the exclusive end, using integer division. Example: from 1 January to 30 April
           // spans 120 days, so months is 4.
           var months= (_to - from).Days/30;

            // Up to 28 days gives one point per weekday. Longer ranges with months up to 6 give
            // 7-day buckets, and beyond that the buckets are 14 days. Example: the 120-day range
            // above uses 7-day buckets, while a range giving months 10 uses 14-day buckets.
            if (timeDifference.Days <= 28)
            {
                return generateSplineChartByDate(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory);
            }
                else if (timeDifference.Days > 28 && months<= 6)
            {
                return generateSplineChartByDateOver28DaysToOneYear(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory,7);
            }
            else
            {
                return generateSplineChartByDateOver28DaysToOneYear(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory,14);
            }
        }

       /// <summary>
       /// Student variant of the by-date spline. Events are still limited to selectedClass, and
       /// applied behaviours are further limited to the listed students; window and bucket choice
       /// match the class overload.
       /// </summary>
       private async Task<IEnumerable<Tuple<string, string, double>>> GenerateSplineChartDataByDate(DateTime from, DateTime to, Class selectedClass, IEnumerable<Guid> studentIds, Guid categoryId, bool singleCategory)
        {
            DateTime _from;
            var timeDifference = to.AddDays(1).Date - from.Date;
            if (timeDifference.Days > 1 && timeDifference.Days < 29)//show at least 4 bars
            {
                _from = to.AddDays(-28).Date;
            }
            else
            {
                _from = from.Date;
            }
            var _to = to.AddDays(1).Date;

            var data = new List<Tuple<string, string, double>>();

            IEnumerable<Event> events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                events = await repo.FindAllAsync(e => e.ClassId == selectedClass.Id && e.Time >= _from && e.Time < _to);
            }

            if (!events.Any())
            {
                return data;
            }

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var eventids = events.Select(e => e.Id).ToArray();
                appliedBehaviours = await repo.FindAllAsync(a => eventids.Any(id => a.EventId == id) && studentIds.Any(id=>a.StudentId == id));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var behaviourIds = appliedBehaviours.Select(a => a.BehaviourId).Distinct().ToArray();
                behaviours = await repo.FindAllAsync(b =>
                    !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && behaviourIds.Any(id => b.Id == id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }

            var months = (_to - from).Days / 30;

            if (timeDifference.Days <= 28)
            {
                return generateSplineChartByDate(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory);
            }
            else if (timeDifference.Days > 28 && months <= 6)
            {
                return generateSplineChartByDateOver28DaysToOneYear(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory, 7);
            }
            else
            {
                return generateSplineChartByDateOver28DaysToOneYear(_from, _to, events, appliedBehaviours, categories, behaviours, singleCategory, 14);
            }
        }

         /// <summary>
         /// Emits one point per weekday in [from, to). Each point is a date label, a day letter and
         /// a value, and the label is "d MMM" only on Mondays. A day with events takes the summed
         /// points of its behaviours over all loaded categories. Outside single-category mode the
         /// value is smoothed with a running value, and days with a zero total or no events repeat
         /// that running value.
         /// </summary>
         private static IEnumerable<Tuple<string, string, double>> generateSplineChartByDate(DateTime from, DateTime to, IEnumerable<Event> events,
            IEnumerable<AppliedBehaviour> appliedBehaviours, IEnumerable<BehaviourCategory> categories,
            IEnumerable<Behaviour> behaviours, bool singleCategory)
        {
            var data = new List<Tuple<string, string, double>>();

            var groupedEvents = events.GroupBy(e => e.Time.Date);
            // Full day names from the current culture label days that have events; days without
            // events use the first letter of the DayOfWeek enum name instead.
            var days = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
            var selectedDate = from.Date;
            var rollingAvg = 0d;
            while (selectedDate.Date < to.Date)
            {
                if (selectedDate.DayOfWeek == DayOfWeek.Saturday || selectedDate.DayOfWeek == DayOfWeek.Sunday)
                {
                    selectedDate = selectedDate.AddDays(1);
                    continue;
                }
                // groupedEvents is re-enumerated for each day; keys and selectedDate are both
                // dates, so the match is by calendar day.
                var group = groupedEvents.FirstOrDefault(g => g.Key.Date == selectedDate);

                var text = string.Empty;
                var valueString = string.Empty;

                if (group == null)
                {
                    if (selectedDate.DayOfWeek == DayOfWeek.Monday)
                    {
                        valueString = selectedDate.ToString("d MMM");
                    }
                    text = $"{selectedDate.DayOfWeek.ToString().First()}";
                    data.Add(new Tuple<string, string, double>(valueString, text, rollingAvg));

                    selectedDate = selectedDate.AddDays(1);
                }
                else
                {
                   // The day's event ids select its applied rows; rows whose behaviour is not
                   // among a category's loaded behaviours are not counted.
                   var groupEventIds = group.Select(e => e.Id).ToArray();
                    var selectedBehaviours =
                        appliedBehaviours.Where(a => groupEventIds.Contains(a.EventId));
                    var rawPositives = new List<int>();
                    var rawNegatives = new List<int>();
                    foreach (var category in categories)
                    {
                        var categoryBehaviours = behaviours.Where(b => b.BehaviourCategoryId == category.Id).Select(b => b.Id);
                        var applied = selectedBehaviours.Where(a => categoryBehaviours.Contains(a.BehaviourId));
                        // Points come from each behaviour's Points value, and the positive and
                        // negative lists are later added together as they are.
                        var value = CalculatePoints(applied, behaviours);
                        if (category.IsPositive)
                        {
                            rawPositives.Add(value);
                        }
                        else
                        {
                            rawNegatives.Add(value);
                        }
                    }
                    double total = rawPositives.Sum() + rawNegatives.Sum();
                    // Example of the smoothing: running value 0 and day total 8 give 8/2 = 4, then
                    // (0 + 4)/2 = 2; a next day total of 12 gives 6, then (2 + 6)/2 = 4. In
                    // single-category mode the raw total is used and the running value stays 0, so
                    // days without events plot 0.
                    if (!singleCategory)
                    {
                        if (total != 0)
                        {
                            total /= 2;
                            total = (rollingAvg + total) / 2;
                            rollingAvg = total;
                        }
                        else if (total == 0)
                        {
                            total = rollingAvg;
                        }
                    }

                    // Labels read the group's first event; its weekday equals selectedDate's
                    // because grouping is by Time.Date.
                    if (group.First().Time.DayOfWeek == DayOfWeek.Monday)
                    {
                        valueString = group.First().Time.ToString("d MMM");
                    }
                    text = $"{days[(int)group.First().Time.DayOfWeek].First()}";
                    data.Add(new Tuple<string, string, double>(valueString, text, total));

                    selectedDate = selectedDate.AddDays(1);
                }

            }
            return data;
        }

         /// <summary>
         /// Emits one point per bucket of days starting at from. The first bucket is shortened or
         /// lengthened so that later buckets start on Mondays, and each later bucket is exactly
         /// daySkip days. A bucket takes all events whose date falls inside it, sums behaviour
         /// points across the loaded categories and smooths the sum through CalculateAvg; empty
         /// buckets repeat the running value.
         /// </summary>
         private static IEnumerable<Tuple<string, string, double>> generateSplineChartByDateOver28DaysToOneYear(DateTime from, DateTime to, IEnumerable<Event> events,
            IEnumerable<AppliedBehaviour> appliedBehaviours, IEnumerable<BehaviourCategory> categories,
            IEnumerable<Behaviour> behaviours, bool singleCategory, int daySkip = 7)
        {
            var data = new List<Tuple<string, string, double>>();


            var groupedEvents = events.GroupBy(e => e.Time.Date);
            if (groupedEvents.Count() == 0)
            {
                return data;
            }
            var selectedDate = from;
            // The offset is the start's weekday number minus one: 0 for Monday, 2 for Wednesday,
            // -1 for Sunday.
            var firstDayOfWeekOffset = calculateTimeDifferenceFromDay(DayOfWeek.Monday, selectedDate.Date)
                * -1;
            var rollingAvg = 0d;
            //Need to calculate first day offset   

            var skipBy = daySkip - firstDayOfWeekOffset;
            // skipBy, set just above, is the first bucket's length. Example with daySkip 7: a
            // Wednesday start gives 7 - 2 = 5 days, Wednesday to Sunday, so the next bucket begins
            // on Monday; a Sunday start gives an 8-day first bucket.
            bool skipStarted = true;


            while (selectedDate.Date < to.Date)
            {
                // Bucket bounds are inclusive on both ends and compare against the date keys. Both
                // callers pass a midnight start, so selectedDate stays on whole days.
                var group = groupedEvents.Where(g => g.Key >= selectedDate
                   && g.Key <= selectedDate.AddDays(skipBy - 1).Date).SelectMany(g => g).ToArray();
                var text = string.Empty;
                var valueString = string.Empty;

                var tempAvg = rollingAvg;

                text = selectedDate.ToString("dd");
                // The month abbreviation goes on the bucket that starts in the first 7 days of a
                // month for weekly buckets, or in the first 14 days for 14-day buckets, typically
                // giving one month label per month.
                if (daySkip < 8 && selectedDate.Day < 8)
                {
                    valueString = selectedDate.ToString("MMM");
                }
                else if (daySkip > 7 && daySkip < 15 && selectedDate.Day < 15)
                {
                    valueString = selectedDate.ToString("MMM");
                }
                if (group.Any())
                {
                    var groupEventIds = group.Select(e => e.Id).ToArray();
                    var behs = appliedBehaviours.Where(a => groupEventIds.Contains(a.EventId));
                    var rawPositives = new List<int>();
                    var rawNegatives = new List<int>();
                    foreach (var category in categories)
                    {
                        var categoryBehaviours = behaviours.Where(b => b.BehaviourCategoryId == category.Id).Select(b => b.Id);
                        var applied = behs.Where(a => categoryBehaviours.Contains(a.BehaviourId));
                        var value = CalculatePoints(applied, behaviours);

                        if (category.IsPositive)
                        {
                            rawPositives.Add(value);
                        }
                        else
                        {
                            rawNegatives.Add(value);
                        }
                    }
                    var total = rawPositives.Sum() + rawNegatives.Sum();
                    // Empty buckets keep tempAvg, which was set to the running value before the
                    // check.
                    tempAvg = CalculateAvg(singleCategory, total, ref rollingAvg);
                }

                data.Add(new Tuple<string, string, double>(valueString, text, tempAvg));

                // Advancing by skipBy puts the next bucket on the day after the current bucket's
                // last day.
                selectedDate = selectedDate.AddDays(skipBy);
                // After the first step the bucket length becomes daySkip; the first bucket only
                // served to align later buckets to Monday.
                if (skipStarted)
                {
                    skipBy = daySkip;
                    skipStarted = false;
                }
                

            }
            return data;
        }

         /// <summary>
         /// Hourly series for one class on one day. It loads the class's events from that day's
         /// midnight to the next and returns an empty list when there are none. Otherwise it runs
         /// the same behaviour and category queries as the range reports before splitting the day
         /// into half hours.
         /// </summary>
         private async Task<IEnumerable<Tuple<string, string, double>>> GetSplineDataForDayAsync(DateTime date, Class selectedClass, Guid categoryId, bool singleCategory)
        {
            var _date = date.Date;
            var _endOfDate = date.Date.AddDays(1);

            var data = new List<Tuple<string, string, double>>();

            IEnumerable<Event> events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                events = await repo.FindAllAsync(e => e.ClassId == selectedClass.Id && e.Time >= _date && e.Time < _endOfDate);
            }

            // Returning early skips the remaining queries when the day has no events.
            if (!events.Any()) return data;

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var eventids = events.Select(e => e.Id).ToArray();
                appliedBehaviours = await repo.FindAllAsync(a => eventids.Any(id => a.EventId == id));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var behaviourIds = appliedBehaviours.Select(a => a.BehaviourId).Distinct().ToArray();
                behaviours = await repo.FindAllAsync(b =>
                    !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && behaviourIds.Any(id => b.Id == id));
            }

            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }

            return CalculatedSingleDaySpline(singleCategory, events, appliedBehaviours, behaviours, categories);
        }

        /// <summary>
        /// Student variant of the single-day series. Events are taken from every class on that day,
        /// and the student filter is applied to the applied behaviours.
        /// </summary>
        private async Task<IEnumerable<Tuple<string, string, double>>> GetSplineDataForDayAsync(DateTime date, IEnumerable<Guid> studentIds, Guid categoryId, bool singleCategory)
        {
            var _date = date.Date;
            var _endOfDate = date.Date.AddDays(1);

            var data = new List<Tuple<string, string, double>>();

            IEnumerable<Event> events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                events = await repo.FindAllAsync(e => e.Time >= _date && e.Time < _endOfDate);
            }

            if (!events.Any()) return data;

            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var eventids = events.Select(e => e.Id).ToArray();
                appliedBehaviours = await repo.FindAllAsync(a => studentIds.Any(id => a.StudentId == id) && eventids.Any(id => a.EventId == id));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var behaviourIds = appliedBehaviours.Select(a => a.BehaviourId).Distinct().ToArray();
                behaviours = await repo.FindAllAsync(b =>
                    !SpecialBehaviourIds.Ids.Any(id => b.Id == id) && behaviourIds.Any(id => b.Id == id));
            }

            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }

            return CalculatedSingleDaySpline(singleCategory, events, appliedBehaviours, behaviours, categories);
        }


         /// <summary>
         /// Produces 18 points, two per hour for local hours 8 to 16. The first point of each hour
         /// is labelled, for example "8h", and covers minutes 0 to 29; the second is unlabelled and
         /// covers minutes 30 to 59. Each value is the summed behaviour points of that half hour
         /// passed through CalculateAvg, with one running value shared by both halves and all hours
         /// in order.
         /// </summary>
         private static IEnumerable<Tuple<string, string, double>> CalculatedSingleDaySpline(bool singleCategory,
            IEnumerable<Event> events,
            IEnumerable<AppliedBehaviour> appliedBehaviours, IEnumerable<Behaviour> behaviours,
            IEnumerable<BehaviourCategory> categories)
    {
            var data = new List<Tuple<string, string, double>>();
            var now = DateTime.UtcNow;
            // The current local UTC offset, truncated to whole hours by the int cast, shifts the
            // chart hours: local hour i is looked up under key i minus the offset. Example: with
            // an offset of +2, the 10h slot reads events whose Time.Hour is 8.
            var hourDifference = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalHours;
            var groupedEvents = events.GroupBy(e => e.Time.Hour);
            var rollingAvg = 0d;
            for (int i = 8; i < 17; i++)
            {

                // Groups are keyed by Time.Hour; FirstOrDefault returns null when no event fell in
                // that hour.
                var group = groupedEvents.FirstOrDefault(e => e.Key == (i - hourDifference));
                if (group == null)
                {
                    // An hour without events repeats the running value for both half-hour points.
                    data.Add(new Tuple<string, string, double>(string.Empty, i + "h", rollingAvg));
                    data.Add(new Tuple<string, string, double>(string.Empty, string.Empty, rollingAvg));

                }
                else
                {
                    // Minute 30 splits the hour. First-half ids are copied to an array, while
                    // second-half ids stay a deferred query over the group.
                    var firstHalfIds = group.Where(g => g.Time.Minute < 30).Select(e => e.Id).ToArray();
                    var lastHalfIds = group.Where(g => g.Time.Minute >= 30).Select(e => e.Id);

                    var firstAppliedBehaviours = appliedBehaviours.Where(a => firstHalfIds.Contains(a.EventId));
                    var lastAppliedBehaviours = appliedBehaviours.Where(a => lastHalfIds.Contains(a.EventId));

                    var rawPositives = new List<int>();
                    var rawNegatives = new List<int>();
                    var rawLastPositives = new List<int>();
                    var rawLastNegatives = new List<int>();

                    foreach (var category in categories)
                    {
                        var categoryBehaviours = behaviours.Where(b => b.BehaviourCategoryId == category.Id).Select(b => b.Id);
                        var applied = firstAppliedBehaviours.Where(a => categoryBehaviours.Contains(a.BehaviourId));
                        var appliedLast = lastAppliedBehaviours.Where(a => categoryBehaviours.Contains(a.BehaviourId));
                        var value = CalculatePoints(applied, behaviours);
                        var valueLast = CalculatePoints(appliedLast, behaviours);
                        if (category.IsPositive)
                        {
                            rawPositives.Add(value);
                            rawLastPositives.Add(valueLast);
                        }
                        else
                        {
                            rawNegatives.Add(value);
                            rawLastNegatives.Add(valueLast);
                        }
                    }

                    // The first half is averaged before the second, so the second half is smoothed
                    // against a running value that already includes the first.
                    var total = CalculateAvg(singleCategory, rawPositives.Sum() + rawNegatives.Sum(), ref rollingAvg);
                    data.Add(new Tuple<string, string, double>(string.Empty, i + "h", total));

                    var lastTotal = CalculateAvg(singleCategory, rawLastPositives.Sum() + rawLastNegatives.Sum(), ref rollingAvg);
                    data.Add(new Tuple<string, string, double>(string.Empty, string.Empty, lastTotal));
                }
            }
            return data;
        }

         /// <summary>
         /// Sums the Points of the behaviour matching each applied row. Rows whose behaviour is not
         /// in behaviours add nothing, and an empty input gives 0.
         /// </summary>
         private static int CalculatePoints(IEnumerable<AppliedBehaviour> appliedBehaviours,
            IEnumerable<Behaviour> behaviours)
        {
            var points = 0;
            foreach (var appliedB in appliedBehaviours)
            {
                var behaviour = behaviours.FirstOrDefault(c => c.Id == appliedB.BehaviourId);
                if (behaviour != null)
                {
                    points += behaviour.Points;
                }
            }

            return points;
        }

        /// <summary>
        /// Shared smoothing for the bucketed and hourly series. Outside single-category mode a
        /// nonzero input is halved, averaged with the running value, and stored as the new running
        /// value; a zero input returns the running value unchanged. Example: running value 3 and
        /// input 10 give (3 + 5)/2 = 4, and the running value becomes 4. In single-category mode
        /// the input is returned as is and the running value is never touched.
        /// </summary>
        private static double CalculateAvg(bool singleCategory, double input, ref double rollingAvg)
        {
            if (singleCategory)
            {
                return input;
            }
            else
            {
                if (input != 0)
                {
                    input /= 2;
                    input = (rollingAvg + input) / 2;
                    rollingAvg = input;

                }
                else if (input == 0)
                {
                    input = rollingAvg;
                }
                return input;
            }
        }

        /// <summary>
        /// Public entry for spline data. A request whose from and to share a date gets the hourly
        /// single-day series. Other requests get a by-date series only when barChartResults is
        /// true, and otherwise an empty array. A non-empty studentIds selects the student
        /// overloads; studentIds must not be null, because Any throws on null.
        /// </summary>
        public async Task<IEnumerable<Tuple<string, string, double>>> GenerateSplineChartData(DateTime from, DateTime to, Class selectedClass,
            IEnumerable<Guid> studentIds, bool barChartResults, Guid categoryId, bool singleCategory = false)
        {
            var isSameDate = @from.Date == to.Date;
            var isStudentClass = studentIds.Any();

            IEnumerable<Tuple<string, string, double>> data = null;
            if (isSameDate)
            {
                if (isStudentClass)
                {
                    data = await GetSplineDataForDayAsync(from, studentIds, categoryId, singleCategory);
                }
                else
                {
                    data = await GetSplineDataForDayAsync(from, selectedClass, categoryId, singleCategory);
                }
            }
            else if (barChartResults)
            {
                if (isStudentClass)
                {

                    data = await GenerateSplineChartDataByDate(from, to, selectedClass, studentIds, categoryId, singleCategory);
                }
                else
                {

                    data = await GenerateSplineChartDataByDate(from, to, selectedClass, categoryId, singleCategory);
                }
            }

            if(data == null)
            {
                // Requests that match no branch leave data null and receive an empty array
                // instead.
                return new Tuple<string,string,double>[]{};
            }

            return data;
        }

        /// <summary>
        /// Returns pie and bar data for a class from one set of queries. The window follows the bar
        /// rules, so ranges under 29 days are widened to four weeks, and the pie counts cover that
        /// widened window too. Categories arrive in repository order, not sorted by Order as in
        /// GetBarChart, which affects the positive colour pick and the order of arcs.
        /// </summary>
        public async Task<Tuple<IEnumerable<PieArcItem>, IEnumerable<DuplexBarItemGroup>>> GetReportClassAsync(DateTime from, DateTime to, Class selectedClass, Guid categoryId, bool singleCategory = false)
        {

            var fromDate = from;
            var disabledToDate = DateTime.MinValue;
            var timeDifference = to.AddDays(1).Date - from.Date;

            if (timeDifference.Days < 29)//show at least 4 bars
            {
                fromDate = to.AddDays(-28).Date;
                disabledToDate = from.Date;
            }
            else
            {
                fromDate = from.Date;
            }
            var toDate = to.AddDays(1).Date;

            IEnumerable<Event> events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var query = repo.AsQueryable();
                query = query.Where(e => e.Time >= fromDate && e.Time < toDate && e.ClassId == selectedClass.Id);
                events = await repo.ExecuteQueryAsync(query);
            }

            // A null query result ends the call with null rather than an empty tuple, so callers
            // must check for null.
            if (events == null)
            {
                return null;
            }


            IEnumerable<AppliedBehaviour> appliedBehaviours;
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var eventIds = events.Select(e => e.Id);
                appliedBehaviours = await repo.FindAllAsync(a => eventIds.Contains(a.EventId));
            }
            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var ids = appliedBehaviours.Select(a => a.BehaviourId).Distinct();
                // Here membership uses Contains rather than Any with equality; the selected
                // behaviours are the same.
                behaviours = await repo.FindAllAsync(b => !SpecialBehaviourIds.Ids.Contains(b.Id) && ids.Contains(b.Id));
            }
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                if (singleCategory)
                {
                    categories = new[] { await repo.FindAsync(c => c.Id == categoryId) };
                }
                else
                {
                    categories = await repo.AllAsync();
                }
            }

            var groups = generateBarReport(fromDate, toDate, events, appliedBehaviours, categories, behaviours,
                                singleCategory, disabledToDate);
            
            // Both reports are built from the same loaded collections, so pie totals and bar
            // counts come from identical rows.
            return new Tuple<IEnumerable<PieArcItem>, IEnumerable<DuplexBarItemGroup>>(generatePieReport(categories, behaviours, appliedBehaviours,
                                singleCategory), groups);
        }
       

        /// <summary>
        /// Builds a flat log with one entry per applied behaviour, newest event first, for a class
        /// or, when studentIds is non-empty, for those students within the class. The window widens
        /// a range of 2 to 28 days so it starts 28 days before to. Rows with an empty BehaviourId
        /// or an id in SpecialEventIds are excluded in the query, and events on Saturdays and
        /// Sundays are dropped afterwards.
        /// </summary>
        public async Task<IEnumerable<EventLogReport>> GetEventLogAsync(DateTime from, DateTime to, Guid classId, IEnumerable<Guid> studentIds)
        {
            var timeDifference = to.AddDays(1).Date - from.Date;

            DateTime _from;
            if (timeDifference.Days > 1 && timeDifference.Days < 29) //show 4 bars
            {
                _from = to.AddDays(-28).Date;
            }
            else
            {
                _from = from.Date;
            }
            var _to = to.AddDays(1).Date;

            var eventLogs = new List<EventLogReport>();
            IEnumerable<Guid> classStudentIds = null;
            // An empty studentIds means a whole-class report.
            var isClassReport = !studentIds.Any();

            Guid[] eventIds;
            Guid[] behaviourIds;
            IEnumerable<AppliedBehaviour> appliedBehaviors;
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var query = repo.AsQueryable();
                if(isClassReport)
                {
                query = query.Where(a => a.Event.Time >= _from && a.Event.Time < _to &&
                   a.Event.ClassId == classId && a.BehaviourId != Guid.Empty && !SpecialEventIds.Ids.Any(sId => a.BehaviourId == sId));
                }
                else
                {
                    // Student rows are still limited to events of classId.
                    query = query.Where(a => studentIds.Any(id=>id==a.StudentId) && (a.Event.Time >= _from && a.Event.Time < _to) &&
                   a.Event.ClassId == classId && a.BehaviourId != Guid.Empty && !SpecialEventIds.Ids.Any(sId => a.BehaviourId == sId));
                }

                appliedBehaviors = await repo.ExecuteQueryAsync(query);
                eventIds = appliedBehaviors.Select(a => a.EventId).Distinct().ToArray();
                behaviourIds = appliedBehaviors.Select(a => a.BehaviourId).Distinct().ToArray();
            }
            // No matching applied rows means nothing to log, so the empty list is returned before
            // the remaining queries.
            if (eventIds == null || !eventIds.Any())
            {
                return eventLogs;
            }

            IEnumerable<Event> events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                // Events are loaded by the ids found above, so each loaded event has at least one
                // applied row, which keeps First() below from throwing.
                events = await repo.FindAllAsync(e => eventIds.Any(id=>id==e.Id) && e.Time.DayOfWeek != DayOfWeek.Saturday
                             && e.Time.DayOfWeek != DayOfWeek.Sunday);
            }


            if (isClassReport)
            {
                // For a class report, student names come from the class's ClassStudent links;
                // otherwise they come from studentIds directly.
                using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
                {
                    var classStudents =  await repo.FindAllAsync(cs => cs.ClassId == classId);
                    classStudentIds = classStudents.Select(cs => cs.StudentId);
                }
            }




            
            IEnumerable<Student> students;
            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var query = repo.AsQueryable();
                if (isClassReport)
                {
                    query = query.Where(s => classStudentIds.Any(id => s.Id == id));
                }
                else
                {
                    query = query.Where(s => studentIds.Any(id => s.Id == id));
                }
                students = await repo.ExecuteQueryAsync(query);
            }

            IEnumerable<Behaviour> behaviours;
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                // Unlike the chart methods, SpecialBehaviourIds are not excluded here; every
                // behaviour referenced by a logged row is loaded.
                behaviours = await repo.FindAllAsync(b =>
                    behaviourIds.Any(id=> b.Id == id));
            }

            
            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                categories = await repo.AllAsync();
            }
            
            foreach (var e in events.OrderByDescending(e => e.Time))
            {
                // Event times go through ToLocalTime before formatting.
                var eventTimeLocal = e.Time.ToLocalTime();
                //Data collected for event
                var selectAppliedBehaviours = appliedBehaviors.Where(a => a.EventId == e.Id);
                // The behaviour shown for the whole event is taken from its first applied row, so
                // every student row of the event is labelled with that behaviour and its category.
                var selectBehaviour = behaviours.FirstOrDefault(b =>
                    b.Id == selectAppliedBehaviours.First().BehaviourId);
                // The category is looked up only when the behaviour was found; otherwise it stays
                // null.
                var selectCategory = selectBehaviour != null ? categories.FirstOrDefault(c => c.Id == selectBehaviour.BehaviourCategoryId) : null;
                var selectStudentIds = selectAppliedBehaviours.Select(a => a.StudentId);
                var selectStudents = students.Where(s => selectStudentIds.Contains(s.Id));

                //Data Collected for EventLogReport
                var behaviourName = selectBehaviour != null ? selectBehaviour.Name : "Reset";
                // When the behaviour is not found, the entry gets the name "Reset", empty ids,
                // order 0 and no icon. It is also marked positive and given a fixed fallback
                // colour.
                var behaviourId = selectBehaviour != null ? selectBehaviour.Id : Guid.Empty;
                var behaviourOrder = selectBehaviour != null ? selectBehaviour.Order : 0;
                var behaviourIcon = selectBehaviour != null ? selectBehaviour.Icon : string.Empty;
                var behaviourShowTrueColour = false;
                if (selectBehaviour != null)
                    behaviourShowTrueColour = selectBehaviour.ShowTrueColour;
                var categoryId = selectCategory != null ? selectCategory.Id : Guid.Empty;
                var isPositive = selectCategory != null ? selectCategory.IsPositive : true;
                var categoryOrder = selectCategory != null ? selectCategory.Order : 0;
                var colour = selectCategory != null ? selectCategory.Colour :0xff2e80ab;
                // Date and time use the current culture's short formats.
                var dateString = $"{eventTimeLocal.ToShortDateString()} {eventTimeLocal.ToShortTimeString()}";

                // One log entry per applied row, so an event applied to three students yields
                // three entries; a student who was not loaded gets an empty name.
                foreach (var a in selectAppliedBehaviours)
                {
                    var tempStudent = selectStudents.FirstOrDefault(s => s.Id == a.StudentId);
                    var log = new EventLogReport
                    {
                        BehaviourName = behaviourName,
                        BehaviourId = behaviourId,
                        BehaviourOrder = behaviourOrder,
                        CategoryOrder = categoryOrder,
                        IsPositive = isPositive,
                        CategoryId = categoryId,
                        IconName = behaviourIcon,
                        StudentName = tempStudent != null ? $"{tempStudent.FirstName} {tempStudent.LastName}" : string.Empty,
                        Colour = colour,
                        TrueColour = behaviourShowTrueColour,
                        Date = dateString
                    };
                    eventLogs.Add(log);
                }
            }
            return eventLogs;
        }
    }
}
