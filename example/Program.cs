/*
 * Checks the key in the first argument and reports the result three ways.
 */
using System;
using CalvoTia.SSL;

int yymm = 0;
string line = "SslLicValid: " + Ssl.SslLicValid(args[0], ref yymm) + ", lease month " + yymm;
Console.WriteLine(line);
Ssl.StcDiskPrintf(line);
Ssl.StcPrintf(line);
