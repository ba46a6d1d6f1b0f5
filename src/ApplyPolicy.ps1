# Replaces the CALVADOR-SW| rules of the local AppLocker Exe collection with a Deny rule for each path
# of the plan and one Allow rule on *, or only removes them with -Remove.
param([string]$PlanPath, [switch]$Remove)
$ErrorActionPreference = 'Stop'
$policy = [xml](Get-AppLockerPolicy -Local -Xml)
$exe = $policy.SelectSingleNode("/AppLockerPolicy/RuleCollection[@Type='Exe']")
if (-not $exe) {
    $exe = $policy.CreateElement('RuleCollection')
    $exe.SetAttribute('Type', 'Exe')
    [void]$policy.DocumentElement.AppendChild($exe)
}
foreach ($rule in @($exe.SelectNodes("*[starts-with(@Name, 'CALVADOR-SW|')]"))) { [void]$exe.RemoveChild($rule) }

function Add-Rule([string]$Action, [string]$Path) {
    $escaped = [Security.SecurityElement]::Escape($Path)
    $fragment = $policy.CreateDocumentFragment()
    $fragment.InnerXml = "<FilePathRule Id=`"$([guid]::NewGuid())`" Name=`"CALVADOR-SW|$escaped`" Description=`"`" UserOrGroupSid=`"S-1-1-0`" Action=`"$Action`"><Conditions><FilePathCondition Path=`"$escaped`" /></Conditions></FilePathRule>"
    [void]$exe.AppendChild($fragment)
}

if (-not $Remove) {
    $paths = @((Get-Content -Raw -Encoding UTF8 $PlanPath | ConvertFrom-Json).items)
    if ($paths.Count -gt 0) {
        foreach ($path in $paths) { Add-Rule 'Deny' $path }
        # AppLocker denies whatever no rule allows, so a blocklist needs this rule.
        Add-Rule 'Allow' '*'
        $exe.SetAttribute('EnforcementMode', 'Enabled')
    }
}
if (-not $exe.SelectSingleNode('*')) { $exe.SetAttribute('EnforcementMode', 'NotConfigured') }

$file = [IO.Path]::GetTempFileName()
try {
    $policy.Save($file)
    Set-AppLockerPolicy -XmlPolicy $file
} finally { Remove-Item $file }
# AppLocker enforces nothing without the Application Identity service.
sc.exe config AppIDSvc start= auto | Out-Null
if ($LASTEXITCODE) { throw "sc.exe config AppIDSvc: $LASTEXITCODE" }
Start-Service AppIDSvc
