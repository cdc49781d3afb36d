{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs20
\b <#$WaveName$#>\b0\par
Model: <#$Model$#>\par
UID: <#$UID$#>\par
Date: <#$Date$#>\par
Time: <#$Time$#>\par
Pulse: <#$Pulse$#>\par
VOP: <#$Vop$#>%\par
Out Z: <#$OutZ$#>Ohm\par
Operator: <#$Operator$#>\par
Location: <#$Location$#>\par
Tag: <#$Tag$#>\par
Note: <#$Note$#>\par
\par
}
