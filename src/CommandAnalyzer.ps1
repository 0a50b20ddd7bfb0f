# The program's own analyser. It reads a command or script as UTF-8 from standard input and writes
# one JSON report (or, in mode Environment, one JSON environment probe) as the last line of standard
# output. Analysis executes nothing; Simulation and Execution run the text only when it can execute.
# It must stay valid for Windows PowerShell 5.1 as well as PowerShell 7, and is saved with a BOM so
# that 5.1 reads its Polish text as UTF-8 when the file is run directly.
param(
    [ValidateSet('Analysis', 'Simulation', 'Execution', 'Environment')]
    [string]$Mode = 'Analysis'
)

$ErrorActionPreference = 'Continue'
$ProgressPreference = 'SilentlyContinue'

function Write-Reply($value)
{
    # Raw UTF-8 bytes on a line of their own, so Polish letters survive any console code page and
    # nothing the text printed without a line break shares the report's line.
    $bytes = [System.Text.UTF8Encoding]::new($false).GetBytes("`n" + ($value | ConvertTo-Json -Depth 5 -Compress) + "`n")
    $stream = [Console]::OpenStandardOutput()
    $stream.Write($bytes, 0, $bytes.Length)
    $stream.Flush()
}

function Test-Administrator
{
    try
    {
        $principal = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
        return $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
    }
    catch
    {
        return $null
    }
}

if ($Mode -eq 'Environment')
{
    $moduleNames = foreach ($folder in ($env:PSModulePath -split [IO.Path]::PathSeparator))
    {
        if ($folder -and (Test-Path -LiteralPath $folder))
        {
            Get-ChildItem -LiteralPath $folder -Directory -ErrorAction SilentlyContinue | ForEach-Object { $_.Name }
        }
    }
    $inDomain = $false
    try { $inDomain = [bool](Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop).PartOfDomain } catch { }
    Write-Reply ([ordered]@{
        Windows = [System.Runtime.InteropServices.RuntimeInformation]::OSDescription
        PowerShell = $PSVersionTable.PSVersion.ToString()
        Edition = $PSVersionTable.PSEdition
        IsAdministrator = (Test-Administrator) -eq $true
        IsDomainContext = $inDomain
        Modules = @($moduleNames | Sort-Object -Unique)
    })
    return
}

$reader = [IO.StreamReader]::new([Console]::OpenStandardInput(), [System.Text.UTF8Encoding]::new($false))
$source = $reader.ReadToEnd()

$diagnostics = [System.Collections.Generic.List[object]]::new()
$suggestions = [System.Collections.Generic.List[string]]::new()
$modules = [System.Collections.Generic.List[string]]::new()
$whatIfEnds = [System.Collections.Generic.List[int]]::new()

function Add-Diagnostic($severity, $rule, $message, $line, $column)
{
    $diagnostics.Add([ordered]@{ Severity = $severity; Rule = $rule; Message = $message; Line = $line; Column = $column })
}

$tokens = $null
$parseErrors = $null
$ast = [System.Management.Automation.Language.Parser]::ParseInput($source, [ref]$tokens, [ref]$parseErrors)
foreach ($parseError in $parseErrors)
{
    Add-Diagnostic 'Error' $parseError.ErrorId $parseError.Message $parseError.Extent.StartLineNumber $parseError.Extent.StartColumnNumber
}

$definedFunctions = @($ast.FindAll({ param($node) $node -is [System.Management.Automation.Language.FunctionDefinitionAst] }, $true) | ForEach-Object { $_.Name })
$canFuzzyMatch = (Get-Command Get-Command).Parameters.ContainsKey('UseFuzzyMatching')

