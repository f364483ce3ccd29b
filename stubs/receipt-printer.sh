#!/usr/bin/env bash
# Stand-in for the shop's thermal receipt printer: a real CUPS queue "Recibo" on cups-pdf with
# 58 and 80 mm roll sizes. Every job printed to it becomes a PDF in the folder printed at the end.
set -e
out=/var/spool/cups-pdf/Recibo
if ! lpstat -r | grep -q 'is running'; then
  cupsd
  for i in $(seq 50); do lpstat -r | grep -q 'is running' && break; sleep 0.2; done
fi
mkdir -p "$out" && chmod 1777 "$out"
sed -i "s|^Out .*|Out $out|" /etc/cups/cups-pdf.conf
ppd=$(mktemp --suffix=.ppd)
sed -E '/^\*(PageSize|PageRegion|ImageableArea|PaperDimension) A4\//{p;h
s|A4/A4|Roll58/Roll Paper 58 x 297 mm|;s|595 842|164 842|;p;g
s|A4/A4|Roll80/Roll Paper 80 x 297 mm|;s|595 842|227 842|}' /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd > "$ppd"
lpadmin -p Recibo -E -v cups-pdf:/ -P "$ppd"
rm -f "$ppd"
echo "$out"
