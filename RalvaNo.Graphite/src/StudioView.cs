/*
 * Builds a scaled WPF installer screen that runs in one of two modes. In the demonstration, a
 * frame clock drives a simulated activation and install cycle. In live mode, the buttons only
 * raise action strings, and the nested LiveFrontend pushes backend state and JSON progress lines
 * into the same controls. Layout helpers register scaler callbacks, so the sizes, margins and
 * fonts they build follow one scale factor taken from the view size. Events go into one capped
 * list, which RefreshEvents redraws as a short home journal and a filtered logs page. Self-test
 * methods exercise both modes and save screenshots and a result file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path=System.IO.Path;

namespace RalvaNo.Graphite {
    /// <summary>
    /// The view creates every control itself and keeps the ones it updates later in private fields.
    /// Whether it runs as a demo or live is fixed in the constructor, and the readonly liveMode
    /// flag never changes afterwards.
    /// </summary>
    public class StudioView : UserControl, IDisposable {
        public readonly Window OwnerWindow;
        /// <summary>
        /// Fixed VIN shown by the demo in the licence box, the vehicle panel and several journal
        /// rows. InitializeLive empties the box, and LiveFrontend later fills it from backend
        /// state.
        /// </summary>
        private const string Vin="TESTVIN0000000001";
        public double Unit { get { return scale; } }
        public StudioView(Window owner):this(owner,null){}
        public StudioView(Window owner,string assetRoot){
            // A null asset root selects demo mode. In live mode, liveRoot is the folder the header
            // wordmark and the sidebar images are read from.
            liveMode=assetRoot!=null;liveRoot=assetRoot;
            OwnerWindow=owner;FontFamily=new FontFamily("Segoe UI");Foreground=Paint.Ink;
            UseLayoutRounding=true;SnapsToDevicePixels=true;
            TextOptions.SetTextFormattingMode(this,TextFormattingMode.Ideal);TextOptions.SetTextRenderingMode(this,TextRenderingMode.ClearType);
            // Build has to run before InitializeState. The state code writes straight into the
            // text blocks, buttons and badge fields that Build creates, so reversing the order
            // would dereference null fields.
            InstallStyles();Build();
            // Every size change recomputes the scale factor. ApplyScale ignores changes under
            // 0.001, so small resizes do not rerun every scaler.
            SizeChanged+=delegate{ApplyScale(ActualWidth,ActualHeight);};
            // The frame clock exists only while the control is loaded. StartClock ignores a second
            // Loaded while a clock is already running.
            Loaded+=delegate{StartClock();};Unloaded+=delegate{StopClock();};KeyDown+=Keys;InitializeState();
        }
        /// <summary>
        /// Scalers for elements built once. They are never removed, so they must only capture
        /// elements that live as long as the view.
        /// </summary>
        private readonly List<Action<double>> scaling=new List<Action<double>>();
        /// <summary>
        /// Scalers for parts that are rebuilt, keyed by part name ("journal", "overlay", "page",
        /// "collapse" and others). Rebuild replaces a part's list, so the old elements' callbacks
        /// are dropped with them.
        /// </summary>
        private readonly Dictionary<string,List<Action<double>>> rebuilt=new Dictionary<string,List<Action<double>>>();
        /// <summary>
        /// When non-null, Sc stores new scalers in this part list instead of the permanent one.
        /// Every builder that calls Rebuild must set it back to null when done, or later permanent
        /// controls would land in that part and be dropped at its next rebuild.
        /// </summary>
        private List<Action<double>> target;
        /// <summary>
        /// Starts at 1, so scalers registered during construction size elements at the reference
        /// layout until the first SizeChanged arrives.
        /// </summary>
        private double scale=1;
        /// <summary>
        /// Each scaler runs once right away and is stored for every later scale change. Parts built
        /// many times, such as journal rows, store theirs under the part's name, and each rebuild
        /// drops the old scalers with the old elements.
        /// </summary>
        private void Sc(Action<double> update){(target??scaling).Add(update);update(scale);}
        /// <summary>
        /// Starts a fresh scaler list for the named part and makes it the target for every
        /// following Sc call. The previous list for that name is simply overwritten.
        /// </summary>
        private void Rebuild(string part){target=rebuilt[part]=new List<Action<double>>();}
        private void ApplyScale(double w,double h){
            // The scale is the smaller of the width and height ratios to a 1486 by 1058 layout,
            // clamped to 0.64–1.25. For example, 1200×900 gives min(0.8075, 0.8507) = 0.8075,
            // while 2000×1500 gives 1.346, which is capped at 1.25.
            double next=Math.Max(.64,Math.Min(1.25,Math.Min(w/1486.0,h/1058.0)));
            if(Math.Abs(next-scale)<.001)return;scale=next;
            // Permanent scalers run first and part scalers after them. When a later scaler sets
            // the same property as an earlier one, as ButtonContent does for padding, the later
            // value wins.
            foreach(Action<double> update in scaling.Concat(rebuilt.Values.SelectMany(x=>x)))update(next);
            // The stage path draws itself, so it receives the factor directly and has to be
            // invalidated to repaint.
            stages.Scale=next;stages.InvalidateVisual();
            // Only the collapsed operations panel has a fixed height. Expanded, it is NaN and
            // sized by its grid row, so there is nothing to rescale.
            if(collapsed)operationPanel.Height=66*next;
        }
        /// <summary>
        /// Every text block made here gets a scaler, so its font size is always the given base size
        /// times the current scale. The default of 18 becomes 14.4 at scale 0.8.
        /// </summary>
        private TextBlock T(string text,double size=18,Brush ink=null,bool bold=false){
            TextBlock t=new TextBlock{Text=text,Foreground=ink??Paint.Ink,FontFamily=new FontFamily("Segoe UI"),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
            Sc(delegate(double s){t.FontSize=size*s;});
            return t;
        }
        private VectorIcon Icon(string name,double size=26,Brush ink=null){
            VectorIcon i=new VectorIcon(name,size){Foreground=ink??Paint.Ink,VerticalAlignment=VerticalAlignment.Center};
            Sc(delegate(double s){i.Width=i.Height=size*s;});
            return i;
        }
        /// <summary>
        /// Stores the margin as unscaled numbers and reapplies them, multiplied by the scale, on
        /// every change. Setting Margin directly afterwards would be overwritten at the next
        /// resize.
        /// </summary>
        private void Inset(FrameworkElement e,double l,double t=0,double r=0,double b=0){
            Sc(delegate(double s){e.Margin=new Thickness(l*s,t*s,r*s,b*s);});
        }
        /// <summary>
        /// Rounded card used for every panel and for overlay and toast shells. Only its padding
        /// scales; the one-pixel border stays fixed.
        /// </summary>
        private Border Panel(UIElement content,double padding=18){
            Border p=new Border{Child=content,Background=Paint.Gradient("#202A32","#141E25",90),BorderBrush=Paint.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10)};
            Sc(delegate(double s){p.Padding=new Thickness(padding*s);});
            return p;
        }
        /// <summary>
        /// A negative size makes a star row with no scaler. Any other value makes a fixed row whose
        /// pixel height is rescaled.
        /// </summary>
        private RowDefinition Row(Grid g,double units=-1){
            RowDefinition r=new RowDefinition{Height=units<0?new GridLength(1,GridUnitType.Star):new GridLength(units)};
            g.RowDefinitions.Add(r);
            if(units>=0)Sc(delegate(double s){r.Height=new GridLength(units*s);});
            return r;
        }
        /// <summary>
        /// Star columns are proportional and need no scaler. Fixed columns remember their index so
        /// the scaler updates the same definition even after more columns are added.
        /// </summary>
        private void Col(Grid g,double v,bool star=false){
            g.ColumnDefinitions.Add(new ColumnDefinition{Width=star?new GridLength(v,GridUnitType.Star):new GridLength(v)});
            if(!star){int index=g.ColumnDefinitions.Count-1;Sc(delegate(double s){g.ColumnDefinitions[index].Width=new GridLength(v*s);});}
        }
        private void Put(Grid g,UIElement e,int row=0,int col=0){Grid.SetRow(e,row);Grid.SetColumn(e,col);g.Children.Add(e);}
        /// <summary>
        /// The label doubles as tooltip and automation name. The click handler ignores the event
        /// arguments and just runs the action.
        /// </summary>
        private Button Btn(string label,Action click,bool primary=false){
            Button b=new Button{Content=label,Foreground=Paint.Ink,FontFamily=new FontFamily("Segoe UI"),Background=primary?Paint.Gradient("#09377B","#061A42",90):Paint.Gradient("#202931","#172028",90),BorderBrush=Paint.Brush(primary?"#327FFF":"#34414D"),BorderThickness=new Thickness(1),Cursor=Cursors.Hand,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,ToolTip=label};
            b.Template=ButtonTemplate;
            Sc(delegate(double s){b.FontSize=17*s;b.Padding=new Thickness(14*s,8*s,14*s,8*s);});
            // The "primary" tag is what ButtonTemplate's trigger matches to draw the highlighted
            // border and glow, so this tag has to stay in sync with the template.
            b.Tag=primary?"primary":null;
            AutomationProperties.SetName(b,label);
            b.Click+=delegate{click();};
            // In live mode, every button made here is filed under its action string. This is how
            // EnableLive later finds all buttons of one action, for example the several "copy-log"
            // buttons.
            if(liveMode)RegisterLiveButton(b,label);
            return b;
        }
        /// <summary>
        /// Replaces a button's plain label with an icon and label grid, plus an optional arrow.
        /// Fonts of 16 or less get a 32-pixel icon column, a 24-pixel icon and 10-pixel side
        /// padding; larger fonts get 44, 30 and 12. This padding scaler runs after the one Btn
        /// added, so it decides the padding.
        /// </summary>
        private void ButtonContent(Button b,string icon,string label,double font=17,bool arrow=false){
            Grid g=new Grid();Col(g,font<=16?32:44,false);Col(g,1,true);
            if(arrow)Col(g,20,false);
            g.Children.Add(Icon(icon,font<=16?24:30));
            TextBlock t=T(label,font);t.TextWrapping=TextWrapping.NoWrap;Put(g,t,0,1);
            Sc(delegate(double s){double side=(font<=16?10:12)*s;b.Padding=new Thickness(side,4*s,side,4*s);});
            if(arrow)Put(g,Icon("chevron_right",17),0,2);
            b.Content=g;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;
        }
        private Image ResourceImage(string resource,bool cropLogo=false){
            Image image=new Image{Stretch=Stretch.Uniform,SnapsToDevicePixels=true};
            // Live mode reads image files from the asset folder: the logo resource maps to one
            // file name and any other name to the vehicle picture. The demo reads an embedded
            // manifest resource.
            using(Stream stream=liveMode?File.OpenRead(Path.Combine(liveRoot,resource=="Studio.Logo"?"GraphiteHeader.png":"vehicle.png")):Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
                BitmapImage bitmap=new BitmapImage();
                // OnLoad decodes the whole image during EndInit, so the stream can be closed when
                // the using block ends. Freezing makes the bitmap read-only and shareable.
                bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();
                image.Source=cropLogo?(ImageSource)new CroppedBitmap(bitmap,new Int32Rect(185,155,1800,380)):bitmap;
            }
            RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.HighQuality);
            return image;
        }
        private Grid root, body, workspace,home,center,logsPage;
        private Border operationPanel,vehiclePanel,progressPanel,journalPanel,toastShell;
        private Grid operationDetails,overlay;
        private Button mainButton,collapseButton,refreshButton,requestButton;
        private Border vinFrame;
        private StatusBadge vinBadge;
        private TextBlock mainCaption,phaseText,phaseHint,percentText,overallText,totalText,fileText,filePercent,fileSize,speedText,timeText,toast,versionLabel;
        private TextBox vinBox,logSearch;
        private CheckBox backup;
        private ComboBox logFilter;
        private ProgressLine overallLine,fileLine;
        private StagePath stages;private OrbitGauge gauge;
        private StackPanel journal,allJournal;private ScrollViewer journalScroll;
        /// <summary>
        /// True while the operations panel is folded. ToggleOperations, ApplyScale and SelfTest all
        /// rely on it.
        /// </summary>
        private bool collapsed;
        /// <summary>
        /// Sidebar buttons by their visible name. MarkNavigation restyles all of them on every page
        /// change.
        /// </summary>
        private readonly Dictionary<string,Button> navButtons=new Dictionary<string,Button>();
        /// <summary>
        /// Badges currently shown in journal rows, so RenderMotion can advance their animation
        /// time. RefreshEvents clears it along with the rows.
        /// </summary>
        private readonly List<StatusBadge> journalBadges=new List<StatusBadge>();
        /// <summary>
        /// Elements CheckBounds verifies lie inside the view after layout.
        /// </summary>
        private readonly List<FrameworkElement> keyElements=new List<FrameworkElement>();
        /// <summary>
        /// Shared button look, parsed once from XAML. Its triggers react to Tag "primary",
        /// mouse-over, keyboard focus and press, so button states need no code.
        /// </summary>
        private static readonly ControlTemplate ButtonTemplate=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid><Border x:Name='edge' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='9'/><Border x:Name='sheen' Margin='1' BorderThickness='0,1,0,0' BorderBrush='#0DFFFFFF' CornerRadius='8' IsHitTestVisible='False'/><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/></Grid><ControlTemplate.Triggers><Trigger Property='Tag' Value='primary'><Setter TargetName='edge' Property='BorderBrush' Value='#1673FF'/><Setter TargetName='sheen' Property='BorderBrush' Value='#90418CFF'/><Setter TargetName='edge' Property='Effect'><Setter.Value><DropShadowEffect Color='#1B68FF' BlurRadius='6' ShadowDepth='0' Opacity='.3'/></Setter.Value></Setter></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#327FFF'/><Setter TargetName='edge' Property='Effect'><Setter.Value><DropShadowEffect Color='#2374FF' BlurRadius='7' ShadowDepth='0' Opacity='.42'/></Setter.Value></Setter></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#78A7FF'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='edge' Property='Opacity' Value='.78'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        /// <summary>
        /// Maps visible Russian button labels to live action strings. Two different labels map to
        /// "copy-log". ActionForLabel returns the label itself for anything not listed.
        /// </summary>
        internal static readonly Dictionary<string,string> LabelActions=new Dictionary<string,string>{{"Завершить и перезагрузить","finish-installation"},{"Начать установку","all"},{"Улучшения","improvements"},{"Русификация","russian"},{"Язык RU / EN","locale"},{"Часовой пояс","timezone"},{"Клавиатура","keyboard"},{"Ассистент","assistant"},{"Камеры и озвучки","camera"},{"Резервная копия","backup"},{"Обновить","activate"},{"Запросить","request-activation"},{"Настройки Android","settings"},{"OEM разблокировка","oem"},{"Перезагрузка ГУ","reboot"},{"Восстановить из резервной копии","restore"},{"Скопировать","copy-log"},{"Скопировать журнал","copy-log"},{"Отправить отчёт","send-report"},{"Отправить ошибку","send-error"},{"Инструкция","guide"},{"Установка APK","open-apks"},{"Патч приборки","cluster-patch"},{"Техподдержка","support"}};
        /// <summary>
        /// Template for the live caption buttons. A "close" tag together with mouse-over turns the
        /// hover background red; other caption buttons get a light hover tint.
        /// </summary>
        private static readonly ControlTemplate CaptionTemplate=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='hit' Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hit' Property='Background' Value='#20FFFFFF'/><Setter Property='Foreground' Value='White'/></Trigger><MultiTrigger><MultiTrigger.Conditions><Condition Property='Tag' Value='close'/><Condition Property='IsMouseOver' Value='True'/></MultiTrigger.Conditions><Setter TargetName='hit' Property='Background' Value='#C42B1C'/></MultiTrigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='hit' Property='Opacity' Value='.7'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        /// <summary>
        /// Single event list shared by the demo, both journal views and LiveFrontend. Every path
        /// that adds entries caps it at 600 by dropping the oldest.
        /// </summary>
        private readonly List<EventItem> events=new List<EventItem>();
        private readonly Stopwatch watch=Stopwatch.StartNew();
        private DispatcherTimer clock;
        /// <summary>
        /// The default totalMb is exactly the sum of the sizes array (1120 + 230.7 + 80.4 + 95.2 +
        /// 65.8 + 0.8 + 1745.34 = 3338.24), so the simulated download finishes on the last file's
        /// last megabyte.
        /// </summary>
        private double lastTime, motion, phaseElapsed, licenseElapsed,overallValue,fileValue,downloadMb,totalMb=3338.24;
        private bool running,paused,licenseActive,requestSent;
        /// <summary>
        /// selected is −1 for the full set or a module index. lastDownload is −1 until the first
        /// download row has been added.
        /// </summary>
        private int requests,selected=-1,installed,lastDownload=-1;
        private Phase phase;
        /// <summary>
        /// Module order is shared with ModuleFile, the live "stage:" keys in Consume and the
        /// operation buttons, so the same index means the same module everywhere.
        /// </summary>
        private readonly string[] modules={"Улучшения","Русификация","Язык RU / EN","Часовой пояс","Клавиатура","Ассистент","Камеры и озвучки"};
        private readonly string[] downloadNames={"RHVoice.Models.zip","DsvLauncher.apk","ZXStore.apk","Ассистент.apk","Gboard.apk","ZXAgent.apk","Локальное восстановление.zip"};
        /// <summary>
        /// Sizes in MB, index-aligned with downloadNames. UpdateDownload walks them cumulatively to
        /// find the file being received.
        /// </summary>
        private readonly double[] sizes={1120,230.7,80.4,95.2,65.8,.8,1745.34};
        private string activeFile="—",fileMeasure="—",error="";
        private int currentInstall;
        private bool preview;
        /// <summary>
        /// Set by LiveFrontend. When true, the main button requests "resume-all" instead of "all".
        /// </summary>
        internal bool resumeAvailable;
        private Grid auxiliaryPage;
        /// <summary>
        /// Incremented by every Toast, so a timer left over from an older toast can tell it has
        /// been replaced.
        /// </summary>
        private int toastVersion;
        private readonly bool liveMode;
        private readonly string liveRoot;
        private Button finishButton;
        /// <summary>
        /// Raised with an action string whenever a live button is pressed. LiveFrontend re-raises
        /// it to the host.
        /// </summary>
        internal event Action<string> ActionRequested;
        private readonly Dictionary<string,List<Button>> liveButtons=new Dictionary<string,List<Button>>();

        private void InitializeFinishButton(){
            finishButton=Btn("Завершить и перезагрузить",delegate{RequestLiveAction("finish-installation");},false);
            ButtonContent(finishButton,"developer_board","Завершить и перезагрузить",18,false);
            finishButton.Visibility=Visibility.Collapsed;
            // The finish button goes in a new Auto row below the rows BuildCenter created. It
            // stays collapsed until EnableLive reports "finish-installation" as enabled.
            center.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Put(center,finishButton,center.RowDefinitions.Count-1,0);
            Sc(delegate(double s){
                finishButton.Height=52*s;
                finishButton.Margin=new Thickness(0,10*s,0,0);
            });
        }
        /// <summary>
        /// Runs instead of the demo start-up. It adds the version label and then wipes the mock
        /// values Build placed in the progress area, leaving the main button disabled until backend
        /// state arrives.
        /// </summary>
        private void InitializeLive(){
            InstallLiveStyles();
            versionLabel=T("RALVANO · КАНДИДАТ",12,Paint.Muted,false);
            versionLabel.Name="VersionLabel";
            versionLabel.VerticalAlignment=VerticalAlignment.Bottom;
            versionLabel.TextWrapping=TextWrapping.NoWrap;
            Inset(versionLabel,28,0,18,20);
            // The body grid has no row definitions, so row 0 column 0 is the whole sidebar column.
            // Bottom alignment plus the margin pins the label under the vehicle panel.
            Put(body,versionLabel,0,0);
            vinBox.Text="";
            phase=Phase.Waiting;licenseActive=false;overallValue=fileValue=0;
            events.Clear();SetLicenseVisual(false,false);
            phaseText.Text="Подключите автомобиль";phaseHint.Text="Ожидаем ADB и VIN";
            percentText.Text="0%";overallText.Text="0%";totalText.Text="Объём: —";
            fileText.Text="—";filePercent.Text="0%";fileSize.Text="—";
            speedText.Text=timeText.Text="—";mainButton.IsEnabled=false;
            // Checkbox changes are forwarded as actions. A host change through SyncBackup also
            // fires these handlers, but SyncBackup only assigns when the value differs.
            backup.Checked+=delegate{RequestLiveAction("backup-option-on");};
            backup.Unchecked+=delegate{RequestLiveAction("backup-option-off");};
            InitializeFinishButton();
        }
        /// <summary>
        /// Enables or disables every button filed under the action and dims disabled ones to 0.65
        /// opacity. An empty hint clears the tooltip, except for "request-activation", which gets a
        /// fixed default. The finish button is also shown or hidden here, even when no list exists
        /// for the action.
        /// </summary>
        internal void EnableLive(string action,bool enabled,string hint){
            if(action=="finish-installation"&&finishButton!=null)finishButton.Visibility=enabled?Visibility.Visible:Visibility.Collapsed;
            List<Button> buttons;if(!liveButtons.TryGetValue(action,out buttons))return;
            foreach(Button b in buttons){b.IsEnabled=enabled;b.Opacity=enabled?1:.65;b.ToolTip=string.IsNullOrEmpty(hint)?(action=="request-activation"?"Отправить VIN в админку для выдачи лицензии":null):hint;}
        }

        private void InstallStyles(){
            // Implicit styles keyed by type apply to every CheckBox and ScrollBar inside this
            // view. They replace the whole template, so the box glyph, thumb and track come from
            // this XAML.
            Resources[typeof(CheckBox)]=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'><Grid Background='Transparent'><Grid.ColumnDefinitions><ColumnDefinition Width='27'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><Border x:Name='box' Width='19' Height='19' CornerRadius='4' HorizontalAlignment='Left' Background='#101A21' BorderBrush='#8295A9' BorderThickness='1.5'><TextBlock x:Name='check' Text='&#xE73E;' FontFamily='Segoe MDL2 Assets' FontSize='12' Foreground='White' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/></Border><ContentPresenter Grid.Column='1' VerticalAlignment='Center'/></Grid><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='#2D7FFF'/><Setter TargetName='box' Property='BorderBrush' Value='#87B8FF'/><Setter TargetName='check' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#B3D4FF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.65'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            Resources[typeof(ScrollBar)]=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'><Setter Property='Width' Value='10'/><Setter Property='Background' Value='#132029'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'><Grid Background='{TemplateBinding Background}'><Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='Vertical'><Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb MinHeight='26'><Thumb.Template><ControlTemplate TargetType='Thumb'><Border CornerRadius='4' Background='#536575' Margin='1'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>");
        }

        private void Build(){
            root=new Grid{Background=Paint.Gradient("#111C22","#10191E",90)};
            Content=new Border{Child=root,CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(1),BorderBrush=Paint.Brush("#3D4954"),Background=Paint.Brush("#10191E")};
            // Root layout: an 86-pixel header row and a star body row.
            Row(root,86);Row(root);
            BuildHeader();
            body=new Grid();
            // Sidebar and workspace split the body about one fifth to four fifths. Both are star
            // columns, so the split holds at any width.
            Col(body,.205,true);Col(body,.795,true);
            Put(root,body,1,0);
            BuildSidebar();BuildWorkspace();
            // The toast and the dimmed overlay span both rows and are added last. Later grid
            // children draw on top, so both cover the header and body.
            toast=T("",15);
            toastShell=Panel(toast,12);toastShell.Visibility=Visibility.Collapsed;
            toastShell.HorizontalAlignment=HorizontalAlignment.Center;toastShell.VerticalAlignment=VerticalAlignment.Bottom;Inset(toastShell,0,0,0,20);
            Grid.SetRowSpan(toastShell,2);root.Children.Add(toastShell);
            overlay=new Grid{Visibility=Visibility.Collapsed,Background=Paint.Brush("#B0000000")};
            Grid.SetRowSpan(overlay,2);root.Children.Add(overlay);
        }
        private void BuildHeader(){
            // Live mode uses its own header with native-style caption buttons and returns before
            // any of the demo header is built.
            if(liveMode){BuildWindowsHeader();return;}
            Grid h=new Grid{Background=Paint.Gradient("#1A232A","#151E24",90)};
            Col(h,1,true);Col(h,160,false);Col(h,24,false);Col(h,44,false);Col(h,44,false);Col(h,44,false);
            Inset(h,0,0,26,0);
            FrameworkElement logo=liveMode?(FrameworkElement)BuildReleaseWordmark():ResourceImage("Studio.Logo",true);
            logo.HorizontalAlignment=HorizontalAlignment.Left;
            Sc(delegate(double s){logo.Width=282*s;logo.Height=62*s;});Inset(logo,46,0,0,0);h.Children.Add(logo);
            Button guide=Btn("Инструкция",new Action(Guide),false);Sc(delegate(double s){guide.Height=44*s;});
            ButtonContent(guide,"book_open","Инструкция",16,false);Put(h,guide,0,1);
            // The loop index is copied into action because the lambdas run after the loop ends: 0
            // minimises, 1 toggles maximised, and anything else closes the owner window.
            for(int i=0;i<3;i++){
                int action=i;
                string label=i==0?"Свернуть":i==1?"Развернуть":"Закрыть";
                Button b=Btn(label,new Action(delegate{if(OwnerWindow==null)return;
                    if(action==0)OwnerWindow.WindowState=WindowState.Minimized;
                    else if(action==1)OwnerWindow.WindowState=OwnerWindow.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
                    else OwnerWindow.Close();
                }),false);
                b.Background=Brushes.Transparent;b.BorderBrush=Brushes.Transparent;
                TextBlock glyph=new TextBlock{Text=i==0?"\uE921":i==1?"\uE922":"\uE8BB",FontFamily=new FontFamily("Segoe MDL2 Assets"),Foreground=Paint.Muted};
                Sc(delegate(double s){glyph.FontSize=17*s;});
                b.Content=glyph;
                Sc(delegate(double s){b.Height=40*s;b.Padding=new Thickness(0);});
                Put(h,b,0,i+3);
            }
            // Double-click toggles maximised. A single press starts a window drag; DragMove throws
            // InvalidOperationException when the left button is no longer down, and that is
            // swallowed here.
            h.MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){
                if(OwnerWindow==null)return;
                if(e.ClickCount==2){OwnerWindow.WindowState=OwnerWindow.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;return;}
                if(e.ChangedButton==MouseButton.Left){try{OwnerWindow.DragMove();}catch(InvalidOperationException){}}
            };
            root.Children.Add(new Border{Child=h,BorderBrush=Paint.Line,BorderThickness=new Thickness(0,0,0,1)});
        }

        private void BuildSidebar(){
            Border side=new Border{BorderBrush=Paint.Line,BorderThickness=new Thickness(0,0,1,0),Background=Paint.Gradient("#111B21","#10191F",90)};
            body.Children.Add(side);
            // Navigation fills the star row. The vehicle panel sits in a fixed 344-pixel row at
            // the bottom.
            Grid g=new Grid();Inset(g,28,39,18,64);Row(g);Row(g,344);side.Child=g;
            StackPanel nav=new StackPanel();
            string[] names={"Установка","Установка APK","Патч приборки","Логи","Техподдержка","Сервис"};
            string[] icons={"arrow_download","apps","chip","document_bullet_list","headset","settings"};
            for(int i=0;i<names.Length;i++){
                string name=names[i];Button b=Btn(name,new Action(delegate{Navigate(name);}),false);
                Sc(delegate(double s){b.Height=68*s;});Inset(b,0,0,0,12);
                Grid row=new Grid();Col(row,78,false);Col(row,1,true);
                row.Children.Add(Icon(icons[i],38));
                TextBlock t=T(name,21);t.TextWrapping=TextWrapping.NoWrap;Put(row,t,0,1);
                b.Content=row;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;Sc(delegate(double s){b.Padding=new Thickness(22*s,8*s,8*s,8*s);});
                b.BorderThickness=new Thickness(1);b.BorderBrush=Brushes.Transparent;b.Background=Brushes.Transparent;
                nav.Children.Add(b);navButtons[name]=b;
            }
            g.Children.Add(nav);
            // Seven fixed rows hold caption, picture, model, detection line, divider, connection
            // state and VIN. Vehicle later finds the texts by their content and rewrites them.
            Grid v=new Grid();Row(v,20);Row(v,138);Row(v,32);Row(v,26);Row(v,18);Row(v,34);Row(v,40);
            v.Children.Add(T("АВТОМОБИЛЬ",17));
            Image car=ResourceImage("Studio.Vehicle");Inset(car,-9,0,-9,0);Put(v,car,1,0);
            Put(v,T("Toyota Camry 80",23,null,true),2,0);
            Put(v,T("Определён по ADB",17),3,0);
            Put(v,new Border{Background=Paint.Line,Height=1,VerticalAlignment=VerticalAlignment.Center},4,0);
            StackPanel st=new StackPanel{Orientation=Orientation.Horizontal};
            Ellipse dot=new Ellipse{Fill=Paint.Green,VerticalAlignment=VerticalAlignment.Center};Sc(delegate(double s){dot.Width=dot.Height=14*s;});st.Children.Add(dot);
            TextBlock status=T("Подключен",17);Inset(status,12,0,0,0);st.Children.Add(status);Put(v,st,5,0);
            Put(v,T("VIN: "+Vin,15),6,0);
            vehiclePanel=Panel(v,18);vehiclePanel.ToolTip=liveMode?"Автомобиль определяется рабочим контроллером ADB":"Автомобиль демонстрационный";
            Put(g,vehiclePanel,1,0);
        }

        private void BuildWorkspace(){
            // home, logsPage and an optional auxiliary page all sit in the same cell. Navigate
            // shows one of them by switching visibility or by adding and removing the auxiliary
            // page.
            workspace=new Grid();Inset(workspace,24,26,28,48);Put(body,workspace,0,1);
            // Left column for installing, a fixed 20-pixel gap, and a right column for progress
            // and journal.
            home=new Grid();Col(home,1.3125,true);Col(home,20);Col(home,1,true);
            workspace.Children.Add(home);
            BuildCenter();BuildRight();
            BuildLogPage();logsPage.Visibility=Visibility.Collapsed;
            MarkNavigation("Установка");
        }
        private void BuildCenter(){
            center=new Grid();
            // Rows 0, 2, 4, 5 and 7 hold licence, system buttons, main button, stages and
            // operations; the others are fixed gaps. ToggleOperations reads row 7's actual height,
            // so this order must not change.
            foreach(double r in new[]{136d,18,60,18,84,112,12,-1d})Row(center,r);
            home.Children.Add(center);
            Grid license=new Grid();
            // The VIN field spans the star column under the title, with two 154-pixel buttons
            // separated by 12-pixel gaps.
            Row(license,42);Row(license);Col(license,1,true);Col(license,12);Col(license,154);Col(license,12);Col(license,154);
            license.Children.Add(T("Активация по VIN",23,null,true));
            vinBox=new TextBox{CharacterCasing=CharacterCasing.Upper,Text=Vin,IsReadOnly=true,Foreground=Paint.Ink,Background=Brushes.Transparent,BorderThickness=new Thickness(0),VerticalContentAlignment=VerticalAlignment.Center,FontFamily=new FontFamily("Segoe UI")};
            Sc(delegate(double s){vinBox.FontSize=23*s;vinBox.Padding=new Thickness(14*s,3*s,4*s,3*s);});
            Grid field=new Grid();Col(field,1,true);Col(field,40);
            field.Children.Add(vinBox);
            // The badge starts in the error state and is not hit-testable, so clicks fall through
            // to the field. SetLicenseVisual switches it between error, active and success.
            vinBadge=new StatusBadge{State=Status.Error,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};
            Sc(delegate(double s){vinBadge.Width=vinBadge.Height=27*s;});Put(field,vinBadge,0,1);
            vinFrame=new Border{Background=Paint.Brush("#101A21"),BorderBrush=Paint.Brush("#E06A72"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Child=field,VerticalAlignment=VerticalAlignment.Center};
            Sc(delegate(double s){vinFrame.Height=50*s;});Put(license,vinFrame,1,0);
            refreshButton=Btn("Обновить",new Action(RefreshLicense),false);ButtonContent(refreshButton,"arrow_clockwise","Обновить",16,false);
            Sc(delegate(double s){refreshButton.Height=50*s;});Put(license,refreshButton,1,2);
            requestButton=Btn("Запросить",new Action(RequestActivation),false);
            requestButton.CommandParameter="request-activation";
            requestButton.ToolTip=liveMode?"Запросить активацию — отправить VIN в админку для выдачи лицензии":"Запросить активацию — демонстрация";
            AutomationProperties.SetName(requestButton,"Запросить активацию");
            ButtonContent(requestButton,"send","Запросить",16,false);
            Sc(delegate(double s){requestButton.Height=50*s;});Put(license,requestButton,1,4);
            // These controls, plus the main button, stages, operation buttons and restore button,
            // are the set CheckBounds checks for overflow.
            keyElements.Add(vinFrame);keyElements.Add(refreshButton);keyElements.Add(requestButton);
            Put(center,Panel(license,18),0,0);
            Grid system=new Grid();
            for(int i=0;i<3;i++)Col(system,1,true);
            string[] labels={"Настройки Android","OEM разблокировка","Перезагрузка ГУ"};
            string[] icons={"settings","lock_open","arrow_counterclockwise"};
            // In live mode each system button sends the action mapped from its label; in the demo
            // each one only opens an info overlay. The horizontal insets leave a 12-pixel gap
            // between neighbours and none at the outer edges.
            for(int i=0;i<3;i++){string title=labels[i];Button b=Btn(title,new Action(delegate{if(liveMode){RequestLiveAction(ActionForLabel(title));}else ShowInfo(title,"Команды к автомобилю отключены в демонстрационной сборке.");}),false);ButtonContent(b,icons[i],title,14,false);Inset(b,i==0?0:6,0,i==2?0:6,0);Put(system,b,0,i);}
            Put(center,system,2,0);
            // Passing −1 means the full set. In live mode this becomes "all" or "resume-all" in
            // StartInstallation.
            mainButton=Btn("Начать установку",new Action(delegate{StartInstallation(-1);}),true);mainButton.HorizontalContentAlignment=HorizontalAlignment.Stretch;
            Grid main=new Grid();Col(main,1,true);Col(main,30);
            StackPanel content=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
            content.Children.Add(Icon("arrow_download",39));mainCaption=T("Начать установку",31,null,true);Inset(mainCaption,20,0,0,0);content.Children.Add(mainCaption);
            main.Children.Add(content);Put(main,Icon("chevron_right",25),0,1);mainButton.Content=main;Put(center,mainButton,4,0);keyElements.Add(mainButton);
            // The stage path sits directly under the main button. CheckBounds requires it to be
            // below the button and within 2 pixels of its width.
            stages=new StagePath();Put(center,stages,5,0);keyElements.Add(stages);
            BuildOperations();
        }
        private void BuildOperations(){
            Grid panel=new Grid();Row(panel,38);Row(panel);
            Grid header=new Grid();Col(header,1,true);Col(header,120);
            header.Children.Add(T("Отдельные операции",22,null,true));
            collapseButton=Btn("Свернуть",new Action(ToggleOperations),false);collapseButton.Background=Brushes.Transparent;collapseButton.BorderBrush=Brushes.Transparent;
            ButtonContent(collapseButton,"chevron_up","Свернуть",15,false);Put(header,collapseButton,0,1);
            panel.Children.Add(header);
            // Clipping lets the details be cut off while the panel height animates to its
            // collapsed size.
            operationDetails=new Grid{ClipToBounds=true};Row(operationDetails);Row(operationDetails,44);Row(operationDetails,64);
            Put(panel,operationDetails,1,0);
            Grid list=new Grid();Col(list,1,true);Col(list,1,true);
            for(int i=0;i<4;i++)Row(list);
            string[] names={"Улучшения","Русификация","Язык RU / EN","Часовой пояс","Клавиатура","Ассистент","Камеры и озвучки","Камера без 360°"};
            string[] glyphs={"sparkle","translate","globe","clock","keyboard","sound_wave_circle","camera","camera"};
            for(int i=0;i<8;i++){
                // Index 7, the extra camera entry, sends "camera-type7" live and runs only the
                // backup demo offline. Indices 0–6 map to the seven module actions or start a
                // single-module demo install.
                int module=i;Button b=Btn(names[i],new Action(delegate{if(liveMode){RequestLiveAction(module==7?"camera-type7":new[]{"improvements","russian","locale","timezone","keyboard","assistant","camera"}[module]);return;}if(module==7)CreateBackupDemo();else StartInstallation(module);}),false);
                Inset(b,i%2==0?0:5,4,i%2==0?5:0,4);
                Grid g=new Grid();Col(g,30,false);Col(g,52,false);Col(g,1,true);Col(g,18,false);
                // Modules are numbered [1] to [7]; the eighth entry gets an empty number and a
                // differently coloured icon.
                TextBlock n=T(i==7?"":"["+(i+1)+"]",12,Paint.Muted,false);n.VerticalAlignment=VerticalAlignment.Top;g.Children.Add(n);
                Put(g,Icon(glyphs[i],29,i==7?Paint.Brush("#B98AF3"):Paint.Ink),0,1);
                Put(g,T(names[i],16),0,2);Put(g,Icon("chevron_right",15,Paint.Muted),0,3);
                b.Content=g;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;
                Put(list,b,i/2,i%2);keyElements.Add(b);
            }
            operationDetails.Children.Add(list);
            backup=new CheckBox{Content="Создать резервную копию перед установкой",Foreground=Paint.Ink,VerticalAlignment=VerticalAlignment.Center,IsChecked=false,FontFamily=new FontFamily("Segoe UI")};
            Sc(delegate(double s){backup.FontSize=16*s;});Inset(backup,2,0,0,0);
            Put(operationDetails,backup,1,0);
            Button restore=Btn("Восстановить из резервной копии",new Action(RestoreDemo),false);ButtonContent(restore,"arrow_counterclockwise","Восстановить из резервной копии",19,true);
            Put(operationDetails,restore,2,0);keyElements.Add(restore);
            // The operations card fills center row 7. ToggleOperations animates its Height against
            // that row.
            operationPanel=Panel(panel,14);operationPanel.ClipToBounds=true;Put(center,operationPanel,7,0);
        }
        private void BuildRight(){
            // A fixed 404-pixel progress card, an 18-pixel gap, and the journal filling the rest.
            Grid main=new Grid();Row(main,404);Row(main,18);Row(main);
            Put(home,main,0,2);
            Grid progress=new Grid();
            // The −1 entry makes the last row a star row, so the speed and time statistics stay
            // pinned to the bottom of the card.
            foreach(double r in new[]{171d,1,30,30,22,32,-1}) Row(progress,r);
            Grid circleRow=new Grid();Col(circleRow,146);Col(circleRow,16);Col(circleRow,1,true);
            Grid circle=new Grid{VerticalAlignment=VerticalAlignment.Top};Inset(circle,0,6,0,0);Sc(delegate(double s){circle.Width=circle.Height=146*s;});
            gauge=new OrbitGauge();circle.Children.Add(gauge);
            // These figures are placeholders. UpdateState in the demo, or InitializeLive and Sync
            // in live mode, overwrite them before the view is used.
            percentText=T("38%",43,null,true);percentText.HorizontalAlignment=HorizontalAlignment.Center;circle.Children.Add(percentText);
            circleRow.Children.Add(circle);
            Grid status=new Grid();Row(status,25);Row(status,-1);
            TextBlock right=T("Общий прогресс",16,Paint.Muted,false);right.HorizontalAlignment=HorizontalAlignment.Right;status.Children.Add(right);
            StackPanel stack=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            phaseText=T("Загрузка файлов",23,null,true);stack.Children.Add(phaseText);
            phaseHint=T("Установка комплекта",16,Paint.Muted,false);Inset(phaseHint,0,6,0,8);stack.Children.Add(phaseHint);
            overallLine=new ProgressLine();Sc(delegate(double s){overallLine.Height=19*s;});stack.Children.Add(overallLine);
            Grid totals=new Grid();Col(totals,1,true);Col(totals,45);
            totalText=T("1,24 ГБ из 3,26 ГБ",16,Paint.Muted,false);Inset(totalText,0,7,0,0);totals.Children.Add(totalText);
            overallText=T("38%",16,null,true);overallText.TextAlignment=TextAlignment.Right;Inset(overallText,0,7,0,0);Put(totals,overallText,0,1);
            stack.Children.Add(totals);
            Put(status,stack,1,0);
            Put(circleRow,status,0,2);
            progress.Children.Add(circleRow);
            Put(progress,new Border{Background=Paint.Brush("#34414B")},1,0);
            Put(progress,T("Текущий процесс",17,Paint.Muted,false),2,0);
            fileText=T("DsvLauncher.apk",22,null,true);Put(progress,fileText,3,0);
            Grid perFile=new Grid();Col(perFile,1,true);Col(perFile,64);
            fileLine=new ProgressLine();Sc(delegate(double s){fileLine.Height=19*s;});perFile.Children.Add(fileLine);
            filePercent=T("64%",18,null,true);filePercent.TextAlignment=TextAlignment.Right;Put(perFile,filePercent,0,1);Put(progress,perFile,4,0);
            fileSize=T("147,6 МБ из 230,7 МБ",18,Paint.Muted,false);Put(progress,fileSize,5,0);
            Grid stats=new Grid{VerticalAlignment=VerticalAlignment.Bottom};Col(stats,1,true);Col(stats,1);Col(stats,1,true);
            Put(stats,new Border{Background=Paint.Brush("#3B4752")},0,1);
            BuildStatistic(stats,0,"gauge","Скорость",out speedText);
            BuildStatistic(stats,2,"clock","Осталось",out timeText);
            Put(progress,stats,6,0);
            progressPanel=Panel(progress,18);main.Children.Add(progressPanel);
            // Header, divider, scrolling list, gap and a 64-pixel action row.
            Grid journalGrid=new Grid();Row(journalGrid,40);Row(journalGrid,1);Row(journalGrid);Row(journalGrid,14);Row(journalGrid,64);
            Grid header=new Grid();Col(header,1,true);Col(header,114);
            TextBlock logs=T("Журнал установки",23,null,true);logs.VerticalAlignment=VerticalAlignment.Top;Inset(logs,0,-3,0,0);header.Children.Add(logs);
            Button all=Btn("Все логи",new Action(delegate{Navigate("Логи");}),false);all.Background=Brushes.Transparent;all.BorderBrush=Brushes.Transparent;
            ButtonContent(all,"document_bullet_list","Все логи",15,false);Put(header,all,0,1);
            journalGrid.Children.Add(header);Put(journalGrid,new Border{Background=Paint.Line},1,0);
            journal=new StackPanel();
            // With CanContentScroll off, the viewer scrolls in pixels rather than items, so
            // RefreshEvents can store and restore an exact offset.
            journalScroll=new ScrollViewer{Content=journal,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false};
            Inset(journalScroll,0,2,0,0);Put(journalGrid,journalScroll,2,0);
            Grid actions=new Grid();Col(actions,1,true);Col(actions,14);Col(actions,1,true);
            Button copy=Btn("Скопировать",new Action(CopyJournal),false);ButtonContent(copy,"copy","Скопировать",16,false);actions.Children.Add(copy);
            Button report=Btn("Отправить отчёт",new Action(delegate{if(liveMode)RelayReport();else ShowInfo("Отправить отчёт","Сетевая отправка в демо отключена.");}),false);ButtonContent(report,"send","Отправить отчёт",16,false);Put(actions,report,0,2);
            Put(journalGrid,actions,4,0);
            journalPanel=Panel(journalGrid,18);Put(main,journalPanel,2,0);
        }
        /// <summary>
        /// Builds an icon-and-caption statistic cell and hands back its value text block through
        /// the out parameter. The cell in column 2 gets a 16-pixel left inset to clear the divider.
        /// </summary>
        private void BuildStatistic(Grid parent,int col,string glyph,string caption,out TextBlock value){
            Grid g=new Grid();Col(g,45,false);Col(g,1,true);
            g.Children.Add(Icon(glyph,35,Paint.Muted));
            StackPanel text=new StackPanel();text.Children.Add(T(caption,16,Paint.Muted,false));
            value=T("—",22,null,true);text.Children.Add(value);Put(g,text,0,1);
            Inset(g,col==2?16:0,0,0,4);Put(parent,g,0,col);
        }
        private void ToggleOperations(){
            collapsed=!collapsed;
            // Collapsed height is 66 scaled pixels. The expanded target is the row's current
            // height, which is measured before alignment changes.
            double to=collapsed?66*scale:center.RowDefinitions[7].ActualHeight;
            double from=operationPanel.ActualHeight;
            operationPanel.VerticalAlignment=VerticalAlignment.Top;
            // Any running height animation is removed first, because an active animation overrides
            // the local value. The local Height is then set to the end value so it remains once
            // the animation stops.
            operationPanel.BeginAnimation(HeightProperty,null);operationPanel.Height=to;
            // With client-area animation turned off in the system settings, the duration is zero
            // and the change is immediate. FillBehavior.Stop hands control back to the local value
            // when the animation ends.
            DoubleAnimation animation=new DoubleAnimation(from,to,TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation?260:0)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseInOut},FillBehavior=FillBehavior.Stop};
            // Once finished, an expanded panel goes back to NaN height and stretch alignment so
            // the grid row sizes it again. A collapsed panel keeps its fixed height, which
            // ApplyScale updates.
            animation.Completed+=delegate{operationPanel.BeginAnimation(HeightProperty,null);operationPanel.Height=collapsed?66*scale:double.NaN;operationPanel.VerticalAlignment=collapsed?VerticalAlignment.Top:VerticalAlignment.Stretch;};
            operationPanel.BeginAnimation(HeightProperty,animation);
            // The caption is rebuilt inside the "collapse" part, so each toggle discards the
            // scalers of the previous caption. target is reset right after ButtonContent.
            Rebuild("collapse");ButtonContent(collapseButton,"chevron_up",collapsed?"Развернуть":"Свернуть",15,false);target=null;
            operationDetails.BeginAnimation(OpacityProperty,new DoubleAnimation(collapsed?0:1,TimeSpan.FromMilliseconds(180)));
        }
        /// <summary>
        /// Highlights the named button and clears the others. A name not in the sidebar clears them
        /// all.
        /// </summary>
        private void MarkNavigation(string name){
            foreach(KeyValuePair<string,Button> pair in navButtons){
                pair.Value.Background=pair.Key==name?(Brush)Paint.Gradient("#0D3677","#081D43",0):Brushes.Transparent;
                pair.Value.BorderBrush=pair.Key==name?Paint.Blue:Brushes.Transparent;
                pair.Value.BorderThickness=new Thickness(1);
            }
        }

        /// <summary>
        /// Live mode only resets the screen. The demo seeds two journal rows, leaving licence
        /// checking active, and paints the initial state.
        /// </summary>
        private void InitializeState(){
            if(liveMode)InitializeLive();
            else{
                Add("Система","Подключение к автомобилю (ADB)","Данные демонстрационные",Status.Success);
                Add("Система","Проверка лицензии",Vin,Status.Active);
                UpdateState();
            }
        }
        private void StartClock(){
            // Guards against a second timer if Loaded fires again before Unloaded.
            if(clock!=null)return;
            lastTime=watch.Elapsed.TotalSeconds;
            // A Render-priority timer at about 60 ticks per second drives both the simulation and
            // the animations.
            clock=new DispatcherTimer(DispatcherPriority.Render){Interval=TimeSpan.FromMilliseconds(16.7)};
            clock.Tick+=delegate{
                double now=watch.Elapsed.TotalSeconds;
                // dt is clamped to 0–0.15 seconds, so a stalled UI thread cannot make the
                // simulation jump.
                double dt=Math.Max(0,Math.Min(.15,now-lastTime));lastTime=now;
                // While the owner is minimised, nothing advances. lastTime is still updated, so
                // restoring the window does not produce one large step.
                if(OwnerWindow!=null&&OwnerWindow.WindowState==WindowState.Minimized)return;
                Advance(dt);
            };clock.Start();
        }
        private void StopClock(){if(clock!=null){clock.Stop();clock=null;}}
        public void Dispose(){StopClock();}
        private void Advance(double dt){
            // Live mode only advances animation time. All progress there comes from LiveFrontend.
            if(liveMode){
                motion+=dt;
                RenderMotion();return;
            }
            // Pausing freezes motion as well, which SelfTest checks together with overall
            // progress.
            if(!paused)motion+=dt;
            // Simulated licence: after 0.6 s an activation request is logged once, unless one was
            // already sent by hand, and after 2.5 s the licence becomes active and the phase
            // becomes Ready.
            if(!licenseActive){
                licenseElapsed+=dt;
                if(licenseElapsed>.6 && !requestSent){
                    requestSent=true;requests++;FinishActive("Система");
                    Add("Система","Заявка на активацию отправлена","Демонстрация, без сетевого запроса",Status.Active);
                }
                if(licenseElapsed>2.5){
                    licenseActive=true;FinishActive("Система");
                    phase=Phase.Ready;Add("Система","Лицензия получена","Для VIN "+Vin,Status.Success);UpdateState();
                }
            }
            if(running && !paused){
                phaseElapsed+=dt;
                switch(phase){
                    case Phase.Prepare:
                        // Preparation lasts 2 s and moves overall progress from 0 to 5 (2.5 per
                        // second).
                        overallValue=Math.Min(5,phaseElapsed*2.5);
                        // The file-list row reports 7 files for the full set and 1 for a single
                        // module. lastDownload is reset so UpdateDownload adds a row for the first
                        // file.
                        if(phaseElapsed>=2){FinishActive("Система");phase=Phase.Download;phaseElapsed=0;lastDownload=-1;Add("Загрузка","Список файлов получен","В комплекте "+(selected<0?7:1)+" файлов · "+Volume(totalMb),Status.Success);}
                        break;
                    case Phase.Download:{
                        // The download takes 22 s for the full set and 7 s for a module, mapped
                        // onto overall 5–60. Halfway through the full set, overall is 32.5 and
                        // downloadMb is 1669.12.
                        double total=selected<0?22:7;double progress=Math.Min(1,phaseElapsed/total);
                        downloadMb=totalMb*progress;overallValue=5+progress*55;UpdateDownload(downloadMb);
                        if(progress>=1){FinishActive("Загрузка");Add("Загрузка","Загрузка файлов завершена",Volume(totalMb),Status.Success);phase=Phase.Verify;phaseElapsed=0;activeFile=selected<0?"Контрольные суммы пакета":ModuleFile(selected);Add("Проверка","Проверка совместимости и SHA-256","Проверяем загруженные файлы",Status.Active);}
                        break;}
                    case Phase.Verify:
                        // Verification takes 5 s and raises overall from 60 to 70 as fileValue
                        // goes from 0 to 100.
                        fileValue=Math.Min(100,phaseElapsed/5*100);overallValue=60+fileValue*.1;fileMeasure="Проверено "+fileValue.ToString("0")+"%";
                        if(phaseElapsed>=5){FinishActive("Проверка");phase=Phase.Install;phaseElapsed=0;installed=0;currentInstall=-1;}
                        break;
                    case Phase.Install:{
                        // Each module takes 2.6 s. raw counts finished modules as a fraction, and
                        // index is the module in progress, capped at the last one. At 6 s, raw is
                        // 2.31, so the third module is shown at 31%.
                        int count=selected<0?7:1;double raw=phaseElapsed/2.6;int index=Math.Min(count-1,(int)raw);
                        // When the index moves on, the previous install row is finished and
                        // counted, and a new active row is added for the next module. With one
                        // selected module, the module is selected itself rather than the index.
                        if(index!=currentInstall){if(currentInstall>=0){FinishActive("Установка");installed++;}currentInstall=index;int module=selected<0?index:selected;activeFile=ModuleFile(module);Add("Установка",modules[module],activeFile,Status.Active);}
                        // Install maps to overall 70–99, using the fractional part of raw as
                        // per-file progress. Only completion below sets 100.
                        fileValue=(raw-Math.Floor(raw))*100;overallValue=70+Math.Min(1,raw/count)*29;fileMeasure="Установлено "+installed+" из "+count;downloadMb=totalMb;
                        // Completion is reached once raw is at least count. The last row is
                        // finished here, because the index loop only finishes a row when the next
                        // one starts.
                        if(raw>=count){FinishActive("Установка");installed=count;running=false;phase=Phase.Complete;overallValue=fileValue=100;fileMeasure="Установлено "+count+" из "+count;Add("Система","Готово. Установка завершена","Демонстрационный цикл выполнен",Status.Success);}
                        break;}
                }
            }
            RenderMotion();
            // The progress area is repainted while running, before activation and once complete.
            // Ready and paused states need no per-frame repaint.
            if(running || !licenseActive || phase==Phase.Complete)UpdateState();

        }
        private string ModuleFile(int index){
            // The index is clamped to 0–6, so the extra camera entry (7) or −1 still returns a
            // name.
            string[] files={"ZXStore.apk","Оверлеи русского интерфейса.apk","Язык RU-EN","Настройки даты и времени","Gboard.apk","Ассистент.apk","Камеры и озвучки.apk"};return files[Math.Max(0,Math.Min(6,index))];
        }
        private void UpdateDownload(double mb){
            // A single module is treated as one file of totalMb. Only the first call adds its
            // journal row.
            if(selected>=0){activeFile=ModuleFile(selected);fileValue=Math.Min(100,mb/totalMb*100);fileMeasure=Number(mb)+" МБ из "+Number(totalMb)+" МБ";if(lastDownload<0){lastDownload=0;Add("Загрузка","Загрузка: "+activeFile,"Передача файла",Status.Active);}return;}
            // Finds the file containing the given megabyte count by subtracting file sizes in
            // order. For 1200 MB it skips the 1120 MB file and lands on index 1 with 80 MB
            // received, which is 34.7% of 230.7 MB. The last file absorbs any excess.
            double before=0;int file=0;while(file<sizes.Length-1 && mb>before+sizes[file]){before+=sizes[file];file++;}
            if(file!=lastDownload){FinishActive("Загрузка");lastDownload=file;Add("Загрузка","Загрузка: "+downloadNames[file],"Текущий файл",Status.Active);}
            // A new file index finishes the previous download row and starts one for this file.
            activeFile=downloadNames[file];double part=Math.Max(0,Math.Min(sizes[file],mb-before));
            fileValue=part/sizes[file]*100;fileMeasure=Number(part)+" МБ из "+Number(sizes[file])+" МБ";
        }
        /// <summary>
        /// Both formatters use Russian formatting, so decimals appear with a comma, for example 1,2
        /// and 3,26 ГБ. Volume converts megabytes to gigabytes by dividing by 1024.
        /// </summary>
        private static string Number(double n){return n.ToString("0.0",CultureInfo.GetCultureInfo("ru-RU"));}
        private static string Volume(double mb){return (mb/1024).ToString("0.00",CultureInfo.GetCultureInfo("ru-RU"))+" ГБ";}

        private void StartInstallation(int module){
            // In live mode the demo guards are skipped and the request goes straight to the host,
            // as "all", "resume-all" or a module action.
            if(liveMode){if(module<0)RequestMainInstallation();else RequestLiveAction(new[]{"improvements","russian","locale","timezone","keyboard","assistant","camera"}[module]);return;}
            if(!licenseActive){Toast("Дождитесь активации демонстрационной лицензии");return;}
            if(running){Toast("Установка уже выполняется");return;}
            // Resets every simulation field. The total is 3338.24 MB for the full set, 95.2 MB for
            // module 5 and 230.7 MB for any other module.
            preview=false;selected=module;phase=Phase.Prepare;phaseElapsed=0;overallValue=0;fileValue=0;downloadMb=0;totalMb=module<0?3338.24:module==5?95.2:230.7;installed=0;activeFile="Подготовка окружения";fileMeasure="—";running=true;paused=false;
            events.Clear();Add("Система","Подключение к автомобилю (ADB)","Устройство успешно определено",Status.Success);Add("Система","Лицензия получена","Для VIN "+Vin,Status.Success);Add("Система","Подготовка установщика","Проверка окружения",Status.Active);
            // The backup row is only added for a full install with the box ticked. SelfTest checks
            // both cases.
            if(module<0&&backup.IsChecked==true)Add("Система","Создание резервной копии","Только демонстрация, данные ГУ не читаются",Status.Active);
            UpdateState();
        }
        private void RequestMainInstallation(){RequestLiveAction(resumeAvailable?"resume-all":"all");}
        /// <summary>
        /// Live mode sends "activate". The demo only reports the current licence state and never
        /// sends a request itself.
        /// </summary>
        private void RefreshLicense(){
            if(liveMode){RequestLiveAction("activate");return;}
            if(licenseActive){Add("Система","Сеанс обновлён","Демонстрационная лицензия активна",Status.Success);Toast("Лицензия активирована. Готовы к установке.");}
            else Toast(requestSent?"Проверяем уже отправленную заявку":"Лицензия не активирована. Нажмите «Запросить».");
            UpdateState();
        }
        /// <summary>
        /// Three states: active shows green and success, checking shows muted and a spinner-like
        /// active badge, and anything else shows red and an error. The same text goes to the
        /// tooltip and the automation help text.
        /// </summary>
        private void SetLicenseVisual(bool active,bool checking){
            vinFrame.BorderBrush=active?Paint.Green:(checking?Paint.Muted:Paint.Brush("#EF6875"));
            vinBadge.State=active?Status.Success:(checking?Status.Active:Status.Error);vinBadge.InvalidateVisual();
            string tip=active?"Лицензия активирована":(checking?"Проверка лицензии":"Лицензия не активирована");
            vinFrame.ToolTip=tip;AutomationProperties.SetHelpText(vinBox,tip);
        }
        /// <summary>
        /// The demo allows one activation request; repeats only show a toast. SelfTest calls this
        /// twice and expects the counter at 1.
        /// </summary>
        private void RequestActivation(){
            if(liveMode){RequestLiveAction("request-activation");return;}
            if(licenseActive){Toast("Лицензия уже активирована");return;}
            if(!requestSent){requestSent=true;requests++;FinishActive("Система");Add("Система","Заявка на активацию отправлена","Демонстрация, без сетевого запроса",Status.Active);}else Toast("Заявка уже отправлена. Ожидаем ответ.");
            UpdateState();
        }
        private void RenderMotion(){
            // Maps Prepare, Download, Verify and Install to stage indices 0–3. Every other phase
            // gives −1, meaning no active stage.
            int active=phase==Phase.Prepare?0:phase==Phase.Download?1:phase==Phase.Verify?2:phase==Phase.Install?3:-1;
            stages.Active=active;stages.Complete=phase==Phase.Complete;stages.Time=motion;stages.Scale=scale;stages.Failed=phase==Phase.Error;stages.Paused=paused;
            gauge.Value=overallValue;gauge.Time=motion;gauge.Busy=(running||preview)&&!paused;
            gauge.Success=phase==Phase.Ready||phase==Phase.Complete;gauge.Failed=phase==Phase.Error;
            // Badge and stage redraws happen on every frame when client-area animation is on, and
            // otherwise only while nothing is running.
            if(SystemParameters.ClientAreaAnimation || !running){
                stages.InvalidateVisual();gauge.InvalidateVisual();vinBadge.Time=motion;vinBadge.InvalidateVisual();
                foreach(StatusBadge badge in journalBadges){badge.Time=motion;badge.InvalidateVisual();}
            }
        }
        private void UpdateState(){
            // The percentage is hidden in Ready and Complete, which SelfTest checks together with
            // the gauge's success flag.
            percentText.Text=overallValue.ToString("0")+"%";percentText.Visibility=phase==Phase.Ready||phase==Phase.Complete?Visibility.Collapsed:Visibility.Visible;
            overallText.Text=overallValue.ToString("0")+"%";overallLine.Value=overallValue;fileLine.Value=fileValue;
            // Before installing, the volume reads as a dash; otherwise it shows downloaded over
            // total gigabytes.
            totalText.Text=phase==Phase.Waiting||phase==Phase.Ready?"Объём: —":Volume(downloadMb)+" из "+Volume(totalMb);
            fileText.Text=activeFile;filePercent.Text=fileValue.ToString("0")+"%";fileSize.Text=fileMeasure;
            SetLicenseVisual(licenseActive,!licenseActive&&requestSent);
            mainCaption.Text=running?(paused?"Установка на паузе":"Установка выполняется…"):"Начать установку";
            // The main button needs an active licence and no running install. Requesting is only
            // possible without a licence, and refreshing and backup only while idle.
            mainButton.IsEnabled=licenseActive&&!running;refreshButton.IsEnabled=!running;requestButton.IsEnabled=!running&&!licenseActive;backup.IsEnabled=!running;
            phaseText.Text=phase==Phase.Waiting?"Проверка лицензии":phase==Phase.Ready?"Готовы к установке":phase==Phase.Prepare?"Подготовка":phase==Phase.Download?"Загрузка файлов":phase==Phase.Verify?"Проверка файлов":phase==Phase.Install?"Установка":phase==Phase.Complete?"Установка завершена":"Требуется внимание";
            phaseHint.Text=phase==Phase.Complete?"Все этапы пройдены":phase==Phase.Ready?"Лицензия активирована":phase==Phase.Error?error:selected<0?"Установка комплекта":"Отдельная операция";
            speedText.Text=phase==Phase.Download && !paused?"8,6 МБ/с":"—";
            // The ETA is the remaining demo time for all remaining phases; for example, the
            // download phase starts at 45 s, which is 22 s of download plus 5 s of verification
            // plus 18.2 s of installation, or at 14.6 s (7 + 5 + 2.6) for a single module.
            double eta=phase==Phase.Prepare?(selected<0?47:16.6)-phaseElapsed:phase==Phase.Download?(selected<0?45:14.6)-phaseElapsed:phase==Phase.Verify?(selected<0?23:7.6)-phaseElapsed:phase==Phase.Install?(selected<0?18.2:2.6)-phaseElapsed:0;
            // The remaining time is rounded up and shown as at least 1 second. Pause and
            // completion replace it with fixed text.
            timeText.Text=paused?"Пауза":running?"≈ "+Math.Max(1,(int)Math.Ceiling(eta))+" сек":"—";
            if(phase==Phase.Complete)timeText.Text="Готово";
            RenderMotion();
        }
        private void Add(string category,string title,string detail,Status state){
            events.Add(new EventItem{Category=category,Title=title,Detail=detail,State=state});
            // Keeps at most 600 events by dropping the oldest, then redraws both journals on every
            // addition.
            if(events.Count>600)events.RemoveAt(0);RefreshEvents();
        }
        private void FinishActive(string category){
            // Every active entry of the category becomes a success, so the next step's row can
            // start active without leaving stale spinners.
            foreach(EventItem item in events.Where(x=>x.Category==category&&x.State==Status.Active))item.State=Status.Success;
            RefreshEvents();
        }
        private Grid EventView(EventItem item,bool full){
            // Fixed columns for time (82) and badge (42); the text takes the rest.
            Grid row=new Grid();Col(row,82,false);Col(row,42,false);Col(row,1,true);
            Inset(row,0,8,0,8);
            TextBlock time=T(item.At.ToString("HH:mm:ss"),15,Paint.Muted,false);time.VerticalAlignment=VerticalAlignment.Top;Inset(time,0,5,0,0);row.Children.Add(time);
            StatusBadge badge=new StatusBadge{State=item.State,Time=motion,VerticalAlignment=VerticalAlignment.Top};
            // Each badge is registered so RenderMotion animates it. RefreshEvents clears the list
            // before rebuilding the rows.
            Sc(delegate(double s){badge.Width=badge.Height=34*s;});journalBadges.Add(badge);Put(row,badge,0,1);
            StackPanel details=new StackPanel();
            details.Children.Add(T(item.Title,16,item.State==Status.Active?Paint.Blue:Paint.Ink,item.State==Status.Active));
            // Active entries are drawn blue and bold. ErrorReport may append a send-error button
            // to the details.
            if(!string.IsNullOrEmpty(item.Detail)){TextBlock d=T(item.Detail,14,Paint.Muted,false);Inset(d,0,5,0,0);details.Children.Add(d);}ErrorReport(details,item);Put(row,details,0,2);
            if(full)row.ToolTip=item.Category;
            return row;
        }
        private IEnumerable<EventItem> Filtered(){
            // With the logs page not yet built, the filter acts as all categories and the search
            // as empty.
            string filter=logFilter==null?"Все":logFilter.SelectedItem as string;
            string query=logSearch==null?"":logSearch.Text;
            // The search matches title and detail together, ignoring case under the current
            // culture. An empty or whitespace query matches everything.
            return events.Where(x=>(filter=="Все"||x.Category==filter)&&(string.IsNullOrWhiteSpace(query)||(x.Title+" "+x.Detail).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0));
        }
        private void RefreshEvents(){
            if(journal==null)return;
            // If the list was within 25 pixels of the bottom, it follows new rows; otherwise the
            // reader's pixel offset is restored after the rebuild.
            bool atEnd=journalScroll.ExtentHeight-journalScroll.VerticalOffset-journalScroll.ViewportHeight<25;
            double offset=journalScroll.VerticalOffset;
            // All row scalers from both journals go into the "journal" part, so rebuilding drops
            // the scalers of the discarded rows.
            journalBadges.Clear();journal.Children.Clear();Rebuild("journal");
            // The report buttons of the discarded rows are unregistered with them.
            List<Button> reports;if(liveButtons.TryGetValue("send-error",out reports))reports.Clear();
            // The home journal shows only the last 40 events, each followed by a one-pixel
            // divider.
            foreach(EventItem item in events.Skip(Math.Max(0,events.Count-40))){
                journal.Children.Add(EventView(item,false));
                journal.Children.Add(new Border{Height=1,Background=Paint.Brush("#233039")});
            }
            // The logs page shows every event that passes the current filter and search.
            if(allJournal!=null){allJournal.Children.Clear();foreach(EventItem item in Filtered())allJournal.Children.Add(EventView(item,true));}
            // RefreshEvents ends by clearing target. Calling it in the middle of another part's
            // build would send that part's remaining scalers to the permanent list.
            target=null;
            if(atEnd)journalScroll.ScrollToEnd();else journalScroll.ScrollToVerticalOffset(offset);
        }
        private void CopyJournal(){
            if(liveMode){RequestLiveAction("copy-log");return;}
            // The clipboard can be held by another process, so failures become a retry toast
            // instead of an exception.
            try{Clipboard.SetText(string.Join(Environment.NewLine,events.Select(x=>x.ToString())));Toast("Журнал скопирован");}catch{Toast("Буфер обмена занят. Повторите копирование.");}
        }
        /// <summary>
        /// Only toggles while a simulated install is running. The frame clock checks paused.
        /// </summary>
        private void Pause(){if(running){paused=!paused;Toast(paused?"Демонстрация приостановлена · пробел — продолжить":"Демонстрация продолжается");UpdateState();}}
        private void Keys(object sender,KeyEventArgs e){
            if(liveMode){if(e.Key==Key.Escape)overlay.Visibility=Visibility.Collapsed;return;}
            // Space is left to text boxes such as the log search; elsewhere it toggles pause. F6
            // jumps to the fixed preview frame.
            if(e.Key==Key.Space && !(Keyboard.FocusedElement is TextBox)){Pause();e.Handled=true;}
            if(e.Key==Key.Escape){overlay.Visibility=Visibility.Collapsed;e.Handled=true;}
            if(e.Key==Key.F6){SetPreview();e.Handled=true;}
        }
        private void SetPreview(){
            toastShell.Visibility=Visibility.Collapsed;
            preview=true;licenseActive=true;requestSent=true;phase=Phase.Download;running=false;paused=false;selected=-1;
            // These values describe one frozen download moment: 38% overall, 64% of the second
            // file, and the same 3338.24 MB total. running stays false, so Advance does not move
            // it.
            overallValue=38;fileValue=64;downloadMb=1269.76;totalMb=3338.24;activeFile="DsvLauncher.apk";fileMeasure="147,6 МБ из 230,7 МБ";
            events.Clear();Add("Система","Подключение к автомобилю (ADB)","Устройство успешно определено",Status.Success);Add("Система","Лицензия получена","Для VIN "+Vin,Status.Success);Add("Проверка","Совместимость проверена","Toyota Camry 80 (SWX102 / 1324)",Status.Success);Add("Загрузка","Список файлов получен","В комплекте 7 файлов (3,26 ГБ)",Status.Success);Add("Загрузка","Загрузка: DsvLauncher.apk",fileMeasure+" (64%)",Status.Active);
            motion=1.7;UpdateState();timeText.Text="≈4 мин";speedText.Text="8,6 МБ/с";gauge.Busy=true;overallLine.Snap();fileLine.Snap();
        }
        private void BuildLogPage(){
            logsPage=new Grid();Row(logsPage,58);Row(logsPage,56);Row(logsPage);Row(logsPage,62);
            logsPage.Children.Add(T("Логи",30,null,true));
            Grid filters=new Grid();Col(filters,180);Col(filters,18,false);Col(filters,1,true);
            logFilter=new ComboBox{ItemsSource=new[]{"Все","Система","Загрузка","Проверка","Установка"},SelectedIndex=0,VerticalContentAlignment=VerticalAlignment.Center,Foreground=Paint.Ink,Background=Paint.Brush("#202B34"),FontFamily=new FontFamily("Segoe UI")};
            Sc(delegate(double s){logFilter.FontSize=16*s;});
            // Both the filter and the search box rebuild the journals on every change.
            logFilter.SelectionChanged+=delegate{RefreshEvents();};filters.Children.Add(logFilter);
            logSearch=new TextBox{Foreground=Paint.Ink,Background=Paint.Brush("#142029"),BorderBrush=Paint.Line,BorderThickness=new Thickness(1),FontFamily=new FontFamily("Segoe UI"),ToolTip="Поиск по журналу",VerticalContentAlignment=VerticalAlignment.Center};
            Sc(delegate(double s){logSearch.FontSize=17*s;logSearch.Padding=new Thickness(12*s,6*s,12*s,6*s);});
            logSearch.TextChanged+=delegate{RefreshEvents();};Put(filters,logSearch,0,2);Inset(filters,0,0,0,12);Put(logsPage,filters,1,0);
            allJournal=new StackPanel();
            ScrollViewer all=new ScrollViewer{Content=allJournal,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            Put(logsPage,Panel(all,18),2,0);
            StackPanel buttons=new StackPanel{Orientation=Orientation.Horizontal};
            Button copy=Btn("Скопировать журнал",new Action(CopyJournal),false);Inset(copy,0,10,12,0);buttons.Children.Add(copy);
            Button export=Btn("Сохранить .log",new Action(ExportLog),false);Inset(export,0,10,12,0);buttons.Children.Add(export);
            // Resetting the search and the filter fires their change handlers, which redraw the
            // list.
            Button clearFilters=Btn("Показать все события",new Action(delegate{logSearch.Text="";logFilter.SelectedIndex=0;}),false);Inset(clearFilters,0,10,0,0);buttons.Children.Add(clearFilters);
            Put(logsPage,buttons,3,0);workspace.Children.Add(logsPage);
        }
        private void Navigate(string name){
            // In live mode some sidebar entries are host actions and "Сервис" has its own live
            // page. "Установка" and "Логи" fall through to the shared page switching.
            if(liveMode){
                if(name=="Установка APK"){RequestLiveAction("open-apks");return;}
                if(name=="Патч приборки"){RequestLiveAction("cluster-patch");return;}
                if(name=="Техподдержка"){RequestLiveAction("support");return;}
                if(name=="Сервис"){ShowLiveService();return;}
            }
            overlay.Visibility=Visibility.Collapsed;MarkNavigation(name);
            home.Visibility=name=="Установка"?Visibility.Visible:Visibility.Collapsed;logsPage.Visibility=name=="Логи"?Visibility.Visible:Visibility.Collapsed;
            // Only one auxiliary page exists at a time. It is removed before any page change.
            if(auxiliaryPage!=null){workspace.Children.Remove(auxiliaryPage);auxiliaryPage=null;}
            // Built-in pages only need their visibility and a fresh journal, so no page part is
            // started.
            if(name=="Установка"||name=="Логи"){RefreshEvents();return;}
            // Auxiliary page scalers go into the "page" part and are discarded at the next
            // rebuild. target is reset at the end of the method.
            Rebuild("page");auxiliaryPage=new Grid();Row(auxiliaryPage,62);Row(auxiliaryPage);
            auxiliaryPage.Children.Add(T(name,30,null,true));
            StackPanel content=new StackPanel{VerticalAlignment=VerticalAlignment.Top};Inset(content,0,10,0,0);Put(auxiliaryPage,content,1,0);
            workspace.Children.Add(auxiliaryPage);
            if(name=="Установка APK"){
                content.Children.Add(T("Выберите APK на компьютере",23,null,true));
                TextBlock text=T("В демонстрации выбранные файлы не отправляются на ГУ и не устанавливаются.",17,Paint.Muted,false);Inset(text,0,12,0,24);content.Children.Add(text);
                Button pick=Btn("Открыть APK…",PickApks,true);pick.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(pick);
            }else if(name=="Патч приборки"){
                content.Children.Add(T("Патч приборки по VIN",23,null,true));
                TextBlock text=T("VIN: "+Vin+"\n\nВ этой локальной сборке BIN не изменяется. Рабочий патчер и лицензии не затронуты.",17,Paint.Muted,false);Inset(text,0,18,0,24);content.Children.Add(text);
                Button pick=Btn("Выбрать исходный BIN",new Action(delegate{OpenFileDialog d=new OpenFileDialog{Filter="Файл приборки (*.bin)|*.bin",CheckFileExists=true};if(d.ShowDialog(OwnerWindow)==true)Toast("Выбран "+Path.GetFileName(d.FileName)+". Файл не изменён.");}),false);pick.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(pick);
            }else if(name=="Техподдержка"){
                content.Children.Add(T("Канал подключения",23,null,true));
                TextBlock text=T("Демонстрация интерфейса. Удалённый доступ не включается, ключи и заявки на сервер не отправляются.",17,Paint.Muted,false);Inset(text,0,14,0,24);content.Children.Add(text);
                foreach(string option in new[]{"Напрямую к ГУ","Через программу RALVANO"}){
                    string title=option;Button button=Btn(option,new Action(delegate{Toast("Выбран режим: "+title+" · подключение в демо отключено");}),false);button.HorizontalAlignment=HorizontalAlignment.Left;Inset(button,0,0,0,12);content.Children.Add(button);
                }
            }else if(name=="Сервис"){
                content.Children.Add(T("Резервная копия и восстановление",23,null,true));
                TextBlock text=T("Восстановление доступно из ранее сохранённой копии. Здесь показан демонстрационный сценарий без записи на автомобиль.",17,Paint.Muted,false);Inset(text,0,14,0,24);content.Children.Add(text);
                Button backupOnly=Btn("Создать резервную копию",new Action(CreateBackupDemo),false);backupOnly.HorizontalAlignment=HorizontalAlignment.Left;Inset(backupOnly,0,0,0,14);content.Children.Add(backupOnly);
                Button restore=Btn("Восстановить из резервной копии",new Action(RestoreDemo),true);restore.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(restore);
            }
            target=null;
        }
        private void ExportLog(){
            SaveFileDialog dialog=new SaveFileDialog{Title=liveMode?"Сохранить журнал RALVANO":"Сохранить журнал демонстрации",FileName=(liveMode?"RALVANO-":"RALVANO-demo-")+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log",Filter="Журнал (*.log)|*.log"};
            if(dialog.ShowDialog(OwnerWindow)==true){
                // The log file holds only the filtered events, written as UTF-8 without a
                // byte-order mark. Write errors become a toast with the exception message.
                try{File.WriteAllText(dialog.FileName,string.Join(Environment.NewLine,Filtered().Select(x=>x.ToString())),new UTF8Encoding(false));Toast("Журнал сохранён");}catch(Exception ex){Toast("Не удалось сохранить: "+ex.Message);}
            }
        }
        private void PickApks(){
            if(liveMode){RequestLiveAction("open-apks");return;}
            OpenFileDialog dialog=new OpenFileDialog{Title="Выберите APK для демонстрации установки",Filter="Приложения Android (*.apk)|*.apk",Multiselect=true,CheckFileExists=true};
            if(dialog.ShowDialog(OwnerWindow)!=true)return;
            // The overlay content is built in the "overlay" part. ShowOverlay resets target
            // afterwards.
            string[] paths=dialog.FileNames;Rebuild("overlay");
            StackPanel panel=new StackPanel();panel.Children.Add(T("Установка APK · демонстрация",25,null,true));
            TextBlock status=T("Подготовка…",18);Inset(status,0,18,0,14);panel.Children.Add(status);
            ProgressLine line=new ProgressLine();Sc(delegate(double s){line.Height=20*s;});panel.Children.Add(line);
            Button closeButton=Btn("Закрыть",new Action(delegate{overlay.Visibility=Visibility.Collapsed;}),false);Inset(closeButton,0,22,0,0);panel.Children.Add(closeButton);
            // The index lives outside the lambda and advances once per 650 ms tick. With three
            // files the bar reads 33.3, 66.7 and then 100.
            ShowOverlay(panel);int index=0;
            DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(650)};
            timer.Tick+=delegate{
                // Closing the overlay stops the timer on its next tick, so no further rows are
                // added.
                if(overlay.Visibility!=Visibility.Visible){timer.Stop();return;}
                // paths[index] stays in range because the timer stops as soon as index reaches the
                // file count.
                status.Text=Path.GetFileName(paths[index])+" · "+(index+1)+" из "+paths.Length;line.Value=(index+1)*100.0/paths.Length;
                Add("Установка","APK: "+Path.GetFileName(paths[index]),"Установлен (демонстрация)",Status.Success);
                index++;
                if(index>=paths.Length){timer.Stop();status.Text="Готово · "+paths.Length+" из "+paths.Length+" (демо)";}
            };
            timer.Start();
        }
        private void CreateBackupDemo(){
            if(liveMode){RequestLiveAction("backup");return;}
            if(running){Toast("Дождитесь завершения текущего процесса");return;}
            Add("Система","Создание резервной копии","Демонстрация без чтения и копирования данных ГУ",Status.Active);
            Toast("Создаётся демонстрационная резервная копия…");
            // A one-shot 1.8 s timer stops itself on its first tick, then finishes the active
            // system rows and logs the result.
            DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1.8)};
            timer.Tick+=delegate{timer.Stop();FinishActive("Система");Add("Система","Резервная копия создана (демо)","Файлы на диске не создавались",Status.Success);Toast("Демонстрация резервного копирования завершена");};
            timer.Start();
        }
        private void RestoreDemo(){
            if(liveMode){RequestLiveAction("restore");return;}
            if(running){Toast("Дождитесь завершения текущего процесса");return;}
            Rebuild("overlay");StackPanel panel=new StackPanel();panel.Children.Add(T("Восстановление",26,null,true));
            TextBlock text=T("Выберите ранее сохранённую копию. В этой сборке файл не распаковывается и команды на ГУ не выполняются.",18,Paint.Muted,false);Inset(text,0,16,0,24);panel.Children.Add(text);
            Button pick=Btn("Выбрать резервную копию",new Action(delegate{
                OpenFileDialog dialog=new OpenFileDialog{Title="Выбор резервной копии · демо",Filter="Резервные копии (*.zip;*.json)|*.zip;*.json|Все файлы (*.*)|*.*",CheckFileExists=true};
                // A chosen file is only logged and a toast shown; the overlay closes only when a
                // file is picked.
                if(dialog.ShowDialog(OwnerWindow)==true){overlay.Visibility=Visibility.Collapsed;Add("Система","Выбрана резервная копия",Path.GetFileName(dialog.FileName)+" · восстановление не выполнялось",Status.Success);Toast("Копия выбрана. Данные автомобиля не изменены.");}
            }),true);panel.Children.Add(pick);
            Button close=Btn("Закрыть",new Action(delegate{overlay.Visibility=Visibility.Collapsed;}),false);Inset(close,0,12,0,0);panel.Children.Add(close);
            ShowOverlay(panel);
        }
        private void Guide(){
            if(liveMode){RequestLiveAction("guide");return;}
            ShowInfo("Инструкция","Локальная демонстрация нового интерфейса RALVANO. Данные автомобиля, активация, скачивание и установка имитируются. ADB, сервер и рабочий релиз не используются.\n\nНажмите «Начать установку» для полного цикла либо выберите отдельную операцию. Во время процесса пробел приостанавливает и продолжает демонстрацию. F6 показывает кадр загрузки для сравнения с макетом.\n\nРезервная копия необязательна. «Свернуть» скрывает отдельные операции, настройки сохраняются. В «Логи» есть поиск, фильтр и сохранение .log.\n\nДля реальной установки сначала необходимы подготовленная прошивка SWX102, стабильное питание, положение P, ADB и лицензия. Эта демонстрация никаких действий подготовки или разблокировки не выполняет.");
        }
        private void ShowInfo(string title,string text){
            // Overlay content goes into the "overlay" part, so each new dialog drops the previous
            // dialog's scalers.
            Rebuild("overlay");StackPanel panel=new StackPanel();panel.Children.Add(T(title,26,null,true));
            TextBlock body=T(text,18,Paint.Muted,false);Inset(body,0,18,0,24);panel.Children.Add(body);
            panel.Children.Add(Btn("Понятно",new Action(delegate{overlay.Visibility=Visibility.Collapsed;}),false));
            ShowOverlay(panel);
        }
        private void ShowOverlay(UIElement content){
            overlay.Children.Clear();
            ScrollViewer scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            Border card=Panel(scroll,28);
            // The card is at most 640 scaled pixels wide, but at least 400 or the view width minus
            // 80. At width 1000 and scale 0.8 that is min(512, 920) = 512.
            card.Width=Math.Min(640*scale,Math.Max(400,ActualWidth-80));
            // The height is capped at the view height minus 80, but never below 350. Taller
            // content scrolls inside the viewer.
            card.MaxHeight=Math.Max(350,ActualHeight-80);
            card.HorizontalAlignment=HorizontalAlignment.Center;
            card.VerticalAlignment=VerticalAlignment.Center;
            // The card's padding scaler is created after the caller's Rebuild, so it still belongs
            // to the overlay part. target is cleared only after the card exists.
            overlay.Children.Add(card);target=null;
            overlay.Visibility=Visibility.Visible;
            card.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(140)));
        }
        private void Toast(string text){
            // Each toast takes a new version number. The 3 s timer of an earlier toast sees a
            // newer number and leaves the current toast visible.
            int version=++toastVersion;
            toast.Text=text;toastShell.Visibility=Visibility.Visible;
            toastShell.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(130)));
            DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(3)};
            timer.Tick+=delegate{timer.Stop();if(version==toastVersion)toastShell.Visibility=Visibility.Collapsed;};
            timer.Start();
        }

        /// <summary>
        /// Self-test assertion: a false condition throws with the message, which stops the test
        /// run.
        /// </summary>
        private void Check(bool condition,string message){if(!condition)throw new Exception(message);}

        public void CheckBounds(){
            UpdateLayout();
            foreach(FrameworkElement e in keyElements.Concat(new FrameworkElement[]{vehiclePanel,progressPanel,journalPanel})){
                Point p=e.TranslatePoint(new Point(),this);
                // Each checked element, plus the three main panels, must lie within the view's
                // bounds with half a pixel of tolerance.
                Check(p.X>=-.5&&p.Y>=-.5&&p.X+e.ActualWidth<=ActualWidth+.5&&p.Y+e.ActualHeight<=ActualHeight+.5,"Content outside window: "+e.GetType().Name);
            }
            Point stagePosition=stages.TranslatePoint(new Point(),this),buttonPosition=mainButton.TranslatePoint(new Point(),this);
            // The stages must start at or below the bottom of the main button and differ from its
            // width by less than 2 pixels.
            Check(stagePosition.Y>=buttonPosition.Y+mainButton.ActualHeight-.5,"Stages are not below installation action");Check(Math.Abs(stages.ActualWidth-mainButton.ActualWidth)<2,"Stage and action widths differ");
        }
        public void Capture(string name){
            // Renders at 96 DPI with at least 1×1 pixels and writes a PNG next to the executable.
            UpdateLayout();RenderTargetBitmap bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Round(ActualWidth)),Math.Max(1,(int)Math.Round(ActualHeight)),96,96,PixelFormats.Pbgra32);
            bitmap.Render(this);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using(FileStream file=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,name)))encoder.Save(file);
        }
        public void SelfTest(){
            StopClock();SetLicenseVisual(false,false);Check(vinBadge.State==Status.Error,"Inactive VIN cross");SetLicenseVisual(false,true);Check(vinBadge.State==Status.Active,"Pending VIN spinner");
            // Two manual requests must count as one. Three seconds of simulation then pass both
            // licence thresholds, 0.6 s and 2.5 s.
            RequestActivation();RequestActivation();Check(requests==1,"Duplicate manual request");Advance(3);
            Check(licenseActive && requests==1,"Activation simulation");
            RefreshLicense();RefreshLicense();Check(requests==1,"Duplicate requests");
            Check(phase==Phase.Ready && gauge.Success && percentText.Visibility==Visibility.Collapsed,"Activation checkmark");
            backup.IsChecked=false;StartInstallation(-1);
            double previous=0;
            // Steps in 0.1 s increments with a limit of 1000 iterations, and fails if overall
            // progress ever drops by more than 0.001.
            for(int i=0;i<1000 && running;i++){Advance(.1);Check(overallValue>=previous-.001,"Overall progress decreased");previous=overallValue;}
            Check(phase==Phase.Complete && overallValue==100 && installed==7,"Full cycle incomplete");
            Check(events.All(x=>x.State!=Status.Active),"Unfinished log entry");
            Check(!events.Any(x=>x.Title.Contains("резервной копии")),"Backup forced while off");
            Check(gauge.Success && percentText.Visibility==Visibility.Collapsed,"Completion checkmark");
            backup.IsChecked=true;StartInstallation(-1);for(int i=0;i<1000&&running;i++)Advance(.1);
            Check(events.Any(x=>x.Title.Contains("резервной копии")&&x.State==Status.Success),"Optional backup missing");
            backup.IsChecked=false;StartInstallation(5);for(int i=0;i<400&&running;i++)Advance(.1);
            Check(installed==1 && events.Count(x=>x.Category=="Установка"&&x.State==Status.Success)==1,"Single operation installed additional modules");
            // After 0.3 s of a new install, pausing must freeze both overall progress and motion
            // across another 2 s of Advance.
            StartInstallation(-1);Advance(.3);Pause();double frozen=overallValue,frozenMotion=motion;Advance(2);
            Check(Math.Abs(overallValue-frozen)<.001&&Math.Abs(motion-frozenMotion)<.001,"Pause changed progress");Pause();
            // The collapse check compares the panel's actual height with 100 scaled pixels after
            // the layout has had two pump calls.
            running=false;SetPreview();ToggleOperations();StudioWindow.Pump();StudioWindow.Pump();
            Check(collapsed && operationPanel.ActualHeight<100*scale,"Collapse failed");
            ToggleOperations();StudioWindow.Pump();StudioWindow.Pump();Check(!collapsed&&backup.IsChecked==false,"Expansion changed options");
            logFilter.SelectedItem="Загрузка";Check(Filtered().All(x=>x.Category=="Загрузка"),"Category filter");
            logSearch.Text="__none__";Check(!Filtered().Any(),"Search");logSearch.Text="";logFilter.SelectedIndex=0;
            Navigate("Логи");Check(logsPage.Visibility==Visibility.Visible&&home.Visibility==Visibility.Collapsed,"Logs navigation");Navigate("Установка");Check(home.Visibility==Visibility.Visible,"Home navigation");
            if(OwnerWindow is StudioWindow) ((StudioWindow)OwnerWindow).TestBounds();
            SetPreview();UpdateLayout();
            Capture("Graphite-Blue-native-preview.png");
            // A second demo view without an owner is laid out at exactly 1486×1058. ApplyScale
            // then yields a scale of 1, giving the reference-size screenshot; disposing it stops
            // its clock.
            using(StudioView reference=new StudioView(null)){
                reference.Width=1486;reference.Height=1058;reference.SetPreview();
                reference.ApplyScale(1486,1058);
                reference.Measure(new Size(1486,1058));
                reference.Arrange(new Rect(0,0,1486,1058));
                reference.UpdateLayout();reference.CheckBounds();reference.overallLine.Snap();reference.fileLine.Snap();reference.gauge.Time=0;reference.gauge.InvalidateVisual();
                reference.Capture("Graphite-Blue-reference-preview.png");
            }
            // The result file is written only if every check above passed, since any failed Check
            // throws first.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Graphite-Blue-selftest.txt"),"PASSED\nActivation; no duplicate requests; success checkmarks; full cycle; monotonic overall progress; backup off/on; selected module isolation; pause; collapse/expand; filters; search; navigation; native minimum/maximized bounds; taskbar boundary; source-size render 1486x1058.\n");
        }

        /// <summary>
        /// Without a subscriber the action is dropped, so live buttons do nothing until
        /// LiveFrontend is attached.
        /// </summary>
        private void RequestLiveAction(string action){if(ActionRequested!=null)ActionRequested(action);}
        private string ActionForLabel(string label){
            // This camera label is not in LabelActions and is special-cased before the lookup.
            if(label=="Камера без 360°")return "camera-type7";
            string action;return LabelActions.TryGetValue(label,out action)?action:label;
        }
        /// <summary>
        /// Files a button under its action, creating the list on first use. Several buttons can
        /// share one action.
        /// </summary>
        private void RegisterLiveButton(Button b,string label){
            string action=ActionForLabel(label);
            List<Button> buttons;
            if(!liveButtons.TryGetValue(action,out buttons)){buttons=new List<Button>();liveButtons[action]=buttons;}
            buttons.Add(b);
        }

        /// <summary>
        /// Builds a white alpha mask from a logo crop. Each pixel's brightest channel is mapped
        /// linearly from 50–230 onto alpha 0–255 and then multiplied by the pixel's own alpha.
        /// </summary>
        private static ImageSource ReleaseLetterMask(BitmapSource source){
            FormatConvertedBitmap pixels=new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);
            int stride=pixels.PixelWidth*4;byte[] data=new byte[stride*pixels.PixelHeight];
            pixels.CopyPixels(data,stride,0);
            for(int i=0;i<data.Length;i+=4){
                int colour=Math.Max(data[i],Math.Max(data[i+1],data[i+2]));
                // Integer arithmetic: a channel of 140 gives 90×255/180 = 127. Channels of 50 or
                // less give 0, and 230 or more clamp to 255.
                int alpha=Math.Max(0,Math.Min(255,(colour-50)*255/180));
                alpha=alpha*data[i+3]/255;
                // The colour channels are overwritten with white, since only alpha matters to an
                // opacity mask.
                data[i]=data[i+1]=data[i+2]=255;data[i+3]=(byte)alpha;
            }
            BitmapSource mask=BitmapSource.Create(pixels.PixelWidth,pixels.PixelHeight,96,96,PixelFormats.Bgra32,null,data,stride);
            mask.Freeze();return mask;
        }
        private FrameworkElement ReleaseLetters(BitmapSource source,Brush color){
            // The mask lets the rectangle's gradient fill show only where the letters were bright,
            // keeping the crop's aspect ratio centred.
            ImageBrush mask=new ImageBrush(ReleaseLetterMask(source)){Stretch=Stretch.Uniform,AlignmentX=AlignmentX.Center,AlignmentY=AlignmentY.Center,TileMode=TileMode.None};
            Rectangle r=new Rectangle{Fill=color,OpacityMask=mask};RenderOptions.SetBitmapScalingMode(r,BitmapScalingMode.HighQuality);
            return r;
        }
        private FrameworkElement BuildReleaseWordmark(){
            BitmapImage image=new BitmapImage();
            using(FileStream stream=File.OpenRead(Path.Combine(liveRoot,"logo.png"))){
                image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();
            }
            Grid wordmark=new Grid();
            // The two star columns carry the two letter crops in fixed proportions, separated by a
            // 7-pixel gap.
            Col(wordmark,2.363636364,true);Col(wordmark,7);Col(wordmark,3.751131222,true);
            wordmark.Children.Add(ReleaseLetters(new CroppedBitmap(image,new Int32Rect(198,302,858,363)),Paint.Gradient("#F7FAFD","#CFD9E4",90)));
            Put(wordmark,ReleaseLetters(new CroppedBitmap(image,new Int32Rect(214,725,829,221)),Paint.Gradient("#3678CA","#1B4994",90)),0,2);
            Border frame=new Border{Child=wordmark,CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(1),BorderBrush=Paint.Brush("#82929E"),Background=Paint.Gradient("#1A242B","#10191E",90)};
            Sc(delegate(double s){frame.Padding=new Thickness(10*s,7*s,10*s,7*s);});
            return frame;
        }
        private void BuildWindowsHeader(){
            Grid h=new Grid{Background=Paint.Gradient("#1A232A","#151E24",90)};
            Col(h,1,true);Col(h,160,false);Col(h,24,false);
            // Caption button columns are a fixed 46 pixels and are not scaled, unlike the rest of
            // the header.
            for(int i=0;i<3;i++)h.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});
            FrameworkElement logo=BuildReleaseWordmark();
            logo.HorizontalAlignment=HorizontalAlignment.Left;
            Sc(delegate(double s){logo.Width=282*s;logo.Height=62*s;});Inset(logo,46,0,0,0);h.Children.Add(logo);
            Button guide=Btn("Инструкция",new Action(Guide),false);Sc(delegate(double s){guide.Height=44*s;});
            ButtonContent(guide,"book_open","Инструкция",16,false);Put(h,guide,0,1);
            for(int i=0;i<3;i++){
                int action=i;string label=i==0?"Свернуть":i==1?"Развернуть":"Закрыть";
                // The tag selects CaptionTemplate's red hover for close and the plain hover for
                // the other two buttons.
                Button b=new Button{Width=46,Height=32,Padding=new Thickness(0),Margin=new Thickness(0),BorderThickness=new Thickness(0),Background=Brushes.Transparent,Foreground=Paint.Brush("#D3D7DB"),Template=CaptionTemplate,VerticalAlignment=VerticalAlignment.Top,ToolTip=label,Tag=i==2?"close":"caption"};
                AutomationProperties.SetName(b,label);
                TextBlock glyph=new TextBlock{Text=i==0?"\uE921":i==1?"\uE922":"\uE8BB",FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=10,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};
                b.Content=glyph;
                // The click is marked handled so it stops bubbling, then performs minimise,
                // maximise toggle or close, as in the demo header.
                b.Click+=delegate(object s,RoutedEventArgs e){e.Handled=true;if(OwnerWindow==null)return;
                    if(action==0)OwnerWindow.WindowState=WindowState.Minimized;
                    else if(action==1)OwnerWindow.WindowState=OwnerWindow.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
                    else OwnerWindow.Close();
                };
                // The maximise button follows the window state, swapping its glyph, tooltip and
                // automation name when the window is maximised or restored.
                if(i==1&&OwnerWindow!=null)OwnerWindow.StateChanged+=delegate{bool max=OwnerWindow.WindowState==WindowState.Maximized;glyph.Text=max?"\uE923":"\uE922";b.ToolTip=max?"Восстановить размер":"Развернуть";AutomationProperties.SetName(b,max?"Восстановить размер":"Развернуть");};
                Put(h,b,0,i+3);
            }
            // Same drag and double-click behaviour as the demo header.
            h.MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){
                if(OwnerWindow==null)return;
                if(e.ClickCount==2){OwnerWindow.WindowState=OwnerWindow.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;return;}
                if(e.ChangedButton==MouseButton.Left){try{OwnerWindow.DragMove();}catch(InvalidOperationException){}}
            };
            root.Children.Add(new Border{Child=h,BorderBrush=Paint.Line,BorderThickness=new Thickness(0,0,0,1)});
        }
        internal void Vehicle(string vin,string model,string info,bool connected){
            // The vehicle panel's text blocks are found by their initial demo text, then tagged,
            // so later updates still find them after the text has changed. Their new font sizes are
            // scalers that run after the ones made with the panel, so a resize keeps them.
            foreach(TextBlock t in Children<TextBlock>(vehiclePanel).ToList()){
                if(t.Text.StartsWith("VIN:"))t.Text="VIN: "+(string.IsNullOrEmpty(vin)?"—":vin);
                else if(t.Text.StartsWith("Toyota ")||(t.Tag as string)=="vehicle-model"){t.Tag="vehicle-model";t.Text=string.IsNullOrEmpty(model)?"Автомобиль не определён":model;Rebuild("vehicle-model");Sc(delegate(double s){t.FontSize=(string.IsNullOrEmpty(model)?18:23)*s;});target=null;t.TextWrapping=TextWrapping.NoWrap;t.TextTrimming=TextTrimming.CharacterEllipsis;}
                else if(t.Text=="Определён по ADB"||(t.Tag as string)=="vehicle-info"){t.Tag="vehicle-info";t.Text=connected?"Определён по ADB":"Подключите ГУ по USB";}
                else if(t.Text=="Подключен"||(t.Tag as string)=="vehicle-connected"){t.Tag="vehicle-connected";t.Text=connected?"Подключен":"Нет подключения";t.TextWrapping=TextWrapping.NoWrap;t.TextTrimming=TextTrimming.CharacterEllipsis;Rebuild("vehicle-connected");Sc(delegate(double s){t.FontSize=16*s;});target=null;}
            }
            // The connection dot is green when connected and muted otherwise.
            foreach(Ellipse e in Children<Ellipse>(vehiclePanel))e.Fill=connected?Paint.Green:Paint.Muted;
            vehiclePanel.ToolTip=info;
        }
        /// <summary>
        /// Assigning only when the value differs keeps repeated syncs from resetting the checkbox.
        /// </summary>
        internal void SyncBackup(bool value){if(backup.IsChecked!=value)backup.IsChecked=value;}
        internal void RelayReport(){RequestLiveAction("send-report");}
        internal void ErrorReport(Panel panel,EventItem item){
            // Only a live error row titled «Операция остановлена» gets the send-error button.
            // LiveFrontend.Consume creates exactly that title when an operation completes without
            // success.
            if(liveMode&&item.State==Status.Error&&item.Title=="Операция остановлена"){
                Button report=Btn("Отправить ошибку",delegate{RequestLiveAction("send-error");},false);
                report.ToolTip="Отправить причину остановки и подробную диагностику администратору";
                Inset(report,0,8,0,0);panel.Children.Add(report);
            }
        }
        /// <summary>
        /// Walks the visual tree depth-first, yielding the parent itself first when it matches.
        /// Only elements already in the visual tree are found.
        /// </summary>
        internal IEnumerable<T> Children<T>(DependencyObject parent) where T:DependencyObject{
            if(parent is T)yield return (T)parent;
            int count=VisualTreeHelper.GetChildrenCount(parent);
            for(int i=0;i<count;i++)foreach(T child in Children<T>(VisualTreeHelper.GetChild(parent,i)))yield return child;
        }
        private void ShowLiveService(){
            overlay.Visibility=Visibility.Collapsed;MarkNavigation("Сервис");
            home.Visibility=logsPage.Visibility=Visibility.Collapsed;
            if(auxiliaryPage!=null)workspace.Children.Remove(auxiliaryPage);
            // Tiles from an earlier visit are removed from every action list, so EnableLive no
            // longer touches detached buttons.
            foreach(List<Button> buttons in liveButtons.Values)buttons.RemoveAll(b=>b.Tag as string=="service-tile");
            Rebuild("page");auxiliaryPage=new Grid();Row(auxiliaryPage,76);Row(auxiliaryPage);
            StackPanel title=new StackPanel();
            title.Children.Add(T("Сервис",28,null,true));
            title.Children.Add(T("Резервные копии, проверка и обслуживание ГУ",15,Paint.Muted,false));
            auxiliaryPage.Children.Add(title);
            ScrollViewer scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            Put(auxiliaryPage,scroll,1,0);
            StackPanel content=new StackPanel();scroll.Content=content;
            workspace.Children.Add(auxiliaryPage);
            string[] categories={"Резервная копия и восстановление","Проверка и компоненты","Подготовка и обслуживание","Завершение"};
            string[] labels={"Создать резервную копию","Восстановить из резервной копии","Проверить установку","Установить ZX Store","Исправить базу сценариев","Инженерное меню","Удалить частичную русификацию","Обновление программы","Завершить и перезагрузить"};
            string[] subs={"Сохранить текущее состояние перед изменениями","Выбрать ранее созданную копию этого автомобиля","Проверить компоненты установленного комплекта","Установить магазин приложений на подключённую ГУ","Проверить зашифрованную базу и устранить подтверждённый сбой","Открыть инженерные настройки на экране автомобиля","Два этапа подготовки с заводскими сбросами","Проверить доступность новой версии RALVANO","Повторно проверить результат, сохранить журнал и закрыть ADB"};
            string[] icons={"database","arrow_counterclockwise","checkmark","apps","database","settings","toolbox","arrow_clockwise","developer_board"};
            string[] actions={"backup","restore","verify","install-store","scene-db-repair","engineering","partial-cleanup","update","finish-installation"};int item=0;
            for(int c=0;c<categories.Length;c++){
                TextBlock category=T(categories[c],16,Paint.Muted,true);Inset(category,0,c==0?0:18,0,10);content.Children.Add(category);
                // The nine tiles split by category as 2, 3, 3 and 1, consumed in order through the
                // shared item counter. The label, sub-text, icon and action arrays must stay
                // aligned with these counts.
                int count=c==1||c==2?3:c==3?1:2;
                for(int i=0;i<count;i++){
                    string action=actions[item];
                    Button b=Btn(labels[item],delegate{RequestLiveAction(action);},false);
                    // Btn already filed the tile under its label's mapped action. This also files
                    // it under the tile's own action, and the Contains check avoids a duplicate
                    // when the two are the same.
                    b.Tag="service-tile";if(!liveButtons.ContainsKey(action))liveButtons[action]=new List<Button>();if(!liveButtons[action].Contains(b))liveButtons[action].Add(b);
                    b.HorizontalContentAlignment=HorizontalAlignment.Stretch;Inset(b,0,0,8,8);
                    Grid grid=new Grid();Col(grid,46,false);Col(grid,1,true);Col(grid,22,false);
                    // Falls back to the "toolbox" icon when the icon library has no path for the
                    // name. The partial-cleanup tile is drawn in a warning colour.
                    grid.Children.Add(Icon(IconData.Paths.ContainsKey(icons[item])?icons[item]:"toolbox",25,action=="partial-cleanup"?Paint.Brush("#E87882"):Paint.Blue));
                    StackPanel labelPanel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
                    labelPanel.Children.Add(T(labels[item],18,null,true));TextBlock sub=T(subs[item],14,Paint.Muted,false);Inset(sub,0,3,0,0);labelPanel.Children.Add(sub);
                    Put(grid,labelPanel,0,1);Put(grid,Icon("chevron_right",16,Paint.Muted),0,2);
                    b.Content=grid;if(action=="partial-cleanup"){b.BorderBrush=Paint.Brush("#75434A");b.Background=Paint.Gradient("#302329","#251E24",90);}
                    Sc(delegate(double s){b.MinHeight=72*s;b.Padding=new Thickness(17*s,11*s,15*s,11*s);});
                    content.Children.Add(b);item++;
                }
            }
            target=null;
        }
        private void InstallLiveStyles(){
            // Replaces the ComboBox template in live mode only, drawing the selection box and the
            // drop-down list in the dark palette.
            Resources[typeof(ComboBox)]=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ComboBox}'><Setter Property='Foreground' Value='#F2F4F6'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ComboBox}'><Grid><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='#17232B' BorderBrush='#34414D' BorderThickness='1' CornerRadius='7'><ContentPresenter Margin='12,4' VerticalAlignment='Center'/></Border></ControlTemplate></ToggleButton.Template><TextBlock Text='{Binding SelectionBoxItem,RelativeSource={RelativeSource AncestorType=ComboBox}}' Foreground='#F2F4F6'/></ToggleButton><Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'><Border Background='#17232B' BorderBrush='#327FFF' BorderThickness='1' MinWidth='210' Padding='4'><ScrollViewer MaxHeight='350'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate></Setter.Value></Setter><Setter Property='ItemContainerStyle'><Setter.Value><Style TargetType='ComboBoxItem'><Setter Property='Foreground' Value='#F2F4F6'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'><Border x:Name='item' Background='#17232B'><ContentPresenter Margin='12,7'/></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='item' Property='Background' Value='#15396A'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter></Style>");
        }
        /// <summary>
        /// Live adapter: the host feeds it state snapshots through Sync and JSON progress lines
        /// through Consume. As a nested class it writes the view's private fields directly and
        /// receives the view's actions.
        /// </summary>
        public sealed class LiveFrontend : IDisposable {
            private readonly StudioView view;private readonly Window owner;
            private readonly JavaScriptSerializer json=new JavaScriptSerializer();
            private readonly Stopwatch clock=Stopwatch.StartNew();
            /// <summary>
            /// Journal rows by task key, so repeated lines for the same task update one row in
            /// place instead of appending.
            /// </summary>
            private readonly Dictionary<string,EventItem> rows=new Dictionary<string,EventItem>();
            /// <summary>
            /// Busy state and action from the previous Sync, used to detect when an operation
            /// starts or ends.
            /// </summary>
            private bool wasBusy;
            private bool journalDirty;
            private string lastAction="",lastVin="";
            /// <summary>
            /// overall is the displayed percentage. downloadTotal and downloadDone are set
            /// package-wide in bytes. sampleTime, sampleBytes and speed drive the smoothed download
            /// rate.
            /// </summary>
            private double overall,downloadTotal,downloadDone,sampleTime,sampleBytes,speed;
            /// <summary>
            /// sampleTask is the download the speed samples belong to. displayTotal, when not
            /// empty, replaces the computed byte totals.
            /// </summary>
            private string sampleTask="",displayTotal="";
            /// <summary>
            /// Counter for lines without a task id, so each such line gets its own row.
            /// </summary>
            private int anonymous;
            public FrameworkElement Content{get{return view;}}
            public event Action<string> ActionRequested;
            public LiveFrontend(Window window,string root){
                owner=window;
                // The inner view's actions are forwarded to this class's subscribers.
                new LiveChrome(window,false);view=new StudioView(window,root);view.ActionRequested+=delegate(string a){if(ActionRequested!=null)ActionRequested(a);};
                // Closing the window disposes the view, which stops its frame clock.
                owner.Closed+=delegate{Dispose();};
            }
            public void SetEnabled(string action,bool enabled,string hint){view.EnableLive(action,enabled,hint);}
            public void SetBackup(bool value){view.SyncBackup(value);}
            public void SetResumeAvailable(bool value,string hint){
                view.resumeAvailable=value;
                // While an operation runs, the caption keeps its running text; Sync rewrites it on
                // the next call either way.
                if(!view.running)view.mainCaption.Text=value?"Продолжить установку":"Начать установку";
                AutomationProperties.SetName(view.mainButton,value?"Продолжить установку":"Начать установку");
                if(value)view.mainButton.ToolTip=hint;
            }
            public void SetVersion(string version){
                view.versionLabel.Text="RALVANO "+version+" · КАНДИДАТ";
                view.versionLabel.ToolTip="Graphite · база релиза "+version+" · локальный кандидат";
            }
            public void SetReleaseVersion(string version){view.versionLabel.Text="RALVANO "+version+" · РЕЛИЗ";view.versionLabel.ToolTip="Рабочий установщик RALVANO "+version;}
            /// <summary>
            /// The setter upper-cases with the invariant culture, treats null as empty and only
            /// assigns on change, so no needless text-change events are raised.
            /// </summary>
            public string Vin{get{return view.vinBox.Text;}set{string v=(value??"").ToUpperInvariant();if(view.vinBox.Text!=v)view.vinBox.Text=v;}}
            private void FitVin(){
                double size=23*view.Unit,width=view.vinBox.ActualWidth-view.vinBox.Padding.Left-view.vinBox.Padding.Right-4;
                if(width>0&&view.vinBox.Text.Length>0){
                    FormattedText vin=new FormattedText(view.vinBox.Text,CultureInfo.GetCultureInfo("ru-RU"),FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,Paint.Ink,1);
                    // Shrinks the font so the VIN fits the box's inner width, with a floor of 12
                    // scaled pixels. At scale 1 with 200 pixels free and text measuring 250, the
                    // size becomes 23 × 0.8 = 18.4.
                    view.vinBox.FontSize=Math.Max(12*view.Unit,size*Math.Min(1,width/Math.Max(1,vin.WidthIncludingTrailingWhitespace)));
                }
            }
            public void Notify(string text){view.Toast(text);}
            public void Dispose(){view.Dispose();}
            /// <summary>
            /// A missing or null key reads as false, empty or the fallback. Numbers go through
            /// their invariant text form, so unparsable values fall back as well.
            /// </summary>
            private static bool Flag(IDictionary s,string key){return s.Contains(key)&&s[key]!=null&&Convert.ToBoolean(s[key],CultureInfo.InvariantCulture);}
            private static string Str(IDictionary s,string key){return s.Contains(key)&&s[key]!=null?Convert.ToString(s[key],CultureInfo.InvariantCulture):"";}
            private static double Num(IDictionary s,string key,double fallback=0){double n;return double.TryParse(Str(s,key),NumberStyles.Float,CultureInfo.InvariantCulture,out n)?n:fallback;}
            /// <summary>
            /// Uses decimal units with Russian formatting: 1 536 000 becomes "1,5 МБ" and 2 500 000
            /// 000 becomes "2,50 ГБ".
            /// </summary>
            private static string Bytes(double n){
                CultureInfo ru=CultureInfo.GetCultureInfo("ru-RU");
                if(n>=1000000000)return (n/1000000000).ToString("0.00",ru)+" ГБ";
                if(n>=1000000)return (n/1000000).ToString("0.0",ru)+" МБ";
                if(n>=1000)return (n/1000).ToString("0.0",ru)+" КБ";
                return n.ToString("0",ru)+" Б";
            }
            /// <summary>
            /// Rounds up, shows at least 1 second, and drops zero minor units. 463 gives "≈ 7 мин
            /// 43 сек" and 3600 gives "≈ 1 ч". NaN, infinite or negative input reads «Уточняется».
            /// </summary>
            public static string Duration(double seconds){
                if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0)return "Уточняется";
                long total=(long)Math.Ceiling(seconds);
                if(total<60)return "≈ "+Math.Max(1,total)+" сек";
                if(total<3600)return "≈ "+(total/60)+" мин"+((total%60)>0?" "+(total%60)+" сек":"");
                return "≈ "+(total/3600)+" ч"+((total%3600)/60>0?" "+((total%3600)/60)+" мин":"");
            }
            /// <summary>
            /// Clears the counters, rows and journal for a new operation and puts the view into
            /// Prepare with placeholder texts.
            /// </summary>
            private void Reset(){
                displayTotal="";overall=downloadTotal=downloadDone=speed=0;sampleTask="";sampleTime=clock.Elapsed.TotalSeconds;sampleBytes=0;
                rows.Clear();view.events.Clear();journalDirty=true;view.phase=Phase.Prepare;
                view.fileText.Text="Подготовка";view.fileSize.Text="—";view.filePercent.Text="0%";view.fileLine.Value=0;view.timeText.Text="Уточняется";view.totalText.Text="Получаем каталог…";
            }
            /// <summary>
            /// Creates the row on the first use of a key and then overwrites all its fields, so the
            /// latest line for a task decides its text and state.
            /// </summary>
            private void Row(string key,string title,string detail,string category,Status status){
                EventItem item;
                if(!rows.TryGetValue(key,out item)){item=new EventItem();rows[key]=item;view.events.Add(item);}
                item.Title=title;item.Detail=detail;item.Category=category;item.State=status;
                // When trimming to 600 events, any key still pointing at a removed row is dropped
                // too, so later lines for that task create a fresh row.
                while(view.events.Count>600){EventItem removed=view.events[0];view.events.RemoveAt(0);foreach(string id in rows.Where(p=>ReferenceEquals(p.Value,removed)).Select(p=>p.Key).ToArray())rows.Remove(id);}
                journalDirty=true;
            }
            /// <summary>
            /// Sets every active row, in any category, to the given final state.
            /// </summary>
            private void FinishActive(Status state){foreach(EventItem item in view.events.Where(x=>x.State==Status.Active))item.State=state;journalDirty=true;}
            /// <summary>
            /// The journal is rebuilt only when rows changed, once per Sync call rather than once
            /// per consumed line.
            /// </summary>
            private void FlushJournal(){if(journalDirty){journalDirty=false;view.RefreshEvents();}}
            private void PaintProgress(){
                view.overallLine.Value=overall;view.overallText.Text=overall.ToString("0")+"%";view.percentText.Text=overall.ToString("0")+"%";view.overallValue=overall;
                // A display total from the backend takes precedence. Otherwise, once a package
                // size is known, the text shows bytes done (capped at the total) over the total.
                if(displayTotal!="")view.totalText.Text=displayTotal;
                else if(downloadTotal>0)view.totalText.Text=Bytes(Math.Min(downloadDone,downloadTotal))+" из "+Bytes(downloadTotal);
            }
            public void Sync(IDictionary state){
                bool busy=Flag(state,"busy"),activated=Flag(state,"activated"),ready=Flag(state,"ready");
                string action=Str(state,"action");
                // A new operation resets the screen when busy starts, or when a different action
                // becomes busy without an idle state in between.
                if(busy&&(!wasBusy||action!=lastAction))Reset();
                view.running=busy;view.licenseActive=activated;view.preview=false;view.paused=false;
                if(!busy&&wasBusy){
                    // Success forces 100%. Failure turns every still-active row red before the
                    // final phase texts are set.
                    bool success=Flag(state,"success");if(success)overall=100;else FinishActive(Status.Error);
                    view.phase=success?Phase.Complete:Phase.Error;
                    view.phaseText.Text=success?"Готово. Установка завершена":"Требуется внимание";
                    if(action=="update-download")view.phaseText.Text=success?"Обновление готово к перезапуску":"Обновление не установлено";
                    if(action=="activate")view.phaseText.Text=success?"Готовы к установке":"Доступ не разрешён";
                    if(action=="request-activation")view.phaseText.Text=success?"Заявка отправлена":"Запрос не отправлен";
                    if(action=="oem")view.phaseText.Text=success?"OEM: команды выполнены":"OEM: требуется внимание";
                    view.phaseHint.Text=Str(state,"status");view.timeText.Text=view.speedText.Text="—";
                }else if((busy&&(action=="activate"||action=="request-activation"))){
                    // While activation or an activation request is running, the phase text names
                    // that step and the hint shows the backend status.
                    view.phaseText.Text=action=="activate"?"Проверка лицензии":"Запрос активации";view.phaseHint.Text=Str(state,"status");
                }else if(!busy&&(view.phase==Phase.Waiting||view.phase==Phase.Ready)){
                    // When idle and not showing a finished result, the phase follows the licence:
                    // Ready when activated, otherwise Waiting, with text for activation or for
                    // connecting the car.
                    view.phase=activated?Phase.Ready:Phase.Waiting;view.phaseText.Text=activated?"Готовы к установке":ready?"Активируйте VIN":"Подключите автомобиль";
                    view.phaseHint.Text=Str(state,"connection");
                }
                view.SetLicenseVisual(activated,busy&&(action=="activate"||action=="request-activation"));
                view.mainCaption.Text=busy?"Операция выполняется…":view.resumeAvailable?"Продолжить установку":"Начать установку";
                view.backup.IsEnabled=!busy;view.vinBox.IsReadOnly=busy;
                // The VIN box is written only when the backend value changes, so a VIN typed while
                // idle is not overwritten by repeated syncs of the same value.
                string vin=Str(state,"vin");if(vin!=lastVin){Vin=vin;lastVin=vin;}FitVin();
                view.Vehicle(Str(state,"detectedVin"),Str(state,"model"),Str(state,"connection"),Flag(state,"connected"));
                // The percentage is hidden in Ready and Complete, matching the demo's UpdateState.
                view.percentText.Visibility=view.phase==Phase.Ready||view.phase==Phase.Complete?Visibility.Collapsed:Visibility.Visible;
                wasBusy=busy;lastAction=action;
                PaintProgress();FlushJournal();view.RenderMotion();
            }
            public void Consume(string line){
                // Lines that do not deserialize to a JSON object are ignored. Invalid JSON throws
                // from the serializer.
                IDictionary data=json.DeserializeObject(line) as IDictionary;if(data==null)return;
                string message=Str(data,"message"),phase=Str(data,"phase"),eventName=Str(data,"event"),task=Str(data,"task_id");
                bool download=data.Contains("download_progress"),complete=Flag(data,"complete"),success=Flag(data,"success");
                // Any line carrying download progress counts as download phase, whatever phase it
                // names.
                if(download)phase="download";
                // Without a phase, the message prefix decides: a check prefix means verify, and
                // install or component prefixes mean install.
                if(phase==""){if(message.StartsWith("Проверка"))phase="verify";else if(message.StartsWith("Установка")||message.StartsWith("Компонент:"))phase="install";}
                if(phase=="download"){view.phase=Phase.Download;view.phaseText.Text="Загрузка файлов";}
                else if(phase=="verify"){view.phase=Phase.Verify;view.phaseText.Text="Проверка совместимости и SHA-256";}
                else if(phase=="install"){view.phase=Phase.Install;view.phaseText.Text="Установка";}
                if(message!="")view.phaseHint.Text=message;
                // Progress values can only raise overall and are held at 99. Only display_overall,
                // a successful completion or Reset set it otherwise. A later progress of 3 after
                // 12 keeps 12.
                if(data.Contains("overall_progress"))overall=Math.Max(overall,Math.Min(99,Num(data,"overall_progress")));
                else if(data.Contains("progress")&&data["progress"]!=null)overall=Math.Max(overall,Math.Min(99,Num(data,"progress")));
                // The package byte counters are replaced together from each line that carries the
                // total.
                if(data.Contains("download_total_bytes")){downloadTotal=Num(data,"download_total_bytes");downloadDone=Num(data,"download_completed_bytes");}
                string file=Str(data,"download_file");
                if(file=="")file=Str(data,"file_name");
                if(file=="")file=Str(data,"apk_current");
                // With no explicit file field, the text after the first colon of certain messages
                // is used as the file name.
                if(file==""&&(message.StartsWith("Проверка совместимости:")||message.StartsWith("Проверено:")||message.StartsWith("Установка:")||message.StartsWith("Компонент:"))){int colon=message.IndexOf(':');file=colon>=0?message.Substring(colon+1).Trim():message;}
                if(file!="")view.fileText.Text=file;
                string category=phase=="download"?"Загрузка":phase=="verify"?"Проверка":phase=="install"?"Установка":"Система";
                // The error flag wins. Then task_complete gives success, task_start or
                // task_progress give active, and anything else is pending.
                Status status=Flag(data,"error")?Status.Error:(eventName=="task_complete"?Status.Success:(eventName=="task_start"||eventName=="task_progress"?Status.Active:Status.Pending));
                string detail="";string rowTitle=message;
                if(download){
                    double received=Num(data,"download_received"),total=Num(data,"download_total"),progress=Num(data,"download_progress");
                    view.fileLine.Value=progress;view.filePercent.Text=progress.ToString("0")+"%";view.fileSize.Text=Bytes(received)+" из "+Bytes(total);
                    // Download rows are keyed by the file hash when present, otherwise by file
                    // name, so all progress lines of one file update the same row.
                    if(task=="")task="download:"+(Str(data,"download_sha256")!=""?Str(data,"download_sha256"):file);
                    rowTitle="Загрузка: "+file;
                    detail=view.fileSize.Text+" · "+progress.ToString("0")+"%";
                    // For download lines the state comes only from cache_verified: a verified file
                    // is green, and anything else stays active even at 100%, which the self-test
                    // below expects.
                    bool cached=Flag(data,"cache_verified");status=cached?Status.Success:Status.Active;if(cached)detail+=" · SHA-256 проверен";
                    // Speed is sampled at most every 0.4 s and smoothed as 0.65 old plus 0.35 new.
                    // A drop of 4 000 000 bytes over 0.5 s is 8 MB/s, and blending with 10 MB/s
                    // gives 9,3 МБ/с. A new task restarts the sampling.
                    if(eventName=="task_progress"||(!cached&&Str(data,"download_sha256")!="")){
                        double now=clock.Elapsed.TotalSeconds;
                        if(task!=sampleTask){sampleTask=task;sampleTime=now;sampleBytes=received;speed=0;}
                        else if(now-sampleTime>=.4){double current=Math.Max(0,(received-sampleBytes)/(now-sampleTime));speed=speed==0?current:speed*.65+current*.35;sampleTime=now;sampleBytes=received;}
                    }
                }else if(data.Contains("file_progress")){
                    // A null file_progress means the device has not confirmed yet, so the bar
                    // resets and the percent shows an ellipsis.
                    if(data["file_progress"]==null){view.fileLine.Value=0;view.filePercent.Text="…";view.fileSize.Text="Ожидаем подтверждение устройства";}
                    else{
                        double progress=Num(data,"file_progress");view.fileLine.Value=progress;view.filePercent.Text=progress.ToString("0")+"%";view.fileSize.Text=progress>=100?"Проверено на устройстве":"Выполняется";
                    }
                }
                else if(data.Contains("apk_installed")){
                    // apk_total defaults to 1, and a total of zero shows a dash instead of
                    // dividing by zero.
                    double installed=Num(data,"apk_installed"),total=Num(data,"apk_total",1);view.fileSize.Text="Установлено "+installed+" из "+total;
                    view.fileLine.Value=total>0?installed/total*100:0;view.filePercent.Text=total>0?(installed/total*100).ToString("0")+"%":"—";
                }
                // Outside downloads, a completed task with a known file fills the per-file bar.
                if(!download&&eventName=="task_complete"&&file!=""){view.fileLine.Value=100;view.filePercent.Text="100%";view.fileSize.Text="Проверено";}
                // Stage tasks are titled with the module's display name, looked up in the same
                // order as the view's modules array.
                if(task.StartsWith("stage:")){string stage=task.Substring(6);string[] keys={"improvements","russian","locale","timezone","keyboard","assistant","camera"};int module=Array.IndexOf(keys,stage);if(module>=0)rowTitle=view.modules[module];}
                // Lines with neither a message nor a task add no row. Keyless messages get a
                // unique "event:" key so they never merge.
                if(message!=""||task!="")Row(task!=""?task:"event:"+(anonymous++),rowTitle,detail,category,status);
                // Display fields from the backend override the computed values; display_overall
                // may lower overall and is clamped to 0–100.
                if(data.Contains("display_overall"))overall=Math.Max(0,Math.Min(100,Num(data,"display_overall")));
                // A download line without display_total clears it, so the byte totals show again.
                if(data.Contains("display_total"))displayTotal=Str(data,"display_total");else if(phase=="download")displayTotal="";
                if(data.Contains("display_phase"))view.phaseText.Text=Str(data,"display_phase");
                if(data.Contains("display_stage"))view.fileText.Text=Str(data,"display_stage");
                if(data.Contains("display_stage_progress")){double progress=Num(data,"display_stage_progress");view.fileLine.Value=progress;view.filePercent.Text=progress.ToString("0")+"%";view.fileSize.Text=progress>=100?"Этап завершён":"Выполняется этап";}
                // Completion closes every active row, forces 100% on success, and writes one
                // result row keyed "operation-result"; its failure title triggers the send-error
                // button in ErrorReport.
                if(complete){FinishActive(success?Status.Success:Status.Error);if(success)overall=100;Row("operation-result",success?"Готово. Операция завершена":"Операция остановлена",success?"Все выбранные этапы завершены":message,"Система",success?Status.Success:Status.Error);}
                // The ETA is recomputed on every line, and a missing value shows «Уточняется».
                // Speed is shown only during download once a rate has been measured.
                view.timeText.Text=data.Contains("eta_seconds")&&data["eta_seconds"]!=null?Duration(Num(data,"eta_seconds")):"Уточняется";view.speedText.Text=phase=="download"&&speed>0?Bytes(speed)+"/с":"—";
                PaintProgress();journalDirty=true;
            }
            /// <summary>
            /// Checks the live wiring: the service tiles can be disabled, the finish button starts
            /// hidden and follows EnableLive, the VIN is upper-cased, no demo rows leak, and every
            /// expected action has buttons.
            /// </summary>
            public void SelfTest(){
                view.ShowLiveService();if(!view.liveButtons.ContainsKey("scene-db-repair"))throw new Exception("Scene repair button missing");SetEnabled("scene-db-repair",false,"Подключите ГУ");if(view.liveButtons["scene-db-repair"][0].IsEnabled)throw new Exception("Scene repair button remains enabled");
                if(!view.liveButtons.ContainsKey("finish-installation")||view.finishButton==null||view.finishButton.Visibility!=Visibility.Collapsed)throw new Exception("Manual finish button missing or initially visible");SetEnabled("finish-installation",true,"Проверка пройдена");if(!view.finishButton.IsEnabled||view.finishButton.Visibility!=Visibility.Visible)throw new Exception("Finish button cannot be enabled");SetEnabled("finish-installation",false,"Сначала проверка");if(view.finishButton.IsEnabled||view.finishButton.Visibility!=Visibility.Collapsed)throw new Exception("Finish button remains enabled");
                if(!view.liveMode)throw new Exception("Live mode missing");
                if(view.vinBox.CharacterCasing!=CharacterCasing.Upper)throw new Exception("VIN casing");
                Vin="testcamry8a000001";if(Vin!="TESTCAMRY8A000001")throw new Exception("VIN normalization");Vin="";
                if(view.events.Count!=0)throw new Exception("Demo log leaked");
                foreach(string action in new[]{"all","request-activation","activate","assistant","camera","camera-type7","oem","restore","copy-log","send-report","open-apks","support","cluster-patch"})if(!view.liveButtons.ContainsKey(action))throw new Exception("Missing live action "+action);
                if(Duration(45)!="≈ 45 сек"||Duration(463)!="≈ 7 мин 43 сек"||Duration(3600)!="≈ 1 ч")throw new Exception("Duration format");
                // Two download lines for the same hash must yield one active row. The second
                // line's progress of 3 must not lower overall below the first line's 12.
                Consume("{\"phase\":\"download\",\"download_file\":\"sample.apk\",\"download_sha256\":\"sha\",\"download_received\":512,\"download_total\":1024,\"download_progress\":50,\"overall_progress\":12,\"download_total_bytes\":2048,\"download_completed_bytes\":512}");
                Consume("{\"phase\":\"download\",\"download_file\":\"sample.apk\",\"download_sha256\":\"sha\",\"download_received\":1024,\"download_total\":1024,\"download_progress\":100,\"progress\":3}");
                // The row is still active at 100% because the file has not been verified yet.
                if(view.events.Count!=1||view.events[0].State!=Status.Active||overall<12)throw new Exception("Duplicate download / premature success / decreasing total");
                Consume("{\"phase\":\"download\",\"download_file\":\"sample.apk\",\"download_sha256\":\"sha\",\"download_received\":1024,\"download_total\":1024,\"download_progress\":100,\"cache_verified\":true,\"event\":\"task_complete\"}");
                if(view.events.Count!=1||view.events[0].State!=Status.Success)throw new Exception("Verified file not green");
                // Leaves the view as if freshly started: empty journal and the Waiting phase.
                Reset();view.phase=Phase.Waiting;FlushJournal();
            }
        }

    }
}
