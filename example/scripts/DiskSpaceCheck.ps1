# Passes (exit 0) while the root drive has at least 1 GB free.
$drive = [System.IO.DriveInfo]::new([System.IO.Path]::GetPathRoot($PWD.Path))
Write-Output "Free space: $([math]::Round($drive.AvailableFreeSpace / 1GB, 1)) GB"
if ($drive.AvailableFreeSpace -lt 1GB) { exit 1 }
exit 0
