# Ky Viet Signer: run once as administrator. Reserves http://127.0.0.1:17843/ for the user who then runs
# KyVietSigner.exe without administrator rights (by default the user signed in at this machine).
param([string]$User = (Get-CimInstance Win32_ComputerSystem).UserName)
netsh http add urlacl url=http://127.0.0.1:17843/ user="$User"
exit $LASTEXITCODE
