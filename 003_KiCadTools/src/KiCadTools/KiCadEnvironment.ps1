# What the bundled backends share: UTF-8 console output, the check of the kicad-cli path they are
# given, running kicad-cli with its output captured, and reading KiCad s-expression files.
# Dot-source it from $PSScriptRoot. It must stay valid Windows PowerShell 5.1.

$ErrorActionPreference = 'Stop'

# The C# callers decode both streams as UTF-8.
$OutputEncoding = New-Object System.Text.UTF8Encoding($false)
[Console]::OutputEncoding = $OutputEncoding

function Resolve-KiCadCliPath {
    param([string]$Path)

    if ([string]::IsNullOrWhiteSpace($Path) -or -not [System.IO.Path]::IsPathRooted($Path)) {
        throw "Choose an absolute path to kicad-cli.exe: $Path"
    }
    $fullPath = [System.IO.Path]::GetFullPath($Path)
    if ([System.IO.Path]::GetFileName($fullPath) -ne 'kicad-cli.exe') {
        throw "Select kicad-cli.exe from the KiCad bin folder: $fullPath"
    }
    if (-not (Test-Path -LiteralPath $fullPath -PathType Leaf)) {
        throw "KiCad CLI was not found: $fullPath"
    }
    return $fullPath
}

function Invoke-KiCadCli {
    param([string]$CliPath, [string[]]$Arguments)

    # Windows PowerShell turns native stderr lines into errors, which Stop would make fatal; the
    # exit code decides instead.
    $ErrorActionPreference = 'Continue'
    $output = @(& $CliPath @Arguments 2>&1 | ForEach-Object { "$_" })
    $exitCode = $LASTEXITCODE
    if ($exitCode -ne 0) {
        throw ("kicad-cli " + ($Arguments -join ' ') + " failed with exit code $exitCode." +
            [Environment]::NewLine + ($output -join [Environment]::NewLine))
    }
    return $output
}

function Read-KiCadSymbolLibrary {
    <#
    Splits a .kicad_sym file into the text before its first top-level symbol (Header), each
    top-level symbol block (Name, Text) and the text after the last one (Footer, with the closing
    parenthesis of the library).
    #>
    param([string]$Path)

    $text = [System.IO.File]::ReadAllText($Path, [System.Text.Encoding]::UTF8)
    $symbols = New-Object System.Collections.Generic.List[object]
    $depth = 0
    $blockStart = -1
    $headerEnd = -1
    $lastEnd = -1
    foreach ($token in [regex]::Matches($text, '"(?:[^"\\]|\\.)*"|[()]')) {
        if ($token.Value -eq '(') {
            $depth++
            if ($depth -eq 2 -and [string]::CompareOrdinal($text, $token.Index + 1, 'symbol', 0, 6) -eq 0 -and
                [char]::IsWhiteSpace($text[$token.Index + 7])) {
                $blockStart = $token.Index
                if ($headerEnd -lt 0) { $headerEnd = $token.Index }
            }
        }
        elseif ($token.Value -eq ')') {
            $depth--
            if ($depth -eq 1 -and $blockStart -ge 0) {
                $blockText = $text.Substring($blockStart, $token.Index + 1 - $blockStart)
                $nameMatch = [regex]::Match($blockText, '^\(symbol\s+(?:"((?:[^"\\]|\\.)*)"|([^\s()]+))')
                $name = if ($nameMatch.Groups[1].Success) { $nameMatch.Groups[1].Value -replace '\\(.)', '$1' } else { $nameMatch.Groups[2].Value }
                $symbols.Add([pscustomobject]@{ Name = $name; Text = $blockText })
                $blockStart = -1
                $lastEnd = $token.Index + 1
            }
            elseif ($depth -lt 0) {
                throw "Unbalanced parentheses in $Path"
            }
        }
    }
    if ($depth -ne 0 -or -not $text.TrimStart().StartsWith('(kicad_symbol_lib')) {
        throw "Not a KiCad symbol library: $Path"
    }
    if ($headerEnd -lt 0) {
        $headerEnd = $text.LastIndexOf(')')
        $lastEnd = $headerEnd
    }
    return [pscustomobject]@{
        Header = $text.Substring(0, $headerEnd)
        Symbols = $symbols.ToArray()
        Footer = $text.Substring($lastEnd)
    }
}
