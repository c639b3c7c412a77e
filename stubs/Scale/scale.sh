#!/usr/bin/env bash
# Stand-in for the ZFOC RS-232 scale that 002_DraveLio/src/Scale_ZFOC_RS.cs reads (not the real device).
# Speaks on stdin/stdout; socat joins it to one end of a pseudo-terminal pair, and the program opens the
# other end (the link) as its serial port ([SCALES] COM):
#   socat pty,raw,echo=0,link=/tmp/scale EXEC:"stubs/Scale/scale.sh 1.250"
# ENQ (05) is answered with EOT (04); DC1 (11) with one frame for the given weight (kg; unit optional):
#   SOH STX 'S'(stable) sign(' ' or '-') weight unit ' ' ETX EOT
export LC_ALL=C
w=${1:?usage: scale.sh WEIGHT [UNIT]}; unit=${2:-kg}
sign=' '; [[ $w == -* ]] && { sign='-'; w=${w#-}; }
while IFS= read -r -n1 -d '' c; do
  case "$c" in
    $'\x05') printf '\x04' ;;
    $'\x11') printf '\x01\x02S%s%8s%s \x03\x04' "$sign" "$w" "$unit" ;;
  esac
done
