# Converts an Altium PcbLib into a KiCad footprint library (.pretty folder) with kicad-cli.
# Progress goes to stdout as AD2KICADPCB_EVENT lines (START once, FOOTPRINT per footprint); the
# library is built in a staging folder beside the output and moved to the output last.
# It must stay valid Windows PowerShell 5.1.
param(
    [Parameter(Mandatory = $true)][string]$KicadCliPath,
    [Parameter(Mandatory = $true)][string]$SourcePcbLib,
    [Parameter(Mandatory = $true)][string]$OutputPretty
)

. (Join-Path $PSScriptRoot 'KiCadEnvironment.ps1')

# Unsafe characters become '_'; a trailing dot or space and a reserved device name are changed so
# Windows keeps the name as written.
function Get-SafeFileName {
    param([string]$Name)

    $safe = $Name -replace '[<>:"/\\|?*\x00-\x1f]', '_' -replace '[. ]$', '_'
    if ($safe.Length -eq 0 -or $safe -match '^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)') {
        $safe = '_' + $safe
    }
    return $safe
}

$staging = $null
try {
    $cli = Resolve-KiCadCliPath -Path $KicadCliPath
    $source = [System.IO.Path]::GetFullPath($SourcePcbLib)
    $output = [System.IO.Path]::GetFullPath($OutputPretty)
    if (-not (Test-Path -LiteralPath $source -PathType Leaf)) {
        throw "Source PcbLib was not found: $source"
    }
    if (Test-Path -LiteralPath $output) {
        throw "Output already exists: $output"
    }

    $libraryName = [System.IO.Path]::GetFileName($output)
    $staging = Join-Path (Split-Path -Parent $output) ($libraryName + '.staging-' + [guid]::NewGuid().ToString('N').Substring(0, 8))
    New-Item -ItemType Directory -Path $staging | Out-Null
    $converted = Join-Path $staging 'converted'
    $staged = Join-Path $staging $libraryName
    New-Item -ItemType Directory -Path $staged | Out-Null

    $kicadVersion = (@(Invoke-KiCadCli -CliPath $cli -Arguments @('version')) -join ' ').Trim()
    Write-Output "Converting $source with kicad-cli $kicadVersion (fp upgrade)"
    Invoke-KiCadCli -CliPath $cli -Arguments @('fp', 'upgrade', '--force', '-o', $converted, $source) | Out-Null

    # Ordinal order, so of two names differing only in case the upper-case one keeps its name.
    $fileNames = @(Get-ChildItem -LiteralPath $converted -File | Where-Object { $_.Extension -ieq '.kicad_mod' } | ForEach-Object { $_.Name })
    [Array]::Sort($fileNames, [StringComparer]::Ordinal)
    if ($fileNames.Count -eq 0) {
        throw "No footprints found in $source"
    }
    Write-Output ("AD2KICADPCB_EVENT`tSTART`t" + $fileNames.Count)

    # Each file moves into the staged library under a name safe on Windows and unique ignoring
    # case; the footprint inside keeps its own name.
    $used = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)
    $footprints = New-Object System.Collections.Generic.List[object]
    $renamed = 0
    for ($index = 0; $index -lt $fileNames.Count; $index++) {
        $path = Join-Path $converted $fileNames[$index]
        $text = [System.IO.File]::ReadAllText($path, [System.Text.Encoding]::UTF8)
        $nameMatch = [regex]::Match($text, '\(footprint\s+"((?:[^"\\]|\\.)*)"')
        if (-not $nameMatch.Success) {
            throw "No footprint name found in $path"
        }
        $name = $nameMatch.Groups[1].Value -replace '\\(.)', '$1'
        Write-Output ("AD2KICADPCB_EVENT`tFOOTPRINT`t" + ($index + 1) + "`t" + $fileNames.Count + "`t" +
            (ConvertTo-Json -InputObject $name -Compress))

        $baseName = Get-SafeFileName $name
        $fileName = $baseName + '.kicad_mod'
        $suffix = 2
        while (-not $used.Add($fileName)) {
            $fileName = $baseName + '_' + $suffix + '.kicad_mod'
            $suffix++
        }
        if ($fileName -cne ($name + '.kicad_mod')) {
            $renamed++
            Write-Output "WARNING: Footprint '$name' is saved as '$fileName' instead of '$name.kicad_mod'."
        }
        Move-Item -LiteralPath $path -Destination (Join-Path $staged $fileName)
        $footprints.Add([ordered]@{ name = $name; file = $fileName })
    }

    Write-Output 'Checking that KiCad loads the staged library again'
    Invoke-KiCadCli -CliPath $cli -Arguments @('fp', 'upgrade', '--force', '-o', (Join-Path $staging 'reload'), $staged) | Out-Null

    $report = [ordered]@{
        kicad_version = $kicadVersion
        source_count = $fileNames.Count
        output_count = @(Get-ChildItem -LiteralPath $staged -File -Filter '*.kicad_mod').Count
        renamed_count = $renamed
        footprints = $footprints.ToArray()
    }
    [System.IO.File]::WriteAllText((Join-Path $staged 'ad2kicadpcb-report.json'),
        (ConvertTo-Json -InputObject $report -Depth 4), (New-Object System.Text.UTF8Encoding($false)))

    # Directory.Move refuses an output that appeared meanwhile instead of moving into it.
    [System.IO.Directory]::Move($staged, $output)
    Write-Output "Published $output"
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
finally {
    if ($staging -and (Test-Path -LiteralPath $staging)) {
        Remove-Item -LiteralPath $staging -Recurse -Force
    }
}
