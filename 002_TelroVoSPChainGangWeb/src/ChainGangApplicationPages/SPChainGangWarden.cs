/*
 * Lists the ChainGangJob timer jobs and report folders of one chosen site collection, and creates,
 * edits, runs at once or deletes such a job. The JobId request value picks the mode: missing or
 * unknown shows the job and report listings, "New" shows the creation form, and a job id shows the
 * edit form for that job. Controls are bound once per request in BindControls, and the button
 * handlers turn the form into a job and schedule through ConstructSchedule, UpdateJobSchedule and
 * UpdateJob. OnPreRender then copies the stored job back into the form and decides which sections
 * and schedule rows show. The currentJob field is shared by all of these and is replaced whenever
 * a new job is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.TimerJobs;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Web.ChainGangApplicationPages
{
    /// <summary>
    /// Mode and target job are worked out again from the JobId request value on every read, so the
    /// properties below recompute them; only the loaded job is cached, in currentJob.
    /// </summary>
    public class SPChainGangWarden : OperationsPage
    {
        /// <summary>
        /// Control fields are filled by ASP.NET from the markup controls with the same IDs; this
        /// code only binds, reads, shows or hides them.
        /// </summary>
        protected ListBox ReportsList;
        protected ListBox SPChainGangJobs;
        protected UserControls.ListPicker ConfigurationListPicker;
        /// <summary>
        /// Cache behind CurrentJob. CreateTimerJob overwrites it, so after a job is created every
        /// later CurrentJob read in the same request returns the new job.
        /// </summary>
        private ChainGangJob currentJob;
        protected ScriptLink jqueryLink;
        protected ScriptLink jqueryBlockUILink;
        protected System.Web.UI.WebControls.Label LabelMessage;
        protected System.Web.UI.WebControls.Label LabelErrorMessage;
        protected ValidationSummary ValSummary;
        protected SiteAdministrationSelector SiteCollectionSelector;
        protected System.Web.UI.UserControl ScheduledScansSection;
        protected System.Web.UI.WebControls.Button AddJob;
        protected System.Web.UI.WebControls.Button RemoveJob;
        protected System.Web.UI.WebControls.Button ModifyJob;
        protected System.Web.UI.UserControl ReportsSection;
        protected ListBox ReportsListBox;
        protected System.Web.UI.WebControls.Button ViewReportButton;
        protected HyperLink ReportsListHyperlink;
        protected System.Web.UI.UserControl ScanTitleSection;
        protected InputFormTextBox NewScanTitle;
        protected InputFormRequiredFieldValidator ReqValNewScanTitle;
        protected System.Web.UI.UserControl JobDetailsSection;
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral LabelJobTitle;
        protected System.Web.UI.WebControls.Label LabelWebApplication;
        protected System.Web.UI.WebControls.Label LabelLastRunTime;
        protected System.Web.UI.WebControls.Label LabelEnabled;
        protected System.Web.UI.WebControls.Label LabelSchedule;
        protected System.Web.UI.UserControl EmailsSection;
        protected InputFormTextBox NotificationEmails;
        protected System.Web.UI.UserControl ConfigureScanSection;
        protected HyperLink CreateConfigurationListHyperlink;
        protected System.Web.UI.UserControl ScanModeSection;
        protected DropDownList ConfigureScanMode;
        protected System.Web.UI.UserControl ScanServerSection;
        protected DropDownList ServersList;
        protected System.Web.UI.UserControl SectionScheduleType;
        protected Panel RegularSchedulePanel;
        protected RadioButton RadioButtonSPYearlySchedule;
        protected RadioButton RadioButtonSPMonthlySchedule;
        protected RadioButton RadioButtonSPWeeklySchedule;
        protected RadioButton RadioButtonSPDailySchedule;
        protected RadioButton RadioButtonSPHourlySchedule;
        protected RadioButton RadioButtonSPMinutesSchedule;
        protected RadioButton RadioButtonSPOneTimeSchedule;
        protected System.Web.UI.UserControl SectionScheduleSettings;
        protected System.Web.UI.UserControl ScheduleValidator;
        protected CustomValidator ScheduleLogicValidator;
        protected System.Web.UI.UserControl EmptyScheduleMessage;
        /// <summary>
        /// Schedule inputs: each sits two levels below the row that SetScheduleVisibility shows or
        /// hides through Parent.Parent, and ConstructSchedule and UpdateSchedule read and write
        /// them per schedule type.
        /// </summary>
        protected InputFormTextBox TxtBeginDay;
        protected InputFormTextBox TxtEndDay;
        protected DropDownList DDLBeginDayOfWeek;
        protected DropDownList DDLEndDayOfWeek;
        protected InputFormTextBox TxtBeginHour;
        protected InputFormTextBox TxtEndHour;
        protected InputFormTextBox TxtBeginMinute;
        protected InputFormTextBox TxtEndMinute;
        protected DropDownList DDLBeginMonth;
        protected DropDownList DDLEndMonth;
        protected InputFormTextBox TxtBeginSecond;
        protected InputFormTextBox TxtEndSecond;
        protected InputFormTextBox TxtInterval;
        protected DateTimeControl DTCTime;
        protected System.Web.UI.UserControl Buttons;
        protected System.Web.UI.WebControls.Button BtnExecute;
        protected System.Web.UI.WebControls.Button BtnDelete;
        protected System.Web.UI.WebControls.Button BtnEditJob;

        /// <summary>
        /// Loads the job lazily from the farm configuration by the JobId request value. A value
        /// that converts to Guid.Empty, or an object that is not a ChainGangJob, leaves it null,
        /// and a null result is looked up again on the next read.
        /// </summary>
        protected ChainGangJob CurrentJob
        {
            get
            {
                if (currentJob == null)
                {
                    var id = Request["JobId"].ConvertToGuid();
                    if (id != Guid.Empty)
                        currentJob = SPFarm.Local.GetObject(id) as ChainGangJob;
                }

                return currentJob;
            }
        }

        /// <summary>
        /// The three modes of the page, derived from JobId in CurrentAction.
        /// </summary>
        private enum Action { ManageJobs, AddNewJob, ModifyJob }

        /// <summary>
        /// The literal "New" is tested before any lookup, so a creation request never loads a job;
        /// a JobId naming an existing ChainGangJob gives ModifyJob, and anything else, including a
        /// missing or unknown id, falls back to the listings.
        /// </summary>
        private Action CurrentAction
        {
            get
            {
                var jobId = Request["JobId"];
                
                if (jobId.EqualsByContent("New")) return Action.AddNewJob;
                if (CurrentJob != null) return Action.ModifyJob;
                
                return Action.ManageJobs;
            }
        }

        /// <summary>
        /// A checked radio button takes precedence over the stored schedule, so picking another
        /// type for an existing job shows that type's fields. With nothing checked it falls back to
        /// the job's schedule type, and it is null for a new job with no choice yet.
        /// </summary>
        protected string ScheduleTypeName
        {
            get
            {
                var chosenScheduleTypeName = GetChosenScheduleTypeName();
                return !string.IsNullOrEmpty(chosenScheduleTypeName)
                           ? chosenScheduleTypeName
                           : CurrentScheduleTypeName;
            }
        }

        /// <summary>
        /// Returns the type name of the checked schedule, which ConstructSchedule later matches as
        /// a string, or an empty string when no button is checked; the minutes button maps to
        /// SPMinuteSchedule.
        /// </summary>
        private string GetChosenScheduleTypeName()
        {
            var chosenScheduleTypeName = string.Empty;
            if (RadioButtonSPYearlySchedule.Checked)
                chosenScheduleTypeName = typeof(SPYearlySchedule).Name;
            else if (RadioButtonSPMonthlySchedule.Checked)
                chosenScheduleTypeName = typeof(SPMonthlySchedule).Name;
            else if (RadioButtonSPWeeklySchedule.Checked)
                chosenScheduleTypeName = typeof(SPWeeklySchedule).Name;
            else if (RadioButtonSPDailySchedule.Checked)
                chosenScheduleTypeName = typeof(SPDailySchedule).Name;
            else if (RadioButtonSPHourlySchedule.Checked)
                chosenScheduleTypeName = typeof(SPHourlySchedule).Name;
            else if (RadioButtonSPMinutesSchedule.Checked)
                chosenScheduleTypeName = typeof(SPMinuteSchedule).Name;
            else if (RadioButtonSPOneTimeSchedule.Checked)
                chosenScheduleTypeName = typeof(SPOneTimeSchedule).Name;
            return chosenScheduleTypeName;
        }

        /// <summary>
        /// Compared with ScheduleTypeName in OnPreRender; null in add and listing modes, which also
        /// makes the one-time button visible in SetScheduleVisibility.
        /// </summary>
        protected string CurrentScheduleTypeName
        {
            get { return CurrentJobSchedule == null ? null : CurrentJobSchedule.GetType().Name; }
        }

        /// <summary>
        /// Only an edited job has a stored schedule; in the other modes this is null.
        /// </summary>
        private SPSchedule CurrentJobSchedule
        {
            get { return CurrentAction == Action.ModifyJob ? CurrentJob.Schedule : null; }
        }

        /// <summary>
        /// Guid.Empty when the selector has no current site collection, which BindControls and
        /// BtnExecute_Click treat as nothing to do.
        /// </summary>
        protected Guid ChosenSiteCollectionId
        {
            get { return SiteCollectionSelector.CurrentId.ConvertToGuid(); }
        }

        public override string PageToRedirectOnCancel
        {
            get { return new Uri(Request.Url, Request.RawUrl).GetLeftPart(UriPartial.Path); }
        }

        /// <summary>
        /// Fills the read-only detail labels of the edit form; it needs CurrentJob to be non-null,
        /// which OnPreRender checks before calling it.
        /// </summary>
        private void UpdateJobDetailsSection()
        {
            LabelJobTitle.Text = SPHttpUtility.NoEncode(CurrentJob.Title);
                LabelWebApplication.Text = CurrentJob.WebApplication != null
                                           ? SPHttpUtility.NoEncode(CurrentJob.WebApplication.Name)
                                           : "N/A";

                // A LastRunTime equal to DateTime.MinValue means the job has never run and is
                // shown as N/A; other values use the current culture's format.
                var runTime = CurrentJob.LastRunTime;
                LabelLastRunTime.Text = SPHttpUtility.HtmlEncode(DateTime.Compare(runTime, DateTime.MinValue) == 0
                                                                 ? "N/A"
                                                                 : runTime.ToString(System.Globalization.CultureInfo.CurrentCulture));

                LabelEnabled.Text = CurrentJob.IsDisabled ? "No" : "Yes";
                // A one-time schedule is described by its run time; any other type shows its own
                // ToString text.
                LabelSchedule.Text = CurrentJob.Schedule is SPOneTimeSchedule
                                     ? "Run one-time at " + ((SPOneTimeSchedule)CurrentJob.Schedule).Time
                                     : CurrentJob.Schedule.ToString();
        }

        /// <summary>
        /// On a postback BindControls does its work here, before base.OnLoad; on a first request
        /// this call returns at once and binding waits for OnLoadComplete, so controls are bound
        /// exactly once per request.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            BindControls(true);
            base.OnLoad(e);
        }

        /// <summary>
        /// While editing, if the selector's site collection differs from the job's own, Redirect
        /// returns to the listing, which shows the selected site collection because
        /// PageToRedirectOnCancel drops JobId.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            BindControls(false);
            if (CurrentAction == Action.ModifyJob && CurrentJob.SiteCollectionId != ChosenSiteCollectionId)
                Redirect();
            
            base.OnLoadComplete(e);
        }

        /// <summary>
        /// The scan mode and server lists are filled during init on every request in both form
        /// modes, so their items exist before posted values are applied and before OnPreRender
        /// selects the job's values in them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (CurrentAction != Action.ManageJobs)
            {
                // Each JobMode becomes an item whose value is its integer; for a mode with value 1
                // the list posts "1", which UpdateJob parses back with Enum.Parse and OnPreRender
                // finds by the same text.
                ConfigureScanMode.DataSource =
                    Enum.GetValues(typeof(JobMode)).Cast<JobMode>().Select(
                        jobMode => new DictionaryEntry((int)jobMode, jobMode.ToFriendlyString()));
                ConfigureScanMode.DataValueField = "Key";
                ConfigureScanMode.DataTextField = "Value";
                ConfigureScanMode.DataBind();

                // Item values are server names, the key SPFarm.Local.Servers is indexed by in
                // BtnSaveJob_Click and the value OnPreRender matches against the job's server.
                ServersList.DataSource = SPFarm.Local.Servers.Cast<SPServer>().Select(server => new DictionaryEntry(server.Name, server.DisplayName));
                ServersList.DataValueField = "Key";
                ServersList.DataTextField = "Value";
                ServersList.DataBind();
            }
        }

        /// <summary>
        /// Limits the configuration list picker to lists of the chosen site collection whose base
        /// template is the configuration list template, then binds it.
        /// </summary>
        private void SetConfigList()
        {
            ConfigurationListPicker.SiteCollectionId = ChosenSiteCollectionId;
            ConfigurationListPicker.ListFilter =
                list =>
                list.BaseTemplate == (SPListTemplateType)GlobalConstants.ConfigurationListTemplateId;
            ConfigurationListPicker.DataBind();
        }

        /// <summary>
        /// Reads the selected report URL straight from the posted form and redirects the browser to
        /// it; item values are set to report URLs in BindControls.
        /// </summary>
        public void btnViewReport_Click(object sender, EventArgs e)
        {
            SPUtility.Redirect(Request.Form[ReportsListBox.UniqueID], SPRedirectFlags.Default,
                               HttpContext.Current);
        }

        /// <summary>
        /// The parameter tells which stage is calling: true from OnLoad, false from OnLoadComplete.
        /// The method acts only when that matches IsPostBack, so exactly one of the two calls does
        /// the work.
        /// </summary>
        private void BindControls(bool onPostBack)
        {
            if (onPostBack != IsPostBack) return;

            var selectedSiteCollectionId = ChosenSiteCollectionId;
            // With no site collection chosen nothing is bound.
            if (selectedSiteCollectionId == Guid.Empty) return;

            using (var site = new SPSite(selectedSiteCollectionId))
            {

                // Without the list templates feature on the chosen site collection the page shows
                // an error and binds nothing; OnPreRender then skips all further setup because
                // this label is visible.
                if (site.Features[GlobalConstants.SPChainGangListTemplatesFeatureId] == null)
                {
                    LabelErrorMessage.Text = "<br />SPChainGangListTemplates feature is not activated at this site collection.";
                    LabelErrorMessage.Visible = true;
                    return;
                }

                if (CurrentAction == Action.ManageJobs)
                {
                    // Keeps ChainGangJob definitions of the site's web application that belong to
                    // this site collection; the anonymous pair holds the cast result so the cast
                    // is done once per job. Titles starting with the immediate-run template
                    // formatted with an empty title are left out; BtnExecute_Click names its jobs
                    // with the same template.
                    IEnumerable<SPJobDefinition> scheduledJobs =
                        site.WebApplication.JobDefinitions.Select(job => new
                            {
                                job,
                                chainGangJob = job as ChainGangJob
                            })
                        .Where(e => e.chainGangJob != null 
                               && e.chainGangJob.SiteCollectionId == selectedSiteCollectionId 
                               && !e.job.Title.StartsWith(string.Format(GlobalConstants.ImmediateRunJobNameTemplate, string.Empty)))
                        .Select(e => e.job);

                    // Item value is the job id, which DeleteJob reads back from the posted form.
                    foreach (var job in scheduledJobs)
                        SPChainGangJobs.Items.Add(new ListItem(job.Title, job.Id.ToString()));

                    ReportsListHyperlink.NavigateUrl = LinkHelpers.CombineLinks(site.Url, site.RootWeb.Lists[GlobalConstants.ReportsListName].DefaultViewUrl);

                    // Only the text before the {0} placeholder is matched; a pattern such as "Scan
                    // {0}" gives "Scan ", and a pattern without {0} is matched in full.
                    var folderNamePattern = GlobalConstants.ReportFolderNamePattern;
                    var indexOfDelimiter = folderNamePattern.IndexOf("{0}");
                    
                    var folderNamePatternFixedPart = folderNamePattern
                        .Substring(0, indexOfDelimiter != -1 ? indexOfDelimiter : folderNamePattern.Length);
                    // Report folders are the items whose URL field contains that fixed text; every
                    // item in the reports list is expected to have a URL value, since ToString is
                    // called on it.
                    var foldersWithReports = site.RootWeb.Lists[GlobalConstants.ReportsListName].Items.Cast<SPListItem>().Where(
                        folder => folder["URL"].ToString()
                            .Contains(folderNamePatternFixedPart)).ToList();
                    // The arguments are swapped in the comparison, so the newest item comes first
                    // and OnPreRender's default selection picks the latest report.
                    foldersWithReports.Sort((folder1, folder2) => DateTime.Compare( (DateTime) folder2[SPBuiltInFieldId.Created], (DateTime) folder1[SPBuiltInFieldId.Created]));
                    
                    foreach (var folder in foldersWithReports)
                    {
                        var created = (DateTime)folder[SPBuiltInFieldId.Created];
                        // Display text is the creation time in short date and long time form; the
                        // item value is the link part of the URL field, parsed from its stored
                        // text by SPFieldUrlValue.
                        var folderName = string.Format("{0} {1}", created.ToShortDateString(), created.ToLongTimeString());
                        
                        var reportLink = new SPFieldUrlValue(folder["URL"].ToString());
                        ReportsListBox.Items.Add(new ListItem(folderName, reportLink.Url));
                    }
                }
                else
                {
                    // Form modes need the configuration lists and the create-list link instead of
                    // the listings.
                    SetConfigList();

                    // The markup's NavigateUrl serves as a format string whose placeholders
                    // receive, in order, the root web URL, the list templates feature id and the
                    // configuration list template id.
                    CreateConfigurationListHyperlink.NavigateUrl = string.Format(CreateConfigurationListHyperlink.NavigateUrl,
                                                                site.RootWeb.Url,
                                                                GlobalConstants.SPChainGangListTemplatesFeatureId,
                                                                GlobalConstants.ConfigurationListTemplateId);
                }
            }
        }

        /// <summary>
        /// Switch on the runtime type of an object: Do runs the first case whose type equals the
        /// source's type exactly, or the first default case reached, and then stops. Matching is by
        /// exact type, so a subclass of a case type matches nothing, and a default placed before
        /// other cases wins over them.
        /// </summary>
        public static class TypeSwitch
        {
            /// <summary>
            /// One case: the action to run with the source, the type it matches, and whether it
            /// matches any source.
            /// </summary>
            public class CaseInfo
            {
                public Action<object> Action { get; set; }
                public Type Target { get; set; }
                public bool IsDefault { get; set; }
            }

            /// <summary>
            /// Parameterless callback for the overloads below; inside this class the name Action
            /// means this delegate, not the page's Action enum.
            /// </summary>
            public delegate void Action();

            /// <summary>
            /// Wraps a typed action so Do can call it with an object; the cast holds because Do
            /// only calls it after an exact type match.
            /// </summary>
            public static CaseInfo Case<T>(Action<T> action)
            {
                return new CaseInfo()
                {
                    Action = (x => action((T) x)),
                    Target = typeof(T)
                };
            }
            
            /// <summary>
            /// Same matching as above, for an action that does not need the value.
            /// </summary>
            public static CaseInfo Case<T>(Action action)
            {
                return new CaseInfo()
                {
                    Action = (x => action()),
                    Target = typeof(T)
                };
            }

            /// <summary>
            /// A default case has no target type and matches any source, so it belongs last.
            /// </summary>
            public static CaseInfo Default(Action action)
            {
                return new CaseInfo()
                {
                    Action = (x => action()),
                    IsDefault = true
                };
            }

            /// <summary>
            /// The source must not be null, since its runtime type is read first; if no case
            /// matches, nothing runs. With an SPDailySchedule source, the yearly, monthly and
            /// weekly cases are passed over and the daily one runs.
            /// </summary>
            public static void Do(object source, params CaseInfo[] cases)
            {
                var type = source.GetType();
                foreach (var entry in cases)
                {
                    if (entry.IsDefault || type == entry.Target)
                    {
                        entry.Action(source);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the stored schedule into the matching inputs and checks its radio button. The
        /// schedule comes from CurrentJobSchedule and must be non-null; OnPreRender calls this only
        /// when the stored type name is known and equals ScheduleTypeName.
        /// </summary>
        private void UpdateSchedule()
        {
            TypeSwitch.Do(
                CurrentJobSchedule,
                TypeSwitch.Case<SPYearlySchedule>(x =>
                    {
                        TxtBeginDay.Text = x.BeginDay.ToString();
                        TxtBeginHour.Text = x.BeginHour.ToString();
                        TxtBeginMinute.Text = x.BeginMinute.ToString();
                        // Month lists are set by SelectedValue, so their item values must be month
                        // numbers as text, such as "3".
                        DDLBeginMonth.SelectedValue = x.BeginMonth.ToString();
                        TxtBeginSecond.Text = x.BeginSecond.ToString();
                        TxtEndDay.Text = x.EndDay.ToString();
                        TxtEndHour.Text = x.EndHour.ToString();
                        TxtEndMinute.Text = x.EndMinute.ToString();
                        DDLEndMonth.SelectedValue = x.EndMonth.ToString();
                        TxtEndSecond.Text = x.EndSecond.ToString();
                        RadioButtonSPYearlySchedule.Checked = true;
                    }),
                TypeSwitch.Case<SPMonthlySchedule>(x =>
                    {
                        TxtBeginDay.Text = x.BeginDay.ToString();
                        TxtBeginHour.Text = x.BeginHour.ToString();
                        TxtBeginMinute.Text = x.BeginMinute.ToString();
                        TxtBeginSecond.Text = x.BeginSecond.ToString();
                        TxtEndDay.Text = x.EndDay.ToString();
                        TxtEndHour.Text = x.EndHour.ToString();
                        TxtEndMinute.Text = x.EndMinute.ToString();
                        TxtEndSecond.Text = x.EndSecond.ToString();
                        RadioButtonSPMonthlySchedule.Checked = true;
                    }),

                TypeSwitch.Case<SPWeeklySchedule>(x =>
                    {
                        // Day lists hold DayOfWeek names such as "Monday", which ConstructSchedule
                        // parses back ignoring case.
                        DDLBeginDayOfWeek.SelectedValue = x.BeginDayOfWeek.ToString();
                        TxtBeginHour.Text = x.BeginHour.ToString();
                        TxtBeginMinute.Text = x.BeginMinute.ToString();
                        TxtBeginSecond.Text = x.BeginSecond.ToString();
                        DDLEndDayOfWeek.SelectedValue = x.EndDayOfWeek.ToString();
                        TxtEndHour.Text = x.EndHour.ToString();
                        TxtEndMinute.Text = x.EndMinute.ToString();
                        TxtEndSecond.Text = x.EndSecond.ToString();
                        RadioButtonSPWeeklySchedule.Checked = true;
                    }),
                TypeSwitch.Case<SPDailySchedule>(x =>
                    {
                        TxtBeginHour.Text = x.BeginHour.ToString();
                        TxtBeginMinute.Text = x.BeginMinute.ToString();
                        TxtBeginSecond.Text = x.BeginSecond.ToString();
                        TxtEndHour.Text = x.EndHour.ToString();
                        TxtEndMinute.Text = x.EndMinute.ToString();
                        TxtEndSecond.Text = x.EndSecond.ToString();
                        RadioButtonSPDailySchedule.Checked = true;
                    }),
                TypeSwitch.Case<SPHourlySchedule>(x =>
                    {
                        TxtBeginMinute.Text = x.BeginMinute.ToString();
                        TxtEndMinute.Text = x.EndMinute.ToString();
                        RadioButtonSPHourlySchedule.Checked = true;
                    }),
                TypeSwitch.Case<SPMinuteSchedule>(x =>
                    {
                        TxtBeginSecond.Text = x.BeginSecond.ToString();
                        TxtEndSecond.Text = x.EndSecond.ToString();
                        TxtInterval.Text = x.Interval.ToString();
                        RadioButtonSPMinutesSchedule.Checked = true;
                    }),
                TypeSwitch.Case<SPOneTimeSchedule>(x =>
                    {
                        // A one-time schedule uses only the date control.
                        DTCTime.SelectedDate = x.Time;
                        RadioButtonSPOneTimeSchedule.Checked = true;
                    }));
        }

        /// <summary>
        /// Copies the form onto CurrentJob and saves it. CurrentJob must already exist, so when
        /// adding, callers create the job first.
        /// </summary>
        private void UpdateJob()
        {
            CurrentJob.SiteCollectionId = ChosenSiteCollectionId;
            ConfigurationListPicker.Update();
            CurrentJob.ConfigurationListId = ConfigurationListPicker.SelectedListId;
            // The posted mode is the integer text bound in OnInit, which Enum.Parse accepts: "2"
            // gives the JobMode whose value is 2.
            CurrentJob.Operation = (JobMode)Enum.Parse(typeof(JobMode), ConfigureScanMode.SelectedItem.Value);
            CurrentJob.EmailsToNotify = NotificationEmails.Text;
            // Saving runs with elevated privileges, as CreateTimerJob does when building the job.
            SPSecurity.RunWithElevatedPrivileges(() => CurrentJob.Update());
        }

        /// <summary>
        /// Builds the schedule from the form and checks it by turning it into text and parsing that
        /// back with SPSchedule.FromString; an SPException from the parse sends the user to the
        /// error page with its message. When no schedule type is chosen, the job keeps its current
        /// schedule.
        /// </summary>
        private void UpdateJobSchedule()
        {
            var schedule = ConstructSchedule();
            if (schedule != null)
            {
                try
                {
                    SPSchedule.FromString(schedule.ToString());
                }
                catch (SPException ex)
                {
                    SPUtility.TransferToErrorPage(string.Format("Incorrect schedule was specified ({0}).", ex.Message));
                }
                CurrentJob.Schedule = schedule;
            }
        }

        /// <summary>
        /// Runs the shown job once, about ten seconds from now, by creating a second job named with
        /// the immediate-run template on the same server, then giving it a one-time schedule and
        /// the form's settings. The shown job's own settings are not written here.
        /// </summary>
        protected void BtnExecute_Click(object sender, EventArgs e)
        {
            // A valid page and a chosen site collection are required, since CreateTimerJob opens
            // that site collection.
            if (Page.IsValid && ChosenSiteCollectionId != Guid.Empty)
            {
                // The long operation shows a wait page while the job is set up; End sends the
                // browser to the listing URL, and any exception goes to the error page with its
                // message.
                using (var longOperation = new SPLongOperation(Page))
                {
                    longOperation.LeadingHTML = "Please wait...";
                    longOperation.TrailingHTML = "Setting up the job";
                    longOperation.Begin();
                    try
                    {
                        // The field is read directly; it was loaded by the CurrentAction checks
                        // made during init. Title and server come from the shown job before
                        // CreateTimerJob replaces the field, so every step after this call applies
                        // to the new job.
                        CreateTimerJob(string.Format(GlobalConstants.ImmediateRunJobNameTemplate, currentJob.Title), currentJob.Server);
                        currentJob.Schedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(10));
                        UpdateJob();

                    }
                    catch (Exception ex)
                    {
                        SPUtility.TransferToErrorPage(ex.Message);
                    }
                    longOperation.End(PageToRedirectOnCancel);
                }
                Redirect();
            }
        }

        /// <summary>
        /// Deletes the job being edited, once validation has passed, and returns to the listing.
        /// </summary>
        protected void BtnDelete_Click(object sender, EventArgs e)
        {
            if (Page.IsValid & CurrentJob != null)
            {
                CurrentJob.Delete();
                Redirect();
            }
        }

        /// <summary>
        /// Builds a new schedule of the type named by ScheduleTypeName from the inputs, checks that
        /// type's radio button so the next render shows its rows, and returns null for any other
        /// name, including empty and null. In edit mode with nothing checked, the stored type is
        /// rebuilt from the current inputs. Numbers go through Convert.ToInt32, so an empty box
        /// throws FormatException and a too-large number OverflowException;
        /// ScheduleValidator_Validate catches both.
        /// </summary>
        private SPSchedule ConstructSchedule()
        {
            var chosenScheduleTypeName = ScheduleTypeName;
            switch (chosenScheduleTypeName)
            {
                case "SPYearlySchedule":
                    var yearlyS = new SPYearlySchedule();
                    yearlyS.BeginDay = Convert.ToInt32(TxtBeginDay.Text);
                    yearlyS.BeginHour = Convert.ToInt32(TxtBeginHour.Text);
                    yearlyS.BeginMinute = Convert.ToInt32(TxtBeginMinute.Text);
                    yearlyS.BeginMonth = Convert.ToInt32(DDLBeginMonth.SelectedValue);
                    yearlyS.BeginSecond = Convert.ToInt32(TxtBeginSecond.Text);
                    yearlyS.EndDay = Convert.ToInt32(TxtEndDay.Text);
                    yearlyS.EndHour = Convert.ToInt32(TxtEndHour.Text);
                    yearlyS.EndMinute = Convert.ToInt32(TxtEndMinute.Text);
                    yearlyS.EndMonth = Convert.ToInt32(DDLEndMonth.SelectedValue);
                    yearlyS.EndSecond = Convert.ToInt32(TxtEndSecond.Text);
                    RadioButtonSPYearlySchedule.Checked = true;
                    return yearlyS;
                case "SPMonthlySchedule":
                    var monthlyS = new SPMonthlySchedule();
                    monthlyS.BeginDay = Convert.ToInt32(TxtBeginDay.Text);
                    monthlyS.BeginHour = Convert.ToInt32(TxtBeginHour.Text);
                    monthlyS.BeginMinute = Convert.ToInt32(TxtBeginMinute.Text);
                    monthlyS.BeginSecond = Convert.ToInt32(TxtBeginSecond.Text);
                    monthlyS.EndDay = Convert.ToInt32(TxtEndDay.Text);
                    monthlyS.EndHour = Convert.ToInt32(TxtEndHour.Text);
                    monthlyS.EndMinute = Convert.ToInt32(TxtEndMinute.Text);
                    monthlyS.EndSecond = Convert.ToInt32(TxtEndSecond.Text);
                    RadioButtonSPMonthlySchedule.Checked = true;
                    return monthlyS;
                case "SPWeeklySchedule":
                    var weeklyS = new SPWeeklySchedule();
                    weeklyS.BeginDayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), DDLBeginDayOfWeek.SelectedValue, true);
                    weeklyS.BeginHour = Convert.ToInt32(TxtBeginHour.Text);
                    weeklyS.BeginMinute = Convert.ToInt32(TxtBeginMinute.Text);
                    weeklyS.BeginSecond = Convert.ToInt32(TxtBeginSecond.Text);
                    weeklyS.EndDayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), DDLEndDayOfWeek.SelectedValue, true);
                    weeklyS.EndHour = Convert.ToInt32(TxtEndHour.Text);
                    weeklyS.EndMinute = Convert.ToInt32(TxtEndMinute.Text);
                    weeklyS.EndSecond = Convert.ToInt32(TxtEndSecond.Text);
                    RadioButtonSPWeeklySchedule.Checked = true;
                    return weeklyS;
                case "SPDailySchedule":
                    var dailyS = new SPDailySchedule();
                    dailyS.BeginHour = Convert.ToInt32(TxtBeginHour.Text);
                    dailyS.BeginMinute = Convert.ToInt32(TxtBeginMinute.Text);
                    dailyS.BeginSecond = Convert.ToInt32(TxtBeginSecond.Text);
                    dailyS.EndHour = Convert.ToInt32(TxtEndHour.Text);
                    dailyS.EndMinute = Convert.ToInt32(TxtEndMinute.Text);
                    dailyS.EndSecond = Convert.ToInt32(TxtEndSecond.Text);
                    RadioButtonSPDailySchedule.Checked = true;
                    return dailyS;
                // With minute boxes "5" and "15", this returns an hourly schedule with BeginMinute
                // 5 and EndMinute 15.
                case "SPHourlySchedule":
                    var hourlyS = new SPHourlySchedule();
                    hourlyS.BeginMinute = Convert.ToInt32(TxtBeginMinute.Text);
                    hourlyS.EndMinute = Convert.ToInt32(TxtEndMinute.Text);
                    RadioButtonSPHourlySchedule.Checked = true;
                    return hourlyS;
                case "SPMinuteSchedule":
                    var minutesS = new SPMinuteSchedule();
                    minutesS.BeginSecond = Convert.ToInt32(TxtBeginSecond.Text);
                    minutesS.EndSecond = Convert.ToInt32(TxtEndSecond.Text);
                    minutesS.Interval = Convert.ToInt32(TxtInterval.Text);
                    RadioButtonSPMinutesSchedule.Checked = true;
                    return minutesS;
                case "SPOneTimeSchedule":
                    RadioButtonSPOneTimeSchedule.Checked = true;
                    return new SPOneTimeSchedule(DTCTime.SelectedDate);
            }
            return null;
        }

        /// <summary>
        /// Creating and editing share this handler. With no job loaded, a new one is made on the
        /// selected server and becomes CurrentJob; then the schedule and settings are applied to it
        /// and the browser returns to the listing.
        /// </summary>
        protected void BtnSaveJob_Click(object sender, EventArgs e)
        {
            if (!Page.IsValid)
                return;

            if(CurrentJob == null)
                CreateTimerJob(NewScanTitle.Text, SPFarm.Local.Servers[ServersList.SelectedValue]);
            UpdateJobSchedule();
            UpdateJob();
            Redirect();
        }

        /// <summary>
        /// Sends the browser to the page path without its query string, which is listing mode.
        /// </summary>
        private void Redirect()
        {
            SPUtility.Redirect(this.PageToRedirectOnCancel, SPRedirectFlags.Default, Context);
        }

        /// <summary>
        /// Constructs the job for the chosen site collection's web application and the given
        /// server, and stores it in currentJob so the following UpdateJobSchedule and UpdateJob
        /// calls act on it.
        /// </summary>
        private void CreateTimerJob(string name, SPServer server)
        {
            using (var site = new SPSite(ChosenSiteCollectionId))
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        currentJob = new ChainGangJob(name, site.WebApplication, server);
                    });
            }

        }

        /// <summary>
        /// Looks the job up by id in the chosen site collection's web application and deletes it;
        /// called from DeleteJob.
        /// </summary>
        private void RemoveTimerJob(Guid jobId)
        {
            using (var site = new SPSite(ChosenSiteCollectionId))
                site.WebApplication.JobDefinitions[jobId].Delete();

        }

        /// <summary>
        /// Runs after the button handlers, so it fills the form from the job as it now stands and
        /// then decides what is shown. An error already shown by BindControls stops everything
        /// else.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (LabelErrorMessage.Visible) return;
            
            if (CurrentAction != Action.ManageJobs)
            {
                // Stored values are copied into the inputs only while the chosen type equals the
                // job's stored type; if the user picked another type, the inputs keep what was
                // posted.
                if (ScheduleTypeName != null)
                    if (ScheduleTypeName == CurrentScheduleTypeName)
                        UpdateSchedule();
            }

            // For an existing job, the details, emails, configuration list, mode and server are
            // shown from the stored job, and the server can no longer be changed.
            if (CurrentJob != null)
            {
                UpdateJobDetailsSection();
                NotificationEmails.Text = CurrentJob.EmailsToNotify;
                ConfigurationListPicker.SelectedListId = CurrentJob.ConfigurationListId;
                // Mode items carry the integer value bound in OnInit, so the stored mode is looked
                // up by its number as text.
                ConfigureScanMode.Items.FindByValue(Convert.ToString((int)CurrentJob.Operation)).Selected = true;
                ServersList.Items.FindByValue(CurrentJob.Server.Name).Selected = true;
                ServersList.Enabled = false;
            }

            // The first job and report are preselected so the buttons have a selection; with an
            // empty list the matching buttons are disabled instead.
            if (SPChainGangJobs.Items.Count > 0)
                SPChainGangJobs.SelectedIndex = 0;
            else
            {
                RemoveJob.Enabled = false;
                ModifyJob.Enabled = false;
            }

            if (ReportsListBox.Items.Count > 0)
                ReportsListBox.SelectedIndex = 0;
            else
                ViewReportButton.Enabled = false;

            SetSectionVisibility();
            // Runs after UpdateSchedule, so the radio state it reads includes the stored
            // schedule's type.
            SetScheduleVisibility();
        }

        /// <summary>
        /// Hides every schedule input row, then shows the rows for each checked radio button; the
        /// empty-schedule message stays visible only when none is checked. With the hourly button
        /// checked, only the begin and end minute rows show.
        /// </summary>
        private void SetScheduleVisibility()
        {
            TxtBeginDay.Parent.Parent.Visible = false;
            DDLBeginDayOfWeek.Parent.Parent.Visible = false;
            TxtBeginHour.Parent.Parent.Visible = false;
            TxtBeginMinute.Parent.Parent.Visible = false;
            DDLBeginMonth.Parent.Parent.Visible = false;
            TxtBeginSecond.Parent.Parent.Visible = false;
            TxtEndDay.Parent.Parent.Visible = false;
            DDLEndDayOfWeek.Parent.Parent.Visible = false;
            TxtEndHour.Parent.Parent.Visible = false;
            TxtEndMinute.Parent.Parent.Visible = false;
            DDLEndMonth.Parent.Parent.Visible = false;
            TxtEndSecond.Parent.Parent.Visible = false;
            TxtInterval.Parent.Parent.Visible = false;
            DTCTime.Parent.Parent.Visible = false;
            // The one-time option is offered only when there is no stored schedule, that is for a
            // new job, unless it is the checked type below.
            RadioButtonSPOneTimeSchedule.Visible = CurrentScheduleTypeName == null;

            EmptyScheduleMessage.Visible = true;

            if (RadioButtonSPYearlySchedule.Checked)
            {
                TxtBeginDay.Parent.Parent.Visible = true;
                TxtBeginHour.Parent.Parent.Visible = true;
                TxtBeginMinute.Parent.Parent.Visible = true;
                DDLBeginMonth.Parent.Parent.Visible = true;
                TxtBeginSecond.Parent.Parent.Visible = true;
                TxtEndDay.Parent.Parent.Visible = true;
                TxtEndHour.Parent.Parent.Visible = true;
                TxtEndMinute.Parent.Parent.Visible = true;
                DDLEndMonth.Parent.Parent.Visible = true;
                TxtEndSecond.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            if (RadioButtonSPMonthlySchedule.Checked)
            {
                TxtBeginDay.Parent.Parent.Visible = true;
                TxtBeginHour.Parent.Parent.Visible = true;
                TxtBeginMinute.Parent.Parent.Visible = true;
                TxtBeginSecond.Parent.Parent.Visible = true;
                TxtEndDay.Parent.Parent.Visible = true;
                TxtEndHour.Parent.Parent.Visible = true;
                TxtEndMinute.Parent.Parent.Visible = true;
                TxtEndSecond.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            if (RadioButtonSPWeeklySchedule.Checked)
            {
                DDLBeginDayOfWeek.Parent.Parent.Visible = true;
                TxtBeginHour.Parent.Parent.Visible = true;
                TxtBeginMinute.Parent.Parent.Visible = true;
                TxtBeginSecond.Parent.Parent.Visible = true;
                DDLEndDayOfWeek.Parent.Parent.Visible = true;
                TxtEndHour.Parent.Parent.Visible = true;
                TxtEndMinute.Parent.Parent.Visible = true;
                TxtEndSecond.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            if (RadioButtonSPDailySchedule.Checked)
            {
                TxtBeginHour.Parent.Parent.Visible = true;
                TxtBeginMinute.Parent.Parent.Visible = true;
                TxtBeginSecond.Parent.Parent.Visible = true;
                TxtEndHour.Parent.Parent.Visible = true;
                TxtEndMinute.Parent.Parent.Visible = true;
                TxtEndSecond.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            if (RadioButtonSPHourlySchedule.Checked)
            {
                TxtBeginMinute.Parent.Parent.Visible = true;
                TxtEndMinute.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            if (RadioButtonSPMinutesSchedule.Checked)
            {
                TxtBeginSecond.Parent.Parent.Visible = true;
                TxtEndSecond.Parent.Parent.Visible = true;
                TxtInterval.Parent.Parent.Visible = true;
                EmptyScheduleMessage.Visible = false;
            }
            // A stored one-time schedule cannot be switched to a regular type, because the regular
            // buttons and panel are hidden. For a new job, or when another type is checked, the
            // regular options stay visible.
            if (RadioButtonSPOneTimeSchedule.Checked)
            {
                DTCTime.Parent.Parent.Visible = true;
                RadioButtonSPOneTimeSchedule.Visible = true;
                if (CurrentJobSchedule != null)
                    SetRegularScheduleSectionVisibility(false);
                EmptyScheduleMessage.Visible = false;
            }
            else
                SetRegularScheduleSectionVisibility(true);

        }

        /// <summary>
        /// Shows or hides all regular schedule choices together with their panel.
        /// </summary>
        private void SetRegularScheduleSectionVisibility(bool visible)
        {
            RadioButtonSPYearlySchedule.Visible = visible;
            RadioButtonSPMonthlySchedule.Visible = visible;
            RadioButtonSPWeeklySchedule.Visible = visible;
            RadioButtonSPDailySchedule.Visible = visible;
            RadioButtonSPHourlySchedule.Visible = visible;
            RadioButtonSPMinutesSchedule.Visible = visible;
            RegularSchedulePanel.Visible = visible;
        }

        /// <summary>
        /// Switches on the section set of the current mode; sections belonging to other modes are
        /// not touched here.
        /// </summary>
        private void SetSectionVisibility()
        {
            switch (CurrentAction)
            {
                case Action.AddNewJob:
                    SetNewJobSectionVisibility(true);
                    break;
                case Action.ModifyJob:
                    SetEditSectionVisibility(true);
                    break;
                default:
                    SetManageSectionVisibility(true);
                    break;
            }
        }

        private void SetNewJobSectionVisibility(bool visible)
        {
            ScanTitleSection.Visible = visible;
            EmailsSection.Visible = visible;
            ConfigureScanSection.Visible = visible;
            SectionScheduleType.Visible = visible;
            SectionScheduleSettings.Visible = visible;
            ScanModeSection.Visible = visible;
            ScanServerSection.Visible = visible;
            Buttons.Visible = visible;
        }

        /// <summary>
        /// Edit mode reuses the creation sections, replaces the title input with the read-only job
        /// details, and adds the run-now and delete buttons.
        /// </summary>
        private void SetEditSectionVisibility(bool visible)
        {
            SetNewJobSectionVisibility(visible);
            ScanTitleSection.Visible = !visible;
            JobDetailsSection.Visible = visible;
            BtnExecute.Visible = visible;
            BtnDelete.Visible = visible;
        }

        private void SetManageSectionVisibility(bool visible)
        {
            ScheduledScansSection.Visible = visible;
            ReportsSection.Visible = visible;
        }

        /// <summary>
        /// Reads the selected job id from the posted form, deletes that job and removes its item
        /// from the list already bound during OnLoad, so the rendered list no longer shows it. A
        /// selection that converts to Guid.Empty does nothing.
        /// </summary>
        protected void DeleteJob(object sender, EventArgs e)
        {
            var selectedJobId = Request.Form[SPChainGangJobs.UniqueID].ConvertToGuid();
            if (selectedJobId != Guid.Empty)
            {
                RemoveTimerJob(selectedJobId);
                SPChainGangJobs.Items.Remove(SPChainGangJobs.Items.FindByValue(selectedJobId.ToString()));
            }

        }

        /// <summary>
        /// Validates by building the schedule and parsing its text back with SPSchedule.FromString.
        /// Parse and range errors make the page invalid and show the exception message on the
        /// validator.
        /// </summary>
        protected void ScheduleValidator_Validate(object source, ServerValidateEventArgs args)
        {
            try
            {
                // With no schedule type chosen there is no schedule, and the schedule is not valid.
                var schedule = ConstructSchedule();
                if (schedule != null) SPSchedule.FromString(schedule.ToString());
                args.IsValid = schedule != null;
            }
            catch (Exception ex) when (ex is SPException || ex is FormatException || ex is OverflowException)
            {
                args.IsValid = false;
                ScheduleLogicValidator.Text = ex.Message;
                ScheduleLogicValidator.Visible = true;
            }
        }
    }
}
