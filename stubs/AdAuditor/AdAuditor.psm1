# Stands in for the AD auditor engine (AdAuditor.dll) over Active Directory: it answers
# Get-AuthenticateAdUser and Get-UserGuid from the directory file directory.json beside this
# module (domains with their domain controllers and users, each user with a SHA-256 hash of a
# test password).

function Get-Directory {
    Get-Content -Raw -Path (Join-Path $PSScriptRoot 'directory.json') | ConvertFrom-Json
}

function Get-AuthenticateAdUser {
    param([string]$InputJson)

    $adUser = $InputJson | ConvertFrom-Json
    $domains = @((Get-Directory).domains | Where-Object {
        [string]::IsNullOrEmpty($adUser.server) -or $_.domainName -eq $adUser.server -or $_.servers -contains $adUser.server
    })
    $result = [pscustomobject]@{
        domainName      = ''
        userGuid        = ''
        userName        = [string]$adUser.userName
        isAuthenticated = $false
        message         = 'The user name or password is incorrect.'
    }
    if ($domains.Count -eq 0) {
        $result.message = "The server $($adUser.server) is not operational."
        return $result
    }
    $passwordHash = [Convert]::ToHexString([System.Security.Cryptography.SHA256]::HashData([Text.Encoding]::UTF8.GetBytes([string]$adUser.password)))
    foreach ($domain in $domains) {
        $user = $domain.users | Where-Object { $_.userName -eq $adUser.userName } | Select-Object -First 1
        if ($user -and $user.passwordSha256 -eq $passwordHash) {
            $result.domainName = $domain.domainName
            $result.userGuid = $user.userGuid
            $result.userName = $user.userName
            $result.isAuthenticated = $true
            $result.message = 'The user is authenticated.'
            break
        }
    }
    $result
}

function Get-UserGuid {
    param([string]$Name)

    foreach ($domain in (Get-Directory).domains) {
        $user = $domain.users | Where-Object { $_.userName -eq $Name } | Select-Object -First 1
        if ($user) {
            return [pscustomobject]@{ userId = $user.userGuid; tenantId = $domain.domainName }
        }
    }
}

Export-ModuleMember -Function Get-AuthenticateAdUser, Get-UserGuid
