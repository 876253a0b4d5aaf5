# Program backend of the KiCad library importer. Takes the request fields, the mode and a result
# path, runs the import engine, passes its progress lines on ("channel<TAB>message", plain lines
# and "WARNING: ..." lines) and always writes the result object, with BackendResult's property
# names, as UTF-8 JSON to the result path. On failure the result has Success false, ErrorCode and
# ErrorMessage, the message goes to stderr and the exit code is 1.
param(
    [string]$SourceRoot,
    [string]$ProjectRoot,
    [string]$LibraryName,
    [string]$KiCadCliPath,
    [switch]$ReuseExistingFootprints,
    [string]$ExpectedFingerprint,
    [ValidateSet('DryRun', 'Apply')][string]$Mode = 'DryRun',
    [string]$ResultPath
)

try {
    . (Join-Path $PSScriptRoot 'KiCadEnvironment.ps1')

    $result = [ordered]@{
        Success = $false; Applied = $false; Mode = $Mode; LibraryName = $LibraryName
        InputFingerprint = ''; Fingerprint = ''
        Symbols = @(); Footprints = @(); ReusedFootprints = @(); Models = @(); ReusedModels = @()
        Warnings = @(); LockFiles = @(); BackupDirectory = ''
        StateVerified = $false; FinalValidation = $false; ErrorCode = ''; ErrorMessage = ''
    }
    $exitCode = 0
    try {
        $engine = @{
            SourceRoot = $SourceRoot; ProjectRoot = $ProjectRoot; LibraryName = $LibraryName
            KiCadCliPath = $KiCadCliPath; ReuseExistingFootprints = [bool]$ReuseExistingFootprints
            ExpectedFingerprint = $ExpectedFingerprint; Mode = $Mode
        }
        & (Join-Path $PSScriptRoot 'Import-KiCadLibraryAssets.ps1') @engine | ForEach-Object {
            if ($_ -is [string]) { [Console]::Out.WriteLine($_) }
            else { foreach ($property in $_.PSObject.Properties) { $result[$property.Name] = $property.Value } }
        }
    }
    catch {
        $failure = $_.Exception
        $result.Success = $false
        $result.ErrorCode = 'ImportFailed'
        if ($failure.Data['ErrorCode']) { $result.ErrorCode = $failure.Data['ErrorCode'] }
        $result.ErrorMessage = $failure.Message
        $result.Applied = [bool]$failure.Data['Applied']
        if ($failure.Data['BackupDirectory']) { $result.BackupDirectory = $failure.Data['BackupDirectory'] }
        [Console]::Error.WriteLine($failure.Message)
        $exitCode = 1
    }
    [System.IO.File]::WriteAllText($ResultPath, (ConvertTo-Json -InputObject $result -Depth 3), (New-Object System.Text.UTF8Encoding($false)))
    exit $exitCode
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
