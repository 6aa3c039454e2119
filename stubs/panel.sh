#!/usr/bin/env bash
# Stand-in for the panel, a device that is not rebuilt here: a loopback serial line at ./COM3
# (a pseudo-terminal made by socat) that sends every byte back, so each framed message comes
# back as its own valid reply. Run it in the folder the program runs in; stop it with kill.
exec socat pty,raw,echo=0,link=COM3 EXEC:cat
