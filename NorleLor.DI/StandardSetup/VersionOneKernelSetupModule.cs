/*
 * Registers the Ninject bindings that map view-model and logic interfaces to the concrete classes
 * the kernel builds, plus an open-generic binding for Lazy<T>. Ninject calls Load once when the
 * module is handed to a kernel, and the kernel then uses these bindings for every Get and for
 * constructor injection. Bindings with InSingletonScope give one shared instance per kernel, while
 * bindings with no scope are transient and build a fresh object on each resolution. The Lazy<>
 * binding lets a class take Lazy<T> and defer resolving T until it first reads Value.
 */
using System;
using Ninject.Modules;

namespace NorleLor.DI.StandardSetup
{
    using Ninject;
    using Logic.Functions;
    using Logic.Functions.Interfaces;
    using Logic.Printing;
    using Logic.Printing.Interfaces;
    using Logic.Reporting;
    using Logic.Reporting.Interfaces;
    using Ninject.Activation;
    using Repository;
    using Repository.Functions.Interfaces;
    using Repository.Interfaces;
    using System.Reflection;
    using Logic.RemoteSignin;
    using Logic.RemoteSignin.Interfaces;
    using Logic.SyncManagement;
    using Logic.SyncManagement.Interfaces;
    using ViewModels.SyncManager;
    using ViewModels.SyncManager.Interfaces;
    using Logic.IncidentReporting;
    using Logic.IncidentReporting.Interfaces;
    using Logic.TeacherManagement.Interfaces;
    using Logic.TeacherManagement;
    using Logic.Logging.Interfaces;
    using Logic.Logging;
    using ViewModels.ExtendedWindowViewModels;
    using Logic.DetentionManagement.Interfaces;
    using Logic.DetentionManagement;
    using ViewModels.Interfaces.ExpandedWindowInterfaces;
    using Logic.SyncTime.Interfaces;
    using Logic.SyncTime;
    using ViewModels;
    using ViewModels.Interfaces;

    /// <summary>
    /// Kept internal to its assembly, so other assemblies reach these bindings only through a
    /// kernel that already loaded this module.
    /// </summary>
    class VersionOneKernelSetupModule : NinjectModule
    {
        #region Methods

