# n-vitals engine: checks the belvatecPOS installation and repairs what it can.
# Windows PowerShell 5.1, plain ASCII. Each finding is one row, "[ESTADO] Nombre: detalle", which
# the window turns into its result page. With -SoloRevisar nothing on the machine changes: what a
# repair would fix is a FALLA row that says what the repair would do.
param([string]$Kit, [switch]$SoloRevisar)

$Raiz = 'C:\belvatecPOS'
$App = Join-Path $Raiz 'App'
$Config = Join-Path $Raiz 'Config'
$Datos = Join-Path $Raiz 'Datos'
$Respaldo = Join-Path $Raiz 'Respaldo'
$Vitals = Join-Path $Raiz 'Vitals'

$filas = New-Object System.Collections.Generic.List[string]
$fallas = 0
$marcas = @{ ok = '[ OK ]'; reparado = '[REPARADO]'; aviso = '[ AVISO ]'; falla = '[ FALLA ]'; dato = '[ -- ]' }

function Fila([string]$estado, [string]$nombre, [string]$detalle) {
    $linea = $marcas[$estado] + ' ' + $nombre + ': ' + $detalle
    $filas.Add($linea)
    if ($estado -eq 'falla') { $script:fallas++ }
    Write-Host $linea
}

function Area([string]$nombre) { Write-Host ('Revisando ' + $nombre + '...') }

# First line of an error's message: a row must stay on one line.
function Razon($e) { ($e.Exception.Message -split "`r?`n")[0] }

# A problem that a repair fixes: with -SoloRevisar it stays a FALLA row that says what the repair
# would do; otherwise the repair runs, and a repair that fails is a FALLA row with the reason.
function Reparar([string]$nombre, [string]$problema, [string]$plan, [string]$hecho, [scriptblock]$accion) {
    if ($SoloRevisar) { Fila 'falla' $nombre ($problema + '; al reparar ' + $plan); return }
    try { & $accion; Fila 'reparado' $nombre $hecho }
    catch { Fila 'falla' $nombre ($problema + '; no se pudo reparar: ' + (Razon $_)) }
}

# A sound SQLite database is not empty and begins with "SQLite format 3" and a NUL.
function Sana([string]$ruta) {
    if (-not (Test-Path -LiteralPath $ruta -PathType Leaf)) { return $false }
    $f = New-Object IO.FileStream((Convert-Path -LiteralPath $ruta), [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]::ReadWrite)
    try { $b = New-Object byte[] 16; $n = $f.Read($b, 0, 16) } finally { $f.Dispose() }
    return ($n -eq 16 -and [Text.Encoding]::ASCII.GetString($b) -eq "SQLite format 3`0")
}

Write-Host ('BelsaTra n-vitals 2.5' + $(if ($SoloRevisar) { ' (solo revisar)' } else { '' }))
Fila 'dato' 'Equipo' ([Environment]::MachineName)
Fila 'dato' 'Windows' ([Environment]::OSVersion.VersionString)

