/*
 * Three possible results of an attempt to write a parameter value.
 */
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.Core;

internal enum ParameterWrite
{
    Written,
    NotPresent,
    ReadOnly
}
