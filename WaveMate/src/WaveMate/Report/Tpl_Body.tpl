{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs20
\b File\b0 : <#$Filename$#>\par
\b File Date/Time\b0 : <#$FileTime$#>\par
\par
<#$Plot$#>\par
\par
\b Waveform Legend\b0\par
<#$Legend$#>\par
\par
\b Cursor Information\b0  [VOP: <#$MasterVop$#>%]\par
Cursor 1: <#$C1Dist$#> <#$DistUnit$#>, Return Loss: <#$C1Loss$#> dBRL\par
Cursor 2: <#$C2Dist$#> <#$DistUnit$#>, Return Loss: <#$C2Loss$#> dBRL\par
Distance: <#$Distance$#>, Time: <#$DeltaT$#>\par
\par
}
