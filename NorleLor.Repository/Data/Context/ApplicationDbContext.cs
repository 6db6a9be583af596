/*
 * Opens the local SQLite database through Entity Framework Core with the Identity tables. Each
 * instance works out the file path; under a static lock, the first instance in the process creates
 * the folder and the schema, and later ones skip that. OnConfiguring points SQLite at that path,
 * and OnModelCreating adds the Identity tables and the app's entities.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;

namespace NorleLor.Data.Context
{
    /// <summary>
    /// The local SQLite database, a file in the user's local application data folder
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        private const string DATABASE_FILE_NAME = "norlelor.db";
        /// <summary>
        /// Guards _createdDatabasePath, which all instances share.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _createdDatabasePath;
        private readonly string _databasePath;

        public ApplicationDbContext()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TracktItLights");
            // The path must be set before the Database call below, because OnConfiguring reads it
            // when the context starts up.
            _databasePath = Path.Combine(folder, DATABASE_FILE_NAME);

            // the schema is made once per process ...
            lock (_lock)
            {
                if (_createdDatabasePath != _databasePath)
                {
                    Directory.CreateDirectory(folder);
                    // If the database file already exists, EnsureCreated leaves its schema as it
                    // is, so entities added later get no tables there.
                    Database.EnsureCreated();
                    // Set only after creation succeeds, so if it throws, the next instance tries
                    // again.
                    _createdDatabasePath = _databasePath;
                }
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + _databasePath);
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // The base call adds the Identity tables for ApplicationUser, so it must run first.
            base.OnModelCreating(builder);

            // Each Entity call puts the type in the model even though no DbSet names it.
            builder.Entity<AppliedBehaviour>();
            builder.Entity<AppliedDetention>();
            builder.Entity<Behaviour>();
            builder.Entity<BehaviourCategory>();
            builder.Entity<BehaviourDetentionGroup>();
            builder.Entity<Class>();
            builder.Entity<ClassBehaviour>();
            builder.Entity<ClassStudent>();
            builder.Entity<Event>();
            builder.Entity<PasswordQuestion>();
            builder.Entity<RecentLoggedEvent>();
            builder.Entity<SchoolSetting>();
            builder.Entity<Student>();
            builder.Entity<IncidentReport>();
            builder.Entity<Location>();
            builder.Entity<Trigger>();
            builder.Entity<Motive>();
            // The full name keeps it apart from System.Action.
            builder.Entity<Models.IncidentReporting.Action>();
            builder.Entity<PhysicalRestraintDropdownItem>();
        }
    }
}
