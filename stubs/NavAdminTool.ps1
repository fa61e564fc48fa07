# Stand-in for the admin cmdlets of a NAV/Business Central server (NavAdminTool.ps1 in its Service
# folder), for NSMonitorService. They work on the files that stubs/make-install puts in each
# instance's folder under Instances/: CustomSettings.config, companies.txt, codeunit-<id>.txt
# with the methods of that codeunit, and calls.log, to which every Invoke-NavCodeunit call is
# appended with its arguments.

function Get-InstanceFolder([string]$ServerInstance) {
    $folder = Join-Path $PSScriptRoot "Instances/$ServerInstance"
    if (-not (Test-Path -LiteralPath $folder)) {
        throw "The server instance $ServerInstance does not exist."
    }
    $folder
}

function Get-NavTenant([string]$ServerInstance) {
    $settings = @{}
    ([xml](Get-Content -LiteralPath (Join-Path (Get-InstanceFolder $ServerInstance) 'CustomSettings.config'))).appSettings.add |
        ForEach-Object { $settings[$_.key] = $_.value }
    [pscustomobject]@{
        ServerInstance = $ServerInstance
        Id = 'default'
        DatabaseServer = $settings.DatabaseServer
        DatabaseName = $settings.DatabaseName
        State = 'Operational'
    }
}

function Get-NavCompany([string]$ServerInstance, [string]$Tenant) {
    Get-Content -LiteralPath (Join-Path (Get-InstanceFolder $ServerInstance) 'companies.txt') |
        ForEach-Object { [pscustomobject]@{ CompanyName = $_ } }
}

function Invoke-NavCodeunit([string]$ServerInstance, [string]$Tenant, [string]$CompanyName, [int]$CodeunitId, [string]$MethodName, [string]$Argument, [string]$Language) {
    $folder = Get-InstanceFolder $ServerInstance
    Add-Content -LiteralPath (Join-Path $folder 'calls.log') (($Tenant, $CompanyName, $CodeunitId, $MethodName, $Argument, $Language) -join "`t")
    if ((Get-Content -LiteralPath (Join-Path $folder 'companies.txt')) -notcontains $CompanyName) {
        Write-Error "The company $CompanyName does not exist."
        return
    }
    $methods = Join-Path $folder "codeunit-$CodeunitId.txt"
    if (-not (Test-Path -LiteralPath $methods) -or (Get-Content -LiteralPath $methods) -notcontains $MethodName) {
        Write-Error "The codeunit $CodeunitId has no method $MethodName."
        return
    }
    Write-Warning "Codeunit $CodeunitId ran $MethodName in $CompanyName."
}
