/*
 * Runs the main window of a tablet anamnesis app. A patient is chosen first, then an anamnesis
 * kind, which decides whether a live voice interview or the form questionnaire fills the right
 * side of the stage. Most actions are gated on two pieces of shared state: the `running` interview
 * task and `settings.TabletLocked`. The lock hides staff controls while the patient uses the
 * device. Records are saved to the archive through a debounce timer and at every state change that
 * matters, and completed records are also exported to a file and the network. Startup checks for
 * updates before patient selection, and an accepted update launches an installer once the window
 * has closed.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ANNA;

public sealed partial class MainForm:Form
{
 /// <summary>
 /// True when the form is built for design or preview. It skips loading settings, the timers and
 /// most dialogs, and many methods return early or report success without side effects.
 /// </summary>
 readonly bool preview;
 AnnaSettings settings;
 InterviewSession? session;
 IInterviewRun? interview;
 /// <summary>
 /// Cancellation source for the current voice run. It is cancelled by Pause, abort and closing, and
 /// replaced on each start.
 /// </summary>
 CancellationTokenSource? active;
 /// <summary>
 /// Task of the current voice run, already completed when idle. `!running.IsCompleted` is the
 /// "busy" test used by most guards in this class.
 /// </summary>
 Task running=Task.CompletedTask;
 /// <summary>
 /// Incremented on each start and after an abort. The new value is passed to RunInterviewAsync as
 /// its version.
 /// </summary>
 int generation;
 /// <summary>
 /// `closing` makes late callbacks and awaited continuations stop touching the UI. `reviewVisible`
 /// chooses the summary over the conversation in voice mode.
 /// </summary>
 bool closing,reviewVisible;
 VoiceInterviewState displayState;
 /// <summary>
 /// Reentrancy guards: changing a label's font inside a Fit method raises SizeChanged, which would
 /// call the same Fit method again.
 /// </summary>
 bool fittingQuestion,fittingState;
 /// <summary>
 /// Set while a license check runs, so a second check returns false at once.
 /// OfferPendingUpdateAsync also waits while it is set.
 /// </summary>
 bool accessChecking;
 /// <summary>
 /// `startPending` and `abortPending` block a second start or abort while the first is still
 /// awaiting dialogs or the run task.
 /// </summary>
 bool startPending;
 bool abortPending;
 /// <summary>
 /// `kindSelected` is cleared for each new patient, so the kind must be chosen again even though
 /// `selectedKind` keeps its last value.
 /// </summary>
 AnamnesisKind selectedKind;
 bool kindSelected;
 /// <summary>
 /// `voicePatient` is captured when a voice session is created, so the voice record always names
 /// the patient that session belongs to.
 /// </summary>
 FormPatient? patient;FormPatient? voicePatient;
 readonly AnamnesisArchive archive=new();
 readonly AutomaticConversationExport automaticConversationExport=new();
 readonly WindowsNetworkTransfer networkTransfer=new();
 readonly InterruptedConversationExports interruptedExports=new();
 /// <summary>
 /// Retries interrupted-conversation exports once per minute (60000 ms) while the form is not in
 /// preview.
 /// </summary>
 readonly System.Windows.Forms.Timer interruptedTimer=new(){Interval=60000};
 /// <summary>
 /// Record ids whose export failure was already shown in a message box. An id is removed on a
 /// successful export, so a later failure is shown again.
 /// </summary>
 readonly HashSet<Guid> exportErrorShown=new();
 /// <summary>
 /// Record id mapped to a SHA-256 hex fingerprint of the last successfully archived content, used
 /// to skip rewriting identical records.
 /// </summary>
 readonly Dictionary<Guid,string> savedFingerprints=new();
 /// <summary>
 /// One-shot debounce: QueueArchive restarts it, and the Tick handler stops it and persists, so a
 /// save runs 1.2 s after the last change.
 /// </summary>
 readonly System.Windows.Forms.Timer archiveTimer=new(){Interval=1200};
 readonly Label patientLabel=AnnaTheme.Label("Kein Patient ausgewählt · Bitte Neuer Patient wählen.",12,true);
 readonly Button newPatient,openArchive,exportAnamnesis;
 bool closeRequested;
 readonly TabletUnlockGuard unlockGuard=new();
 readonly Button lockTablet,lockSpeech,chooseAnamnesis;
 readonly TableLayoutPanel patientBar;
 readonly Label question=AnnaTheme.Label("Ich bin ANNA.\nWir sprechen miteinander.",27,true),counter=AnnaTheme.Label("",11),state=AnnaTheme.Label("Das Praxis-Team startet das Gespräch.",17,true);
 readonly TextBox answer=new(){Name="patientAnswer",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,ScrollBars=ScrollBars.Vertical,WordWrap=true,Font=new("Segoe UI",18),BackColor=Color.White,ForeColor=AnnaTheme.Ink,AccessibleName="Ihre Antwort"};
 readonly Label answerHeading=AnnaTheme.Label("Ihre Antwort",12,true);
 readonly MicrophoneIndicator microphone=new(){Dock=DockStyle.Fill};
 readonly AnnaAvatar avatar=new();
 readonly Panel progress=new(){Dock=DockStyle.Fill,Height=2,BackColor=Color.FromArgb(225,235,238)};
 readonly SummaryView summary=new(){Name="interviewSummary",Dock=DockStyle.Fill,Font=new("Segoe UI",12),BackColor=Color.White,Visible=false};
 readonly TableLayoutPanel conversation;
 readonly Panel center=new(){Dock=DockStyle.Fill,BackColor=Color.White,Padding=new(16)};
 readonly Button start,pause,setup,copy,review,about,abortInterview;
 readonly TableLayoutPanel root,stage,headerBrandArea,portraitArea;
 readonly NewPatientQuestionnaire questionnaire=new();
 readonly Label footer=AnnaTheme.Label("Sytezo-Sprachzugang",9);
 /// <summary>
 /// Cancelled when the form closes or is disposed, to end update checks, downloads and writing of
 /// the installer script.
 /// </summary>
 readonly CancellationTokenSource updateLifetime=new();
 bool checkingUpdates,installingUpdate,updateCloseAccepted,startupReady;
 string updateStatus="Beim Programmstart wird automatisch nach Updates gesucht.";
 /// <summary>
 /// `deferredBuild` holds the build already offered automatically, so declining it suppresses
 /// further automatic prompts for that build.
 /// </summary>
 UpdateRelease? pendingUpdate;int? deferredBuild;

 /// <summary>
 /// The voice interview always runs in pre-anamnesis mode here.
 /// </summary>
 InterviewMode SelectedMode=>InterviewMode.PreAnamnesis;
 bool FormMode=>selectedKind is AnamnesisKind.NewPatientForm or AnamnesisKind.ComplaintForm;
 /// <summary>
 /// Internal hooks for checks. In preview, ArchiveObserverForChecks receives records instead of the
 /// archive, and AutomaticExportForChecks replaces the file export.
 /// </summary>
 internal InterviewSession? SessionForChecks=>session;
 internal Action<AnamnesisRecord>? ArchiveObserverForChecks{get;set;}
 internal Func<AnamnesisRecord,string?>? AutomaticExportForChecks{get;set;}

 /// <summary>
 /// Builds the whole layout in code, wires the questionnaire callbacks and starts the timers.
 /// Outside preview, it chains the update check and patient selection to the Shown event.
 /// </summary>
 public MainForm(bool designMode=false)
 {
  preview=designMode;settings=new AnnaSettings();
  // If the stored settings can't be read for one of the listed reasons, the defaults created above
  // stay in use and the footer reports the problem.
  if(!preview)try
  {
   settings=new SettingsStore().Load();
  }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
   System.Security.Cryptography.CryptographicException or JsonException or InvalidDataException)
  {
   footer.Text="ANNA-Einstellungen konnten nicht gelesen werden. Bitte Mikrofon in den Einstellungen prüfen.";
  }
  // The live test flag is forced off on every start. NetworkTransfer is filled in because later
  // code reads `settings.NetworkTransfer` without a null check.
  settings.GptLiveTest=false;settings.NetworkTransfer??=new();
  // This event may come from a background thread, so the text is marshalled with BeginInvoke.
  // InvalidOperationException covers the handle disappearing between the check and the call, and
  // the footer text is not shown while the tablet is locked.
  networkTransfer.StatusChanged+=message=>
  {
   if(IsDisposed||closing||!IsHandleCreated)return;
   try{BeginInvoke(()=>{if(!IsDisposed&&!settings.TabletLocked)footer.Text=message;});}
   catch(InvalidOperationException){}
  };
  Name="AnnaMainForm";
  Text="ANNA · Voranamnese und Neupatienten-Formulare · "+AppVersion.Display;AnnaBrand.ApplyIcon(this);
  if(!preview)StartupWindowActivation.Prepare(this);
  Font=new("Segoe UI",12);
  BackColor=AnnaTheme.Canvas;ForeColor=AnnaTheme.Ink;
  // OnLoad later clamps MinimumSize to the screen before going full screen.
  ClientSize=new(1830,1230);MinimumSize=new(1000,740);StartPosition=FormStartPosition.CenterScreen;
  AutoScaleMode=AutoScaleMode.Dpi;
  // Root rows are: header 90, patient bar 96, stage (fill), action buttons 76 and footer 32. Rows
  // 1, 3 and 4 are resized later by lock state, mode and button wrapping.
  root=new(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new(24,12,24,8)};
  root.ColumnStyles.Add(new(SizeType.Percent,100));
  root.RowStyles.Add(new(SizeType.Absolute,90));root.RowStyles.Add(new(SizeType.Absolute,96));
  root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,76));root.RowStyles.Add(new(SizeType.Absolute,32));
  var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
  header.ColumnStyles.Add(new(SizeType.Percent,100));header.ColumnStyles.Add(new(SizeType.Absolute,650));
  header.RowStyles.Add(new(SizeType.Percent,100));
  // Header logo shrinks to free width instead of overlapping the action buttons.
  headerBrandArea=new(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
  headerBrandArea.ColumnStyles.Add(new(SizeType.Percent,100));
  headerBrandArea.ColumnStyles.Add(new(SizeType.Absolute,0));
  headerBrandArea.RowStyles.Add(new(SizeType.Percent,100));
  headerBrandArea.Controls.Add(new AnnaLogoView{Name="annaHeaderLogo",Dock=DockStyle.Fill,
   Margin=new(0,0,12,0),AccessibleName="ANNA Logo"},0,0);
  // The abort button sits in the portrait area's second row, whose height stays 0 until
  // UpdateActions finds an interview that can be aborted.
  abortInterview=new SingleLineActionButton{Text="Befragung abbrechen",
   AccessibleName="Befragung abbrechen"};
  abortInterview.Name="abortInterview";abortInterview.Click+=(_,_)=>_=AbortCurrentInterviewAsync();
  abortInterview.Dock=DockStyle.Fill;abortInterview.AutoSize=false;abortInterview.MinimumSize=Size.Empty;abortInterview.Margin=new Padding(6,5,10,5);
  abortInterview.Font=new("Segoe UI",11);abortInterview.Padding=new(8,4,8,4);
  abortInterview.BackColor=Color.Firebrick;abortInterview.ForeColor=Color.White;
  header.Controls.Add(headerBrandArea,0,0);
  var actions=AnnaTheme.Actions();actions.FlowDirection=FlowDirection.RightToLeft;
  setup=AnnaTheme.Button("Einstellungen",OpenSettings);setup.Name="openSettings";
  lockTablet=AnnaTheme.Button("Sperren",ToggleTabletLock);lockTablet.Name="lockTablet";
  about=AnnaTheme.Button("Info",ShowAbout);about.Name="openAbout";about.MinimumSize=new(80,54);
  // Without a patient, this goes through SelectPatient, which itself ends with the kind dialog.
  chooseAnamnesis=AnnaTheme.Button("Anamneseauswahl",()=>
  {
   if(patient==null)SelectPatient();else ChooseAnamnesisKind();
  });chooseAnamnesis.Name="chooseAnamnesisKind";chooseAnamnesis.Font=new("Segoe UI",11);
  actions.WrapContents=false;actions.Controls.Add(lockTablet);actions.Controls.Add(setup);actions.Controls.Add(about);
   actions.Controls.Add(chooseAnamnesis);
  header.Controls.Add(actions,1,0);
  root.Controls.Add(header,0,0);
  patientBar=new(){Name="patientPanel",Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=AnnaTheme.Soft,
   Padding=new(12,6,8,6),Margin=new(0,3,0,10)};
  patientBar.ColumnStyles.Add(new(SizeType.Percent,100));
  patientBar.ColumnStyles.Add(new(SizeType.Absolute,480));
  patientLabel.Name="currentPatient";patientLabel.Margin=Padding.Empty;
  patientLabel.TextAlign=ContentAlignment.MiddleLeft;patientLabel.AutoEllipsis=true;
  // Refits the patient name font whenever the label is resized.
  patientBar.Controls.Add(patientLabel,0,0);patientLabel.SizeChanged+=(_,_)=>FitPatientLabel();
  var patientActions=new FlowLayoutPanel{Name="patientActions",AutoSize=true,
   AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Anchor=AnchorStyles.None,
   Margin=new(0)};
  newPatient=AnnaTheme.Button("Neuer Patient",()=>SelectPatient());newPatient.Name="newPatient";
  openArchive=AnnaTheme.Button("Anamnesearchiv",OpenArchive);openArchive.Name="openArchive";
  newPatient.Margin=new(0,0,12,0);openArchive.Margin=Padding.Empty;
  patientActions.Controls.Add(newPatient);
  patientActions.Controls.Add(openArchive);
  patientBar.Controls.Add(patientActions,1,0);
  root.Controls.Add(patientBar,0,1);
  stage=new(){Name="annaStage",Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new(0)};
  // Column split is 40/60 for voice mode; UpdateMode changes it to 28/72 for forms.
  stage.ColumnStyles.Add(new(SizeType.Percent,40));
  stage.ColumnStyles.Add(new(SizeType.Percent,60));
  stage.RowStyles.Add(new(SizeType.Percent,100));
  portraitArea=new(){Name="annaPortraitArea",Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,
   Margin=new(0,0,20,0)};
  portraitArea.ColumnStyles.Add(new(SizeType.Percent,100));
  portraitArea.RowStyles.Add(new(SizeType.Percent,100));
  portraitArea.RowStyles.Add(new(SizeType.Absolute,0));
  avatar.Margin=Padding.Empty;
  portraitArea.Controls.Add(avatar,0,0);
  portraitArea.Controls.Add(abortInterview,0,1);
  stage.Controls.Add(portraitArea,0,0);
  var conversationHost=new Panel{Dock=DockStyle.Fill,Margin=new(0),Padding=new(4,0,0,0)};
  stage.Controls.Add(conversationHost,1,0);
  conversation=new(){Name="patientConversation",Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Margin=new(0)};
  conversation.ColumnStyles.Add(new(SizeType.Percent,100));
  // Conversation rows are: counter, progress line, question 58%, answer 42%, microphone 108 and
  // state 70. FitQuestion changes rows 2 to 4 on short windows.
  foreach(var rowStyle in new[]{new RowStyle(SizeType.Absolute,30),new RowStyle(SizeType.Absolute,4),new RowStyle(SizeType.Percent,58),new RowStyle(SizeType.Percent,42),new RowStyle(SizeType.Absolute,108),new RowStyle(SizeType.Absolute,70)})conversation.RowStyles.Add(rowStyle);
  question.Name="CurrentQuestion";question.TextAlign=ContentAlignment.MiddleCenter;counter.TextAlign=state.TextAlign=ContentAlignment.MiddleCenter;
  state.AutoEllipsis=false;state.SizeChanged+=(_,_)=>FitState();
  counter.Margin=progress.Margin=question.Margin=new(0);
  microphone.Margin=state.Margin=answer.Margin=new(0);
  question.SizeChanged+=(_,_)=>FitQuestion();
  conversation.Controls.Add(counter,0,0);conversation.Controls.Add(progress,0,1);conversation.Controls.Add(question,0,2);
  var answerPanel=new TableLayoutPanel{Name="patientAnswerPanel",Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,
   Margin=new(12,4,12,4)};
  answerPanel.ColumnStyles.Add(new(SizeType.Percent,100));
  answerPanel.RowStyles.Add(new(SizeType.Absolute,30));answerPanel.RowStyles.Add(new(SizeType.Percent,100));
  answerHeading.Name="patientAnswerHeading";answerHeading.ForeColor=AnnaTheme.Accent;
  answerHeading.Margin=Padding.Empty;
  answerPanel.Controls.Add(answerHeading,0,0);answerPanel.Controls.Add(answer,0,1);
  conversation.Controls.Add(answerPanel,0,3);
  conversation.Controls.Add(microphone,0,4);conversation.Controls.Add(state,0,5);
  // The conversation, summary and questionnaire all fill the same host. Visibility and
  // BringToFront decide which one is seen.
  conversationHost.Controls.Add(conversation);conversationHost.Controls.Add(summary);center.Controls.Add(stage);
  conversationHost.Controls.Add(questionnaire);questionnaire.Visible=false;
  // A completed questionnaire is archived at once and any pending debounce is dropped; otherwise
  // the change only restarts the debounce.
  questionnaire.StateChanged+=(_,_)=>
  {
   UpdateActions();
   if(questionnaire.IsComplete){archiveTimer.Stop();PersistAll(false);}
   else QueueArchive();
  };
  // These callbacks let the questionnaire reuse the form's start preparation, patient, lock,
  // archive and output-saving logic.
  questionnaire.BeforeStartAsync=PreparePatientSessionAsync;
  questionnaire.PatientProvider=()=>patient;
  questionnaire.LockRequested=ToggleTabletLock;
  questionnaire.IncludeUnremarkableProvider=()=>settings.IncludeUnremarkableFindings;
  questionnaire.BeforeDiscard=()=>PersistAll(true);
  questionnaire.SaveToArchive=record=>SaveRecord(record,true);
  questionnaire.SaveOutput=record=>_=SaveOutputAsync(record);
  questionnaire.PrivacyProvider=()=>settings.Privacy;
  root.Controls.Add(center,0,2);
  var controls=AnnaTheme.Actions();controls.Padding=new(0,12,0,0);
  start=AnnaTheme.Button("Gespräch starten",()=>_=StartOrResumeAsync(),true);start.Name="startInterview";
  lockSpeech=AnnaTheme.Button("Sperren",ToggleTabletLock,true);lockSpeech.Name="lockSpeech";
  lockSpeech.BackColor=Color.Firebrick;
  pause=AnnaTheme.Button("Gespräch pausieren",Pause);pause.Name="pauseInterview";
  review=AnnaTheme.Button("Gesprächsergebnis anzeigen",ToggleReview);review.Name="reviewInterview";
  copy=AnnaTheme.Button("Kopieren",CopySummary);copy.Name="copyInterview";
  // Everything is persisted first. The manual output save runs only if all saves succeeded and
  // there is a voice record; form records are saved through the questionnaire's SaveOutput hook.
  exportAnamnesis=AnnaTheme.Button("Speichern",()=>
  {
   if(PersistAll(true)&&VoiceRecord() is {} output)_=SaveOutputAsync(output);
  });
  exportAnamnesis.Name="exportInterview";
  controls.Controls.AddRange([start,lockSpeech,pause,review,copy,exportAnamnesis]);
  root.Controls.Add(controls,0,3);
  // Recomputes the action row height when the button strip is resized.
  controls.SizeChanged+=(_,_)=>FitActionButtons(controls);
  footer.TextAlign=ContentAlignment.MiddleLeft;footer.Margin=new(0);root.Controls.Add(footer,0,4);
  // Exceptions of the listed types are caught inside SendInterruptedExportsAsync, so this async
  // handler does not fault for them.
  interruptedTimer.Tick+=async(_,_)=>await SendInterruptedExportsAsync();
  if(!preview)interruptedTimer.Start();
  archiveTimer.Tick+=(_,_)=>{archiveTimer.Stop();PersistAll(false);};
 // Preview seeds an example patient, a configured lock code and a chosen kind, so locked and
 // patient views can be shown without dialogs.
 if(preview)
 {
  settings.SetupCompleted=true;settings.TabletCodeHash=TabletLockCode.Create("0246");
  patient=new("Erika","Beispiel","12.03.1980","weiblich");
  kindSelected=true;UpdatePatientLabel();
 }
 else Shown+=async(_,_)=>await RunStartupAsync(()=>CheckForUpdatesAsync(false),
  ()=>OfferPendingUpdateAsync(),()=>
  {
   if(settings.TabletLocked)ApplyLockVisibility();
   else if(EnsureSetup())SelectPatient();
   StartupWindowActivation.BringForward(OwnedForms.FirstOrDefault(f=>f.Visible)??this);
  });
 // Draws the initial Ready state and button layout for both preview and normal start.
 Controls.Add(root);UpdateTestNotice();ShowState(new(VoiceInterviewState.Ready,state.Text));UpdateActions();
 }
 /// <summary>
 /// Shows the questionnaire in form mode, or the conversation or summary in voice mode. It also
 /// adjusts the column split and hides the shared action row, which form mode does not use.
 /// </summary>
 void UpdateMode()
 {
  if(FormMode)questionnaire.ConfigureMode(selectedKind==AnamnesisKind.ComplaintForm);
  questionnaire.Visible=FormMode;
  stage.Visible=true;
  conversation.Visible=!FormMode&&!reviewVisible;
  summary.Visible=!FormMode&&reviewVisible;
  stage.ColumnStyles[0].Width=FormMode?28:40;
  stage.ColumnStyles[1].Width=FormMode?72:60;
  root.RowStyles[3].Height=FormMode?0:76;
  if(FormMode)questionnaire.BringToFront();
  else if(reviewVisible)summary.BringToFront();else conversation.BringToFront();
  UpdateTestNotice();UpdateActions();
 }
 /// <summary>
 /// Picks the largest bold font, from 26 pt down to 10 pt, at which the wrapped question fits the
 /// label. The check uses a measured height no greater than the label height minus 8 and a width of
 /// label width minus 12. For example, if 26 and 25 overflow and 24 fits, the font becomes 24. At
 /// 10 pt the text is accepted even if it overflows.
 /// </summary>
 void FitQuestion()
 {
  // Skipped while the label is still under 100 px wide during early layout.
  if(fittingQuestion||question.Width<100)return;
  fittingQuestion=true;
  try
  {
   // Below 900 px of client height, the microphone row shrinks and the question takes more of the
   // space shared with the answer.
   var compact=ClientSize.Height<900;
   conversation.RowStyles[4].Height=compact?72:108;
   conversation.RowStyles[2].Height=compact?68:58;conversation.RowStyles[3].Height=compact?32:42;
   conversation.PerformLayout();
   const float maximum=26,minimum=10;
   for(var size=maximum;size>=minimum;size--)
   {
    using var font=new Font("Segoe UI",size,FontStyle.Bold);
    var measured=TextRenderer.MeasureText(question.Text,font,
     new(question.Width-12,int.MaxValue),
     TextFormatFlags.WordBreak);
    // The `size>minimum` clause makes the smallest size the fallback instead of leaving the loop
    // without a choice.
    if(measured.Height>question.Height-8&&size>minimum)continue;
    // The font is replaced only when the size really changes, which stops the
    // SizeChanged-to-FitQuestion cycle once it settles. A copy is made because the measuring font
    // is disposed at the end of the loop body.
    if(Math.Abs(question.Font.Size-size)>.1)
    {
     var bounds=question.Bounds;var previous=question.Font;
     // Keep the Label font point size equal to the measured size. Dispose
     // the previous replacement to avoid unmanaged GDI+ handle buildup.
     question.Font=new(font,FontStyle.Bold);
     // Restores the bounds in case the font change made the label resize itself.
     question.Bounds=bounds;
     previous.Dispose();
    }
    return;
   }
  }
  finally{fittingQuestion=false;}
 }
 /// <summary>
 /// Wraps the shared fitting helper with a guard, because its font change can raise SizeChanged on
 /// `state` again.
 /// </summary>
 void FitState()
 {
  if(fittingState)return;
  fittingState=true;
  try{AnnaTheme.FitQuestion(state);}finally{fittingState=false;}
 }
 /// <summary>
 /// Starts a new voice run or resumes a paused one. On a locked tablet this works only with a
 /// patient and an unfinished session. Form mode hands over to the questionnaire.
 /// </summary>
 async Task StartOrResumeAsync()
 {
  if(preview||startPending||abortPending||!running.IsCompleted||closing
   ||installingUpdate||
   (settings.TabletLocked&&(patient==null||(session?.IsComplete??false))))return;
  startPending=true;
  try
  {
   // Setup, patient and kind are requested in this order, and each dialog can end the start.
   if(!settings.SetupCompleted&&!settings.TabletLocked&&!EnsureSetup())return;
   if(!EnsurePatient())return;
   if(!kindSelected&&!ChooseAnamnesisKind())return;
   if(FormMode){await questionnaire.RequestStartAsync();return;}
   // Before a finished session is replaced, it is archived. If that save fails or staff decline,
   // the finished session stays.
   if(session?.IsComplete??false)
   {
    if(!PersistAll(true)||MessageBox.Show(this,
     "Ein neues Gespräch für diesen Patienten starten? Die bisherige"+
     " Anamnese bleibt im verschlüsselten Archiv erhalten.",
     "ANNA",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
    session=null;
   }
   // This also verifies the license and locks the tablet into patient mode, so the run never
   // starts unlocked.
   if(!await PreparePatientSessionAsync())return;
   if(session==null)
   {
    // A new session is only created when none exists. Otherwise the existing, paused session
    // continues from its current question.
    session=new(SelectedMode){IncludeUnremarkableFindings=settings.IncludeUnremarkableFindings};
    voicePatient=patient;answer.Clear();question.Text=session.FirstQuestion.Text;
   }
   reviewVisible=false;
   summary.Visible=false;
   // The previous source is disposed here because the guard above ensures the earlier run has
   // completed. The incremented generation goes with the new run.
   conversation.Visible=true;active?.Dispose();active=new();var version=++generation;
   running=RunInterviewAsync(version,active.Token);
   UpdateActions();
   // UpdateActions runs before the await to show the busy layout, and again afterwards to restore
   // the idle one.
   await running;
   if(!IsDisposed&&!closing)UpdateActions();
  }
  finally{startPending=false;}
 }
 /// <summary>
 /// Shared by the voice start and the questionnaire's BeforeStartAsync. It returns true only after
 /// setup, patient, kind and license all pass and EnterPatientMode has locked the tablet.
 /// </summary>
 async Task<bool> PreparePatientSessionAsync()
 {
  if((!settings.SetupCompleted||!TabletLockCode.IsConfigured(settings.TabletCodeHash))
   &&!EnsureSetup())return false;
  if(!EnsurePatient()||!kindSelected||!await VerifyAccessAsync()||closing||IsDisposed)return false;
  return EnterPatientMode();
 }
 /// <summary>
 /// Called by the minute timer and after transfer settings change. Failures leave the archive
 /// untouched and are only reported in the footer.
 /// </summary>
 async Task SendInterruptedExportsAsync()
 {
  try
  {
   await interruptedExports.ProcessAsync(settings.NetworkTransfer);
   if(!closing&&!IsDisposed&&interruptedExports.Status.Length>0)footer.Text=interruptedExports.Status;
  }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
   System.Security.Cryptography.CryptographicException or JsonException)
  {
   if(!closing&&!IsDisposed)footer.Text="Offene Abbruchprotokolle konnten nicht verarbeitet werden. Das Archiv bleibt erhalten.";
  }
 }
 /// <summary>
 /// Cancelling the token ends the run task. StartOrResumeAsync then refreshes the buttons, and the
 /// start button reads "fortsetzen" because the session is still unfinished.
 /// </summary>
 void Pause()
 {
  avatar.SetSpeechPlayback(null);avatar.SetThinking(false);
  active?.Cancel();microphone.Listening=false;state.Text="Mikrofon aus · Befragung wird pausiert";
 }
 /// <summary>
 /// Central display update for each progress report. It sets the avatar, microphone, state text,
 /// question, answer and counter from the state and session, then refits and schedules an archive
 /// save.
 /// </summary>
 void ShowState(VoiceInterviewProgress value)
 {
  displayState=value.State;avatar.SetThinking(value.State==VoiceInterviewState.Processing);
  microphone.Listening=value.State==VoiceInterviewState.Listening;
  state.Text=value.State==VoiceInterviewState.Listening?"Sie können jetzt antworten.":
   value.State==VoiceInterviewState.Processing?"ANNA überlegt …":value.Message;
  FitState();
  state.ForeColor=microphone.Listening?Color.FromArgb(24,155,82):Color.Firebrick;
  if(value.Question is {} spoken)
  {
   // While the live conversation reads its summary, the question area shows a fixed line instead
   // of the spoken summary text.
   var spokenText=!LiveConversation.Contains(spoken.Text,LiveConversation.SummaryOpening)&&
    !(session?.Live?.Summarizing??false)?spoken.Text:"ANNA fasst Ihre Angaben zusammen.";
   // A new question clears the previous answer, so the answer box only ever belongs to the
   // question shown.
   if(question.Text!=spokenText)answer.Clear();
   question.Text=spokenText;
  }
  // Ready, Complete, Handoff and Error overwrite the question with fixed patient-facing text.
  if(value.State==VoiceInterviewState.Ready)
  {
   question.Text=SelectedMode==InterviewMode.NewPatient?
    "Ich bin ANNA.\nWir lernen Sie kennen.":"Ich bin ANNA.\nWir sprechen miteinander.";
   counter.Text="";answer.Clear();
  }
  if(value.State==VoiceInterviewState.Complete)question.Text="Vielen Dank für Ihre Antworten.";
  if(value.State==VoiceInterviewState.Handoff)question.Text="Bitte sprechen Sie jetzt das Praxis-Team an.";
  if(value.State==VoiceInterviewState.Error)question.Text="Bitte sprechen Sie das Praxis-Team an.";
  if(!string.IsNullOrWhiteSpace(value.Answer))answer.Text=value.Answer;
  // Counter precedence: handoff, then complete, then live session, then a pending decision, then
  // the first question's section, and otherwise the follow-up's section.
  if(session!=null)counter.Text=session.HandoffRequired?"Persönliche Klärung durch das Praxis-Team":
   session.IsComplete?"Befragung abgeschlossen":
   session.Live!=null?"ANNA · Voranamnese":session.NeedsDecision?"Ihre bisherigen Antworten werden berücksichtigt":
    session.Current==session.FirstQuestion?NewPatientProfile.Title(session.Mode)+" · "+session.FirstQuestion.Section:
    "KI-Rückfrage · "+session.Current.Section;
  FitQuestion();UpdateActions();
  // Terminal states are archived immediately; every other state only restarts the debounce.
  if(value.State is VoiceInterviewState.Complete or VoiceInterviewState.Handoff or VoiceInterviewState.Error)
  {archiveTimer.Stop();PersistAll(false);}
  else QueueArchive();
 }
 /// <summary>
 /// Recomputes enabled state and visibility of all buttons from busy, lock, mode and session state.
 /// It ends with ApplyLockVisibility, which overrides visibility while locked, so that call must
 /// stay last.
 /// </summary>
 void UpdateActions()
 {
  // In preview no task runs, so the displayed state stands in for "busy".
  var busy=!running.IsCompleted;if(!busy&&preview)busy=displayState is VoiceInterviewState.Listening or VoiceInterviewState.Processing or VoiceInterviewState.Speaking;
  var locked=settings.TabletLocked;
  newPatient.Enabled=openArchive.Enabled=!busy&&!abortPending;
  var abortAvailable=!locked&&(FormMode?questionnaire.HasStarted&&!questionnaire.IsComplete:
   session!=null&&!session.IsComplete);
  chooseAnamnesis.Visible=!locked&&!busy;chooseAnamnesis.Enabled=!busy&&!abortPending&&!installingUpdate;
  lockSpeech.Visible=!FormMode&&!locked&&!busy;lockSpeech.Enabled=!abortPending&&!installingUpdate;
  abortInterview.Visible=abortAvailable;
  // Gives the abort button 66 px in the portrait column only while it is shown.
  portraitArea.RowStyles[1].Height=abortAvailable?66:0;
  abortInterview.Enabled=!abortPending&&!installingUpdate;
  if(FormMode)
  {
   setup.Enabled=setup.Visible=!installingUpdate;about.Enabled=about.Visible=!installingUpdate;
   start.Visible=pause.Visible=review.Visible=copy.Visible=exportAnamnesis.Visible=false;root.RowStyles[3].Height=0;
   ApplyLockVisibility();return;
  }
  setup.Enabled=about.Enabled=!busy&&!installingUpdate;
  setup.Visible=about.Visible=!busy;
  start.Enabled=!busy;start.Text=session==null||session.IsComplete?"Gespräch starten":"Gespräch fortsetzen";pause.Enabled=busy;
  review.Enabled=copy.Enabled=!busy&&session!=null;
  start.Visible=!busy;pause.Visible=busy;review.Visible=copy.Visible=!busy&&(session?.HasAnswers??false);
  // Save is also offered before the first stored answer if the patient has text in the answer box,
  // because VoiceRecord includes that pending text.
  exportAnamnesis.Visible=!busy&&session!=null&&(session.HasAnswers||answer.Text.Trim().Length>0);
  if(exportAnamnesis.Parent is FlowLayoutPanel controls)FitActionButtons(controls);
  ApplyLockVisibility();
 }
 /// <summary>
 /// Flips between conversation and summary. It uses the voice record's report, which includes a
 /// pending answer, and falls back to the session summary.
 /// </summary>
 void ToggleReview()
 {
  if(settings.TabletLocked||!running.IsCompleted||session==null)return;
  reviewVisible=!reviewVisible;
  summary.Text=VoiceRecord()?.Report??session.Summary();
  summary.Visible=reviewVisible;conversation.Visible=!reviewVisible;
  if(reviewVisible)summary.BringToFront();else conversation.BringToFront();
  review.Text=reviewVisible?"Zur Patientenansicht":"Gesprächsergebnis anzeigen";
 }
 /// <summary>
 /// Ends the running voice or form interview on staff request. The default button of the
 /// confirmation is No. The partial record is archived as aborted, exported, and all interview
 /// state is reset while the patient stays selected.
 /// </summary>
 async Task AbortCurrentInterviewAsync(bool confirm=true)
 {
  if(settings.TabletLocked||abortPending||installingUpdate||
   !(FormMode?questionnaire.HasStarted&&!questionnaire.IsComplete:
    session is {IsComplete:false}))return;
  if(confirm&&MessageBox.Show(this,
   "Befragung abbrechen? Die bisherigen Angaben bleiben als abgebrochene Anamnese"+
   " im verschlüsselten Archiv erhalten. Der Patient bleibt ausgewählt.",
   "ANNA",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)
   !=DialogResult.Yes)return;
  abortPending=true;UpdateActions();
  try
  {
   // A live run is told why it is interrupted before cancellation, and the run is awaited so the
   // session is final before the record is built.
   if(interview is GeminiLiveInterview live)
    live.RequestInterruption("Befragung durch das Praxis-Team beendet.");
   active?.Cancel();await running;
   if(IsDisposed||closing)return;
   var record=FormMode?questionnaire.ArchiveRecord():VoiceRecord();
   if(record!=null)
   {
    // An already complete record is kept as it is; anything else is marked aborted. If the archive
    // save fails, the method returns and the session stays as it was.
    var saved=record.Complete?record:record.AsAborted();
    if(!SaveRecord(saved,true))return;
    // The export receives a copy marked complete, because ExportCompleted otherwise only runs for
    // complete records.
    ExportCompleted(saved with{Complete=true});
   }
   // The generation is increased before the reset, which also clears the questionnaire and the
   // avatar.
   generation++;
   session=null;voicePatient=null;answer.Clear();summary.Clear();reviewVisible=false;
   questionnaire.ResetForPatient();avatar.SetSpeechPlayback(null);avatar.SetThinking(false);
   microphone.Listening=false;UpdateMode();
   ShowState(new(VoiceInterviewState.Ready,"Befragung abgebrochen. Der Patient bleibt ausgewählt."));
   footer.Text="Befragung abgebrochen. Der Patient bleibt ausgewählt.";
  }
  finally
  {
   abortPending=false;
   if(!IsDisposed)UpdateActions();
  }
 }
 /// <summary>
 /// The clipboard can be held by another process, which raises ExternalException; the user is asked
 /// to try again.
 /// </summary>
 void CopySummary()
 {
  if(settings.TabletLocked||session==null)return;
  try
  {
   TabularSummary.Copy(VoiceRecord()?.Report??session.Summary());
   footer.Text="Anamnese in die Zwischenablage kopiert.";
  }catch(System.Runtime.InteropServices.ExternalException)
  {footer.Text="Zwischenablage belegt. Bitte erneut kopieren.";}
 }
 /// <summary>
 /// Replaces the current work with a fictional example and opens its review. Outside preview it
 /// first archives the current state and stops if that fails.
 /// </summary>
 void ShowExample()
 {
  if(!running.IsCompleted)return;
  if(!preview&&!PersistAll(true))return;
  session=null;voicePatient=null;answer.Clear();questionnaire.ResetForPatient();
  patient=new("Erika","Beispiel","12.03.1980","weiblich");UpdatePatientLabel();
  if(FormMode){questionnaire.ShowExample();return;}
  session=InterviewSession.Example(SelectedMode);voicePatient=patient;
  ShowState(new(VoiceInterviewState.Complete,"Fiktives Beispiel · Mikrofon aus"));
  // `reviewVisible` is cleared so that ToggleReview flips it on.
  reviewVisible=false;ToggleReview();UpdateActions();
 }
 /// <summary>
 /// Blocked while locked or busy. If the transfer settings differ from the snapshot taken before
 /// the dialog, failure counters are reset and interrupted exports are retried at once.
 /// </summary>
 void OpenSettings()
 {
  if(settings.TabletLocked||!running.IsCompleted)return;
  var previous=settings.NetworkTransfer.Snapshot();
  using var dialog=new SettingsForm(settings);
  dialog.ShowDialog(this);settings=dialog.Result;
  if(settings.NetworkTransfer!=previous)
  {
   networkTransfer.ResetFailures();interruptedExports.RetryAfterSettingsChange();
   _=SendInterruptedExportsAsync();
  }
  if(session!=null)session.IncludeUnremarkableFindings=settings.IncludeUnremarkableFindings;
  questionnaire.RefreshOutputOptions();
  // Records are persisted again because output options in the settings can change the report.
  summary.Text=VoiceRecord()?.Report??"";UpdateTestNotice();UpdateActions();PersistAll(false);
 }
 /// <summary>
 /// Returns true when setup is done and a lock code exists. Otherwise, unless the tablet is locked,
 /// it runs the setup wizard and takes its result only on OK.
 /// </summary>
 bool EnsureSetup()
 {
  if(preview||(settings.SetupCompleted&&TabletLockCode.IsConfigured(settings.TabletCodeHash)))return true;
  if(settings.TabletLocked)return false;
  using var wizard=new SetupWizard(settings);
  if(wizard.ShowDialog(this)!=DialogResult.OK)return false;
  settings=wizard.Result;UpdateActions();return true;
 }
 /// <summary>
 /// The same button unlocks when locked. When unlocked, it requires setup, a patient, a kind and a
 /// lock code, and may open the settings to configure the code, before locking.
 /// </summary>
 void ToggleTabletLock()
 {
  if(settings.TabletLocked){UnlockTablet();return;}
  if(!EnsureSetup()||!EnsurePatient())return;
  if(!kindSelected&&!ChooseAnamnesisKind())return;
  if(!TabletLockCode.IsConfigured(settings.TabletCodeHash))
  {OpenSettings();if(!TabletLockCode.IsConfigured(settings.TabletCodeHash))return;}
  EnterPatientMode();
 }
 /// <summary>
 /// Archives everything, then sets and stores the lock flag so the lock survives a restart. If
 /// storing fails, the flag is rolled back and false is returned, so no interview starts unlocked.
 /// </summary>
 bool EnterPatientMode()
 {
  if(settings.TabletLocked)return true;
  if(!TabletLockCode.IsConfigured(settings.TabletCodeHash)||!PersistAll(true))return false;
  settings.TabletLocked=true;
  try{if(!preview)new SettingsStore().Save(settings);}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
   System.Security.Cryptography.CryptographicException)
  {
   settings.TabletLocked=false;
   MessageBox.Show(this,"Die Tabletsperre konnte nicht gespeichert werden. Die Anamnese wurde nicht gestartet.","ANNA");
   return false;
  }
  // Patient mode shows the conversation, never the summary.
  reviewVisible=false;summary.Visible=false;conversation.Visible=!FormMode;UpdateActions();
  return true;
 }
 /// <summary>
 /// The same guard instance is passed to every unlock dialog. On OK the unlocked flag is stored, or
 /// rolled back if storing fails.
 /// </summary>
 void UnlockTablet()
 {
  using var dialog=new UnlockDialog(settings.TabletCodeHash,unlockGuard);
  if(dialog.ShowDialog(this)!=DialogResult.OK)return;
  settings.TabletLocked=false;
  try{if(!preview)new SettingsStore().Save(settings);}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
   System.Security.Cryptography.CryptographicException)
  {
   settings.TabletLocked=true;
   MessageBox.Show(this,"Die Entsperrung konnte nicht gespeichert werden.","ANNA");
   return;
  }
  UpdateActions();
  // After unlocking, staff are asked for a patient if none is set, and an update prompt held back
  // while locked is offered now.
  if(patient==null&&EnsureSetup())SelectPatient();
  _=OfferPendingUpdateAsync();
 }
 /// <summary>
 /// Hides the patient bar, footer and staff buttons while locked and tells the questionnaire about
 /// patient mode. In voice mode it keeps the conversation in front and shows only the start button
 /// when a start is still possible.
 /// </summary>
 void ApplyLockVisibility()
 {
  var locked=settings.TabletLocked;
  lockTablet.Text=locked?"Entsperren":"Sperren";lockTablet.Visible=locked;
  patientBar.Visible=!locked;root.RowStyles[1].Height=locked?0:96;
  footer.Visible=!locked;root.RowStyles[4].Height=locked?0:32;
  questionnaire.SetPatientMode(locked);
  if(!locked)return;
  setup.Visible=about.Visible=abortInterview.Visible=review.Visible=copy.Visible=exportAnamnesis.Visible=false;
  var busy=!running.IsCompleted;
  if(!busy&&preview)busy=displayState is VoiceInterviewState.Listening or
   VoiceInterviewState.Processing or VoiceInterviewState.Speaking;
  start.Visible=!FormMode&&!busy&&patient!=null&&session?.IsComplete!=true;
  pause.Visible=false;
  // The action row collapses to 0 when no button in it is visible.
  root.RowStyles[3].Height=start.Visible||pause.Visible?76:0;
  summary.Visible=false;
  if(!FormMode&&session==null&&displayState==VoiceInterviewState.Ready)
  {
   state.Text="Mit „Gespräch starten“ können Sie beginnen.";FitState();
  }
  if(!FormMode)
  {
   reviewVisible=false;conversation.Visible=true;
   conversation.BringToFront();
  }
 }
 internal void PreviewLock(bool locked){settings.TabletLocked=locked;UpdateActions();}
 internal Task<bool> PreviewPreparePatientStartAsync()=>PreparePatientSessionAsync();
 /// <summary>
 /// Only allowed in preview, where it aborts without the confirmation box.
 /// </summary>
 internal Task PreviewAbortAsync()
 {
  if(!preview)throw new InvalidOperationException();
  return AbortCurrentInterviewAsync(confirm:false);
 }
 void UpdatePatientLabel()
 {
  patientLabel.Text=patient==null?"Kein Patient ausgewählt · Bitte Neuer Patient wählen.":
   $"{patient.LastName}, {patient.FirstName} · {patient.BirthDate} · {patient.Sex}";
  FitPatientLabel();
 }
 /// <summary>
 /// Picks the largest bold size, from 12 pt down to 8 pt in 0.5 pt steps, at which the single-line
 /// label text fits within the width minus 8. For example, if 12 is too wide and 11.5 fits, the
 /// font becomes 11.5. At 8 pt it stops and AutoEllipsis trims the rest.
 /// </summary>
 void FitPatientLabel()
 {
  if(patientLabel.Width<100)return;
  for(var size=12f;size>=8;size-=.5f)
  {
   using var font=new Font("Segoe UI",size,FontStyle.Bold);
   var measured=TextRenderer.MeasureText(patientLabel.Text,font,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine);
   if(measured.Width>patientLabel.Width-8&&size>8)continue;
   if(Math.Abs(patientLabel.Font.Size-size)>.1){var bounds=patientLabel.Bounds;var previous=patientLabel.Font;
    patientLabel.Font=new(font,FontStyle.Bold);patientLabel.Bounds=bounds;previous.Dispose();}
   break;
  }
 }
 bool EnsurePatient()=>patient!=null||SelectPatient();
 /// <summary>
 /// Archives the current work before switching. A new patient resets the session, answer, summary,
 /// questionnaire and kind. The result is the kind dialog's result, so the patient stays set even
 /// if that dialog is cancelled.
 /// </summary>
 bool SelectPatient()
 {if(settings.TabletLocked)return false;if(preview)return true;
  if(!running.IsCompleted||!PersistAll(true))return false;
  using var dialog=new PatientDialog();
  if(dialog.ShowDialog(this)!=DialogResult.OK||dialog.Patient==null)return false;
  patient=dialog.Patient;session=null;voicePatient=null;answer.Clear();
  summary.Clear();reviewVisible=false;questionnaire.ResetForPatient();kindSelected=false;UpdatePatientLabel();
  UpdateMode();ShowState(new(VoiceInterviewState.Ready,"Das Praxis-Team startet das Gespräch."));
  return ChooseAnamnesisKind();
}

 /// <summary>
 /// Blocked while locked, while busy, or if archiving the current work fails.
 /// </summary>
 bool ChooseAnamnesisKind()
 {
  if(settings.TabletLocked||!running.IsCompleted||!PersistAll(true))return false;
  using var dialog=new AnamnesisKindDialog();
  if(dialog.ShowDialog(this)!=DialogResult.OK||dialog.Selection is not {} choice)return false;
  ApplyAnamnesisKind(choice);
  return true;
 }
 /// <summary>
 /// Per-interview state is reset only when the kind actually changes. Choosing the same kind again
 /// keeps an unfinished session.
 /// </summary>
 void ApplyAnamnesisKind(AnamnesisKind choice)
 {
  if(choice!=selectedKind)
  {
   session=null;voicePatient=null;answer.Clear();summary.Clear();reviewVisible=false;
   questionnaire.ResetForPatient();
  }
  selectedKind=choice;kindSelected=true;UpdateMode();
  if(session==null&&!FormMode)ShowState(new(VoiceInterviewState.Ready,
    "Mit „Gespräch starten“ können Sie beginnen."));
 }
 /// <summary>
 /// The archive dialog receives SaveOutputAsync, so exports started from there use the same
 /// archive-then-output path.
 /// </summary>
 void OpenArchive()
 {if(settings.TabletLocked||!running.IsCompleted||!PersistAll(true))return;
  using var dialog=new AnamnesisArchiveForm(archive,SaveOutputAsync);dialog.ShowDialog(this);}
 /// <summary>
 /// In preview, saving is only scheduled when a check observer is attached.
 /// </summary>
 void QueueArchive()
 {
  if(preview&&ArchiveObserverForChecks==null||closing||IsDisposed)return;
  archiveTimer.Stop();archiveTimer.Start();
 }
 /// <summary>
 /// Builds the archive record for the voice session. It returns null without a session, a patient,
 /// or either stored answers or text in the answer box.
 /// </summary>
 AnamnesisRecord? VoiceRecord()
 {
  if(session==null||voicePatient==null||(!session.HasAnswers&&answer.Text.Trim().Length==0))return null;
  var record=AnamnesisRecord.FromVoice(session,voicePatient);
  var providerManaged=session.Live!=null;
  // For non-live sessions, text typed for the current, not yet stored question is kept as pending.
  // For example, typed text on an unanswered question gives Complete=false, an appended report
  // section, and StateJson wrapping the prior state, the question id and the text.
  var pending=!providerManaged&&session.Current is {} unanswered&&!session.Answers.ContainsKey(unanswered.Id)
   ?answer.Text.Trim():"";
  if(pending.Length==0)return record;
  return record with{Complete=false,Confirmed=false,
   Report=record.Report+"\r\n\r\nNoch nicht abgeschlossene Antwort:\r\n"+session.Current?.Text+"\r\n"+pending,
   StateJson=JsonSerializer.Serialize(
    new{PartialState=record.StateJson,CurrentQuestionId=session.Current?.Id,Pending=pending})};
 }
 /// <summary>
 /// Archives one record and returns whether it is stored. Preview sends it to the observer instead.
 /// </summary>
 bool SaveRecord(AnamnesisRecord record,bool showError)
 {
  if(preview)
  {
   ArchiveObserverForChecks?.Invoke(record);return true;
  }
  // The fingerprint covers the report, the state JSON and both flags as text. An unchanged record
  // is not rewritten, and the fingerprint is stored only after a successful save, so a failed save
  // is retried next time.
  var fingerprint=Convert.ToHexString(
   System.Security.Cryptography.SHA256.HashData(
    Encoding.UTF8.GetBytes(record.Report+record.StateJson+record.Complete+record.Confirmed)));
  if(savedFingerprints.TryGetValue(record.Id,out var known)&&known==fingerprint)return true;
  try
  {
   archive.Save(record);
   savedFingerprints[record.Id]=fingerprint;
   return true;
  }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
   System.Security.Cryptography.CryptographicException or JsonException or ArgumentException)
  {
   footer.Text="Anamnese konnte nicht verschlüsselt gespeichert werden. Bitte Speicherort prüfen.";
   if(showError)MessageBox.Show(this,footer.Text+"\n"+ex.Message,"ANNA · Archiv");
   return false;
  }
 }
 /// <summary>
 /// Tries both the voice record and the form record even if one fails. The result is false if
 /// either save failed, and only successfully saved complete records are exported.
 /// </summary>
 bool PersistAll(bool showError)
 {
  if(preview&&ArchiveObserverForChecks==null)return true;
  var saved=true;
  var voice=VoiceRecord();
  if(voice!=null)
  {
   var voiceSaved=SaveRecord(voice,showError);
   saved&=voiceSaved;
   if(voiceSaved&&voice.Complete)ExportCompleted(voice);
  }
  var form=questionnaire.ArchiveRecord();
  if(form!=null)
  {
   var formSaved=SaveRecord(form,showError);
   saved&=formSaved;
   if(formSaved&&questionnaire.IsComplete)ExportCompleted(form);
  }
  return saved;
 }
 /// <summary>
 /// Sends the record to the network in the background when it was archived in this process and the
 /// current voice session is not an interrupted live one. It then writes the automatic file export,
 /// showing a failure box once per record while unlocked.
 /// </summary>
 void ExportCompleted(AnamnesisRecord record)
 {
  if(preview&&AutomaticExportForChecks==null)return;
  if(!preview&&savedFingerprints.ContainsKey(record.Id)&&
   session?.Live?.Interrupted!=true)
   _=SendToNetworkAsync(record,false);
  try
  {
   // Preview uses the check hook. A null path leaves the footer unchanged.
   var path=preview?AutomaticExportForChecks!(record)
    :automaticConversationExport.Save(settings,record,false);
   exportErrorShown.Remove(record.Id);
   if(path!=null)footer.Text=settings.TabletLocked
    ?"Anamnese gespeichert."
    :"Anamnese als Datei gespeichert: "+path;
  }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Security.SecurityException)
  {
   footer.Text="Automatischer Datei-Export fehlgeschlagen. Bitte Zielordner prüfen; das verschlüsselte Archiv bleibt unabhängig davon verfügbar.";
   if(!preview&&!settings.TabletLocked&&exportErrorShown.Add(record.Id))
    MessageBox.Show(this,footer.Text+"\n"+ex.Message,"ANNA · Automatisch speichern");
  }
 }
 /// <summary>
 /// Manual output save, also used by the questionnaire and the archive dialog. The record is
 /// archived first, then the file and network delegates run with the Save button disabled. The
 /// result is shown over any visible owned dialog.
 /// </summary>
 async Task<string> SaveOutputAsync(AnamnesisRecord record)
 {if(preview||settings.TabletLocked)return "Bitte zuerst das Gerät entsperren.";
  if(!SaveRecord(record,true))return "Die Anamnese konnte nicht im Archiv gespeichert werden.";
  exportAnamnesis.Enabled=false;
  try
  {
   var result=await AnamnesisSave.RunAsync(settings,record,
    ()=>automaticConversationExport.Save(settings,record,true),
    ()=>networkTransfer.SendAsync(settings.NetworkTransfer,record,true,false));
   if(!IsDisposed&&!settings.TabletLocked)
   {
    footer.Text=result;
    MessageBox.Show(OwnedForms.FirstOrDefault(f=>f.Visible)??this,result,"ANNA · Speichern");
   }
   return result;
  }finally {if(!IsDisposed)exportAnamnesis.Enabled=true;}
 }
 /// <summary>
 /// Returns true only when the transfer returned a non-null result. A manual send is refused while
 /// locked and for incomplete records.
 /// </summary>
 async Task<bool> SendToNetworkAsync(AnamnesisRecord record,bool manual)
 {
  if(preview||(manual&&settings.TabletLocked)||!settings.NetworkTransfer.Enabled)return false;
  if(manual&&!record.Complete)
  {
   MessageBox.Show(this,"Bitte eine abgeschlossene Anamnese auswählen.","ANNA · Netzwerkübertragung");
   return false;
  }
  try{return await networkTransfer.SendAsync(settings.NetworkTransfer,record,manual,false)!=null;}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or
   System.ComponentModel.Win32Exception or System.Security.SecurityException or InvalidOperationException)
  {
   if(IsDisposed||closing)return false;
   // The platform error text is extended with a note that the archive copy stays, and it is shown
   // only while unlocked.
   var message=WindowsNetworkAccess.ErrorMessage(ex)+
    " Die Anamnese bleibt im lokalen verschlüsselten Archiv. Nach Beheben der Verbindung erneut übertragen.";
   if(!settings.TabletLocked)
   {
    footer.Text=message;
    if(manual)MessageBox.Show(OwnedForms.FirstOrDefault(f=>f.Visible)??this,message,"ANNA · Netzwerkübertragung");
   }
   return false;
  }
 }
 /// <summary>
 /// Simulates the flow panel's wrapping of the visible buttons and sizes the action row at 70 px
 /// per row plus 6. For example, buttons needing 250 px each in a 600 px panel give rows 250, 500
 /// and then a wrap, so 2 rows and 146 px.
 /// </summary>
 void FitActionButtons(FlowLayoutPanel actions)
 {
  if(FormMode||settings.TabletLocked)return;
  var rows=1;var width=0;
  foreach(var control in actions.Controls.Cast<Control>().Where(c=>c.Visible))
  {var required=control.GetPreferredSize(Size.Empty).Width+control.Margin.Horizontal;
   if(width>0&&width+required>actions.ClientSize.Width){rows++;width=0;}width+=required;}
  root.RowStyles[3].Height=rows*70+6;
 }
 /// <summary>
 /// Checks the license once at a time. Missing email or a license without the expected prefix opens
 /// the settings first when unlocked, and the check then runs with whatever the settings hold.
 /// </summary>
 async Task<bool> VerifyAccessAsync()
 {
  if(preview)return true;
  if(accessChecking)return false;
  accessChecking=true;
  try
  {
   if(string.IsNullOrWhiteSpace(settings.Email)||!settings.License.StartsWith("ANNA-",StringComparison.OrdinalIgnoreCase))
   {
    if(settings.TabletLocked)return false;
    OpenSettings();
   }
   try
   {
    footer.Text="ANNA-Lizenz wird geprüft …";
    await AnnaLicense.VerifyAsync(settings);
    if(closing||IsDisposed)return false;
    UpdateTestNotice();
    return true;
   }catch(Exception ex) when(ex is HttpRequestException or IOException or InvalidOperationException or
    TaskCanceledException)
   {if(!closing&&!IsDisposed)
    {if(settings.TabletLocked)ShowState(new(VoiceInterviewState.Error,
      "Bitte sprechen Sie das Praxis-Team an.",session?.Current));
     else MessageBox.Show(this,ex.Message,"ANNA-Lizenz");footer.Text=ex.Message;}return false;}
  }finally{accessChecking=false;}
 }
 /// <summary>
 /// Resets the footer to the mode's standard notice.
 /// </summary>
 void UpdateTestNotice()
 {
  if(FormMode){footer.Text="Formularanamnese · keine KI-Übertragung · lokales verschlüsseltes Archiv";footer.ForeColor=AnnaTheme.Muted;return;}
  footer.Text="Sytezo-Sprachzugang · verschlüsseltes Archiv";
  footer.ForeColor=AnnaTheme.Muted;
 }
 /// <summary>
 /// Preview entry point: page names pick a form view, an example, or a voice state with a fresh or
 /// example session.
 /// </summary>
 internal void ShowPreview(string page)
 {
  if(page is "guided" or "guided-review"){ApplyAnamnesisKind(AnamnesisKind.ComplaintForm);if(page=="guided-review")ShowExample();return;}
  if(page is "newpatient" or "newpatient-review"){ApplyAnamnesisKind(AnamnesisKind.NewPatientForm);questionnaire.ShowPreview(page);return;}
  if(page=="welcome")return;
  if(page.StartsWith("form-",StringComparison.Ordinal)){ApplyAnamnesisKind(AnamnesisKind.NewPatientForm);
   questionnaire.ShowPreview(page);return;}
  session=page=="complete"?InterviewSession.Example(InterviewMode.PreAnamnesis):new(InterviewMode.PreAnamnesis);
  voicePatient=patient;
  switch(page)
  {case "listening":ShowState(new(VoiceInterviewState.Listening,"Mikrofon an · Bitte antworten Sie jetzt",session.Current));break;
   case "speaking":ShowState(new(VoiceInterviewState.Speaking,"ANNA spricht · Mikrofon aus",session.Current));break;
   case "processing":ShowState(new(VoiceInterviewState.Processing,"Antwort wird verarbeitet · Mikrofon aus",
    session.Current,"Seit drei Tagen habe ich Schmerzen im unteren Rücken."));break;
   case "thinking":
    // Sets the opening question and submits a fictional answer, so the Processing state shows the
    // last stored answer.
    question.Text=InterviewSession.Opening.Text;session.Submit("Seit drei Tagen habe ich Schmerzen im unteren Rücken.",AnswerState.Answered);
    ShowState(new(VoiceInterviewState.Processing,"ANNA wählt die nächste Frage · Mikrofon aus",
     null,session.Answers.Last().Value.Text));break;
   case "complete":ShowState(new(VoiceInterviewState.Complete,"Bitte geben Sie das Gerät an das Praxis-Team zurück."));break;
   case "paused":ShowState(new(VoiceInterviewState.Paused,"Mikrofon aus · Befragung pausiert",session.Current));break;
   case "error":ShowState(new(VoiceInterviewState.Error,"Bitte das Praxis-Team ansprechen.",session.Current));break;
   // Submits one answer and applies a handoff action at the session's current version to reach the
   // handoff state.
   case "handoff":session.Submit("Fiktive Angabe.",AnswerState.Answered);session.Apply(new(InterviewAction.Handoff,"", "",""),session.Version);ShowState(new(VoiceInterviewState.Handoff,"Bitte jetzt das Praxis-Team persönlich ansprechen."));break;
   case "blink":avatar.PreviewTime=3.2;ShowState(new(VoiceInterviewState.Ready,"ANNA ist bereit · Mikrofon aus",session.Current));break;
   case "awake":avatar.PreviewTime=2.5;ShowState(new(VoiceInterviewState.Ready,"ANNA ist bereit · Mikrofon aus",session.Current));break;
   case "mouth-open":avatar.PreviewTime=2.5;avatar.PreviewMouthOpening=1;ShowState(new(VoiceInterviewState.Speaking,"ANNA spricht · Mikrofon aus",session.Current));break;
   case "mouth-closed":avatar.PreviewTime=2.5;avatar.PreviewMouthOpening=0;ShowState(new(VoiceInterviewState.Listening,"Mikrofon an · Bitte antworten Sie jetzt",session.Current));break;
   case "review":ShowExample();break;
   case "long":session.Submit("Fiktive Antwort.",AnswerState.Answered);session.Apply(new(InterviewAction.Ask,"Haben Sie seit Beginn Ihrer Rückenbeschwerden Veränderungen beim Wasserlassen oder bei der Kontrolle des Stuhlgangs bemerkt?","Begleitbeschwerden",""),session.Version);ShowState(new(VoiceInterviewState.Listening,"Mikrofon an · Bitte antworten Sie jetzt",session.Current));break;
  }
 }
 /// <summary>
 /// Closing order matters. It is refused during an unaccepted update install. On a locked tablet it
 /// opens the unlock dialog instead. A running interview is cancelled and awaited, then Close is
 /// called again. A failed archive save cancels the close. Only then are the timers stopped and
 /// `closing` set.
 /// </summary>
 protected override async void OnFormClosing(FormClosingEventArgs e)
 {
  if(installingUpdate&&!updateCloseAccepted)
  {
   e.Cancel=true;
   return;
  }
  if(!preview&&settings.TabletLocked)
  {
   e.Cancel=true;
   UnlockTablet();
   return;
  }
  if(!preview&&!running.IsCompleted)
  {
   // Cancel is set before any await because the event args no longer affect the close after this
   // method yields.
   e.Cancel=true;
   // `closeRequested` keeps repeated close attempts from starting another wait on the same run.
   if(closeRequested)return;
   closeRequested=true;
   if(interview is GeminiLiveInterview live)live.RequestInterruption("Anwendung während des Gesprächs geschlossen.");
   active?.Cancel();await running;closeRequested=false;
   if(!IsDisposed)Close();
   return;
  }
  if(!preview&&!PersistAll(true)){e.Cancel=true;return;}
  interruptedTimer.Stop();interruptedTimer.Dispose();archiveTimer.Stop();
  updateLifetime.Cancel();closing=true;active?.Cancel();base.OnFormClosing(e);
 }
 /// <summary>
 /// Outside preview, MinimumSize is clamped to the screen before going full screen. For example,
 /// 1000×740 on a 1280×720 screen becomes 1000×720.
 /// </summary>
 protected override void OnLoad(EventArgs e)
 {
  base.OnLoad(e);
  if(preview)return;
  var screen=Screen.FromControl(this).Bounds;
  MinimumSize=new(Math.Min(MinimumSize.Width,screen.Width),Math.Min(MinimumSize.Height,screen.Height));
  EnterFullScreen();
 }
 /// <summary>
 /// Borderless, maximized to the whole screen bounds rather than the working area.
 /// </summary>
 internal void EnterFullScreen()
 {
  FormBorderStyle=FormBorderStyle.None;
  MaximizedBounds=Screen.FromControl(this).Bounds;
  WindowState=FormWindowState.Maximized;
 }
 protected override void Dispose(bool disposing)
 {
  // Cancelling first lets a still-running interview task see the cancellation before the form goes
  // away.
  if(disposing){archiveTimer.Dispose();updateLifetime.Cancel();closing=true;active?.Cancel();
  // Never dispose this before the interview task finishes. A prepared
  // source can be read one last time by that task during cancellation.
  if(running.IsCompleted)active?.Dispose();
  avatar.Dispose();}base.Dispose(disposing);
 }
 /// <summary>
 /// Keeps the UI disabled during the update check, so nothing patient-related starts before it.
 /// `startupReady` stays false until the check ends, which keeps earlier offers silent. The patient
 /// request is skipped when an install has begun, and the finally block re-enables the UI on every
 /// other exit.
 /// </summary>
 internal async Task RunStartupAsync(Func<Task>checkUpdates,Func<Task>offerUpdates,Action requestPatient)
 {
  root.Enabled=false;
  startupReady=false;
  footer.Text="Updateprüfung läuft …";
  try
  {
   await checkUpdates();
   if(IsDisposed||closing)return;
   startupReady=true;
   await offerUpdates();
   if(IsDisposed||closing||installingUpdate)return;
   root.Enabled=true;
   UpdateTestNotice();
  // The update prompt still precedes patient identification.
  requestPatient();
  }
  finally {if(!IsDisposed&&!closing)root.Enabled=true;}
 }
 /// <summary>
 /// The About dialog's callback runs a manual check and then writes the new status into the
 /// dialog's label, found by name, while the dialog is still open.
 /// </summary>
 void ShowAbout()
 {
  if(settings.TabletLocked||installingUpdate)return;
  AboutForm? dialog=null;
  dialog=new AboutForm(updateStatus,async()=>
  {
   await CheckForUpdatesAsync(true);
   if(dialog!=null&&!dialog.IsDisposed)
    dialog.Controls.Find("aboutUpdateStatus",true).Single().Text=updateStatus;
  });
  using(dialog)dialog.ShowDialog(this);
 }

/// <summary>
/// Queries the update service and records the result in `updateStatus`. A newer release becomes
/// `pendingUpdate`, and any pending update is offered afterwards, including one found earlier when
/// this check failed.
/// </summary>
public async Task CheckForUpdatesAsync(bool manual)
{
 if(preview||checkingUpdates||installingUpdate||IsDisposed||closing||(manual&&settings.TabletLocked))return;
 // A manual check during an interview is refused with a message instead of running silently.
 if(manual&&!running.IsCompleted)
 {
  MessageBox.Show(this,"Bitte zuerst das Gespräch beenden.","ANNA · Update");
  return;
 }
 checkingUpdates=true;
 try
 {
  using var service=new UpdateService();
  var update=await service.CheckAsync(updateLifetime.Token);
  if(IsDisposed||closing)return;
  updateStatus=$"Zuletzt geprüft: {DateTime.Now:g}.";
  // A release that is not newer clears any earlier pending update.
  if(!UpdateService.IsNewer(update,AppVersion.Number))
  {
   pendingUpdate=null;
   updateStatus+=" ANNA ist aktuell.";
   if(manual)
    MessageBox.Show(this,$"{AppVersion.Display}\nANNA ist aktuell.","ANNA · Update");
   return;
  }
  pendingUpdate=update;
  updateStatus+=$" Verfügbar: Version {update.Version} · Build {update.Build}.";
 }catch(OperationCanceledException){updateStatus="Updateprüfung abgebrochen oder Zeitüberschreitung. ANNA kann weiter verwendet werden.";}
 catch(Exception ex)when(ex is HttpRequestException or IOException or UnauthorizedAccessException or
  System.Security.Cryptography.CryptographicException)
 {
  updateStatus="Updates derzeit nicht erreichbar oder nicht sicher prüfbar. ANNA kann weiter verwendet werden.";
  if(manual&&!IsDisposed)MessageBox.Show(this,updateStatus,"ANNA · Update");
 }
 finally{checkingUpdates=false;}
 await OfferPendingUpdateAsync(manual);
}

/// <summary>
/// Offers the pending update and, if accepted, downloads it, archives everything, writes the
/// installer script and closes the window so the installer can start.
/// </summary>
async Task OfferPendingUpdateAsync(bool manual=false)
{
 var update=pendingUpdate;
 // Nothing is offered while locked, busy, checking the license, before startup is ready, or during
 // an install.
 if(update==null||IsDisposed||closing||installingUpdate||settings.TabletLocked||!running.IsCompleted||
  !startupReady||accessChecking)return;
 // A manual check can be initiated after the automatic prompt has
 // already been refused. Only automatic notices wait for this state.
 if(!manual&&(OwnedForms.Any(f=>f.Visible)||
  deferredBuild==update.Build))return;
 // The build is marked as offered before the prompt, so declining it stops further automatic
 // prompts for this build.
 deferredBuild=update.Build;
 if(MessageBox.Show(this,$"ANNA Version {update.Version} · Build {update.Build} ist verfügbar.\n\n{update.Notes}\n\n"+
  "Jetzt herunterladen und installieren? ANNA sichert die Anamnesen und startet nach dem Update neu. "+
  "Einstellungen und Archive bleiben erhalten.","ANNA · Update verfügbar",MessageBoxButtons.YesNo,
  MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
 installingUpdate=true;
 try
 {
  using var service=new UpdateService();
  // Each attempt downloads into a new folder named by a GUID.
  var folder=Path.Combine(
   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Sytezo","ANNA","Updates",Guid.NewGuid().ToString("N"));
  using var download=new UpdateDownloadForm(service,update,folder,updateLifetime.Token);
  if(download.ShowDialog(this)!=DialogResult.OK||download.DownloadPath is not {} file)
  {updateStatus=download.Error??"Update-Download abgebrochen.";return;}
  // A failed archive save stops the install before anything is launched.
  if(!PersistAll(true))return;
  var script=Path.Combine(folder,"InstallUpdate.ps1");
  // The script is written from an embedded resource as UTF-8 with a byte-order mark.
  await File.WriteAllTextAsync(script,UpdateService.ReadResource("InstallUpdate.ps1"),new UTF8Encoding(true),updateLifetime.Token);
  // The system's Windows PowerShell runs the script without a window. It receives this process id,
  // the downloaded file, the expected SHA-256 and the install folder.
  var launch=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
   @"WindowsPowerShell\v1.0\powershell.exe")){UseShellExecute=false,CreateNoWindow=true};
  foreach(var value in new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",script,"-ParentId",
   Environment.ProcessId.ToString(),"-MsiPath",file,"-ExpectedHash",update.Sha256,"-InstallFolder",
   AppContext.BaseDirectory})launch.ArgumentList.Add(value);
  // The installer starts only after the window has closed, so FormClosing has already archived the
  // current state.
  FormClosedEventHandler startInstaller=(_,_)=>
  {
   try{Process.Start(launch)?.Dispose();}
   catch{MessageBox.Show("Der Installer konnte nicht gestartet werden. Bitte ANNA erneut öffnen und das Update wiederholen.",
    "ANNA · Update");}
  };
  FormClosed+=startInstaller;
  // Lets OnFormClosing pass its install check for this one close.
  updateCloseAccepted=true;
  // FormClosing saves the current state before exiting.
  Close();
  // With no interview running, Close runs synchronously here. If the form still exists afterwards,
  // closing was cancelled, so the handler and the flag are withdrawn.
  if(!IsDisposed)
  {
   FormClosed-=startInstaller;
   updateCloseAccepted=false;
  }
 }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or OperationCanceledException or
  System.ComponentModel.Win32Exception)
 {updateStatus="Update konnte nicht installiert werden. Bitte später erneut versuchen.";
  if(!IsDisposed)MessageBox.Show(this,updateStatus,"ANNA · Update");}
 finally
 {
  // Clearing the flag re-enables the buttons and the close that the install had blocked.
  installingUpdate=false;
  if(!IsDisposed)UpdateActions();
 }
}
}
