# Backend of AD2KiCadSchGUI: converts an Altium .SchLib into a KiCad .kicad_sym library plus a
# "<name>_symbols" folder holding one .kicad_sym per symbol. ConversionRunner starts it as
#   AD2KiCadSch.ps1 -SourceSchLib S -OutputKicadSym O -KicadCliPath K
# and shows a stage from each line holding the words "Altium SchLib conversion", "round-trip save",
# "Full-library SVG render" or "Individual-symbol library export". Lines starting "WARNING:" mark
# problems that do not stop the run; a failure prints "ERROR: ..." and exits 1.
# Everything is built in a staging folder beside O. The "_symbols" folder is published first and
# the library last, so an existing library means a complete result. It must stay valid Windows
# PowerShell 5.1.
param(
    [string]$SourceSchLib,
    [string]$OutputKicadSym,
    [string]$KicadCliPath
)

function Write-Line {
    param([string]$Text)
    [Console]::Out.WriteLine($Text)
    [Console]::Out.Flush()
}

function Resolve-ScriptPath {
    param([string]$Path, [string]$Label)
    if ([string]::IsNullOrWhiteSpace($Path)) { throw "$Label is missing." }
    return $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($Path.Trim())
}

function Assert-PathIsNew {
    param([string]$Path, [string]$Label)
    if (Test-Path -LiteralPath $Path) { throw "$Label already exists; choose a new output name: $Path" }
}

function Get-SortedNames {
    param([object[]]$Symbols)
    [string[]]$names = @($Symbols | ForEach-Object { $_.Name })
    [Array]::Sort($names, [StringComparer]::Ordinal)
    return ,$names
}

function Get-SafeFileBaseName {
    <# A file name Windows accepts: no reserved characters, no trailing dot or space, not a
    device name. #>
    param([string]$Name)
    $safe = [regex]::Replace($Name, '[<>:"/\\|?*\x00-\x1f]', '_').TrimEnd('. ')
    if ($safe.Length -eq 0) { $safe = 'symbol' }
    if ($safe -match '^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\..*)?$') { $safe = '_' + $safe }
    return $safe
}

