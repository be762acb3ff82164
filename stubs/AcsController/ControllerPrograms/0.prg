! Buffer 0 of the controller stand-in: a short program with a label, for a measurement-sequence
! step to run. The stand-in executes none of its lines.
START:
WAIT 100
STOP
