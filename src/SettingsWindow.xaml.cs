/*
 * Settings window that edits a private copy of AppSettings in place, then saves and publishes it
 * after every change. The constructor builds the opacity, target-language and translation-mode
 * controls in code, fills the device lists, and only then clears initializing so that setup
 * triggers no save. Every edit ends in PublishResult, which reads the sliders and pickers into
 * Result, stores it and raises SettingsChanged. Demo and update requests close the window with
 * DialogResult false and leave a flag or update behind for the caller. TranslationMode holds the
 * two mode names and checks a server "ready" reply against the requested mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;

namespace Jalvavel.Subtitle;

public partial class SettingsWindow : Window {
 readonly bool accountPreview; AccountStatus? account;
 readonly bool demoRunning;
 readonly bool sessionRunning;
 CancellationTokenSource? checkingUpdate;
 public AppSettings Result{get;private set;}
 public bool DemoRequested{get;private set;}
 public DownloadedUpdate? UpdateRequested{get;private set;}
 bool initializing=true;
 readonly Dictionary<string,RadioButton> modeChoices=[];
 readonly Dictionary<string,ToggleButton> choices=[];
 internal event Action<AppSettings>? SettingsChanged;
 public SettingsWindow(AppSettings current,bool presentationOnly=false,bool demoRunning=false,bool accountPreview=false) {
  this.demoRunning=demoRunning;
  this.accountPreview=accountPreview;
  sessionRunning=presentationOnly;
  // The demo button stays usable during a running demo so it can be stopped, but is off for any
  // other presentation-only session.
  Result=current.Copy();Result.SourceLanguage="auto";InitializeComponent();DemoButton.IsEnabled=!presentationOnly||demoRunning;
  // An option is checked when the stored opacity is within 0.01 of it, so 0.6 checks 60%, while a
  // value such as 0.5 leaves none checked.
  foreach(int percent in(int[])[40,60,80,100]){var option=new RadioButton{Content=percent+"%",GroupName="WindowOpacity",Margin=new(0,0,6,0),IsChecked=Math.Abs(Result.WindowOpacity-percent/100.0)<0.01};option.Click+=(_,_)=>{Result.WindowOpacity=percent/100.0;PublishResult();};OpacityOptions.Children.Add(option);}
  // Chinese is the fallback, so any UI language other than en or ja shows as Chinese.
  MinimalModeButton.IsChecked=Result.MinimalMode;ChineseUiButton.IsChecked=Result.UiLanguage is not("en"or"ja");EnglishUiButton.IsChecked=Result.UiLanguage=="en";JapaneseUiButton.IsChecked=Result.UiLanguage=="ja";
  foreach(var target in Languages.Targets){var choice=new ToggleButton{Content=target.Name,Tag=target.Code,MinWidth=115,Height=40,Margin=new(0,0,8,8),IsChecked=Result.Targets.Contains(target.Code),Padding=new(12,6,12,6),Cursor=System.Windows.Input.Cursors.Hand};choice.Click+=SelectLanguage;TargetOptions.Children.Add(choice);choices[target.Code]=choice;}
  // A device error during construction is shown only once the window has loaded, since there is no
  // visible owner yet.
  try{FillDevices(MicrophonePicker,true,Result.MicrophoneId);FillDevices(OutputPicker,false,Result.OutputId);}catch(Exception error){Loaded+=(_,_)=>ErrorWindow.Show(this,Loc.T("device_failed"),error);}
  foreach(var mode in(string[])[TranslationMode.Realtime,TranslationMode.Complete]){var option=new RadioButton{GroupName="TranslationMode",Tag=mode,IsChecked=Result.TranslationMode==mode,HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new(0,0,0,8),IsEnabled=!presentationOnly};option.Click+=(_,_)=>{Result.TranslationMode=mode;PublishResult();};modeChoices[mode]=option;
   TranslationModeOptions.Children.Add(option);}
  OriginalFontSlider.Value=Result.FontSize;
  TranslationFontSlider.Value=Result.TranslationFontSize;
  OriginalFontSlider.ValueChanged+=(_,_)=>PublishResult();
  TranslationFontSlider.ValueChanged+=(_,_)=>PublishResult();
  MicrophonePicker.SelectionChanged+=(_,_)=>PublishResult();
  OutputPicker.SelectionChanged+=(_,_)=>PublishResult();
  ApplyLanguage();
  // Any failure in the status request shows the account as unknown. In preview mode the status
  // comes only through SetAccountStatus.
  if(!accountPreview) Loaded+=async(_,_)=>{try{SetAccountStatus(await AccountClient.StatusAsync(Result.SessionToken));}catch{SetAccountStatus(null);}};
  // Until this point PublishResult and ChangeUiLanguage return early, so building the controls
  // neither saves nor raises SettingsChanged.
  initializing=false;
  // While a session runs, UI language, devices and targets are locked, and the translation modes
  // were disabled above.
  if(presentationOnly){ ChineseUiButton.IsEnabled=EnglishUiButton.IsEnabled=JapaneseUiButton.IsEnabled=MicrophonePicker.IsEnabled=OutputPicker.IsEnabled=false;
  foreach(var choice in choices.Values) choice.IsEnabled=false;}
 }
 /// <summary>
 /// An entry with an empty Id stands for the default device. A saved Id that no longer matches any
 /// device falls back to it, and the next publish then stores an empty Id.
 /// </summary>
 void FillDevices(ComboBox picker,bool microphone,string id){var items=new[]{new AudioDevice("",Loc.T("default_device"))}.Concat(AudioCapture.Devices(microphone)).ToArray();picker.ItemsSource=items;
  picker.SelectedItem=items.FirstOrDefault(d=>d.Id==id)??items[0];}
 internal void SetAccountStatus(AccountStatus? status){account=status;ApplyLanguage();}
 /// <summary>
 /// Rewrites every localized text from the current account and language. It runs at construction,
 /// on a UI language change and on each new account status.
 /// </summary>
 void ApplyLanguage(){
  Heading.Text=Title=Loc.T("settings");UiLanguageLabel.Text=Loc.T("ui_language");TargetsLabel.Text=Loc.T("target_languages");
  MicrophoneLabel.Text=Loc.T("microphone_device");OutputLabel.Text=Loc.T("output_device");BillingHelp.Text=Loc.T("billing_notice");OpacityLabel.Text=Loc.T("window_opacity");MinimalModeButton.Content=Loc.T("minimal_mode");MinimalModeHelp.Text=Loc.T("minimal_mode_help");QuotaHeading.Text=Loc.T("remaining_quota");
  string? plan=account?.Membership?.Plan;
  // An unknown or missing plan shows a dash instead of a plan name.
  string planName=plan is "free"or"lite"or"plus"or"pro"or"max" ? Loc.T("plan_"+plan):"—";MembershipInfo.Text=string.Format(Loc.T("membership_level"),planName);
  QuotaMinutes.Text=string.Format(Loc.T("quota_minutes"),account==null?"—":account.Quota.RemainingMinutes);
  QuotaProgress.Visibility=account==null?Visibility.Collapsed:Visibility.Visible;
  // A null account or a limit of zero gives 0. Otherwise remaining is divided by limit and
  // clamped, so 30 of 120 minutes gives 0.25.
  QuotaProgress.Value=account?.Quota.LimitMinutes>0 ? Math.Clamp((double)account.Quota.RemainingMinutes/account.Quota.LimitMinutes,0,1):0;
  QuotaTotal.Text=account==null?"":string.Format(Loc.T("quota_total"),account.Quota.LimitMinutes);
  // With no account status, the last username stored in settings is shown.
  string userName=account?.User.Username??Result.LastUsername;
  AccountInfo.Text=string.Format(Loc.T("logged_in_user"), string.IsNullOrWhiteSpace(userName)?"—":userName);
  AudioHelp.Text=Loc.T("audio_help");
  TechnicalDetails.Header=Loc.T("technical_details");
  TranslationModeLabel.Text=Loc.T("subtitle_translation_mode_title");
  OriginalFontLabel.Text=Loc.T("original");
  TranslationFontLabel.Text=Loc.T("target_languages");
  foreach(var (mode,option) in modeChoices){option.Content=new StackPanel{
    Children={new TextBlock{Text=Loc.T("subtitle_translation_mode_"+mode),TextWrapping=TextWrapping.Wrap},
     new TextBlock{Text=Loc.T("subtitle_translation_mode_"+mode+"_help"),TextWrapping=TextWrapping.Wrap,FontSize=11,Foreground=(System.Windows.Media.Brush)FindResource("Muted"),Margin=new(0,4,0,0)}}};}
  CancelButton.Content=Loc.T("cancel");
  SaveButton.Content=Loc.T("close");
  // Settings are already saved on each edit, so only a close button is offered.
  CancelButton.Visibility=Visibility.Collapsed;
  DemoButton.Content=Loc.T(demoRunning?"stop_demo":"demo");
  CheckUpdateButton.Content=Loc.T(checkingUpdate==null?"check_updates":"checking_updates");
  UpdateStatus.Text="";UpdateChoices();
 }
 /// <summary>
 /// The device lists are rebuilt because the default entry's name is localized. Current selections
 /// are kept by Id.
 /// </summary>
 void ChangeUiLanguage(object sender,RoutedEventArgs e){if(initializing)return;Loc.Language=((RadioButton)sender).Tag!.ToString()!;Result.UiLanguage=Loc.Language;ApplyLanguage();
  var microphone=(MicrophonePicker.SelectedItem as AudioDevice)?.Id??"";var output=(OutputPicker.SelectedItem as AudioDevice)?.Id??"";
  try{FillDevices(MicrophonePicker,true,microphone);FillDevices(OutputPicker,false,output);}catch(Exception error){ErrorWindow.Show(this,Loc.T("device_failed"),error);}
  PublishResult();}
 void SelectLanguage(object sender,RoutedEventArgs e){
  // At most four targets: a fifth click is undone on the button just toggled.
  if(choices.Values.Count(b=>b.IsChecked==true)>4)((ToggleButton)sender).IsChecked=false;
  // At least one target: unchecking the last one re-checks it.
  if(!choices.Values.Any(b=>b.IsChecked==true))((ToggleButton)sender).IsChecked=true;
  UpdateChoices();PublishResult();
 }
 void ChangeMinimalMode(object sender,RoutedEventArgs e){Result.MinimalMode=MinimalModeButton.IsChecked==true;PublishResult();}
 void UpdateChoices(){
  int count=choices.Values.Count(b=>b.IsChecked==true);
  LanguageCount.Text=string.Format(Loc.T("language_count"),count);
  foreach(var choice in choices.Values)choice.Content=(choice.IsChecked==true?"✓  ":"")+Languages.Get((string)choice.Tag!).Name;
  SaveButton.IsEnabled=count>0;
 }
 /// <summary>
 /// If saving throws, the error is shown and SettingsChanged is not raised. In preview mode nothing
 /// is stored, but listeners are still notified with Result.Copy().
 /// </summary>
 void PublishResult(){
  if(initializing)return;
  Result.FontSize=OriginalFontSlider.Value;
  Result.TranslationFontSize=TranslationFontSlider.Value;
  Result.Targets=Languages.Validate(choices.Where(pair=>pair.Value.IsChecked==true).Select(pair=>pair.Key));
  Result.UiLanguage=Loc.Language;Result.MicrophoneId=(MicrophonePicker.SelectedItem as AudioDevice)?.Id??"";Result.OutputId=(OutputPicker.SelectedItem as AudioDevice)?.Id??"";
  try{if(!accountPreview)SettingsStore.Save(Result);SettingsChanged?.Invoke(Result.Copy());}catch(Exception error){ErrorWindow.Show(this,Loc.T("save_failed"),error);}
 }
 /// <summary>
 /// Publishes once more, then closes the dialog with true.
 /// </summary>
 void Save(object sender,RoutedEventArgs e){PublishResult();DialogResult=true;}
 void Cancel(object sender,RoutedEventArgs e)=>Close();
 /// <summary>
 /// Closes with false. DemoRequested lets the caller tell this apart from a plain close.
 /// </summary>
 void RequestDemo(object sender,RoutedEventArgs e){DemoRequested=true;DialogResult=false;}
 /// <summary>
 /// The stored token source guards against a second concurrent check and lets OnClosed cancel this
 /// one. A null release means the app is current. A chosen update is kept in UpdateRequested and
 /// the window closes with false. Errors are shown only if the check was not cancelled.
 /// </summary>
 async void CheckUpdates(object sender,RoutedEventArgs e){if(checkingUpdate!=null)return;var cancellation=checkingUpdate=new CancellationTokenSource();try{CheckUpdateButton.IsEnabled=false;CheckUpdateButton.Content=Loc.T("checking_updates");UpdateStatus.Text="";
  try{var release=await new AppUpdater().CheckAsync(Loc.Language,cancellation.Token);if(cancellation.IsCancellationRequested)return;
   if(release==null){UpdateStatus.Text=Loc.T("update_current");return;}var update=new UpdateWindow(this,release,!sessionRunning).ShowDialog();
   if(update!=null){UpdateRequested=update;DialogResult=false;}
  }catch(OperationCanceledException)when(cancellation.IsCancellationRequested){}
  catch(Exception error){if(!cancellation.IsCancellationRequested)ErrorWindow.Show(this,Loc.T("update_check_failed"),error);}
  finally{checkingUpdate=null;CheckUpdateButton.IsEnabled=true;CheckUpdateButton.Content=Loc.T("check_updates");}
 }finally{cancellation.Dispose();}}
 /// <summary>
 /// Cancels a running update check so its result is ignored once the window is gone.
 /// </summary>
 protected override void OnClosed(EventArgs e){checkingUpdate?.Cancel();base.OnClosed(e);}
}
public static class TranslationMode{public const string Realtime="realtime",Complete="complete";
 /// <summary>
 /// Anything other than "complete", including null, becomes realtime.
 /// </summary>
 public static string Normalize(string? mode)=>mode==Complete?Complete:Realtime;
 /// <summary>
 /// Accepts a reply only if its type is "ready". If it names a translationMode, that value must be
 /// a string equal to the requested mode. If it names none, only realtime is accepted, so
 /// requesting complete without a reported mode throws.
 /// </summary>
 internal static void ValidateReady(JsonElement response,string requested){
  if(response.GetProperty("type").GetString()!="ready")throw new InvalidOperationException("INVALID_READY");
  if(response.TryGetProperty("translationMode",out var actual)){if(actual.ValueKind!=JsonValueKind.String||actual.GetString()!=requested)throw new InvalidOperationException("TRANSLATION_MODE_UNAVAILABLE");}
  else if(requested!=Realtime)throw new InvalidOperationException("TRANSLATION_MODE_UNAVAILABLE");
 }
}
