# Import engine of the KiCad library importer. Inspects a package (one .kicad_sym, one .pretty, at
# most one .3dmodels) and the target library Lib.kicad_sym + Lib.pretty in the project, plans the
# import, builds the candidate libraries in a temporary folder, validates them with kicad-cli and,
# in Apply mode, writes them into the project after backing up the symbol library.
# Progress goes to the pipeline as strings ("stage<TAB>text", plain info lines, "WARNING: text");
# the last object is the result. Failures throw; the exception's Data carries ErrorCode, and
# Applied and BackupDirectory once the project has been written.
param(
    [string]$SourceRoot,
    [string]$ProjectRoot,
    [string]$LibraryName,
    [string]$KiCadCliPath,
    [switch]$ReuseExistingFootprints,
    [string]$ExpectedFingerprint,
    [ValidateSet('DryRun', 'Apply')][string]$Mode = 'DryRun'
)

. (Join-Path $PSScriptRoot 'KiCadEnvironment.ps1')

function Stop-Import([string]$Code, [string]$Message) {
    $exception = New-Object System.InvalidOperationException $Message
    $exception.Data['ErrorCode'] = $Code
    throw $exception
}

function Get-Sha256([string]$Path) {
    return (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash
}

# Top-level files of a folder, sorted; nothing for a missing folder.
function Get-TopFiles([string]$Folder, [string]$Pattern = '*') {
    if (-not $Folder -or -not [System.IO.Directory]::Exists($Folder)) { return }
    [System.IO.Directory]::GetFiles($Folder, $Pattern) | Sort-Object
}

# SHA-256 over the package files, the target files and the options. File names are taken relative
# to their root, so the fingerprint names content, not the spelling of the folders.
function Get-InputFingerprint {
    $lines = New-Object System.Collections.Generic.List[string]
    $lines.Add("library=$LibraryName")
    $lines.Add("reuse=$([bool]$ReuseExistingFootprints)")
    foreach ($file in @($sourceSymbol) + @(Get-TopFiles $sourcePretty) + @(Get-TopFiles $sourceModels)) {
        $lines.Add('package' + $file.Substring($SourceRoot.Length) + '|' + (Get-Sha256 $file))
    }
    foreach ($file in @($targetSymbol) + @(Get-TopFiles $targetPretty) + @(Get-TopFiles $targetModels)) {
        $lines.Add('project' + $file.Substring($ProjectRoot.Length) + '|' + (Get-Sha256 $file))
    }
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try {
        $hash = $sha.ComputeHash([System.Text.Encoding]::UTF8.GetBytes($lines -join "`n"))
        return ([System.BitConverter]::ToString($hash) -replace '-', '')
    }
    finally { $sha.Dispose() }
}

function Test-Libraries([string]$SymbolPath, [string]$PrettyPath, [string]$Scratch) {
    $null = New-Item -ItemType Directory -Path $Scratch
    $null = Invoke-KiCadCli -CliPath $cli -Arguments @('sym', 'upgrade', '-o', (Join-Path $Scratch 'check.kicad_sym'), $SymbolPath)
    $null = Invoke-KiCadCli -CliPath $cli -Arguments @('fp', 'upgrade', '--force', '-o', (Join-Path $Scratch 'check.pretty'), $PrettyPath)
}

$utf8 = New-Object System.Text.UTF8Encoding($false)
$SourceRoot = [System.IO.Path]::GetFullPath($SourceRoot)
$ProjectRoot = [System.IO.Path]::GetFullPath($ProjectRoot)
$cli = Resolve-KiCadCliPath -Path $KiCadCliPath

"stage`tInspecting the package and the target library"
$symbolFiles = @([System.IO.Directory]::GetFiles($SourceRoot, '*.kicad_sym'))
$prettyFolders = @([System.IO.Directory]::GetDirectories($SourceRoot, '*.pretty'))
$modelFolders = @([System.IO.Directory]::GetDirectories($SourceRoot, '*.3dmodels'))
if ($symbolFiles.Count -ne 1) { Stop-Import 'InvalidPackage' "The package must hold exactly one .kicad_sym at its top level; found $($symbolFiles.Count)." }
if ($prettyFolders.Count -ne 1) { Stop-Import 'InvalidPackage' "The package must hold exactly one .pretty at its top level; found $($prettyFolders.Count)." }
if ($modelFolders.Count -gt 1) { Stop-Import 'InvalidPackage' "The package may hold at most one .3dmodels at its top level; found $($modelFolders.Count)." }
$sourceSymbol = $symbolFiles[0]
$sourcePretty = $prettyFolders[0]
$sourceModels = if ($modelFolders.Count -eq 1) { $modelFolders[0] } else { '' }
$targetSymbol = Join-Path $ProjectRoot "$LibraryName.kicad_sym"
$targetPretty = Join-Path $ProjectRoot "$LibraryName.pretty"
$targetModels = Join-Path $ProjectRoot "$LibraryName.3dmodels"
if (-not [System.IO.File]::Exists($targetSymbol)) { Stop-Import 'MissingTarget' "The target symbol library does not exist: $targetSymbol" }
if (-not [System.IO.Directory]::Exists($targetPretty)) { Stop-Import 'MissingTarget' "The target footprint library does not exist: $targetPretty" }

$warnings = New-Object System.Collections.Generic.List[string]
foreach ($table in 'sym-lib-table', 'fp-lib-table') {
    $tablePath = Join-Path $ProjectRoot $table
    if (-not [System.IO.File]::Exists($tablePath)) { $warnings.Add("$table does not exist: $tablePath") }
    elseif ([System.IO.File]::ReadAllText($tablePath, $utf8).IndexOf("(name `"$LibraryName`")", [System.StringComparison]::Ordinal) -lt 0) {
        $warnings.Add("$table has no entry named `"$LibraryName`".")
    }
}
$lockFiles = @(Get-TopFiles $ProjectRoot '*.lck')
if ($lockFiles.Count -gt 0) { $warnings.Add('KiCad lock files exist in the project folder; make sure no editor is changing the target library.') }

$fingerprint = Get-InputFingerprint
if ($Mode -eq 'Apply' -and $fingerprint -ne $ExpectedFingerprint) {
    Stop-Import 'FingerprintMismatch' 'The package, the target library or the options changed since the dry run; run the dry run again.'
}

"stage`tPlanning symbols, footprints and 3D models"
$source = Read-KiCadSymbolLibrary -Path $sourceSymbol
$target = Read-KiCadSymbolLibrary -Path $targetSymbol
$symbolNames = @($source.Symbols | ForEach-Object { $_.Name })
if ($symbolNames.Count -eq 0) { Stop-Import 'InvalidPackage' "The package symbol library holds no symbols: $sourceSymbol" }
$targetNames = @($target.Symbols | ForEach-Object { $_.Name })
$conflicts = @($symbolNames | Where-Object { $targetNames -ccontains $_ })
if ($conflicts.Count -gt 0) { Stop-Import 'SymbolConflict' ('The target symbol library already has these symbols: ' + ($conflicts -join ', ')) }

$footprintFiles = @(Get-TopFiles $sourcePretty '*.kicad_mod')
if ($footprintFiles.Count -eq 0) { Stop-Import 'InvalidPackage' "The package footprint library holds no .kicad_mod files: $sourcePretty" }
$existingFootprints = New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase)
foreach ($file in @(Get-TopFiles $targetPretty '*.kicad_mod')) { $null = $existingFootprints.Add([System.IO.Path]::GetFileNameWithoutExtension($file)) }
$footprintNames = @($footprintFiles | ForEach-Object { [System.IO.Path]::GetFileNameWithoutExtension($_) })
$reusedFootprints = @($footprintNames | Where-Object { $existingFootprints.Contains($_) })
if ($reusedFootprints.Count -gt 0 -and -not $ReuseExistingFootprints) {
    Stop-Import 'FootprintConflict' ('The target footprint library already has these footprints: ' + ($reusedFootprints -join ', '))
}
if ($reusedFootprints.Count -gt 0) { $warnings.Add('Footprints with the same name are reused by name only; their contents are not compared.') }

# Only .step, .stp and .wrl files count as models. A model already in Lib.3dmodels is reused when
# its SHA-256 matches and refused otherwise.
$modelFiles = @(Get-TopFiles $sourceModels | Where-Object { '.step', '.stp', '.wrl' -contains [System.IO.Path]::GetExtension($_) })
$modelNames = @($modelFiles | ForEach-Object { [System.IO.Path]::GetFileName($_) })
$reusedModels = New-Object System.Collections.Generic.List[string]
foreach ($file in $modelFiles) {
    $existing = Join-Path $targetModels ([System.IO.Path]::GetFileName($file))
    if (-not [System.IO.File]::Exists($existing)) { continue }
    if ((Get-Sha256 $existing) -ne (Get-Sha256 $file)) {
        Stop-Import 'ModelConflict' "A different 3D model with the same name already exists: $existing"
    }
    $reusedModels.Add([System.IO.Path]::GetFileName($file))
}
"Symbols: $($symbolNames.Count) new; footprints: $($footprintNames.Count) ($($reusedFootprints.Count) reused); 3D models: $($modelNames.Count) ($($reusedModels.Count) reused)"
foreach ($warning in $warnings) { "WARNING: $warning" }

$work = Join-Path ([System.IO.Path]::GetTempPath()) ('kicad-import-' + [guid]::NewGuid().ToString('N'))
$backup = ''
try {
    "stage`tBuilding the candidate library"
    $candidateSymbol = Join-Path $work "$LibraryName.kicad_sym"
    $candidatePretty = Join-Path $work "$LibraryName.pretty"
    $null = New-Item -ItemType Directory -Path $candidatePretty
    # Footprint values that name one of the package's footprints point at Lib:<footprint name>,
    # whatever library they named before; other values are kept as they are.
    $footprintSet = New-Object 'System.Collections.Generic.HashSet[string]' ([string[]]$footprintNames, [System.StringComparer]::OrdinalIgnoreCase)
    $footprintEvaluator = [System.Text.RegularExpressions.MatchEvaluator] {
        param($match)
        if ($footprintSet.Contains($match.Groups[2].Value)) { return $match.Groups[1].Value + $LibraryName + ':' + $match.Groups[2].Value }
        return $match.Value
    }
    $blocks = @($target.Symbols | ForEach-Object { $_.Text }) + @($source.Symbols | ForEach-Object {
        [regex]::Replace($_.Text, '(\(property\s+"Footprint"\s+")(?:[^":\\]*:)?([^"]+)', $footprintEvaluator)
    })
    [System.IO.File]::WriteAllText($candidateSymbol, $target.Header + ($blocks -join "`n  ") + $target.Footer, $utf8)
    foreach ($file in @(Get-TopFiles $targetPretty '*.kicad_mod')) { Copy-Item -LiteralPath $file -Destination $candidatePretty }
    # Model references whose file name is one of the package's models point at the copied file.
    $modelSet = New-Object 'System.Collections.Generic.HashSet[string]' ([string[]]$modelNames, [System.StringComparer]::OrdinalIgnoreCase)
    $modelEvaluator = [System.Text.RegularExpressions.MatchEvaluator] {
        param($match)
        $name = (($match.Groups[1].Value + $match.Groups[2].Value) -split '[\\/]')[-1]
        if ($modelSet.Contains($name)) { return '(model "${KIPRJMOD}/' + $LibraryName + '.3dmodels/' + $name + '"' }
        return $match.Value
    }
    $newFootprintFiles = @($footprintFiles | Where-Object { -not $existingFootprints.Contains([System.IO.Path]::GetFileNameWithoutExtension($_)) })
    foreach ($file in $newFootprintFiles) {
        $text = [System.IO.File]::ReadAllText($file, $utf8)
        $text = [regex]::Replace($text, '\(model\s+(?:"((?:[^"\\]|\\.)*)"|([^\s()"]+))', $modelEvaluator)
        [System.IO.File]::WriteAllText((Join-Path $candidatePretty ([System.IO.Path]::GetFileName($file))), $text, $utf8)
    }

    "stage`tValidating the candidate library with kicad-cli"
    Test-Libraries $candidateSymbol $candidatePretty (Join-Path $work 'candidate-check')

    $stateVerified = $false
    $finalValidation = $false
    if ($Mode -eq 'Apply') {
        "stage`tBacking up the symbol library"
        $stamp = Get-Date -Format 'yyyyMMdd-HHmmss'
        $backup = Join-Path $ProjectRoot "$LibraryName.backup-$stamp"
        for ($n = 1; (Test-Path -LiteralPath $backup); $n++) { $backup = Join-Path $ProjectRoot "$LibraryName.backup-$stamp-$n" }
        $null = New-Item -ItemType Directory -Path $backup
        Copy-Item -LiteralPath $targetSymbol -Destination $backup
        try {
            "stage`tWriting symbols, footprints and 3D models"
            $newModelFiles = @($modelFiles | Where-Object { $reusedModels -notcontains [System.IO.Path]::GetFileName($_) })
            if ($newModelFiles.Count -gt 0) { $null = New-Item -ItemType Directory -Path $targetModels -Force }
            foreach ($file in $newModelFiles) { Copy-Item -LiteralPath $file -Destination $targetModels }
            foreach ($file in $newFootprintFiles) { Copy-Item -LiteralPath (Join-Path $candidatePretty ([System.IO.Path]::GetFileName($file))) -Destination $targetPretty }
            Copy-Item -LiteralPath $candidateSymbol -Destination $targetSymbol -Force

            "stage`tChecking the written files"
            $pairs = @(, @($targetSymbol, $candidateSymbol))
            foreach ($file in $newModelFiles) { $pairs += , @((Join-Path $targetModels ([System.IO.Path]::GetFileName($file))), $file) }
            foreach ($file in $newFootprintFiles) {
                $name = [System.IO.Path]::GetFileName($file)
                $pairs += , @((Join-Path $targetPretty $name), (Join-Path $candidatePretty $name))
            }
            foreach ($pair in $pairs) {
                if ((Get-Sha256 $pair[0]) -ne (Get-Sha256 $pair[1])) { Stop-Import 'StateMismatch' "The written file differs from the candidate: $($pair[0])" }
            }
            $stateVerified = $true

            "stage`tValidating the final library with kicad-cli"
            Test-Libraries $targetSymbol $targetPretty (Join-Path $work 'final-check')
            $finalValidation = $true
        }
        catch {
            $_.Exception.Data['Applied'] = $true
            $_.Exception.Data['BackupDirectory'] = $backup
            throw
        }
    }
}
finally {
    if (Test-Path -LiteralPath $work) { Remove-Item -LiteralPath $work -Recurse -Force }
}

[pscustomobject]@{
    Success = $true
    Applied = ($Mode -eq 'Apply')
    Mode = $Mode
    LibraryName = $LibraryName
    InputFingerprint = $fingerprint
    Fingerprint = $fingerprint
    Symbols = $symbolNames
    Footprints = $footprintNames
    ReusedFootprints = $reusedFootprints
    Models = $modelNames
    ReusedModels = $reusedModels.ToArray()
    Warnings = $warnings.ToArray()
    LockFiles = $lockFiles
    BackupDirectory = $backup
    StateVerified = $stateVerified
    FinalValidation = $finalValidation
}
