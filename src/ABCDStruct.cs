/*
 * Groups four 32-bit unsigned values, kept in declared order in memory.
 */
using System.Runtime.InteropServices;
using System.Windows;

/// <summary>
/// Sequential layout fixes field order as A, B, C, D.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ABCDStruct
{
    public uint A;
    public uint B;
    public uint C;
    public uint D;
}
