/*
 * Enumerations that select how an extraction run behaves and what it scans.
 */
using System;

namespace DalviRo.BWICExtractor.Models;

public enum RunMode
{
    Import,
    Export
}

public enum IntersectionMode
{
    BoundingBox,
    Solid
}

[Flags]
public enum ScanRoles
{
    None = 0,
    Hosts = 1,
    Services = 2,
    /// <summary>
    /// Both equals 3, the union of both role flags.
    /// </summary>
    Both = Hosts | Services
}

public enum ScanScope
{
    ActiveView,
    WholeModel
}
