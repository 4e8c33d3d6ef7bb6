# Fails (exit 1): the print spooler service is not running on this machine.
Write-Output "Print spooler service is not running"
exit 1
