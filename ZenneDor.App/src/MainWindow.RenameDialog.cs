/*
 * Builds and runs a modal rename dialog for a set of file entries. Each row pairs the read-only
 * old name with an editable new name, and the options for a shared numbered name, shortening and
 * transliteration are combined into a RenamePolicy. Every edit or option change calls Refresh,
 * which first validates the options. It then asks RenamePlanner, on a background thread, for a
 * project count and, after a delay, for a capped preview plan whose names are written back into
 * the rows. A revision counter discards results from superseded passes, and flags shared by the
 * local functions control the apply button and whether the dialog may close. Applying runs the
 * plan with a timeout, and closing the dialog saves the numbering settings when more than one
 * entry was shown.
 */
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using System.IO;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
/// <summary>
/// Returns at once for an empty selection. current is a separate array that is passed to the
/// planner. manual holds the user's own text for each row: the name without extension for files and
/// the whole name for folders, because the extension is shown beside the box and is never edited.
/// </summary>
private async Task ShowRenameAsync(FileEntry[] entries){if(entries.Length==0)return;var current=entries.ToArray();var names=new List<TextBox>();var oldNames=new List<TextBox>();var manual=entries.Select(entry=>entry.IsFolder?entry.Name:Path.GetFileNameWithoutExtension(entry.Name)).ToArray();
// Edits and options invalidate an in-flight validation pass rather than racing it.
var updating=false;var applying=false;var closed=false;var validating=false;var optionsValid=true;var optionsError="";var revision=0;RenamePlanResult? plan=null;
// The timer fires once, 180 ms after it is started, and its Tick runs Refresh; it is stopped when
// the dialog closes.
var timer=DispatcherQueue.CreateTimer();timer.Interval=TimeSpan.FromMilliseconds(180);timer.IsRepeating=false;
var status=new TextBlock{Foreground=Brush("ZennedorTextDimBrush"),FontSize=12,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
// apply starts disabled; only SetStatus enables it, and only once a valid plan exists and no check
// or apply is running.
var apply=new Button{Width=40,Height=40,Padding=new Thickness(4),IsEnabled=false,Style=(Style)Application.Current.Resources["ZennedorIconButton"]};WindowToolbarColors.Icon(apply,"editor-apply.svg",PreviewRailWidth);WindowToolbarColors.Apply(apply);var close=new Button{Content=new FontIcon{Glyph="\uE711",FontSize=20},Width=40,Height=40,Style=(Style)Application.Current.Resources["ZennedorIconButton"]};WindowToolbarColors.Apply(close);
ToolTipService.SetToolTip(apply,"Применить переименование");ToolTipService.SetToolTip(close,"Закрыть");
AutomationProperties.SetName(apply,"Применить переименование");AutomationProperties.SetName(close,"Закрыть переименование");
// dragArea holds the title and is passed to MakeRenameDialogMovable, so the heading also serves as
// the handle for moving the dialog.
var dragArea=new CursorGrid{Background=new SolidColorBrush(Colors.Transparent)};dragArea.SetCursor(InputSystemCursorShape.SizeAll);dragArea.Children.Add(new TextBlock{Text="Переименование",FontSize=24,FontWeight=FontWeights.SemiBold,Foreground=Brush("ZennedorTextBrush"),VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis});
var heading=new Grid{ColumnSpacing=8};heading.ColumnDefinitions.Add(new ColumnDefinition());heading.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});heading.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});heading.Children.Add(dragArea);Grid.SetColumn(apply,1);heading.Children.Add(apply);Grid.SetColumn(close,2);heading.Children.Add(close);
var shorten=new CheckBox{Content="Сократить имя до",Foreground=Brush("ZennedorTextLilacBrush")};
// limit starts disabled at 7, and NumberBox keeps it within 1–250; ApplyOptions still corrects its
// text and checks it against MaximumNameLength.
var limit=new NumberBox{Minimum=1,Maximum=250,Value=7,Width=60,MinWidth=0,IsEnabled=false,SpinButtonPlacementMode=NumberBoxSpinButtonPlacementMode.Hidden};
AutomationProperties.SetName(limit,"Количество символов без расширения");
var latin=new CheckBox{Content="Кириллица → латиница",Foreground=Brush("ZennedorTextLilacBrush")};
var textOptions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6,Children={shorten,limit,new TextBlock{Text="символов",Foreground=Brush("ZennedorTextDimBrush"),VerticalAlignment=VerticalAlignment.Center}}};
var common=new CheckBox{Content="Общее имя и нумерация",Foreground=Brush("ZennedorTextLilacBrush")};
var commonName=new TextBox{Header="Общее имя",PlaceholderText="Дизайн",Text=_services.Settings.Get("rename.text")??"",IsEnabled=false,Foreground=Brush("ZennedorTextBrush"),Background=Brush("ZennedorSurfaceBrush"),BorderBrush=Brush("ZennedorBorderBrush")};
// Only the stored value "2" selects the two-digit format. Any other value selects three digits,
// including the "3" saved for three digits and a missing setting.
var digits=new ComboBox{Header="Нумерация",Width=90,IsEnabled=false,Foreground=Brush("ZennedorTextBrush"),Background=Brush("ZennedorSurfaceBrush"),BorderBrush=Brush("ZennedorBorderBrush")};digits.Items.Add("001");digits.Items.Add("01");digits.SelectedIndex=_services.Settings.Get("rename.digits")=="2"?1:0;
// A stored start number is used only if it parses and lies in 0–1 000 000 000, the same range the
// box accepts; otherwise numbering starts at 1.
var first=new NumberBox{Header="Начать с",Minimum=0,Maximum=1000000000,Width=100,IsEnabled=false,Value=int.TryParse(_services.Settings.Get("rename.start"),out var storedFirst)&&storedFirst>=0&&storedFirst<=1000000000?storedFirst:1,SpinButtonPlacementMode=NumberBoxSpinButtonPlacementMode.Hidden};
var numbering=new Grid{ColumnSpacing=12};numbering.ColumnDefinitions.Add(new ColumnDefinition());numbering.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});numbering.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});numbering.Children.Add(commonName);Grid.SetColumn(digits,1);numbering.Children.Add(digits);Grid.SetColumn(first,2);numbering.Children.Add(first);
// The shared-name checkbox, like the numbering row added to body, appears only when more than one
// entry is renamed; CurrentPolicy also ignores the common name for a single entry.
var options=new StackPanel{Orientation=Orientation.Horizontal,Spacing=16};if(entries.Length>1)options.Children.Add(common);options.Children.Add(textOptions);options.Children.Add(latin);
var columns=RenameColumns();columns.Children.Add(new TextBlock{Text="Старое имя",Foreground=Brush("ZennedorTextLilacBrush")});var newNameHeader=new TextBlock{Text="Новое имя",Foreground=Brush("ZennedorTextLilacBrush")};Grid.SetColumn(newNameHeader,1);columns.Children.Add(newNameHeader);
var rows=new StackPanel{Spacing=8,Margin=new Thickness(0,0,16,0)};
// Builds one row per entry in entry order, so index i of names, oldNames, manual and the plan's
// Names all refer to entries[i].
for(var index=0;index<entries.Length;index++)
{var row=RenameColumns();var oldText=new TextBox{Text=entries[index].Name,IsReadOnly=true,Foreground=Brush("ZennedorTextDimBrush"),Background=Brush("ZennedorSurfaceBrush"),BorderBrush=Brush("ZennedorBorderBrush")};ToolTipService.SetToolTip(oldText,entries[index].FullName);AutomationProperties.SetName(oldText,"Старое имя: "+entries[index].Name);row.Children.Add(oldText);oldNames.Add(oldText);
var nameStack=new Grid{ColumnSpacing=6};nameStack.ColumnDefinitions.Add(new ColumnDefinition());nameStack.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
var name=new TextBox{Text=manual[index],Foreground=Brush("ZennedorTextBrush"),Background=Brush("ZennedorSurfaceBrush"),BorderBrush=Brush("ZennedorBorderBrush")};AutomationProperties.SetName(name,"Новое имя: "+entries[index].Name);nameStack.Children.Add(name);names.Add(name);
// capturedIndex copies the loop variable because a C# for loop has one variable shared by all
// iterations; a closure over index would see entries.Length.
var extension=new TextBlock{Text=entries[index].IsFolder?"":Path.GetExtension(entries[index].Name),Foreground=Brush("ZennedorTextDimBrush"),VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(extension,1);nameStack.Children.Add(extension);Grid.SetColumn(nameStack,1);row.Children.Add(nameStack);rows.Children.Add(row);var capturedIndex=index;
// Writes made by Preview set updating, so only the user's own typing is stored in manual and
// starts a new pass.
name.TextChanged+=(_,_)=>{if(updating)return;manual[capturedIndex]=name.Text;Refresh();};}
options.Measure(new Windows.Foundation.Size(double.PositiveInfinity,double.PositiveInfinity));
var maximumWidth=Math.Max(280,Root.XamlRoot.Size.Width-120);
// The dialog takes the width of the options row, clamped between 660 and the window width less
// 120, never below 280. In a 900-wide window maximumWidth is 780: options needing 700 give width
// 700 and stay horizontal, while options needing 900 give 780 and are stacked vertically. In a
// 700-wide window maximumWidth is 580, which overrides the 660 minimum.
var width=Math.Min(Math.Max(660,options.DesiredSize.Width),maximumWidth);if(options.DesiredSize.Width>width)options.Orientation=Orientation.Vertical;
// The list is at most 360 high and at least 80; between those it takes the window height less 420
// when the numbering row is shown, or less 350 without it. A 600-high window with several entries
// gives 180.
var panelScroll=new ScrollViewer{Content=rows,MaxHeight=Math.Max(80,Math.Min(360,Root.XamlRoot.Size.Height-(entries.Length>1?420:350)))};
// These brushes override the scroll bar theme resources for this viewer only. columns gets the
// same right margin of 16 as rows, so the headers line up with the fields beside the scroll bar.
panelScroll.VerticalScrollMode=ScrollMode.Enabled;panelScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;panelScroll.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;panelScroll.Resources["ScrollBarCornerRadius"]=new CornerRadius(4);panelScroll.Resources["ScrollBarThumbStrokeThickness"]=0d;panelScroll.Resources["ScrollBarButtonArrowIconFontSize"]=6d;foreach(var key in new[]{"ScrollBarThumbFill","ScrollBarThumbBackground","ScrollBarPanningThumbBackground","ScrollBarButtonArrowForeground"})panelScroll.Resources[key]=Brush("ZennedorAccentBrush");foreach(var key in new[]{"ScrollBarThumbFillPointerOver","ScrollBarThumbFillPressed","ScrollBarButtonArrowForegroundPointerOver","ScrollBarButtonArrowForegroundPressed"})panelScroll.Resources[key]=Brush("ZennedorAccentLightBrush");foreach(var key in new[]{"ScrollBarThumbBackgroundColor","ScrollBarPanningThumbBackgroundColor"})panelScroll.Resources[key]=((SolidColorBrush)Brush("ZennedorAccentBrush")).Color;panelScroll.Resources["ScrollBarButtonBackgroundPointerOver"]=Brush("ZennedorHoverBrush");panelScroll.Resources["ScrollBarButtonBackgroundPressed"]=Brush("ZennedorHoverBrush");columns.Margin=new Thickness(0,0,16,0);
var body=new StackPanel{Width=width,Spacing=12};body.Children.Add(heading);body.Children.Add(new TextBlock{Text=$"Выбрано объектов: {entries.Length}",Foreground=Brush("ZennedorTextDimBrush"),FontSize=12});body.Children.Add(options);if(entries.Length>1)body.Children.Add(numbering);body.Children.Add(columns);body.Children.Add(panelScroll);body.Children.Add(status);body.Children.Add(new TextBlock{Text="Переименование может нарушить связи с файлами в проектах.",Foreground=Brush("ZennedorTextDimBrush"),FontSize=12,TextWrapping=TextWrapping.Wrap});
// The dialog's maximum width follows the computed body width, so the 660 minimum and the
// window-based limit decide how wide it opens.
var dialog=new ContentDialog{Content=body,XamlRoot=Root.XamlRoot,TitleTemplate=null};dialog.Resources["ContentDialogTitleMargin"]=new Thickness(0);dialog.Resources["ContentDialogMaxWidth"]=width+64;
StyleFmDialog(dialog);MakeRenameDialogMovable(dialog,dragArea);
AutomationProperties.SetName(dialog,"Переименование");
// Each call takes a new revision number and a snapshot of manual, so later typing cannot change
// the input of a pass already under way. An option error ends the pass before any planner work and
// leaves apply disabled through optionsValid.
async void Refresh(){if(closed)return;var currentRevision=++revision;var builtManual=manual.ToArray();var resolution=ApplyOptions();if(resolution.error!=null){validating=false;optionsValid=false;optionsError=resolution.error;Status();return;}
// The project count runs off the UI thread with no cancellation. A result that arrives after the
// dialog closed, or after a newer Refresh started, is dropped by comparing revisions. affected
// counts project references of files only, skipping folders and missing entries.
validating=true;Status();try{var countPolicy=CurrentPolicy();var total=await Task.Run(()=>RenamePlanner.ProjectCount(_services.Db,current,builtManual,countPolicy),CancellationToken.None);if(closed||currentRevision!=revision)return;var affected=current.Sum(item=>item is{IsFolder:false}&&File.Exists(item.FullName)?RenamePlanner.ProjectReferences(_services.Db,item).Count:0);SetStatus($"В {affected} файлах изменится {total} объектов",false);
// During this wait further keystrokes start a newer revision, so the costlier preview is built
// only for the latest input.
await Task.Delay(RenameCountDebounce);
// The policy is read again after the delay. elementCap comes from ApplyOptions and is -1 for a
// single entry without shortening.
if(closed||currentRevision!=revision)return;var previewPolicy=CurrentPolicy();var elementCap=resolution.elementCap;var built=await Task.Run(()=>RenamePlanner.BuildCapped(current,builtManual,previewPolicy,elementCap),CancellationToken.None);
// Preview runs only for the current revision. In the finally that follows, only that same revision
// clears validating, so an older pass that finishes late cannot mark a newer check as done.
if(closed||currentRevision!=revision)return;Preview(built.plan);}
// A planner or database error of the current pass becomes the option error, which Status shows and
// which keeps apply disabled until a later pass succeeds.
catch(Exception exception){if(currentRevision==revision){optionsValid=false;optionsError=exception.Message;}}
finally{if(currentRevision==revision)validating=false;if(!closed)Status();}}
// Preview stores the plan and shows its names in the rows while updating is set, so the
// TextChanged handlers neither overwrite manual nor start another pass. manual keeps what the user
// typed while the boxes show the planned names.
void Preview(RenamePlanResult built)
{updating=true;plan=built;for(var index=0;index<names.Count;index++)names[index].Text=built.Names[index];updating=false;Status();}
// While a check runs, the status says so. A valid plan with valid options shows its message and
// passes its FinalName on for the help texts. Otherwise a warning shows the option error, the
// plan's message when only the plan is at fault, or nothing when there is no plan.
void Status()
{if(validating)SetStatus("Проверка имён и связей",false);
else if(plan?.IsValid==true&&optionsValid)SetStatus(plan.Message,false,plan.FinalName);
else SetStatus(optionsValid?plan?.Message??"":optionsError,true);}
// Every call recomputes whether apply is enabled, which is how changes to validating, applying and
// validity reach the button. Blank or whitespace text hides the status line. When focusText is
// given, the row whose text equals it gets the status as help text and the other rows get a
// generic label.
void SetStatus(string text,bool warning,string? focusText=null){apply.IsEnabled=plan?.IsValid==true&&optionsValid&&!validating&&!applying;status.Text=text;status.Foreground=Brush(warning?"ZennedorYellowBrush":"ZennedorTextDimBrush");status.Visibility=string.IsNullOrWhiteSpace(text)?Visibility.Collapsed:Visibility.Visible;var label=plan?.Policy.CommonName is not null?"Общее имя":"Имя";AutomationProperties.SetHelpText(apply,plan?.IsValid==true&&optionsValid&&!validating?plan.Message:optionsValid?"Исправьте имена перед применением":optionsError);AutomationProperties.SetHelpText(latin,"Кириллица → латиница");AutomationProperties.SetHelpText(common,label+" и нумерация");AutomationProperties.SetHelpText(commonName,label);AutomationProperties.SetHelpText(shorten,"Сократить до"+(limit.Text==""?"":" "+limit.Text+" символов"));if(focusText!=null)foreach(var name in names)AutomationProperties.SetHelpText(name,name.Text==focusText?warning?"Требует исправления: "+text:"Проверенное имя: "+text:"Новое имя");}
// The common name counts only when its option is checked and several entries are selected. The
// start number is read from the box text; text that does not parse or is negative falls back to 1,
// and so does a cleared length box.
RenamePolicy CurrentPolicy()=>new(common.IsChecked==true&&entries.Length>1?commonName.Text:null,digits.SelectedIndex==1?RenameDigitsTwo:RenameDigitsThree,int.TryParse(first.Text,out var start)&&start>=0&&start<=int.MaxValue?start:1,latin.IsChecked==true,shorten.IsChecked==true,double.IsNaN(limit.Value)?1:Convert.ToInt32(limit.Value));
// The length box follows the shorten checkbox, and the common name, numbering and start number
// follow the common checkbox.
void RefreshTextControlStates(){limit.IsEnabled=shorten.IsChecked==true;commonName.IsEnabled=digits.IsEnabled=first.IsEnabled=common.IsChecked==true&&entries.Length>1;}
(int elementCap, string? error) ApplyOptions()
{var normalised=CurrentPolicy();var invalidStart=common.IsChecked==true&&entries.Length>1&&GetInvalidNumberFallback(first.Text)!=null;if(invalidStart){first.Text=FormatNumberFallback(normalised.FirstNumber);normalised=normalised with{FirstNumber=normalised.FirstNumber};}var length=AutoCorrectLength(limit.Text,normalised.Shorten?1:0,MaximumNameLength);if(normalised.Shorten&&limit.Text!=length)limit.Text=length;RefreshTextControlStates();var policy=normalised with{MaximumLength=int.TryParse(length,out var maximum)?maximum:0};if(common.IsChecked==true&&entries.Length>1){if(string.IsNullOrWhiteSpace(commonName.Text))return(0,"Укажите общее имя, например Дизайн");if(invalidStart)return(0,NumberingFormatMessage);var last=policy.FirstNumber+entries.Length-1;var padding=policy.NumberTwoDigits?2:3;var invalidNumber=Math.Max(policy.FirstNumber.ToString().Length,last.ToString().Length);if(invalidNumber>padding)return(0,$"Номер не помещается в {padding} цифры; выберите больший формат нумерации или номер");var numberLength=Math.Max(padding,last.ToString().Length);if(policy.Shorten&&policy.MaximumLength<commonName.Text.Length+1+numberLength)return(0,"Ограничение "+policy.MaximumLength+" символов не умещает общее имя и номер");}if(normalised.Shorten&&policy.MaximumLength<(entries.Length==1?1:RenameFirstNumberLength)||policy.MaximumLength>MaximumNameLength)return(0,"Ограничение должно быть от "+(entries.Length==1?1:RenameFirstNumberLength)+" до "+MaximumNameLength+" символов");if(normalised.Shorten&&entries.Length>1&&policy.MaximumLength<RenameFirstNumberLength*entries.Length+entries.Length-1)return(0,$"Ограничение {policy.MaximumLength} символов не умещает {entries.Length} номеров");var elementCap=-1;if(normalised.Shorten)try{elementCap=policy.MaximumLength;if(elementCap<(entries.Length==1?1:commonName.Text.Length+1+2*entries.Length)||elementCap<(entries.Length==1?1:RenameFirstNumberLength*entries.Length+entries.Length-1))return(0,"Ограничение должно быть от "+(entries.Length==1?1:RenameFirstNumberLength)+" до "+MaximumNameLength+" символов");}catch(Exception exception){return(0,exception.Message);}else if(entries.Length>1)elementCap=MaximumNameLength;
// This line is reached only when every check above passed. The common name must not be blank, and
// every number must fit the format: start 98 with 5 entries ends at 102, which has three digits,
// so the two-digit format is refused. The limit must hold the common name, one more character and
// the number, and must lie within range. The upper bound against MaximumNameLength applies even
// without shortening, because && binds tighter than ||. Planner exceptions raised while computing
// elementCap become the error text.
optionsValid=true;optionsError="";return(elementCap,null);}
// Every option control restarts validation; limit and first ignore value changes while updating is
// set.
timer.Tick+=(_,_)=>Refresh();shorten.Checked+=(_,_)=>Refresh();shorten.Unchecked+=(_,_)=>Refresh();latin.Checked+=(_,_)=>Refresh();latin.Unchecked+=(_,_)=>Refresh();limit.ValueChanged+=(_,_)=>{if(!updating)Refresh();};common.Checked+=(_,_)=>Refresh();common.Unchecked+=(_,_)=>Refresh();commonName.TextChanged+=(_,_)=>Refresh();digits.SelectionChanged+=(_,_)=>Refresh();first.ValueChanged+=(_,_)=>{if(!updating)Refresh();};
close.Click+=(_,_)=>dialog.Hide();
// Closing is cancelled while a rename is being applied, so no close request can end the dialog
// partway through.
dialog.Closing+=(_,args)=>{args.Cancel=applying;};
// Only a valid plan is applied. applying is set before Status, so SetStatus disables apply and
// Closing refuses to close until the work ends.
async void DoApply()
{if(plan is not{IsValid:true})return;applying=true;apply.IsEnabled=false;Status();var progress=new InfoBar{IsOpen=true,Title="Обновляем переименованный документ и его связи",Message="Это может занять до трёх минут.",Severity=InfoBarSeverity.Informational};body.Children.Add(progress);
// The token's timeout goes into RenamePlanner.Apply; Task.Run itself gets no token, so the wait
// ends only when Apply returns or throws.
using(var token=new CancellationTokenSource(RenameRewriteTimeout))try{await Task.Run(()=>RenamePlanner.Apply(_services.FileHistory,plan!,token.Token),CancellationToken.None);progress.Severity=InfoBarSeverity.Success;progress.Title="Переименование выполнено";progress.Message="InDesign закроет неизменённый документ и обновит связи. У затронутых проектов будут перепривязаны файлы в проекте.";
// After success the rows become read-only and plan is cleared, so SetStatus can no longer enable
// apply for the same plan.
foreach(var item in plan!.Items)RemapRenamedPath(item.Source,item.Target);MainViewModel.InvalidateFolderSizes(plan.Items.Select(item=>item.Source).ToArray());_vm.RefreshSidebar();foreach(var name in names)name.IsReadOnly=true;plan=null;
// applying is cleared before Hide because the Closing handler would otherwise cancel this close.
// closed then stops any pending Refresh pass, and the page is shown again.
await Task.Delay(RenameApplyCloseDelay);applying=false;dialog.Hide();closed=true;_vm.Reload();}
catch(Exception exception){progress.Severity=InfoBarSeverity.Error;progress.Title="Переименование не выполнено";progress.Message="Закройте документ в InDesign при необходимости, затем попробуйте раньше удалённые или измененные команды скриптом. "+exception.Message;
// The blank status hides the status line, and SetStatus enables apply again, so the user can retry.
applying=false;SetStatus("",false);}
finally{applying=false;}
// After a failure the progress bar stays in the dialog and is removed only when the dialog closes;
// this loop keeps the method waiting until then. After success closed is already set, so the loop
// ends at once.
dialog.Closing+=(_,_)=>body.Children.Remove(progress);while(!closed&&body.Children.Contains(progress))await Task.Delay(RenameProgressPollDelay);}
apply.Click+=(_,_)=>DoApply();
// The first validation runs only once the dialog is open.
dialog.Opened+=(_,_)=>
{Refresh();};
// The finally runs however the dialog ends. Setting closed and advancing revision make any pending
// Refresh continuation return without touching the controls. Numbering settings are saved only for
// several entries. The start number is saved only when it is a whole number in 0–1 000 000 000,
// the range accepted when it is read back.
try{await dialog.ShowAsync();}finally{closed=true;revision++;timer.Stop();_renamePanelScroll=null;if(entries.Length>1){_services.Settings.Set("rename.text",commonName.Text);_services.Settings.Set("rename.digits",digits.SelectedIndex==1?"2":"3");if(double.IsFinite(first.Value)&&first.Value==Math.Truncate(first.Value)&&first.Value>=0&&first.Value<=1000000000)_services.Settings.Set("rename.start",((int)first.Value).ToString());}}}
}