        /// <summary>
        /// Runs during kernel construction; a duplicate Bind for the same interface here would give
        /// that interface two bindings, and a plain Get on it would then fail as ambiguous.
        /// </summary>
        public override void Load()
        {
            #region ViewModels

            // No scope means transient: each request for IVerticalCompositeViewModel constructs a
            // new VerticalCompositeViewModel.
            Bind<IVerticalCompositeViewModel>().To<VerticalCompositeViewModel>();
            // Singleton scope makes every consumer that injects IStudentViewModel share one
            // StudentViewModel for the kernel's lifetime, so state set through one reference is
            // seen by all.
            Bind<IStudentViewModel>().To<StudentViewModel>().InSingletonScope();
            Bind<IClassViewModel>().To<ClassViewModel>().InSingletonScope();
            // Being a singleton, repeated calls to GetPrimaryViewModel on the same kernel return
            // the same MainWindowCompositeViewModel instance.
            Bind<IPrimaryCompositeViewModel>().To<MainWindowCompositeViewModel>().InSingletonScope();
            Bind<ILoginViewModel>().To<LoginViewModel>();
            Bind<IExtendedCompositeViewModel>().To<ExtendedCompositeViewModel>().InSingletonScope();
            Bind<IReportViewModel>().To<ReportViewModel>().InSingletonScope();
            Bind<IAdminViewModel>().To<AdminViewModel>();
            Bind<IStarOfDayViewModel>().To<StarOfDayViewModel>().InSingletonScope();
            Bind<IBehaviourCustomisationViewModel>().To<BehaviourCustomisationViewModel>();
            Bind<IBehaviourViewModel>().To<BehaviourViewModel>().InSingletonScope();
            Bind<ISettingsViewModel>().To<SettingsViewModel>();
            Bind<IMessageViewModel>().To<MessageViewModel>();
            Bind<IClassStudentSetupViewModel>().To<ClassStudentSetupViewModel>().InSingletonScope();
            Bind<IPasswordManageViewModel>().To<PasswordManageViewModel>();

            #endregion

            #region Logic

            #region Functions

            // The logic bindings below are all transient, so each injection builds its own
            // implementation object unless a binding says otherwise.
            Bind<ICalculateStudentState>().To<StudentStateManager>();
            Bind<ITeacherSetupViewModel>().To<TeacherSetupViewModel>();
            // ClassManager is bound to four interfaces separately; a class that injects both
            // IAddClass and IGetClasses receives two distinct ClassManager objects, so no instance
            // state is shared between them.
            Bind<IAddClass>().To<ClassManager>();
            Bind<IEditClass>().To<ClassManager>();
            Bind<IGetClasses>().To<ClassManager>();
            Bind<IDeleteClass>().To<ClassManager>();
            Bind<IAddStudent>().To<StudentManager>();
            Bind<IEditStudent>().To<StudentManager>();
            Bind<IGetStudents>().To<StudentManager>();
            Bind<IDeleteStudent>().To<StudentManager>();
            Bind<IGetBehaviourCategories>().To<BehaviourManager>();
            Bind<IGetBehaviours>().To<BehaviourManager>();
            Bind<ISetupBehaviours>().To<BehaviourManager>();
            Bind<ISetStudentBehaviour>().To<BehaviourManager>();
            Bind<IEditBehaviour>().To<BehaviourManager>();
            Bind<IPieReport>().To<ReportManager>();
            Bind<IChartReport>().To<ReportManager>();
            Bind<ISplineReport>().To<ReportManager>();
            Bind<IEventLog>().To<ReportManager>();
            Bind<ICreatePrintReport>().To<ReportPrintManager>();
            Bind<ILoginUser>().To<CredentialManager>();
            Bind<ICreateUser>().To<CredentialManager>();
            Bind<IAuthenticate>().To<AuthenticationManager>();
            Bind<IHttpVerbs>().To<AuthenticationManager>();
            // The SyncDown bindings are transient, so each consumer of these interfaces gets its
            // own SyncDown object.
            Bind<IHttpGetPupils>().To<SyncDown>();
            Bind<IHttpGetClasses>().To<SyncDown>();
            Bind<IHttpGetClassPupils>().To<SyncDown>();
            Bind<IHttpGetEvents>().To<SyncDown>();
            Bind<IHttpGetBehaviours>().To<SyncDown>();
            Bind<IHttpGetBehaviourCategories>().To<SyncDown>();
            Bind<IHttpGetIcons>().To<SyncDown>();
            Bind<ISyncError>().To<SyncDown>();
            // The SyncUp bindings are likewise transient, one new SyncUp per resolved interface.
            Bind<IHttpUploadEvents>().To<SyncUp>();
            Bind<IHttpUploadAppliedBehaviours>().To<SyncUp>();
            Bind<IHttpUploadPupils>().To<SyncUp>();
            Bind<IHttpUploadIncidentReports>().To<SyncUp>();
            Bind<IClearUploads>().To<SyncUp>();
            Bind<ISyncManager>().To<SyncManager>();
            Bind<IStoreTeacherData>().To<TeacherDataManager>();
            Bind<IStoreApplicationSettings>().To<ApplicationDataManager>();
            Bind<IGetApplicationSettings>().To<ApplicationDataManager>();
            Bind<ICreateIncidentReport>().To<IncidentReportingManager>();
            Bind<IGetIncidentReports>().To<IncidentReportingManager>();
            Bind<IGetIncidentDetails>().To<IncidentDetails>();
            Bind<IGetCompletedIncidentReports>().To<IncidentReportingManager>();
            Bind<IHttpGetOverview>().To<HttpReportingManager>();
            Bind<IGetImage>().To<ImageManager>();
            Bind<IHasher>().To<Hasher>();
            Bind<ICheckHash>().To<Hasher>();
            Bind<IUserRepositoryFactory>().To<UserRepositoryFactory>();
            Bind<IGetTeacherClassesAsync>().To<TeacherManager>();
            Bind<IGetPupilsBySearch>().To<TeacherManager>();
            Bind<IAssignPupilToClassTemporaryAssociation>().To<TeacherManager>();
            Bind<IAssignClassToTeacherTemporary>().To<TeacherManager>();
            Bind<IGetTeacherYears>().To<TeacherManager>();
            Bind<ICreateTemporaryClass>().To<TeacherManager>();
            Bind<IUserLoginLogging>().To<UserLoggingManager>();
            Bind<IGetPupilBookedDetentions>().To<BookedDetentionsManager>();
            Bind<IGetPupilPoints>().To<PointsManager>();
            Bind<IGetSyncTime>().To<SyncTimeService>();
            Bind<ISetSyncTime>().To<SyncTimeService>();

            #endregion

            #endregion

            // For a request such as Lazy<IGetStudents>, GenericArguments[0] is IGetStudents;
            // reflection finds LazyProvider by its name string, closes it over that type and
            // invokes it on this module with the requesting kernel. Renaming LazyProvider or
            // making it static would make GetMethod return null and break every Lazy<> resolution
            // at run time.
            Bind(typeof(Lazy<>)).ToMethod(c => GetType().GetMethod(
            "LazyProvider", BindingFlags.Instance | BindingFlags.NonPublic).
            MakeGenericMethod(c.GenericArguments[0]).Invoke(this, 
            new object[] { c.Kernel }));
        }

        /// <summary>
        /// Generic helper reached only through reflection; it captures the kernel so resolution
        /// happens later, against the same container.
        /// </summary>
        protected Lazy<T> LazyProvider<T>(IKernel kernel)
        {
            // kernel.Get<T>() runs only on the first read of Value, and Lazy<T> caches that
            // result, so T's own scope rules apply just once per Lazy instance.
            return new Lazy<T>(() => kernel.Get<T>());
        }

        #endregion
    }
}