Area 'programa y librerias'
# Files under the installation that Defender removed and that are gone.
try {
    $perdidos = @(Get-MpThreatDetection -ErrorAction Stop | ForEach-Object { $_.Resources } |
        Where-Object { $_ -like ('file:_' + $Raiz + '\*') } | ForEach-Object { $_.Substring(6) } |
        Where-Object { -not (Test-Path -LiteralPath $_) } | Sort-Object -Unique)
    if ($perdidos.Count -eq 0) {
        Fila 'ok' 'Librerias' 'Defender no quito archivos del programa'
    } elseif ($SoloRevisar) {
        Fila 'falla' 'Librerias' ('Defender quito ' + ($perdidos -join ', ') + '; al reparar se excluye ' + $Raiz + ' y se recuperan de la cuarentena')
    } else {
        try {
            Add-MpPreference -ExclusionPath $Raiz -ErrorAction Stop
            $mpcmdrun = Join-Path $env:ProgramFiles 'Windows Defender\MpCmdRun.exe'
            foreach ($p in $perdidos) { & $mpcmdrun -Restore -FilePath $p 2>&1 | Out-Null }
            $siguen = @($perdidos | Where-Object { -not (Test-Path -LiteralPath $_) })
            $vuelven = @($perdidos | Where-Object { $siguen -notcontains $_ })
            if ($vuelven.Count -gt 0) { Fila 'reparado' 'Librerias' ('se recuperaron de la cuarentena: ' + ($vuelven -join ', ')) }
            if ($siguen.Count -gt 0) { Fila 'falla' 'Librerias' ('siguen faltando: ' + ($siguen -join ', ')) }
        } catch { Fila 'falla' 'Librerias' ('Defender quito ' + ($perdidos -join ', ') + '; no se pudo reparar: ' + (Razon $_)) }
    }
} catch { Fila 'aviso' 'Librerias' ('no se pudo consultar Defender: ' + (Razon $_)) }

$exe = Join-Path $App 'Factura.exe'
if (Test-Path -LiteralPath $exe -PathType Leaf) {
    $version = (Get-Item -LiteralPath $exe).VersionInfo.FileVersion
    Fila 'ok' 'Programa' $(if ($version) { 'Factura.exe version ' + $version } else { 'Factura.exe sin numero de version' })
} else {
    Fila 'falla' 'Programa' ('no se encontro ' + $exe)
}

Area 'bases de datos'
$bases = @(Get-ChildItem -Path (Join-Path $Datos '*.db'), (Join-Path $Respaldo '*.db') -File -ErrorAction SilentlyContinue |
    ForEach-Object { $_.Name } | Sort-Object -Unique)
foreach ($nombre in $bases) {
    $base = Join-Path $Datos $nombre
    $copia = Join-Path $Respaldo $nombre
    $aparte = $nombre + '.danada'
    $hay = Test-Path -LiteralPath $base -PathType Leaf
    if ($hay -and (Sana $base)) { Fila 'ok' $nombre 'Verificacion correcta'; continue }
    $copiaSana = Sana $copia
    if (-not $hay -and -not $copiaSana) {
        Fila 'falla' $nombre 'falta en Datos y el respaldo no sirve'
    } elseif (-not $hay) {
        Reparar $nombre 'falta en Datos' 'se restaura del respaldo' 'faltaba en Datos; se restauro del respaldo' {
            New-Item -ItemType Directory -Path $Datos -Force -ErrorAction Stop | Out-Null
            Copy-Item -LiteralPath $copia -Destination $base -Force -ErrorAction Stop
        }
    } elseif ($copiaSana) {
        Reparar $nombre 'danada' ('se aparta como ' + $aparte + ' y se restaura del respaldo') ('estaba danada; se aparto como ' + $aparte + ' y se restauro del respaldo') {
            Move-Item -LiteralPath $base -Destination (Join-Path $Datos $aparte) -Force -ErrorAction Stop
            Copy-Item -LiteralPath $copia -Destination $base -Force -ErrorAction Stop
        }
    } elseif ($SoloRevisar) {
        Fila 'falla' $nombre ('danada y sin respaldo sano; al reparar se aparta como ' + $aparte)
    } else {
        try {
            Move-Item -LiteralPath $base -Destination (Join-Path $Datos $aparte) -Force -ErrorAction Stop
            Fila 'falla' $nombre ('danada y sin respaldo sano; se aparto como ' + $aparte)
        } catch { Fila 'falla' $nombre ('danada y sin respaldo sano; no se pudo apartar: ' + (Razon $_)) }
    }
}