$ErrorActionPreference = 'Stop'
$exitCode = 0
$stagingDirectory = $null
try {
    . (Join-Path $PSScriptRoot 'KiCadEnvironment.ps1')
    $sourcePath = Resolve-ScriptPath $SourceSchLib 'The source SchLib (-SourceSchLib)'
    $outputPath = Resolve-ScriptPath $OutputKicadSym 'The output library (-OutputKicadSym)'
    $cliPath = Resolve-KiCadCliPath $KicadCliPath

    if (-not (Test-Path -LiteralPath $sourcePath -PathType Leaf)) { throw "The source SchLib was not found: $sourcePath" }
    if ([System.IO.Path]::GetExtension($sourcePath) -ne '.SchLib') { throw "The source must be a .SchLib file: $sourcePath" }
    if ([System.IO.Path]::GetExtension($outputPath) -ne '.kicad_sym') { throw "The output must be a .kicad_sym file: $outputPath" }
    $outputDirectory = [System.IO.Path]::GetDirectoryName($outputPath)
    if ([string]::IsNullOrEmpty($outputDirectory) -or -not (Test-Path -LiteralPath $outputDirectory -PathType Container)) {
        throw "The output folder does not exist: $outputDirectory"
    }
    $outputName = [System.IO.Path]::GetFileNameWithoutExtension($outputPath)
    $symbolsDirectory = Join-Path $outputDirectory ($outputName + '_symbols')
    Assert-PathIsNew $outputPath 'The output library'
    Assert-PathIsNew $symbolsDirectory 'The individual-symbol folder'

    $stagingDirectory = Join-Path $outputDirectory ('.{0}.staging-{1}' -f $outputName, [guid]::NewGuid().ToString('N'))
    [void][System.IO.Directory]::CreateDirectory($stagingDirectory)
    $stagedLibrary = Join-Path $stagingDirectory ([System.IO.Path]::GetFileName($outputPath))
    $stagedSymbolsDirectory = Join-Path $stagingDirectory ($outputName + '_symbols')
    $svgDirectory = Join-Path $stagingDirectory 'svg'

    Write-Line "Source: $sourcePath"
    Write-Line "Output: $outputPath"
    Write-Line ("KiCad CLI: $cliPath (version " + ((Invoke-KiCadCli $cliPath @('version')) -join ' ').Trim() + ')')

    Write-Line '== Altium SchLib conversion =='
    Invoke-KiCadCli $cliPath @('sym', 'upgrade', '--force', '-o', $stagedLibrary, $sourcePath) | ForEach-Object { Write-Line $_ }
    $converted = Read-KiCadSymbolLibrary $stagedLibrary
    if ($converted.Symbols.Count -eq 0) { throw "The converted library has no symbols: $sourcePath" }
    Write-Line ("Converted symbols: " + $converted.Symbols.Count)

    Write-Line '== KiCad round-trip save =='
    Invoke-KiCadCli $cliPath @('sym', 'upgrade', '--force', $stagedLibrary) | ForEach-Object { Write-Line $_ }
    $library = Read-KiCadSymbolLibrary $stagedLibrary
    # KiCad may reorder symbols when it saves, so the sorted names are compared.
    $namesBefore = Get-SortedNames $converted.Symbols
    $namesAfter = Get-SortedNames $library.Symbols
    if (($namesBefore -join "`n") -cne ($namesAfter -join "`n")) {
        throw ("The symbol names changed when KiCad saved the library again." + [Environment]::NewLine +
            "Before: " + ($namesBefore -join ', ') + [Environment]::NewLine + "After: " + ($namesAfter -join ', '))
    }
    Write-Line ("Symbols after the second save: " + $library.Symbols.Count)

    Write-Line '== Full-library SVG render =='
    # One output line per symbol would flood the GUI log; only the count is printed.
    $null = Invoke-KiCadCli $cliPath @('sym', 'export', 'svg', '-o', $svgDirectory, $stagedLibrary)
    # KiCad names the SVG files differently between versions (unit suffixes, replaced characters),
    # so only the count of non-empty files is checked.
    $svgCount = @(Get-ChildItem -LiteralPath $svgDirectory -Filter '*.svg' -File -ErrorAction SilentlyContinue | Where-Object { $_.Length -gt 0 }).Count
    if ($svgCount -lt $library.Symbols.Count) { throw ("KiCad rendered $svgCount non-empty SVG files for $($library.Symbols.Count) symbols.") }
    Write-Line ("Rendered SVGs: " + $svgCount)

    Write-Line '== Individual-symbol library export =='
    [void][System.IO.Directory]::CreateDirectory($stagedSymbolsDirectory)
    $usedNames = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)
    $utf8 = New-Object System.Text.UTF8Encoding($false)
    foreach ($symbol in $library.Symbols) {
        $baseName = Get-SafeFileBaseName $symbol.Name
        $fileName = $baseName
        for ($suffix = 2; -not $usedNames.Add($fileName); $suffix++) { $fileName = "${baseName}_$suffix" }
        $fileName += '.kicad_sym'
        $symbolPath = Join-Path $stagedSymbolsDirectory $fileName
        [System.IO.File]::WriteAllText($symbolPath, $library.Header + $symbol.Text + $library.Footer, $utf8)
        if ($fileName -cne ($symbol.Name + '.kicad_sym')) {
            Write-Line ("WARNING: symbol `"" + $symbol.Name + "`" was written as `"" + $fileName + "`" to keep the file name valid and unique.")
        }
    }
    Write-Line ("Individual libraries: " + $library.Symbols.Count)

    Write-Line 'Publishing the individual-symbol folder, then the library.'
    [System.IO.Directory]::Move($stagedSymbolsDirectory, $symbolsDirectory)
    [System.IO.File]::Move($stagedLibrary, $outputPath)
    Write-Line "Done: $($library.Symbols.Count) symbols in $outputPath and $symbolsDirectory"
}
catch {
    $exitCode = 1
    [Console]::Error.WriteLine("ERROR: " + $_.Exception.Message)
}
finally {
    if ($stagingDirectory -and (Test-Path -LiteralPath $stagingDirectory)) {
        try { Remove-Item -LiteralPath $stagingDirectory -Recurse -Force }
        catch { Write-Line "WARNING: could not remove the staging folder: $stagingDirectory" }
    }
}
exit $exitCode
