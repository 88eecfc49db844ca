#!/usr/bin/env bash
# STAND-IN for a physical printer (a device): installs Debian's CUPS with the cups-pdf virtual
# printer, libgdiplus (System.Drawing on Linux), poppler-utils and a CJK font that stands in for the
# Windows print fonts the code names (fontconfig aliases below), starts cupsd and adds three
# queues that all print through cups-pdf, whose PDFs land in ~/PDF of the printing user:
#   BatchPrint-PDF     recorded with a PDF driver: a virtual printer, as Windows would classify it
#   BatchPrint-File    recorded with the port FILE:: a print-to-file printer (--output-dir)
#   BatchPrint-Device  no record: counts as a physical printer
# The records go to the registry stand-in's store (stubs/registry/Registry.cs; BATCHPRINT_REGISTRY
# names it, default /etc/batchprint/registry.reg). Running it twice does no harm.
set -euo pipefail
need=()
command -v cupsd >/dev/null || need+=(cups)
dpkg -s printer-driver-cups-pdf >/dev/null 2>&1 || need+=(printer-driver-cups-pdf)
dpkg -s libgdiplus >/dev/null 2>&1 || need+=(libgdiplus)
command -v pdftoppm >/dev/null || need+=(poppler-utils)
dpkg -s fonts-wqy-zenhei >/dev/null 2>&1 || need+=(fonts-wqy-zenhei)
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
cat > /etc/fonts/conf.d/99-batchprint-windows-fonts.conf <<'FONTS'
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig>
  <alias><family>Microsoft YaHei</family><prefer><family>WenQuanYi Zen Hei</family></prefer></alias>
  <alias><family>Microsoft JhengHei</family><prefer><family>WenQuanYi Zen Hei</family></prefer></alias>
  <alias><family>Yu Gothic</family><prefer><family>WenQuanYi Zen Hei</family></prefer></alias>
  <alias><family>Malgun Gothic</family><prefer><family>WenQuanYi Zen Hei</family></prefer></alias>
</fontconfig>
FONTS
if ! pgrep -x cupsd >/dev/null; then
  cupsd
  for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
# Each job's PDF gets the job number in front of its name, so jobs with one title do not overwrite each other.
grep -q "^Label 1" /etc/cups/cups-pdf.conf || echo "Label 1" >> /etc/cups/cups-pdf.conf
ppd=$(ls /usr/share/ppd/cups-pdf/*.ppd 2>/dev/null | head -n 1)
for q in BatchPrint-PDF BatchPrint-File BatchPrint-Device; do
  lpstat -p "$q" >/dev/null 2>&1 || lpadmin -p "$q" -E -v cups-pdf:/ ${ppd:+-P "$ppd"} 2>/dev/null
  cupsenable "$q"; cupsaccept "$q"
done
reg="${BATCHPRINT_REGISTRY:-/etc/batchprint/registry.reg}"
mkdir -p "$(dirname "$reg")"
key='HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers'
cat > "$reg" <<REG
[$key\BatchPrint-PDF]
"Port"="cups-pdf:/"
"Printer Driver"="CUPS-PDF"

[$key\BatchPrint-File]
"Port"="FILE:"
"Printer Driver"="Generic PostScript Printer"
REG