Area 'permisos y .NET'
# The Users group (S-1-5-32-545) must be able to modify the installation.
try {
    $modificar = [Security.AccessControl.FileSystemRights]::Modify
    $acl = Get-Acl -Path $Raiz -ErrorAction Stop
    $puede = @($acl.GetAccessRules($true, $true, [Security.Principal.SecurityIdentifier]) | Where-Object {
        $_.AccessControlType -eq 'Allow' -and $_.IdentityReference.Value -eq 'S-1-5-32-545' -and ($_.FileSystemRights -band $modificar) -eq $modificar })
    if ($puede.Count -gt 0) {
        Fila 'ok' 'Carpeta' 'el grupo Usuarios puede modificar la carpeta del programa'
    } else {
        Reparar 'Carpeta' 'el grupo Usuarios no puede modificar la carpeta del programa' 'se le da permiso' 'se dio permiso de modificar al grupo Usuarios' {
            & icacls $Raiz /grant '*S-1-5-32-545:(OI)(CI)M' 2>&1 | Out-Null
            if ($LASTEXITCODE -ne 0) { throw ('error de icacls, codigo ' + $LASTEXITCODE) }
        }
    }
} catch { Fila 'aviso' 'Carpeta' ('no se pudo revisar: ' + (Razon $_)) }

