# The start of the live UI, run by the launcher in an STA runspace: it hosts the Graphite view in
# a window and does the host's part only. No controller ships, since the head unit, ADB and the
# licence server behind the view's actions are hosts: an action is only shown, and no licence is
# granted, so the view stays not activated.
param([switch]$SelfTest)
$ErrorActionPreference='Stop'
$root=$PSScriptRoot
$config=@{}
Add-Type -AssemblyName PresentationFramework
[void][Reflection.Assembly]::LoadFrom((Join-Path $root 'RalvaNo.Graphite.exe'))
# The minimum size is StudioWindow's: the design size 1486x1058 at the view's smallest scale, 0.64.
[xml]$xaml=@'
<Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" Title="RalvaNo · Camry 80" MinWidth="951.04" MinHeight="677.12" WindowStartupLocation="CenterScreen"/>
'@
$window=[Windows.Markup.XamlReader]::Load((New-Object System.Xml.XmlNodeReader $xaml))
$area=[Windows.SystemParameters]::WorkArea
$window.Width=[Math]::Min(1486,$area.Width);$window.Height=[Math]::Min(1058,$area.Height)
$frontend=New-Object 'RalvaNo.Graphite.StudioView+LiveFrontend' $window,$root
$window.Content=$frontend.Content
$frontend.add_ActionRequested({param($action) $frontend.Notify("Действие «$action» недоступно: контроллер не подключён")})
if($SelfTest){$frontend.SelfTest();'Live UI self-test passed'}else{[void]$window.ShowDialog()}