foreach ($commandAst in $ast.FindAll({ param($node) $node -is [System.Management.Automation.Language.CommandAst] }, $true))
{
    $name = $commandAst.GetCommandName()
    if ([string]::IsNullOrWhiteSpace($name) -or $definedFunctions -contains $name)
    {
        continue
    }

    $nameExtent = $commandAst.CommandElements[0].Extent
    $info = Get-Command -Name $name -ErrorAction SilentlyContinue | Select-Object -First 1
    if ($null -eq $info)
    {
        Add-Diagnostic 'Error' 'CommandNotFound' ('Nie znaleziono polecenia „{0}”. Sprawdź pisownię albo zainstaluj moduł, który je udostępnia.' -f $name) $nameExtent.StartLineNumber $nameExtent.StartColumnNumber
        if ($canFuzzyMatch)
        {
            $closest = Get-Command -Name $name -UseFuzzyMatching -ErrorAction SilentlyContinue | Select-Object -First 1
            if ($null -ne $closest -and -not $suggestions.Contains($closest.Name))
            {
                $suggestions.Add($closest.Name)
            }
        }
        continue
    }

    if ($info.CommandType -eq 'Alias' -and $null -ne $info.ResolvedCommand)
    {
        $info = $info.ResolvedCommand
    }
    if ($info.ModuleName -and -not $modules.Contains($info.ModuleName))
    {
        $modules.Add($info.ModuleName)
    }

    $takesWhatIf = $false
    try { $takesWhatIf = $null -ne $info.Parameters -and $info.Parameters.ContainsKey('WhatIf') } catch { }
    $passesWhatIf = @($commandAst.CommandElements | Where-Object {
        $_ -is [System.Management.Automation.Language.CommandParameterAst] -and $_.ParameterName -eq 'WhatIf'
    }).Count -gt 0
    if ($takesWhatIf -and -not $passesWhatIf)
    {
        Add-Diagnostic 'Warning' 'SupportsWhatIf' "Polecenie $($info.Name) może zmienić system. Najpierw sprawdź jego skutek z parametrem -WhatIf." $nameExtent.StartLineNumber $nameExtent.StartColumnNumber
        $whatIfEnds.Add($commandAst.Extent.EndOffset)
    }
}

$isScript = @($source -split "`r?`n" | Where-Object { -not [string]::IsNullOrWhiteSpace($_) }).Count -gt 1
if (-not $isScript -and $whatIfEnds.Count -gt 0)
{
    # Inserted from the last command backwards, so earlier offsets stay valid.
    $withWhatIf = $source
    foreach ($end in ($whatIfEnds | Sort-Object -Descending))
    {
        $withWhatIf = $withWhatIf.Insert($end, ' -WhatIf')
    }
    $suggestions.Add($withWhatIf.Trim())
}

$hasError = @($diagnostics | Where-Object { $_.Severity -eq 'Error' }).Count -gt 0
$hasWarning = @($diagnostics | Where-Object { $_.Severity -eq 'Warning' }).Count -gt 0
$isAdministrator = Test-Administrator
$report = [ordered]@{
    Version = 1
    EventType = 'Command'
    EventId = [guid]::NewGuid().ToString()
    SessionId = $Host.InstanceId.ToString()
    ProcessId = $PID
    Timestamp = (Get-Date).ToString('o')
    Shell = $(if ($PSVersionTable.PSEdition -eq 'Core') { 'PowerShell 7' } else { 'Windows PowerShell' })
    Command = $source
    Status = $(if ($hasError) { 'error' } elseif ($hasWarning) { 'warning' } else { 'ok' })
    Mode = $Mode
    CanExecute = -not $hasError
    IsScript = $isScript
    Analyzer = 'PowerShell Parser'
    Diagnostics = $diagnostics
    Suggestions = $suggestions
    Modules = $modules
    Permission = $(if ($null -eq $isAdministrator) { '' } elseif ($isAdministrator) { 'administrator' } else { 'standardowe uprawnienia' })
    PowerShellVersion = $PSVersionTable.PSVersion.ToString()
    RuntimeSucceeded = $true
    RuntimeErrorMessage = ''
    RuntimeErrorId = ''
    RuntimeErrorCategory = ''
    RuntimeExceptionType = ''
    RuntimePositionMessage = ''
    NativeExitCode = 0
}

if ($Mode -ne 'Analysis' -and $report.CanExecute)
{
    $userBlock = [scriptblock]::Create($source)
    $global:LASTEXITCODE = 0
    try
    {
        # Every stream of the text is swallowed here, so nothing but the report reaches the output.
        $null = & {
            $ErrorActionPreference = 'Stop'
            $WhatIfPreference = $Mode -eq 'Simulation'
            & $userBlock
        } *>&1
        if ($global:LASTEXITCODE -ne 0)
        {
            $report.RuntimeSucceeded = $false
            $report.NativeExitCode = $global:LASTEXITCODE
            $report.RuntimeErrorMessage = "Program zewnętrzny zakończył się kodem $($global:LASTEXITCODE)."
        }
    }
    catch
    {
        $report.RuntimeSucceeded = $false
        $report.RuntimeErrorMessage = $_.Exception.Message
        $report.RuntimeErrorId = $_.FullyQualifiedErrorId
        $report.RuntimeErrorCategory = $_.CategoryInfo.Category.ToString()
        $report.RuntimeExceptionType = $_.Exception.GetType().FullName
        $report.RuntimePositionMessage = $(if ($_.InvocationInfo) { $_.InvocationInfo.PositionMessage } else { '' })
        $report.NativeExitCode = [int]$global:LASTEXITCODE
    }
}

Write-Reply $report