try {
    $exclusiones = @((Get-MpPreference -ErrorAction Stop).ExclusionPath | Where-Object { $_ -and $_.TrimEnd('\') -eq $Raiz })
    if ($exclusiones.Count -gt 0) {
        Fila 'ok' 'Defender' ('las exclusiones incluyen ' + $Raiz)
    } else {
        Reparar 'Defender' ($Raiz + ' sin excluir') 'se excluye' ($Raiz + ' se agrego a las exclusiones') {
            Add-MpPreference -ExclusionPath $Raiz -ErrorAction Stop
        }
    }
} catch { Fila 'aviso' 'Defender' ('no se pudo consultar Defender: ' + (Razon $_)) }

$faltan = @('System.Data.SQLite.dll', 'SQLite.Interop.dll' | Where-Object {
    -not (Get-ChildItem -Path $App -Filter $_ -Recurse -File -ErrorAction SilentlyContinue) })
if ($faltan.Count -eq 0) {
    Fila 'ok' 'SQLite' 'System.Data.SQLite.dll y SQLite.Interop.dll en App'
} else {
    Fila 'falla' 'SQLite' ('falta ' + ($faltan -join ' y ') + ' en App')
}

# 528040 is the Release value of .NET Framework 4.8.
try {
    $release = (Get-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full' -Name Release -ErrorAction Stop).Release
    if ($release -ge 528040) { Fila 'ok' '.NET Framework' ('4.8 o posterior (Release ' + $release + ')') }
    else { Fila 'falla' '.NET Framework' ('version anterior a 4.8 (Release ' + $release + '); instala .NET Framework 4.8') }
} catch [Management.Automation.ItemNotFoundException] {
    Fila 'falla' '.NET Framework' 'no hay .NET Framework 4; instala .NET Framework 4.8'
} catch { Fila 'aviso' '.NET Framework' ('no se pudo revisar: ' + (Razon $_)) }

try {
    Get-Item -LiteralPath 'Registry::HKEY_CLASSES_ROOT\Excel.Application' -ErrorAction Stop | Out-Null
    Fila 'ok' 'Excel' 'instalado'
} catch [Management.Automation.ItemNotFoundException] {
    Fila 'aviso' 'Excel' 'no instalado; las exportaciones a Excel no abren en este equipo'
} catch { Fila 'aviso' 'Excel' ('no se pudo revisar: ' + (Razon $_)) }

Area 'hora, impresion y disco'
try {
    if ((Get-Service -Name W32Time -ErrorAction Stop).Status -eq 'Running') {
        Fila 'ok' 'Hora' 'el servicio de hora de Windows funciona'
    } else {
        Reparar 'Hora' 'el servicio de hora de Windows no funciona' 'se inicia y se sincroniza el reloj' 'el servicio de hora ya funciona y el reloj quedo sincronizado' {
            Start-Service -Name W32Time -ErrorAction Stop
            & w32tm /resync 2>&1 | Out-Null
        }
    }
} catch { Fila 'aviso' 'Hora' ('no se pudo revisar: ' + (Razon $_)) }

try {
    if ((Get-Service -Name Spooler -ErrorAction Stop).Status -eq 'Running') {
        Fila 'ok' 'Impresion' 'la cola de impresion funciona'
    } else {
        Reparar 'Impresion' 'la cola de impresion no funciona' 'se inicia' 'la cola de impresion ya funciona' {
            Start-Service -Name Spooler -ErrorAction Stop
        }
    }
} catch { Fila 'aviso' 'Impresion' ('no se pudo revisar: ' + (Razon $_)) }

try {
    $libre = (Get-PSDrive -Name C -ErrorAction Stop).Free
    $gb = ([math]::Round($libre / 1GB, 1)).ToString()
    if ($libre -lt 1GB) { Fila 'falla' 'Disco' ('solo quedan ' + $gb + ' GB libres en C:; libera espacio') }
    elseif ($libre -lt 5GB) { Fila 'aviso' 'Disco' ('quedan ' + $gb + ' GB libres en C:') }
    else { Fila 'ok' 'Disco' ($gb + ' GB libres en C:') }
} catch { Fila 'aviso' 'Disco' ('no se pudo medir: ' + (Razon $_)) }

Area 'apagones'
# The program's preferences, and the user settings that .NET keeps for Factura.exe.
$preferencias = @(Get-ChildItem -Path (Join-Path $Config '*') -Include '*.config', '*.xml' -File -ErrorAction SilentlyContinue) +
    @(Get-ChildItem -Path 'C:\Users\*\AppData\Local\Factura.exe_*\*\user.config', 'C:\Users\*\AppData\Local\*\Factura.exe_*\*\user.config' -File -Force -ErrorAction SilentlyContinue)
$danados = 0
foreach ($archivo in $preferencias) {
    try { (New-Object Xml.XmlDocument).Load($archivo.FullName) }
    catch {
        $danados++
        $aparte = $archivo.Name + '.danado'
        $ruta = $archivo.FullName
        Reparar 'Preferencias' ($ruta + ' danado') ('se aparta como ' + $aparte) ($ruta + ' estaba danado; se aparto como ' + $aparte) {
            Move-Item -LiteralPath $ruta -Destination ($ruta + '.danado') -Force -ErrorAction Stop
        }
    }
}
if ($danados -eq 0) { Fila 'ok' 'Preferencias' ('archivos revisados: ' + $preferencias.Count) }

Area 'escritorio remoto'
$ts = 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server'
try {
    $valores = Get-ItemProperty -Path $ts -ErrorAction Stop
    if ($valores.fDenyTSConnections -ne 0) {
        Fila 'dato' 'Escritorio remoto' 'no se usa en este equipo'
    } elseif ($valores.fSingleSessionPerUser -eq 0) {
        Fila 'ok' 'Escritorio remoto' 'permite varias sesiones a la vez'
    } else {
        Reparar 'Escritorio remoto' 'solo permite una sesion por usuario' 'se permiten varias sesiones a la vez' 'ahora permite varias sesiones a la vez' {
            Set-ItemProperty -Path $ts -Name fSingleSessionPerUser -Value 0 -Type DWord -ErrorAction Stop
        }
    }
} catch { Fila 'aviso' 'Escritorio remoto' ('no se pudo revisar: ' + (Razon $_)) }

try {
    New-Item -ItemType Directory -Path $Vitals -Force -ErrorAction Stop | Out-Null
    $informe = Join-Path $Vitals ('informe-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.txt')
    Set-Content -LiteralPath $informe -Value $filas -Encoding UTF8 -ErrorAction Stop
    Write-Host ('Informe guardado en ' + $informe)
} catch { Fila 'aviso' 'Informe' ('no se pudo guardar: ' + (Razon $_)) }

if ($fallas -gt 0) { exit 2 }
exit 0
