#!/bin/sh
# Stand-in for NIST's daytime (RFC 867) servers: on 127.0.0.1 and the port given (1313 when none),
# answers each connection with NIST's one line made from this machine's clock, then closes.
# socat (Debian's package) does the serving.
if [ "$1" = answer ]; then
  printf '\n%05d %s 00 0 0  50.0 UTC(NIST) *\n' $(( $(date -u +%s) / 86400 + 40587 )) "$(date -u '+%y-%m-%d %H:%M:%S')"
  exit
fi
exec socat TCP-LISTEN:"${1:-1313}",bind=127.0.0.1,reuseaddr,fork EXEC:"$0 answer"
