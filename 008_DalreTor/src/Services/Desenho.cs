/*
 * Holds eight double coordinates as public fields: X, Y, TX and TY ranges. It has no logic of its
 * own.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.RegularExpressions;
using Autodesk.Revit.UI; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Electrical;
using DalreTor.Views;
namespace DalreTor.Services {
    public struct Desenho { public double X0, X1, Y0, Y1, TY0, TY1, TX0, TX1; }
}
